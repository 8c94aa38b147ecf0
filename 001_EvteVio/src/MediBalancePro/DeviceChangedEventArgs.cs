using System;

namespace MediBalancePro
{
  /// <summary>
  /// The window message that told of a device change.
  /// </summary>
  public class DeviceChangedEventArgs : EventArgs
  {
    public DeviceChangedEventArgs(int msg, IntPtr lParam, IntPtr wParam)
    {
      Msg = msg;
      LParam = lParam;
      WParam = wParam;
    }

    public int Msg { get; private set; }
    public IntPtr LParam { get; private set; }
    public IntPtr WParam { get; private set; }
  }
}
