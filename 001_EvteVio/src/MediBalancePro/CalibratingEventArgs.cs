/*
 * Carries calibration progress: Step numbers the calibration sample just taken, MaxStep the count
 * calibration aims for.
 */
using System;

namespace MediBalancePro
{
  public class CalibratingEventArgs : EventArgs
  {
    public CalibratingEventArgs(int step, int maxStep)
    {
      Step = step;
      MaxStep = maxStep;
    }

    public int Step { get; private set; }
    public int MaxStep { get; private set; }
  }
}
