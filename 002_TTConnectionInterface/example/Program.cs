/*
 * Connects to a server whose address is the only argument and prints its client id, session mode
 * and state, action formats and action states, then disconnects and terminates. The steps depend
 * on each other: initialize, set the port, connect, with the || chain stopping at the first
 * failure.
 */
using System;
using TTConnectionInterface;

// Connects to the server at the address given as the only argument and prints its session.
class Program
{
    static int Main(string[] args)
    {
        if (!TTConnection.cxcInitialize(TTConnection.CXC_VERSION_2) || !TTConnection.cxcSetPort(4567)
            || !TTConnection.cxcConnect(args[0]))
        {
            Console.WriteLine("Cannot connect to " + args[0]);
            return 1;
        }

        int clientId = 0;
        TTConnection.cxcGetClientId(ref clientId);
        // Mode and state start as unknown and stay so if their calls fail.
        TTConnection.CXCEX_SESSION_MODE mode = TTConnection.CXCEX_SESSION_MODE.MODE_UNKNOWN;
        TTConnection.CXCEX_SESSION_STATE state = TTConnection.CXCEX_SESSION_STATE.STATE_UNKNOWN;
        TTConnection.cxcGetSessionMode(ref mode);
        TTConnection.cxcGetSessionState(ref state);
        Console.WriteLine("Client {0}, session {1}, {2}", clientId, mode, state);

        CXC_ACTION_FORMAT[] formats = null;
        // count goes in as the most records wanted and comes back as the number delivered, which
        // bounds the loop; the call allocates the null array.
        int count = 100;
        if (TTConnection.cxcGetFormats(ref formats, ref count))
        {
            for (int i = 0; i < count; i++)
            {
                CXC_ACTION_FORMAT f = formats[i];
                Console.WriteLine("Format {0}: valid {1:X}, changed {2:X}, {3}, scale {4}..{5}, thresholds {6} {7}",
                    i, f.MaskValid, f.MaskChanged, f.EType, f.NScaleMin, f.NScaleMax, f.NThreshold1, f.NThreshold2);
            }
        }

        CXC_ACTION_STATE[] states = null;
        count = 100;
        // Only a positive result is treated as states to print.
        if (TTConnection.cxcGetStates(ref states, ref count) > 0)
        {
            for (int i = 0; i < count; i++)
            {
                Console.WriteLine("State {0}: last {1}, min {2}, max {3}, span {4}", i, states[i].nLast, states[i].nMin, states[i].nMax, states[i].cSpan);
            }
        }

        TTConnection.cxcDisconnect();
        TTConnection.cxcTerminate();
        return 0;
    }
}
