/*
 * Checks that a removal notice reaches every subscriber. An EvteVio.COMDevice is found and built
 * by reflection, two handlers join OnDeviceRemoved, and the non-public HandleDeviceRemoved is
 * called; the countdown of two must finish within five seconds.
 */
using System;
using System.Reflection;
using System.Threading;
using Xunit;

namespace MediBalancePro.Tests
{
  public class COMDeviceTests
  {
    [Fact]
    public void EveryRemovalHandlerHearsOfTheRemoval()
    {
      Type type = typeof(EvteVio.Win32Usb).Assembly.GetType("EvteVio.COMDevice");
      object device = Activator.CreateInstance(type);
      var heard = new CountdownEvent(2);
      EventInfo removed = type.GetEvent("OnDeviceRemoved");
      removed.AddEventHandler(device, new EventHandler((sender, args) => heard.Signal()));
      removed.AddEventHandler(device, new EventHandler((sender, args) => heard.Signal()));

      type.GetMethod("HandleDeviceRemoved", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(device, null);

      Assert.True(heard.Wait(5000));
    }
  }
}
