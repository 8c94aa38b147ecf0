using System;

namespace MediBalancePro
{
  public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);

  /// <summary>
  /// One sample of the board in its units, 0..65535 on each axis; 0 in either marks a faulty one.
  /// </summary>
  public class DataRecievedEventArgs : EventArgs
  {
    public DataRecievedEventArgs(int x, int y)
    {
      X = x;
      Y = y;
    }

    public int X { get; private set; }
    public int Y { get; private set; }
  }
}
