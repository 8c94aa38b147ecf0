/*
 * Exercises the TTConnection calls against a session described in a temp file. The constructor
 * writes a client id, a mode, a state, two format records and three action records, and Connect
 * passes the file's path where the example passes a server address. Each test initializes with
 * CXC_VERSION_2, sets port 4567 and connects, and Dispose disconnects, terminates and deletes the
 * file whether or not the test got that far. The tests cover the unpacking of each record type,
 * the growth of the caller's arrays, session mode and state, and the failures before
 * initialization or connection.
 */
using System;
using System.IO;
using TTConnectionInterface;
using Xunit;

// The stand-in's session is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TTConnectionInterface.Tests
{
    public class TTConnectionTests : IDisposable
    {
        /// <summary>
        /// A new empty temp file per test instance, filled by the constructor and sometimes
        /// rewritten by a test.
        /// </summary>
        private readonly string _session = Path.GetTempFileName();

        public TTConnectionTests()
        {
            // Fields follow the order the assertions read them: a format line gives valid mask,
            // changed mask, type, scale min, scale max and two thresholds; an action line gives
            // last, min, max and span.
            File.WriteAllLines(_session, new[]
            {
                "client 7", "mode 2", "state 3",
                "format 1 2 2 0.5 10 3 7.5",
                "format 3 0 3 -1 1 0 0.25",
                "action 1.5 -2 4 11",
                "action 2.5 -3 5 12",
                "action 3.5 -4 6 13",
            });
        }

        public void Dispose()
        {
            // Both calls run even when the test has already disconnected and terminated, so
            // repeating them has to be harmless.
            TTConnection.cxcDisconnect();
            TTConnection.cxcTerminate();
            File.Delete(_session);
        }

        private void Connect()
        {
            Assert.True(TTConnection.cxcInitialize(TTConnection.CXC_VERSION_2));
            Assert.True(TTConnection.cxcSetPort(4567));
            Assert.True(TTConnection.cxcConnect(_session));
        }

        [Fact]
        public void ConnectsReadsTheClientIdAndDisconnects()
        {
            Connect();
            int clientId = 0;
            Assert.True(TTConnection.cxcGetClientId(ref clientId));
            Assert.Equal(7, clientId);

            // Once disconnected, queries fail; after terminate even Connect fails until the
            // library is initialized again.
            TTConnection.cxcDisconnect();
            Assert.False(TTConnection.cxcGetClientId(ref clientId));
            TTConnection.cxcTerminate();
            Assert.False(TTConnection.cxcConnect(_session));
        }

        [Fact]
        public void GetStatesGrowsTheArrayAndUnpacksEachRecordInOrder()
        {
            Connect();
            // A one-element array with a count of 5: the call grows the array to 5 and cuts count
            // to the 3 records present.
            CXC_ACTION_STATE[] states = new CXC_ACTION_STATE[1];
            int count = 5;

            Assert.Equal(TTConnection.CXC_GOT_NEW_STATE, TTConnection.cxcGetStates(ref states, ref count));

            Assert.Equal(3, count);
            Assert.Equal(5, states.Length);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(1.5f + i, states[i].nLast);
                Assert.Equal(-2f - i, states[i].nMin);
                Assert.Equal(4f + i, states[i].nMax);
                Assert.Equal(11 + i, states[i].cSpan);
            }
            // The slot past the last record is still filled in.
            Assert.NotNull(states[4]);
        }

        [Fact]
        public void GetFormatsUnpacksEachRecord()
        {
            Connect();
            // The call allocates the array when given null.
            CXC_ACTION_FORMAT[] formats = null;
            int count = 2;

            Assert.True(TTConnection.cxcGetFormats(ref formats, ref count));

            Assert.Equal(2, count);
            CXC_ACTION_FORMAT first = formats[0], second = formats[1];
            // The third format field maps to the enum: 2 gives PERCENTAGE, 3 gives BOOLEAN.
            Assert.Equal(new object[] { 1, 2, CXC_ACTION_FORMAT.CXC_FORMAT.PERCENTAGE, 0.5f, 10f, 3f, 7.5f },
                new object[] { first.MaskValid, first.MaskChanged, first.EType, first.NScaleMin, first.NScaleMax, first.NThreshold1, first.NThreshold2 });
            Assert.Equal(new object[] { 3, 0, CXC_ACTION_FORMAT.CXC_FORMAT.BOOLEAN, -1f, 1f, 0f, 0.25f },
                new object[] { second.MaskValid, second.MaskChanged, second.EType, second.NScaleMin, second.NScaleMax, second.NThreshold1, second.NThreshold2 });
        }

        [Fact]
        public void GivesMoreStatesAndFormatsThanTheFirstBuffersHold()
        {
            // 300 actions and 300 formats alternate, each numbered by i, so the last records carry
            // 299.
            string[] lines = new string[600];
            for (int i = 0; i < 300; i++)
            {
                lines[2 * i] = "action " + i + " 0 1 " + i;
                lines[2 * i + 1] = "format " + i + " 0 1 0 1 0 0";
            }
            File.WriteAllLines(_session, lines);
            Connect();
            CXC_ACTION_STATE[] states = null;
            CXC_ACTION_FORMAT[] formats = null;
            int stateCount = 300, formatCount = 300;

            // All 300 of each come back into arrays that started out null.
            Assert.Equal(TTConnection.CXC_GOT_NEW_STATE, TTConnection.cxcGetStates(ref states, ref stateCount));
            Assert.True(TTConnection.cxcGetFormats(ref formats, ref formatCount));

            Assert.Equal(new[] { 300, 300 }, new[] { stateCount, formatCount });
            Assert.Equal(299f, states[299].nLast);
            Assert.Equal(299, states[299].cSpan);
            Assert.Equal(299, formats[299].MaskValid);
        }

        [Fact]
        public void GivesTheSessionModeAndState()
        {
            Connect();
            TTConnection.CXCEX_SESSION_MODE mode = TTConnection.CXCEX_SESSION_MODE.MODE_UNKNOWN;
            TTConnection.CXCEX_SESSION_STATE state = TTConnection.CXCEX_SESSION_STATE.STATE_UNKNOWN;

            Assert.True(TTConnection.cxcGetSessionMode(ref mode));
            Assert.True(TTConnection.cxcGetSessionState(ref state));

            // The session line "mode 2" reads as MODE_REPLAY and "state 3" as STATE_STOPPED.
            Assert.Equal(TTConnection.CXCEX_SESSION_MODE.MODE_REPLAY, mode);
            Assert.Equal(TTConnection.CXCEX_SESSION_STATE.STATE_STOPPED, state);
        }

        [Fact]
        public void CallsBeforeInitializeOrConnectFailAndLeaveTheCallersValues()
        {
            // Initialize with this version fails, so SetPort and Connect fail and GetStates
            // reports CXC_E_NOT_INITIALIZED.
            Assert.False(TTConnection.cxcInitialize(0x300));
            Assert.False(TTConnection.cxcSetPort(4567));
            Assert.False(TTConnection.cxcConnect(_session));
            // Preset values show that a failing call leaves the caller's data untouched.
            CXC_ACTION_STATE[] states = { new CXC_ACTION_STATE { nLast = 42f, cSpan = 9 } };
            int count = 1;
            Assert.Equal(TTConnection.CXC_E_NOT_INITIALIZED, TTConnection.cxcGetStates(ref states, ref count));

            Assert.True(TTConnection.cxcInitialize(TTConnection.CXC_VERSION_1));
            // Initialized but not connected, GetStates reports CXC_E_NOT_CONNECTED instead.
            Assert.Equal(TTConnection.CXC_E_NOT_CONNECTED, TTConnection.cxcGetStates(ref states, ref count));
            Assert.Equal(42f, states[0].nLast);
            Assert.Equal(9, states[0].cSpan);

            CXC_ACTION_FORMAT[] formats = null;
            Assert.False(TTConnection.cxcGetFormats(ref formats, ref count));
            // Mode and state start away from unknown so that any change by the failing calls would
            // show.
            TTConnection.CXCEX_SESSION_MODE mode = TTConnection.CXCEX_SESSION_MODE.MODE_RECORD;
            TTConnection.CXCEX_SESSION_STATE state = TTConnection.CXCEX_SESSION_STATE.STATE_PAUSED;
            Assert.False(TTConnection.cxcGetSessionMode(ref mode));
            Assert.False(TTConnection.cxcGetSessionState(ref state));
            Assert.Equal(TTConnection.CXCEX_SESSION_MODE.MODE_RECORD, mode);
            Assert.Equal(TTConnection.CXCEX_SESSION_STATE.STATE_PAUSED, state);
        }
    }
}
