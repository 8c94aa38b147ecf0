/*
 * Smooths a stream of points with a moving average. Each call enqueues the point, drops the oldest
 * once more than the depth are held, and returns the mean of what remains, so early outputs
 * average fewer samples.
 */
using System.Collections.Generic;
using System.Drawing;

namespace MediBalancePro
{
  /// <summary>
  /// Low pass: the mean of the last depth samples, fewer while it fills.
  /// </summary>
  public class DF_DepthPass : DataFilters
  {
    private readonly int _depth;
    private readonly Queue<PointF> _samples = new Queue<PointF>();

    public DF_DepthPass(int depth)
    {
      _depth = depth;
    }

    public override PointF ProcessData(PointF data)
    {
      lock (_samples)
      {
        _samples.Enqueue(data);
        if (_samples.Count > _depth)
        {
          _samples.Dequeue();
        }

        float sumX = 0, sumY = 0;
        foreach (PointF sample in _samples)
        {
          sumX += sample.X;
          sumY += sample.Y;
        }
        // With depth 2, the inputs (10, 20), (30, 40), (70, 80) give (10, 20), then (20, 30), then
        // (50, 60).
        return new PointF(sumX / _samples.Count, sumY / _samples.Count);
      }
    }
  }
}
