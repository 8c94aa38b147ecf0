using System;
using System.Drawing;

namespace MediBalancePro
{
  /// <summary>
  /// One processed sample: Data is the raw point, FilteredData the filter's output (the raw point
  /// again when no filter is set, with FilteredDataPresent false).
  /// </summary>
  public class NewDataEventArgs : EventArgs
  {
    public NewDataEventArgs(int counter, PointF data, PointF filteredData, bool filteredDataPresent)
    {
      Counter = counter;
      Data = data;
      FilteredData = filteredData;
      FilteredDataPresent = filteredDataPresent;
    }

    public int Counter { get; private set; }
    public PointF Data { get; private set; }
    public PointF FilteredData { get; private set; }
    public bool FilteredDataPresent { get; private set; }
  }
}
