using System.Drawing;

namespace MediBalancePro
{
  /// <summary>
  /// A filter over the stream of samples: each sample goes in, the filtered sample comes out.
  /// </summary>
  public abstract class DataFilters
  {
    public abstract PointF ProcessData(PointF data);
  }
}
