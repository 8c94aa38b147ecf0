using System;
using System.Runtime.InteropServices;

namespace MediBalancePro
{
  /// <summary>
  /// The board's native driver. It posts 1125 (device change), 1126 (data time-out) and, without
  /// its own thread, 1128 (data pending) to the window given to Initialize.
  /// </summary>
  public static class MBP_ComPortDll
  {
    private const string DLL_NAME = "MBP_ComPort.dll";

    /// <summary>
    /// Waits up to waitForConnectMs for the board; 0 means no error.
    /// </summary>
    [DllImport(DLL_NAME)]
    public static extern int Initialize(IntPtr windowHandle, int noThread, string logPath, int waitForConnectMs);

    [DllImport(DLL_NAME)]
    public static extern bool IsConnected();

    [DllImport(DLL_NAME)]
    public static extern void Finalize();

    [DllImport(DLL_NAME)]
    public static extern void MessageToDll(int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Takes the board's next sample; false when none is pending.
    /// </summary>
    [DllImport(DLL_NAME)]
    public static extern bool GetData(out int x, out int y);
  }
}
