/*
 * Drives DeviceManager end to end against a board read from a text file. Each test instance gets a
 * fresh temp folder, points MBP_BOARD at board.txt there and builds a manager that logs into that
 * folder; Board appends samples as lines for the manager to pick up. Assertions watch NewData
 * through _received, which the handler fills under a lock because samples arrive on another
 * thread. The tests cover connecting, mirroring and origin shift, buffers, calibration, mouse
 * mode, point normalization, window messages and teardown, and Dispose releases the manager and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MediBalancePro;
using Xunit;

// The board stand-in and the screen's cursor are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MediBalancePro.Tests
{
  public class DeviceManagerTests : IDisposable
  {
    /// <summary>
    /// A fixed window handle passed to Connect and used as the target of the messages Send feeds to
    /// wndproc.
    /// </summary>
    private static readonly IntPtr Window = new IntPtr(1);
    /// <summary>
    /// A Guid-named folder per test instance, so one test's log and board file never mix with
    /// another's.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly string _board;
    private DeviceManager _manager;
    /// <summary>
    /// Filled by the NewData handler on whichever thread delivers samples; WaitForSamples reads it
    /// under the same lock.
    /// </summary>
    private readonly List<NewDataEventArgs> _received = new List<NewDataEventArgs>();

    public DeviceManagerTests()
    {
      Directory.CreateDirectory(_folder);
      _board = Path.Combine(_folder, "board.txt");
      // MBP_BOARD names the file that Board writes; with no file at that path, Connect fails.
      Environment.SetEnvironmentVariable("MBP_BOARD", _board);
      // The 200 is the wait for the board that ConnectWithoutABoardWaitsThenFails times. The true
      // makes samples arrive with no message, unlike the false manager in
      // TimeOutAndPendingDataMessages, where only 1128 delivers them.
      _manager = new DeviceManager(true, _folder, 200);
      _manager.NewData += (sender, args) => { lock (_received) _received.Add(args); };
    }

    public void Dispose()
    {
      _manager.Dispose();
      Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Appends each sample as its own line. Called with no samples it only creates the file, which
    /// is enough for the board to count as present on Connect.
    /// </summary>
    private void Board(params string[] samples)
    {
      File.AppendAllText(_board, string.Join("", Array.ConvertAll(samples, s => s + "\n")));
    }

    private static void WaitFor(Func<bool> condition)
    {
      // Polls the condition for up to 5 seconds and fails the test if it never holds.
      Assert.True(SpinWait.SpinUntil(condition, 5000));
    }

    private void WaitForSamples(int count)
    {
      WaitFor(() => { lock (_received) return _received.Count >= count; });
    }

    private bool Send(int msg)
    {
      // Wraps msg in a message to Window with zero parameters and returns what wndproc reports for
      // it.
      return _manager.wndproc(Message.Create(Window, msg, IntPtr.Zero, IntPtr.Zero));
    }

    [Fact]
    public void WritesItsStartToTheLogInTheFolder()
    {
      // FileShare.ReadWrite lets the open succeed even while the live manager may still hold the
      // log open for writing.
      using (var log = new StreamReader(new FileStream(Path.Combine(_folder, "mbpDllCs.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
      {
        string text = log.ReadToEnd();
        Assert.Contains("Program Start", text);
        Assert.Contains("Version 1.9.1.1", text);
      }
    }

    [Fact]
    public void ConnectsToThePresentBoard()
    {
      // An empty board file is enough for Connect to return 0; the bounds then span 0..65535 on
      // each axis.
      Board();
      Assert.Equal(0, _manager.Connect(Window));
      Assert.True(_manager.IsDevicePresent);
      Assert.Equal(new Rectangle(0, 0, 65535, 65535), _manager.HardwareBounds);
    }

    [Fact]
    public void ConnectWithoutABoardWaitsThenFails()
    {
      Stopwatch watch = Stopwatch.StartNew();
      Assert.NotEqual(0, _manager.Connect(Window));
      // The manager was built with a 200 ms wait, so the failure should come after about that long
      // and not much later.
      Assert.InRange(watch.ElapsedMilliseconds, 180, 2000);
      Assert.False(_manager.IsDevicePresent);

      // no device object reads the board that comes later
      Board("100 200");
      Thread.Sleep(100);
      Assert.Empty(_received);
    }

    [Fact]
    public void SamplesAreMirroredShiftedFilteredAndBuffered()
    {
      Board();
      // With the 2 given here, each buffer holds two values after three samples, as the counts
      // below show.
      _manager.Connect(Window, 2);
      // The origin sits 35 above the centre 32767.5 in x and 65 below it in y, so mirrored points
      // shift by -35 in x and +65 in y: "100 200" mirrors to (65435, 65335) and becomes (65400,
      // 65400).
      _manager.Origin = new PointF(32767.5f + 35, 32767.5f - 65);
      // The samples with a 0 in either axis are faulty and never reach NewData, so the third event
      // is "500 600": mirrored to (65035, 64935), then shifted to (65000, 65000).
      Board("100 200", "0 5", "7 0", "300 400", "500 600");
      WaitForSamples(3);

      NewDataEventArgs first = _received[0], last = _received[2];
      Assert.Equal(new PointF(65400, 65400), first.Data);
      Assert.Equal(new PointF(65000, 65000), last.Data);
      // The filtered value is the mean of the three kept samples: (65400 + 65200 + 65000) / 3 =
      // 65200.
      Assert.Equal(new PointF(65200, 65200), last.FilteredData);
      Assert.True(last.FilteredDataPresent);
      Assert.Equal(2, _manager.GetNumberOfValuesInBuffer());
      Assert.Equal(2, _manager.GetNumberOfFilteredValuesInBuffer());
    }

    [Fact]
    public void MirroringFollowsTheAxisSwitches()
    {
      Board();
      _manager.Connect(Window);
      // With x mirroring off, "100 200" keeps its x and mirrors only y: 65535 - 200 = 65335.
      _manager.DoMirrorXAxis = false;
      Board("100 200");
      WaitForSamples(1);
      Assert.Equal(new PointF(100, 65335), _received[0].Data);
    }

    [Fact]
    public void BuffersGiveTheNewestTheOldestAndAll()
    {
      // Before any sample arrives, the current values are NaN, not zero.
      Assert.True(float.IsNaN(_manager.GetCurrentValueInBuffer().X));
      Assert.True(float.IsNaN(_manager.GetCurrentFilteredValueInBuffer().Y));
      Board();
      _manager.Connect(Window);
      // These mirror to 100, 200 and 300 on both axes; the filter's running mean gives 100, 150
      // and 200.
      Board("65435 65435", "65335 65335", "65235 65235");
      WaitForSamples(3);

      // The current getters peek at the newest value without removing it. The other getters take
      // values oldest first and remove them, which is why GetAllValuesInBuffer then yields only
      // 200 and 300 and the counts drop to zero.
      Assert.Equal(new PointF(300, 300), _manager.GetCurrentValueInBuffer());
      Assert.Equal(new PointF(200, 200), _manager.GetCurrentFilteredValueInBuffer());
      Assert.Equal(new[] { new PointF(100, 100) }, _manager.GetValuesInBuffer(1));
      Assert.Equal(new[] { new PointF(100, 100), new PointF(150, 150) }, _manager.GetFilteredValuesInBuffer(2));
      Assert.Equal(new[] { new PointF(200, 200), new PointF(300, 300) }, _manager.GetAllValuesInBuffer());
      Assert.Equal(new[] { new PointF(200, 200) }, _manager.GetAllFilteredValuesInBuffer());
      Assert.Equal(0, _manager.GetNumberOfValuesInBuffer());
      Assert.Empty(_manager.GetFilteredValuesInBuffer(5));
    }

    [Fact]
    public void CalibrationAveragesTheNext601SamplesIntoTheOrigin()
    {
      Board();
      _manager.Connect(Window);
      var steps = new List<CalibratingEventArgs>();
      _manager.Calibrating += (sender, args) => { lock (steps) steps.Add(args); };
      _manager.Origin = new PointF(0, 0);
      // Starting calibration puts the origin back at the centre, so the calibration samples arrive
      // unshifted.
      _manager.startCalibrate(true);
      Assert.True(_manager.IsCalibrating);
      Assert.Equal(new PointF(32767.5f, 32767.5f), _manager.Origin);

      // mirrored: (100, 500), then (200, 600) and (0, 400) in equal numbers
      Board(Repeat("65435 65035", 301));
      // After 301 of 600 steps, CalibrationPercentage is 301 * 100 / 600 = 50.17, and the board is
      // not yet calibrated.
      WaitFor(() => { lock (steps) return steps.Count == 301; });
      Assert.Equal(301 / 6.0, _manager.CalibrationPercentage, 6);
      Assert.False(_manager.IsCalibrated);
      Board(Repeat("65335 64935", 150));
      Board(Repeat("65535 65135", 150));
      // Calibration took 301 + 150 + 150 = 601 samples; this 602nd one is the first shifted by the
      // new origin.
      Board("65435 65035");
      WaitForSamples(602);

      Assert.Equal(601, steps.Count);
      // Steps run from 1 to 601 against a MaxStep of 600, so the last event reports one past
      // MaxStep.
      Assert.Equal(new[] { 600, 601 }, new[] { steps[599].Step, steps[600].Step });
      Assert.Equal(600, steps[600].MaxStep);
      Assert.True(_manager.IsCalibrated);
      Assert.True(_manager.IsOriginCalibrated);
      Assert.False(_manager.IsCalibrating);
      Assert.Equal(100, _manager.CalibrationPercentage);
      // The origin is the mean of the 601 samples: x = (301*100 + 150*200 + 150*0) / 601 = 100 and
      // y = (301*500 + 150*600 + 150*400) / 601 = 500.
      Assert.Equal(100, _manager.Origin.X, 1);
      Assert.Equal(500, _manager.Origin.Y, 1);
      // the calibration samples are dismissed; the next one lands on the centre
      PointF[] left = _manager.GetAllValuesInBuffer();
      Assert.Single(left);
      // The sample (100, 500), shifted by an origin at (100, 500), lands on 32767.5 on each axis.
      Assert.Equal(32767.5, left[0].X, 1);
      Assert.Equal(32767.5, left[0].Y, 1);
    }

    [Fact]
    public void MouseModeSamplesTheCursorUntilDisposed()
    {
      // The cursor position is what mouse mode reports as each sample.
      Cursor.Position = new Point(120, 45);
      Assert.True(_manager.SwitchToMouseMode());
      _manager.Interval = 10;
      WaitForSamples(3);
      // zoom and sysCal don't apply to the mouse
      Assert.Equal(new PointF(0.25f, 0.2f), _manager.normalizePoint(new PointF(250, 100), 3, new Rectangle(0, 0, 1000, 500), 2));
      // The count is read 20 ms after Dispose, letting a sample already under way land first, and
      // again 50 ms later; equal counts show the sampling stopped.
      _manager.Dispose();
      Thread.Sleep(20);
      int count;
      lock (_received) count = _received.Count;
      Thread.Sleep(50);
      Assert.Equal(count, _received.Count);

      // In mouse mode the hardware bounds are the primary screen's.
      Assert.Equal(Screen.PrimaryScreen.Bounds, _manager.HardwareBounds);
      Assert.Equal(new PointF(120, 45), _received[2].Data);
      Assert.Equal(new PointF(120, 45), _received[2].FilteredData);
      Assert.True(_manager.GetNumberOfValuesInBuffer() >= 3);
    }

    [Fact]
    public void NormalizePointZoomsAroundTheCentreAndScalesBySysCal()
    {
      var bounds = new Rectangle(0, 0, 1000, 500);
      // Zoom works around the normalized centre 0.5: 600 / 1000 and 300 / 500 both give 0.6, which
      // becomes 0.5 + (0.6 - 0.5) * 2 = 0.7.
      Assert.Equal(new PointF(0.7f, 0.7f), _manager.normalizePoint(new PointF(600, 300), 2, bounds));
      // The fourth argument scales the zoomed value: 0.7 * 1.5 = 1.05.
      Assert.Equal(1.05f, _manager.normalizePoint(new PointF(600, 300), 2, bounds, 1.5f).X, 5);

      // Only the entries from index 2 on are set to SysCalMean; with 99 in the first two,
      // calcSysCal still gives 1.
      float[] svList = { 99, 99, 0, 0, 0, 0, 0, 0, 0, 0 };
      for (int i = 2; i < 10; i++) svList[i] = DeviceManager.SysCalMean;
      Assert.Equal(1, DeviceManager.calcSysCal(svList), 5);
      // Raising one entry to nine times the mean moves the result to 1.274.
      svList[2] = 9 * DeviceManager.SysCalMean;
      Assert.Equal(1.274f, DeviceManager.calcSysCal(svList), 5);
    }

    [Fact]
    public void DeviceChangeMessagesConnectAndDisconnectTheBoard()
    {
      var events = new List<string>();
      _manager.DeviceArrived += (sender, args) => events.Add("arrived " + ((DeviceChangedEventArgs)args).Msg);
      _manager.DeviceRemoved += (sender, args) => events.Add("removed");
      Board();
      // The first 1125 returns false and raises nothing; only the second reports an arrival, with
      // the message number in its args.
      Assert.False(Send(1125));
      Assert.Empty(events);
      Assert.False(Send(1125));
      Assert.Equal(new[] { "arrived 1125" }, events);
      Board("100 200");
      WaitForSamples(1);

      // Deleting the file and sending 1125 reports the removal, after which newly written samples
      // are not read.
      File.Delete(_board);
      Send(1125);
      Assert.Equal("removed", events[1]);
      Board("300 400");
      Thread.Sleep(100);
      Assert.Single(_received);

      // plugged back in
      Send(1125);
      // The next 1125 reconnects, and the "300 400" written while the board was removed is read,
      // making two samples.
      Assert.Equal("arrived 1125", events[2]);
      WaitForSamples(2);
    }

    [Fact]
    public void TimeOutAndPendingDataMessages()
    {
      Board();
      // The replacement manager is built with false and no folder, so samples now wait for a 1128
      // message.
      _manager.Dispose();
      _manager = new DeviceManager(false, 200);
      _manager.NewData += (sender, args) => { lock (_received) _received.Add(args); };
      _manager.Connect(Window);
      int timeOuts = 0;
      _manager.DataTimeOut += (sender, args) => timeOuts++;

      // 1126 is reported as handled and raises DataTimeOut once; 1127 is reported as handled too.
      Assert.True(Send(1126));
      Assert.Equal(1, timeOuts);
      Assert.True(Send(1127));
      Board("100 200", "300 400");
      Thread.Sleep(50);
      // Without the reading thread, written samples stay undelivered until 1128, which delivers
      // both pending ones and returns false.
      Assert.Empty(_received);
      Assert.False(Send(1128));
      Assert.Equal(2, _received.Count);
      // WM_DEVICECHANGE itself returns false here.
      Assert.False(Send(EvteVio.Win32Usb.WM_DEVICECHANGE));
    }

    [Fact]
    public void DisconnectAndDisposeReleaseTheBoard()
    {
      Board();
      _manager.Connect(Window);
      Board("100 200");
      WaitForSamples(1);
      // Disconnect succeeds, clears both buffers and stops further reading.
      Assert.True(_manager.Disconnect());
      Assert.Equal(0, _manager.GetNumberOfValuesInBuffer());
      Assert.Equal(0, _manager.GetNumberOfFilteredValuesInBuffer());
      Board("300 400");
      Thread.Sleep(100);
      Assert.Single(_received);

      // a new connection reads the board from its start
      _manager.Connect(Window);
      // Reconnecting rereads the file from its start, so "100 200" comes again along with "300
      // 400", three events in all.
      WaitForSamples(3);
      // After Dispose, the added "500 600" is never delivered.
      _manager.Dispose();
      Board("500 600");
      Thread.Sleep(100);
      Assert.Equal(3, _received.Count);
    }

    [Fact]
    public void DepthPassAveragesTheLastDepthSamples()
    {
      var filter = new DF_DepthPass(2);
      Assert.Equal(new PointF(10, 20), filter.ProcessData(new PointF(10, 20)));
      // A Point converts implicitly to PointF. With depth 2, this third call drops (10, 20) and
      // averages (30, 40) with (70, 80).
      Assert.Equal(new PointF(20, 30), filter.ProcessData(new Point(30, 40)));
      Assert.Equal(new PointF(50, 60), filter.ProcessData(new PointF(70, 80)));
    }

    /// <summary>
    /// Builds count copies of one sample line to pass as Board's params array.
    /// </summary>
    private static string[] Repeat(string sample, int count)
    {
      string[] samples = new string[count];
      for (int i = 0; i < count; i++) samples[i] = sample;
      return samples;
    }
  }
}
