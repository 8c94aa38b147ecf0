using System;
using System.Threading;

namespace MediBalancePro
{
  /// <summary>
  /// Reads the board's samples from the driver and raises DataRecieved for each. With a thread it
  /// delivers them as they come until disposed; without one, InvokeDataReceived delivers what is
  /// pending.
  /// </summary>
  public class MBP_ComPortDevice : IDisposable
  {
    // how long the reading thread waits when no sample is pending
    private const int PollIntervalMs = 1;

    private Thread _readThread;
    private volatile bool _reading;

    public event DataRecievedEventHandler DataRecieved;

    public MBP_ComPortDevice(bool useThread)
    {
      if (useThread)
      {
        _reading = true;
        _readThread = new Thread(Read);
        _readThread.Name = "MBP_ComPortDevice::_readThread";
        _readThread.IsBackground = true;
        _readThread.Start();
      }
    }

    private void Read()
    {
      while (_reading)
      {
        if (!deliverNext())
        {
          Thread.Sleep(PollIntervalMs);
        }
      }
    }

    // Samples stay with the driver until a handler is attached: the thread starts before the
    // owner can subscribe.
    private bool deliverNext()
    {
      int x, y;
      DataRecievedEventHandler handler = DataRecieved;
      if (handler == null || !MBP_ComPortDll.GetData(out x, out y))
      {
        return false;
      }
      handler(this, new DataRecievedEventArgs(x, y));
      return true;
    }

    public void InvokeDataReceived()
    {
      while (deliverNext())
      {
      }
    }

    public void Dispose()
    {
      _reading = false;
      // the reading thread itself may dispose the device from a DataRecieved handler
      if (_readThread != null && _readThread != Thread.CurrentThread)
      {
        _readThread.Join();
      }
      _readThread = null;
    }
  }
}
