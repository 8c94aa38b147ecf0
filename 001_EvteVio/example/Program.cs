using System;
using System.IO;
using System.Threading;
using MediBalancePro;

// Reads the board that MBP_BOARD names for a moment, then the mouse. The log goes to the folder
// given as the first argument, or the current one.
class Program
{
  static void Main(string[] args)
  {
    string logFolder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
    DeviceManager manager = new DeviceManager(true, logFolder, 1000);
    manager.NewData += (sender, data) =>
      Console.WriteLine("{0}: raw {1}, filtered {2}", data.Counter, data.Data, data.FilteredData);

    int errorCode = manager.Connect(IntPtr.Zero);
    Console.WriteLine("Connect: {0}, device present: {1}, bounds: {2}", errorCode, manager.IsDevicePresent, manager.HardwareBounds);
    Thread.Sleep(500);
    Console.WriteLine("Buffered: {0}, Disconnect: {1}", manager.GetNumberOfValuesInBuffer(), manager.Disconnect());

    manager.Interval = 100;
    manager.SwitchToMouseMode();
    Console.WriteLine("Mouse mode, bounds: {0}", manager.HardwareBounds);
    Thread.Sleep(350);
    manager.Dispose();
  }
}
