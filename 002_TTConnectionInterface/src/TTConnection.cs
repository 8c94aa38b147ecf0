/*
 * Wraps the native ConnectionClient.dll through P/Invoke, exposing some exports directly and
 * hiding others behind managed wrappers. cxcGetStates and cxcGetFormats make sure the caller's
 * array has an object in each needed slot, hand a static byte buffer to the native export, then
 * decode fixed-size records from it at fixed offsets. The session wrappers cast the returned int
 * to an enum only when the call succeeds.
 */
using System;
using System.Runtime.InteropServices;

namespace TTConnectionInterface
{
    public class TTConnection
    {
        private const string DLL_NAME = "ConnectionClient.dll";

        #region Constants

        public const int CXC_S_PENDING = 0;

        public const int CXC_E_ERROR = -1;
        public const int CXC_E_NOT_INITIALIZED = -2;
        public const int CXC_E_NOT_CONNECTED = -3;
        public const int CXC_E_SESS_IN_PROGRESS = -4;
        public const int CXC_E_CONNECTION_LOST = -5;
        public const int CXC_E_SESS_PAUSED = -6;
        public const int CXC_E_SESS_NOT_RUNNING = -6;
        /// <summary>
        /// Each flag is a distinct single bit, so flags can be combined with OR and tested with
        /// AND; for example, GOT_NEW_STATE combined with GOT_FORMAT gives 0x5.
        /// </summary>
        public const int CXC_GOT_NEW_STATE = 0x00000001;
        public const int CXC_GOT_CLIENTID = 0x00000002;
        public const int CXC_GOT_FORMAT = 0x00000004;
        public const int CXC_GOT_START = 0x00000080;
        public const int CXC_GOT_RESUME = 0x00000100;
        public const int CXC_GOT_SESSION_STATE = 0x00000200;
        public const int CXC_GOT_SESSION_MODE = 0x00000400;

        public enum CXCEX_SESSION_MODE
        {
            MODE_UNKNOWN = 0,
            MODE_RECORD = 1,
            MODE_REPLAY = 2,
        }

        public enum CXCEX_SESSION_STATE
        {
            STATE_UNKNOWN = 0,
            STATE_RUNNING = 1,
            STATE_PAUSED = 2,
            STATE_STOPPED = 3,
            STATE_FROZEN = 4,
        }

        private const int m_BufferSize = 4096;

        public const int CXC_VERSION_1 = 0x00000100;
        public const int CXC_VERSION_2 = 0x00000200;

        #endregion

        /// <summary>
        /// At 16 bytes per state record, 4096 bytes hold 256 states; cxcGetStates replaces this
        /// buffer with a larger one when asked for more.
        /// </summary>
        static private byte[] stateBuffer = new byte[m_BufferSize];
        /// <summary>
        /// At 28 bytes per record, 4096 bytes hold 146 formats; a call that asks for more grows it.
        /// </summary>
        static private byte[] formatBuffer = new byte[m_BufferSize];

        #region DLL Imports

        /// <summary>
        /// Entry points use decorated stdcall names, where the number after @ is the byte size of
        /// the arguments, so a signature change needs a matching suffix.
        /// </summary>
        [DllImport(DLL_NAME, SetLastError = true, EntryPoint = "_cxcInitialize@4")]
        public static extern bool cxcInitialize(int version);
        
        [DllImport(DLL_NAME, SetLastError = true, EntryPoint = "_cxcConnectW@4")]
        public static extern bool cxcConnect([MarshalAs(UnmanagedType.BStr)]String serverAddress);

        [DllImport(DLL_NAME, SetLastError = true, EntryPoint = "_cxcGetStates@12")]
        private static extern int _cxcGetStates(byte[] states, ref int iNumStates, int iStartFrom);

        [DllImport(DLL_NAME, SetLastError = true, EntryPoint = "_cxcGetFormats@12")]
        private static extern bool _cxcGetFormats(byte[] formats, ref int iNumFormats, int iStartFrom);

        [DllImport(DLL_NAME, SetLastError = true, EntryPoint = "_cxcDisconnect@0")]
        public static extern void cxcDisconnect();

        [DllImport(DLL_NAME, SetLastError = true, EntryPoint = "_cxcTerminate@0")]
        public static extern void cxcTerminate();

        [DllImport(DLL_NAME, SetLastError = true, EntryPoint = "_cxcGetClientId@4")]
        public static extern bool cxcGetClientId(ref int nClientID);

        [DllImport(DLL_NAME, SetLastError = true, EntryPoint = "_cxcSetPort@4")]
        public static extern bool cxcSetPort(int nPort);

        [DllImport(DLL_NAME, SetLastError = true, EntryPoint = "_cxcGetSessionMode@4")]
        private static extern bool _cxcGetSessionMode(ref int nSessionMode);

        [DllImport(DLL_NAME, SetLastError = true, EntryPoint = "_cxcGetSessionState@4")]
        private static extern bool _cxcGetSessionState(ref int nSessionState);

        #endregion

        #region Complex return type extractors

        /// <summary>
        /// Reuses the caller's array and objects when the array is long enough, and otherwise
        /// replaces it through ref, so that iNumStates non-null entries exist before filling. The
        /// int result is passed straight through from the native call.
        /// </summary>
        static public int cxcGetStates(ref CXC_ACTION_STATE[] states, ref int iNumStates)
        {
            if (states == null || states.Length < iNumStates)
            {
                states = new CXC_ACTION_STATE[iNumStates];
                for (int i = 0; i < iNumStates; i++)
                {
                    states[i] = new CXC_ACTION_STATE();
                }
            }
            else
            {
                for (int i = 0; i < iNumStates; i++)
                {
                    if (states[i] == null)
                    {
                        states[i] = new CXC_ACTION_STATE();
                    }
                }
            }

            // A request for 300 states needs 4800 bytes, which is more than the 4096 default, so a
            // new buffer replaces the old one and is kept for later calls; the buffer never
            // shrinks.
            if (stateBuffer.Length < iNumStates * 16)
            {
                stateBuffer = new byte[iNumStates * 16];
            }
            int ret = _cxcGetStates(stateBuffer, ref iNumStates, 0);

            // Zero and negative results, such as CXC_E_NOT_CONNECTED, return before decoding. The
            // loop below uses whatever count the native call left in iNumStates.
            if (ret <= 0)
            {
                return ret;
            }

            for (int i = 0; i < iNumStates; i++)
            {
                // Record i starts at byte i*16. nLast, nMin and nMax are floats at offsets 0, 4
                // and 8, and cSpan is an int at offset 12; record 2, for instance, spans bytes 32
                // to 47.
                states[i].nLast = BitConverter.ToSingle(stateBuffer, i * 16);
                states[i].nMin = BitConverter.ToSingle(stateBuffer, i * 16 + 4);
                states[i].nMax = BitConverter.ToSingle(stateBuffer, i * 16 + 8);
                states[i].cSpan = BitConverter.ToInt32(stateBuffer, i * 16 + 12);
            }
            return ret;
        }

        /// <summary>
        /// Handles the array the same way as cxcGetStates, but with 28-byte records and a bool
        /// result. On false, the array is still sized and filled with objects, but nothing is
        /// decoded.
        /// </summary>
        static public bool cxcGetFormats(ref CXC_ACTION_FORMAT[] formats, ref int iNumFormats)
        {
            if (formats == null || formats.Length < iNumFormats)
            {
                formats = new CXC_ACTION_FORMAT[iNumFormats];
                for (int i = 0; i < iNumFormats; i++)
                {
                    formats[i] = new CXC_ACTION_FORMAT();
                }
            }
            else
            {
                for (int i = 0; i < iNumFormats; i++)
                {
                    if (formats[i] == null)
                    {
                        formats[i] = new CXC_ACTION_FORMAT();
                    }
                }
            }

            if (formatBuffer.Length < iNumFormats * 28)
            {
                formatBuffer = new byte[iNumFormats * 28];
            }
            bool bRet = _cxcGetFormats(formatBuffer, ref iNumFormats, 0);

            if (bRet)
            {

                for (int i = 0; i < iNumFormats; i++)
                {
                    // Record i begins at i*28; for i = 3 that is byte 84, so MaskValid is read at
                    // 84, EType at 92 and NThreshold2 at 108.
                    formats[i].MaskValid = BitConverter.ToInt32(formatBuffer,i *28 );
                    formats[i].MaskChanged = BitConverter.ToInt32(formatBuffer, i *28 + 4);
                    formats[i].EType = (CXC_ACTION_FORMAT.CXC_FORMAT)BitConverter.ToInt32(formatBuffer, i * 28 + 8);
                    formats[i].NScaleMin = BitConverter.ToSingle(formatBuffer, i * 28 + 12);
                    formats[i].NScaleMax = BitConverter.ToSingle(formatBuffer, i * 28 + 16);
                    formats[i].NThreshold1 = BitConverter.ToSingle(formatBuffer, i * 28 + 20);
                    formats[i].NThreshold2 = BitConverter.ToSingle(formatBuffer, i * 28 + 24);
                }
            }

            return bRet;
        }

        /// <summary>
        /// On failure, enumMode keeps the value the caller passed in. On success, the raw int is
        /// cast, so 2 becomes MODE_REPLAY and an unlisted value is kept as a bare number.
        /// </summary>
        static public bool cxcGetSessionMode(ref CXCEX_SESSION_MODE enumMode)
        {
            int nMode = 0;
            bool bRet = _cxcGetSessionMode(ref nMode);

            if (bRet == false)
            {
                return false;
            }

            enumMode = (CXCEX_SESSION_MODE)(nMode);

            return true;
        }

        /// <summary>
        /// Follows the same pattern: a native 4 becomes STATE_FROZEN, and a failed call returns
        /// false without changing enumState.
        /// </summary>
        static public bool cxcGetSessionState(ref CXCEX_SESSION_STATE enumState)
        {
            int nState = 0;
            bool bRet = _cxcGetSessionState(ref nState);

            if (bRet == false)
            {
                return false;
            }

            enumState = (CXCEX_SESSION_STATE)(nState);

            return true;
        }

        #endregion
    }
}
