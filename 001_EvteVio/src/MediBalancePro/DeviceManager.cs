/*
 * Collects two-dimensional position samples either from the board, reached through MBP_ComPortDll
 * and an MBP_ComPortDevice, or from the mouse cursor on a timer, and hands them to callers.
 * Hardware samples pass through pointRecalculation, optional axis mirroring and an origin shift.
 * Each sample then goes through the optional DataFilter and is appended to a raw and a filtered
 * linked list, each capped at _bufferLength and guarded by its own lock, before NewData is raised.
 * Callers either peek at or drain these lists through the Get* methods. Connect must run first
 * with a window handle, and the host window must pass its messages to wndproc so that device
 * arrival, removal and unthreaded data delivery work. Calibration subscribes to NewData and
 * averages a fixed number of samples into Origin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;


namespace MediBalancePro
{
 
  /// <summary>
  /// Owns the device object, the mouse-mode timer, both sample buffers and an optional trace file,
  /// all released by Dispose.
  /// </summary>
  public class DeviceManager: IDisposable
  {
    //log的层数
    private const int _logLevel = 1;
	
	/// <summary>
	/// Written to the trace output by the constructor.
	/// </summary>
	public String Version { get { return "1.9.1.1"; } }
    
	//The system correction mean value
	public const float SysCalMean = 10.737353f;
		
	/// <summary>
	/// Sample count for one calibration run. calibOrigin tests the counter before incrementing it,
	/// so the run ends on the 601st sample and Origin is the mean of 601 samples.
	/// </summary>
	private const int MaxStepData = 600;

	/// <summary>
	/// NewData is raised by every data path after both buffers are updated. Calibrating is raised
	/// by calibOrigin once for each sample it counts.
	/// </summary>
	public delegate void NewDataEventHandler(object sender, NewDataEventArgs args);
	public event NewDataEventHandler NewData;
    public delegate void CalibratingEventHandler(object sender, CalibratingEventArgs args);
	public event CalibratingEventHandler Calibrating;
	
	// this is the timer used by the mouse mode simulation
    public System.Timers.Timer _timerReading;

    // this is the 'real' interval of the fake timer
    public double _interval;
	
	/// <summary>
	/// Backing field for IsCalibrated. It is written only through that property's private setter.
	/// </summary>
	private bool _isCalibrated;
	
    // Mouse mode members
    public PointF _humanOrigin;
	
	//The rectangle of the human space
    public Rectangle _humanBounds;
    
    /// <summary>
    /// Changed only through setUseMouseMode, which also starts or stops the timer and attaches or
    /// detaches the device.
    /// </summary>
    private bool _useMouseMode;
	
	//_mirror indicates that  on Mirror mode
	public bool _mirrorX;
	/// <summary>
	/// Both flags default to true. They are applied only to hardware samples, never to mouse-mode
	/// samples.
	/// </summary>
	public bool _mirrorY;

    // USB Device connection
    private MBP_ComPortDevice _mbpComDevice;
    /// <summary>
    /// Passed to Initialize and RegisterForUsbEvents. Connect sets it, and Disconnect and
    /// SwitchToMouseMode reset it to zero.
    /// </summary>
    private IntPtr _windowHandle;
    /// <summary>
    /// Handle returned by RegisterForUsbEvents and handed back to UnregisterForUsbEvents.
    /// </summary>
    private IntPtr _usbEventHandle = IntPtr.Zero;
    
    // GUID needed for looking for changes in USB devices
    private Guid UsbDevicesGuid = new Guid("a5dcbf10-6530-11d2-901f-00c04fb951ed");

    // the data store
    private LinkedList<PointF> _dataBuffer;
    /// <summary>
    /// Receives DataFilter output. It stays empty while DataFilter is null.
    /// </summary>
    private LinkedList<PointF> _filteredDataBuffer;
    /// <summary>
    /// One cap shared by both buffers. The constructor sets 10000, and Connect replaces it with
    /// maxBufferSize.
    /// </summary>
    private int _bufferLength;
    /// <summary>
    /// When false, Connect asks the dll not to use a thread, and samples are pulled through message
    /// 1128 in wndproc.
    /// </summary>
    public bool _useThread;
    private string _logFilePath;
    /// <summary>
    /// Non-null only when a log path was given. Dispose removes it from the global Trace.Listeners.
    /// </summary>
    private TextWriterTraceListener _traceDumpListener;

    // buffer for threads
    private Object _bufferAccessLocker = new Object();
    /// <summary>
    /// Separate lock for the filtered list. Each method takes at most one of the two buffer locks
    /// at a time.
    /// </summary>
    private Object _filteredBufferAccessLocker = new Object();

    /// <summary>
    /// Passed to MBP_ComPortDll.Initialize as its connect wait time.
    /// </summary>
    private int _waitForConnectTimeInMilliseconds = 5000;


	
    /// <summary>
    /// The shorter constructors forward to the full one, using a null log path (no trace file) and
    /// 5000 ms where those are not given.
    /// </summary>
    public DeviceManager(bool useThread): this(useThread, null, 5000)
    {
    }
    public DeviceManager(bool useThread, int waitForConnectTimeInMilliseconds): this(useThread, null, waitForConnectTimeInMilliseconds)
    {
    }
    public DeviceManager(bool useThread, string logFilePath): this(useThread, logFilePath, 5000)
    {
    }

    public DeviceManager(bool useThread, string logFilePath, int waitForConnectTimeInMilliseconds)
    {
    
      _waitForConnectTimeInMilliseconds = waitForConnectTimeInMilliseconds;

      // With a log path, trace output is appended to mbpDllCs.log inside that folder.
      if(logFilePath != null)
      {
        _logFilePath = logFilePath;

        // Initialize and set the logging level

        TraceSwitch traceSwitch = new TraceSwitch("TraceSwitch", "Switches trace levels");
        traceSwitch.Level = TraceLevel.Warning;

        // Append keeps earlier runs in the file. FileShare.ReadWrite lets other readers open it
        // while it is being written.
        FileStream traceDumpFile = new FileStream(logFilePath + "\\mbpDllCs.log", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        _traceDumpListener = new TextWriterTraceListener(traceDumpFile, "tracer");
        Trace.AutoFlush = true;
        // The listener is process-wide, so every Trace call in the process is written to this file
        // until Dispose removes it.
        Trace.Listeners.Add(_traceDumpListener);
      }
      Trace.Write("\r\n*********************************************************************************\r\n");
      Trace.WriteLine(string.Format("{0}: Program Start", System.DateTime.Now));

      Version assVers = Assembly.GetExecutingAssembly().GetName().Version;  
      // Build is read as a day count and Revision as two-second units, both counted from the base
      // date in the code.
      DateTime compileDateTime = new DateTime(2000,1,1).AddDays(assVers.Build).AddSeconds(assVers.Revision*2);
      Trace.WriteLine(string.Format("{0} MBPDLL.DeviceManager() 100 : build:{1}, build date:{2}", System.DateTime.Now, assVers, compileDateTime));
      Trace.WriteLine(string.Format("{0} MBPDLL.DeviceManager() 101 : Version {1}", System.DateTime.Now, Version));
    
      // initialize members
      _interval = 5;

		// initialize the timer engine used by the mouse mode simulation
		_timerReading = new System.Timers.Timer(_interval);
		// AutoReset makes the timer fire repeatedly. It is started only when mouse mode is
		// switched on.
		_timerReading.AutoReset = true;
		_timerReading.Elapsed += new System.Timers.ElapsedEventHandler(_timerReading_Elapsed);

      _humanOrigin = new PointF();
      // Stays empty until a mode sets it: 65535 by 65535 when a device is attached, or the primary
      // screen bounds in mouse mode.
      HardwareBounds = new Rectangle();
      _humanBounds = new Rectangle();

      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager() 110", System.DateTime.Now));

      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager() 120", System.DateTime.Now));

      _useThread = useThread;
		_mirrorX = _mirrorY = true;
      // A filter is present by default, so the filtered buffer fills unless a caller sets
      // DataFilter to null.
      DataFilter = new DF_DepthPass(20);
      _windowHandle = IntPtr.Zero;
      _dataBuffer = new LinkedList<PointF>();
      _filteredDataBuffer = new LinkedList<PointF>();
      _bufferLength = 10000;
      // 32767.5 is the middle of 0..65535. At this Origin the shift in the hardware handler is
      // zero until calibration moves it.
      Origin = new PointF(32767.5f, 32767.5f);
      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager() 999", System.DateTime.Now));
	}
	
   ~DeviceManager()
   {
    }

    /// <summary>
    /// Peeks at the newest raw sample without removing it. Returns (NaN, NaN) when the buffer is
    /// empty.
    /// </summary>
    public PointF GetCurrentValueInBuffer()
    {
      PointF lastEntry;
      lock (_bufferAccessLocker)
      {
        if (_dataBuffer.Count > 0)
        {
          lastEntry = _dataBuffer.Last.Value;
        }
        else
        {
          lastEntry = new PointF(float.NaN, float.NaN);
        }
      }
      return lastEntry;
    }

    /// <summary>
    /// Filtered counterpart of GetCurrentValueInBuffer, with the same (NaN, NaN) result on empty.
    /// </summary>
    public PointF GetCurrentFilteredValueInBuffer()
    {
      PointF lastEntry;

      lock (_filteredBufferAccessLocker)
      {
        if (_filteredDataBuffer.Count > 0)
        {
          lastEntry = _filteredDataBuffer.Last.Value;
        }
        else
        {
          lastEntry = new PointF(float.NaN, float.NaN);
        }
      }
      return lastEntry;
    }

    /// <summary>
    /// Drains the whole raw buffer oldest first and leaves it empty. With no samples it returns an
    /// empty array, never null.
    /// </summary>
    public PointF[] GetAllValuesInBuffer()
    {
      PointF[] returnArray = null;
      lock (_bufferAccessLocker)
      {
        returnArray = new PointF[_dataBuffer.Count];

        int count = 0;
        foreach (PointF data in _dataBuffer)
        {
          returnArray[count++] = data;
        }
        _dataBuffer.Clear();
      }
      return returnArray;
    }

    /// <summary>
    /// Drains the whole filtered buffer oldest first under its own lock.
    /// </summary>
    public PointF[] GetAllFilteredValuesInBuffer()
    {
      PointF[] returnArray = null;
      lock (_filteredBufferAccessLocker)
      {
        returnArray = new PointF[_filteredDataBuffer.Count];

        int count = 0;
        foreach (PointF data in _filteredDataBuffer)
        {
          returnArray[count++] = data;
        }
        _filteredDataBuffer.Clear();
      }
      return returnArray;
    }

    /// <summary>
    /// Removes and returns up to nbOfValues of the oldest filtered samples. For example, 3 buffered
    /// and 5 requested returns 3 and empties the buffer, while a request of 0 returns an empty
    /// array.
    /// </summary>
    public PointF[] GetFilteredValuesInBuffer(int nbOfValues)
    {
      PointF[] returnArray = null;
      lock (_filteredBufferAccessLocker)
      {
        int loops = Math.Min(_filteredDataBuffer.Count, nbOfValues);
        returnArray = new PointF[loops];

        for (int i = 0; i < loops; i++)
        {
          returnArray[i] = _filteredDataBuffer.First.Value;
          _filteredDataBuffer.RemoveFirst();
        }
      }
      return returnArray;
    }

    /// <summary>
    /// Raw counterpart of GetFilteredValuesInBuffer, removing from the front of the raw list.
    /// </summary>
    public PointF[] GetValuesInBuffer(int nbOfValues)
    {
      PointF[] returnArray = null;
      lock (_bufferAccessLocker)
      {
        int loops = Math.Min(_dataBuffer.Count, nbOfValues);
        returnArray = new PointF[loops];

        for (int i = 0; i < loops; i++)
        {
          returnArray[i] = _dataBuffer.First.Value;
          _dataBuffer.RemoveFirst();
        }
      }
      return returnArray;
    }

    public int GetNumberOfFilteredValuesInBuffer()
    {
      int returnInt;
      lock (_filteredBufferAccessLocker)
      {
        returnInt = _filteredDataBuffer.Count;
      }
      return returnInt;
    }

    public int GetNumberOfValuesInBuffer()
    {
      int returnInt;
      lock (_bufferAccessLocker)
      {
        returnInt = _dataBuffer.Count;
      }
      return returnInt;
    }

    /// <summary>
    /// Sets the shared cap and trims the oldest entries from each list until both fit, taking each
    /// list's lock in turn.
    /// </summary>
    private void setBufferLength(int newBufferLength)
    {
      lock (_bufferAccessLocker)
      {
        _bufferLength = newBufferLength;

        while (_dataBuffer.Count > _bufferLength)
        {
          _dataBuffer.RemoveFirst();
        }
      }
      lock (_filteredBufferAccessLocker)
      {
        _bufferLength = newBufferLength;

        while (_filteredDataBuffer.Count > _bufferLength)
        {
          _filteredDataBuffer.RemoveFirst();
        }
      }
    }
  
  // call this function if you want to use a MBP controller for data acquisition
  // returns the error code of the initialization
  public int Connect(IntPtr windowHandle, int maxBufferSize)
  {
   
    Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : Connect 000", System.DateTime.Now));
    // Stored before Initialize because the same handle goes to the dll and to USB registration.
    _windowHandle = windowHandle;
    //put the _useThread inside as a parameter to decide if threading should run or not
    int noThread = (_useThread ? 0 : 1);
    Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : Connect 010 : MBP_ComPortDll.Initialize : WindowHandle: {1} / logPath:{2} / waitTime: {3}", System.DateTime.Now, _windowHandle, _logFilePath, _waitForConnectTimeInMilliseconds));
    // Initialize must precede the mode switch below, because setUseMouseMode(false) calls
    // ConnectToMBPComDevice, which only creates the device when IsConnected reports true. The dll
    // receives 1 for "no thread" when _useThread is false.
    int errorCode = MBP_ComPortDll.Initialize(_windowHandle, noThread, _logFilePath, _waitForConnectTimeInMilliseconds);
    // Registering for USB notifications is what delivers the device-change messages handled in
    // wndproc.
    _usbEventHandle = EvteVio.Win32Usb.RegisterForUsbEvents(_windowHandle, UsbDevicesGuid);
    //set _useMouseMode = false
    setUseMouseMode(false);
    // Clearing happens after the device is attached, so samples left from an earlier session or
    // mode are discarded before the new cap is applied.
    lock (_bufferAccessLocker) _dataBuffer.Clear();
    lock (_filteredBufferAccessLocker) _filteredDataBuffer.Clear();
    setBufferLength(maxBufferSize);

    Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : Connect 999 9 : errorCode = {1}", System.DateTime.Now, errorCode));
    // The code from Initialize is returned unchanged. A device may still be missing even when
    // Initialize succeeds.
    return errorCode;
  }

  public int Connect(IntPtr windowHandle)
  {
    // Uses a 10000-sample cap, the same as the constructor default.
    return Connect(windowHandle, 10000);
  }
 
  /// <summary>
  /// Detaches and disposes any device, starts the cursor timer, empties both buffers and stops USB
  /// notifications. Returns true once the device object has been released.
  /// </summary>
  public bool SwitchToMouseMode()
  {
    Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : SwitchToMouseMode 000", System.DateTime.Now));
    _windowHandle = IntPtr.Zero;
    setUseMouseMode(true);
    lock (_bufferAccessLocker) _dataBuffer.Clear();
    lock (_filteredBufferAccessLocker) _filteredDataBuffer.Clear();
    EvteVio.Win32Usb.UnregisterForUsbEvents(_usbEventHandle);
    Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : SwitchToMouseMode 999", System.DateTime.Now));
    return _mbpComDevice == null;
	}
    /// <summary>
    /// Starts at time of day zero, so the first device-change message only records its time.
    /// </summary>
    private DateTime m_lastTimeDeviceChanged = new DateTime(1, 1, 1);
    /// <summary>
    /// The host passes each window message here. Returns true for messages 1126 and 1127, which it
    /// fully handles, and false otherwise so the host can continue its own processing.
    /// </summary>
    public bool wndproc(Message m)
    {
      // Is a device change
      if (m.Msg == 1125)
      {
        DateTime n = DateTime.Now;
        var time = n.TimeOfDay;

        // Acts only when two device-change messages arrive less than one second apart by time of
        // day. For example, messages at 10:00:00.2 and 10:00:00.9 differ by 0.7 s, so the second
        // one triggers a check of IsConnected.
        if (time.TotalSeconds - m_lastTimeDeviceChanged.TimeOfDay.TotalSeconds < 1)
        {
          if (MBP_ComPortDll.IsConnected())
          {
            // ConnectToMBPComDevice returns early if a device object already exists, so repeated
            // arrival messages do not create a second one.
            ConnectToMBPComDevice();
            OnDeviceArrived(new DeviceChangedEventArgs(m.Msg, m.LParam, m.WParam));
          }
          else
          {
            DisconnectFromMBPComDevice();
            OnDeviceRemoved(new DeviceChangedEventArgs(m.Msg, m.LParam, m.WParam));
          }
        }
        // Updated on every device-change message, whether or not it triggered an action.
        m_lastTimeDeviceChanged = n;
      }
      // Was a data timeout
      if (m.Msg == 1126)
      {
        Trace.WriteLine(string.Format("{0} MBPDLL -- WndProc : ERROR TimeOut 200: msg={1}, lp={2}, wp={3}", System.DateTime.Now, m.Msg, (int)m.LParam, (int)m.WParam));
        // Subscribers of DataTimeOut are notified, and the message counts as handled.
        OnDataTimeOut(new EventArgs());
        return true;
      }

      // no need
      if (m.Msg == 1127)
      {
        return true;
      }

      if (!_useThread && m.Msg == 1128)
      {
        // In unthreaded mode, samples are pulled on the window's thread through this call whenever
        // message 1128 arrives.
        _mbpComDevice.InvokeDataReceived();
      }

      // pass windows device changes on to the dll
      if (m.Msg == EvteVio.Win32Usb.WM_DEVICECHANGE)
      {
        // Forwarded to the dll. The method still returns false so the host's default handling also
        // runs.
        MBP_ComPortDll.MessageToDll(m.Msg, m.WParam, m.LParam);
      }
      return false;
    }

    /// <summary>
    /// Sets the mode flag and switches the data source accordingly. It does not touch the buffers
    /// or USB registration.
    /// </summary>
    private void setUseMouseMode(bool value)
    {
      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : setUseMouseMode 000 : {1}", System.DateTime.Now,value));
      _useMouseMode = value;

      if (_useMouseMode)
      {
        Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : setUseMouseMode 100", System.DateTime.Now));

        // Clean up and release all ressources related to the MBP_ComPortDevice object.
        if (_mbpComDevice != null)
        {
          // Unsubscribing before Dispose stops any further hardware samples from reaching the
          // buffers.
          _mbpComDevice.DataRecieved -= new DataRecievedEventHandler(_mbpComDevice_DataRecieved);
          _mbpComDevice.Dispose();
          _mbpComDevice = null;
        }

        // fetch the bounds of the primary screen, as it's
        // used for movement simulation
        HardwareBounds = Screen.PrimaryScreen.Bounds;

        // start the timer
        _timerReading.Start();

        // At this point only the cursor timer feeds the buffers.
        Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : setUseMouseMode 199", System.DateTime.Now));
      }
      else
      {
        Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : setUseMouseMode 200", System.DateTime.Now));

        // stop the timer
        _timerReading.Stop();

        // If the dll reports no device, _mbpComDevice stays null and no samples arrive until a
        // later device-change message attaches one.
        ConnectToMBPComDevice();
        Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : setUseMouseMode 299", System.DateTime.Now));
      }
      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : setUseMouseMode 999", System.DateTime.Now));
    }
    public void SomeDeviceRemoved()
    {

    }

    public delegate void DeviceRemovedEventHandler(object sender, EventArgs args);
    public event DeviceRemovedEventHandler DeviceRemoved;
    /// <summary>
    /// The raisers for these three events are virtual. Each one invokes its event only when a
    /// subscriber exists.
    /// </summary>
    protected virtual void OnDeviceRemoved(EventArgs e)
    {
      if (DeviceRemoved != null)
        DeviceRemoved(this, e);
    }

    public delegate void DeviceArrivedEventHandler(object sender, EventArgs args);
    public event DeviceArrivedEventHandler DeviceArrived;
    protected virtual void OnDeviceArrived(EventArgs e)
    {
      if (DeviceArrived != null)
        DeviceArrived(this, e);
    }

    public delegate void DataTimeOutEventHandler(object sender, EventArgs args);
    public event DataTimeOutEventHandler DataTimeOut;
    protected virtual void OnDataTimeOut(EventArgs e)
    {
      if (DataTimeOut != null)
        DataTimeOut(this, e);
    }

    /// <summary>
    /// Returns true only when a new device object is created. Returns false in mouse mode, when one
    /// already exists, or when the dll reports no connection.
    /// </summary>
    private bool ConnectToMBPComDevice()
    {
      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : ConnectToMBPComDevice 000", System.DateTime.Now));
      if (_useMouseMode || _mbpComDevice != null)
      {
        Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : ConnectToMBPComDevice 999 1", System.DateTime.Now));
        return false;
      }

      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : ConnectToMBPComDevice 010", System.DateTime.Now));
      if (MBP_ComPortDll.IsConnected())
      {
        Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : ConnectToMBPComDevice 100", System.DateTime.Now));
        _mbpComDevice = new MBP_ComPortDevice(_useThread);
        _mbpComDevice.DataRecieved += new DataRecievedEventHandler(_mbpComDevice_DataRecieved);
        // The hardware range is 0..65535 on both axes. Mirroring subtracts coordinates from these
        // sizes.
        HardwareBounds = new Rectangle(0, 0, 65535, 65535);
        Trace.WriteLineIf(true, "The MediBalance Pro-Device is connected!");
        Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : ConnectToMBPComDevice 999 2", System.DateTime.Now));
        return true;
      }
      Trace.WriteLineIf(true, "The MediBalance Pro-device is NOT connected!");
      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : ConnectToMBPComDevice 999 3", System.DateTime.Now));
      return false;
    }

    /// <summary>
    /// Serializes calibOrigin, which can be reached from the device's data path and from the timer
    /// thread.
    /// </summary>
    private Object calibLocker = new Object();

    /// <summary>
    /// Releases the device, empties both buffers and stops USB notifications. It does not change
    /// the mouse-mode flag or the timer.
    /// </summary>
    public bool Disconnect()
    {
      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : Disconnect 000", System.DateTime.Now));
      _windowHandle = IntPtr.Zero;
      DisconnectFromMBPComDevice();

      lock (_bufferAccessLocker) _dataBuffer.Clear();
      lock (_filteredBufferAccessLocker) _filteredDataBuffer.Clear();

      EvteVio.Win32Usb.UnregisterForUsbEvents(_usbEventHandle);
      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : Disconnect 999", System.DateTime.Now));
      return (_mbpComDevice == null);
    }

    /// <summary>
    /// Calls Finalize on the dll only when a device object exists. Returns false when there was
    /// nothing to release.
    /// </summary>
    private bool DisconnectFromMBPComDevice()
    {
      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : DisconnectFromMBPComDevice 000", System.DateTime.Now));
      if (_mbpComDevice == null)
      {
        return false;
      }
      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : DisconnectFromMBPComDevice 010 : finalize", System.DateTime.Now));
	  MBP_ComPortDll.Finalize();

      _mbpComDevice.DataRecieved -= new DataRecievedEventHandler(_mbpComDevice_DataRecieved);
      _mbpComDevice.Dispose();
      _mbpComDevice = null;

      Trace.WriteLineIf(true, string.Format("{0} MBPDLL.DeviceManager : DisconnectFromMBPComDevice 100 : The connection to the MBP board has been disconnected!", System.DateTime.Now));
      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : DisconnectFromMBPComDevice 999", System.DateTime.Now));
      return true;
    }
    /// <summary>
    /// Counts consecutive rejected samples and is reset by the next valid one.
    /// </summary>
    int ErrorCounter = 0;
    /// <summary>
    /// One counter shared by all data paths. The mouse and the other handler add offsets of 5000
    /// and 1000 to the ids they report.
    /// </summary>
    private int _dataCounter = 0;
    public bool _calibMsgShowing = false;

    /// <summary>
    /// Hardware pipeline, in order: reject, recalculate, mirror, shift by Origin, filter, buffer,
    /// then notify.
    /// </summary>
    void _mbpComDevice_DataRecieved(object sender, DataRecievedEventArgs args)
    {
      // A zero in either coordinate marks the sample as an error. It is dropped with no buffering
      // and no event.
      if (args.X == 0 || args.Y == 0)
	  {
        Trace.WriteLine(string.Format("{0} : Received Data with Error x:{1} y:{2}", System.DateTime.Now, args.X, args.Y));
        ErrorCounter++;
        return;
      }
      ErrorCounter = 0;

      PointF currentPoint = new PointF(args.X, args.Y);

      currentPoint = pointRecalculation(currentPoint);

      

      // Mirroring reflects a coordinate within HardwareBounds. For example, with width 65535,
      // X=1000 becomes 64535.
      if (DoMirrorXAxis)
      {
        currentPoint.X = HardwareBounds.Width - currentPoint.X;
      }

      if (DoMirrorYAxis)
      {
        currentPoint.Y = HardwareBounds.Height - currentPoint.Y;
      }
      

      // move data to origin
      currentPoint.X = currentPoint.X - (Origin.X - 32767.5f);
      // For example, with Origin.Y=30000 a Y of 30000 becomes 30000-(30000-32767.5)=32767.5, so
      // the calibrated rest position lands on the middle of the range.
      currentPoint.Y = currentPoint.Y - (Origin.Y - 32767.5f);

      // Without a filter, the raw point is also reported as the filtered value.
      PointF filteredData = (DataFilter != null) ? DataFilter.ProcessData(currentPoint) : currentPoint;

      
      // fill the data buffer
      lock (_bufferAccessLocker)
      {
        // The newest sample goes at the end and the oldest is dropped past the cap, so the list
        // holds the latest _bufferLength samples.
        _dataBuffer.AddLast(currentPoint);
        if (_dataBuffer.Count > _bufferLength)
        {
          _dataBuffer.RemoveFirst();
        }
      }
      if (DataFilter != null)
      {
        lock (_filteredBufferAccessLocker)
        {
          _filteredDataBuffer.AddLast(filteredData);
          if (_filteredDataBuffer.Count > _bufferLength)
            _filteredDataBuffer.RemoveFirst();
        }
      }
      // call the NewData event
      _dataCounter++;
      // Raised after both locks are released, so handlers such as calibOrigin can take the buffer
      // locks themselves.
      if(NewData != null)
        NewData(this, new NewDataEventArgs(_dataCounter, currentPoint, filteredData, (DataFilter != null)));
    }
    /// <summary>
    /// Virtual hook applied before mirroring and the origin shift. The base version returns the
    /// point unchanged.
    /// </summary>
    public virtual PointF pointRecalculation(PointF point)
    {
      return point;//base class default
    }

    private static double calcAngle(double v)
    {
      return ((v / 32767.5) / 2) * 90 - 90;
    }
	//SysCal is a special parameter in SV LIST
    public static float calcSysCal(float[] svList)
    {
      float syscal = 0.0f;
      // Reads svList[2] through svList[9], so the array needs at least 10 elements.
      for (int i = 2; i < 10; i++)
      {
        syscal += svList[i];
      }
      syscal = syscal / 8.0f; // average of SV2..SV9

      // syscal relative to the system correction mean value
      syscal = syscal / DeviceManager.SysCalMean;
      // syscal = ((syscal - 1) / mean max) * new mean max + 1
      syscal = (syscal - 1) * 0.274f + 1; // max = ~1,274309
      // Worked values: an average equal to SysCalMean gives (1-1)*0.274+1 = 1, and twice
      // SysCalMean gives (2-1)*0.274+1 = 1.274.
      return syscal;
    }
    private void _mbpDevice_OnDeviceRemoved(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Handler for NewMBPDataEventArgs. Unlike the hardware handler, it applies no mirroring or
    /// origin shift, and it buffers the raw point before filtering.
    /// </summary>
    private void _mbpDevice_NewData(object sender, EvteVio.NewMBPDataEventArgs args)
    {
      if (args.IsError)
      {
        System.Diagnostics.Trace.TraceError("Error still there in DeviceManager Point is : {0}, {1}", args.X, args.Y);
        return;
      }

      // The integer Point is widened to PointF when it is stored in the PointF buffers.
      Point tmpPoint = new Point(args.X, args.Y);
       
      _dataCounter++;

      lock (_bufferAccessLocker)
      {
        _dataBuffer.AddLast(tmpPoint);
        if (_dataBuffer.Count > _bufferLength)
        {
          _dataBuffer.RemoveFirst();
        }
      }

      PointF filteredData = (DataFilter != null) ? DataFilter.ProcessData(tmpPoint) : tmpPoint;


      if (DataFilter != null)
      {
        lock (_filteredBufferAccessLocker)
        {
          _filteredDataBuffer.AddLast(filteredData);
          if (_filteredDataBuffer.Count > _bufferLength)
            _filteredDataBuffer.RemoveFirst();
        }
      }

      if (NewData != null)
        NewData(this, new NewDataEventArgs(_dataCounter + 1000, tmpPoint, filteredData, (DataFilter != null)));
    }

    /// <summary>
    /// Mouse-mode tick, run on a timer thread. With no NewData subscriber it returns at once, so
    /// nothing is buffered either.
    /// </summary>
    public void _timerReading_Elapsed(Object sender, System.Timers.ElapsedEventArgs args)
    {
      if (NewData == null) return;

      // Cursor screen coordinates are used as-is, with no mirroring or origin shift.
      Point tmpPoint = getFakeData();
      
      _dataCounter++;

      PointF filteredData = (DataFilter != null) ? DataFilter.ProcessData(tmpPoint) : tmpPoint;

      lock (_bufferAccessLocker)
      {
        _dataBuffer.AddLast(tmpPoint);
        if (_dataBuffer.Count > _bufferLength)
        {
          _dataBuffer.RemoveFirst();
        }
      }

      if (DataFilter != null)
      {
        lock (_filteredBufferAccessLocker)
        {
          _filteredDataBuffer.AddLast(filteredData);
          if (_filteredDataBuffer.Count > _bufferLength)
            _filteredDataBuffer.RemoveFirst();
        }
      }

      if ( NewData != null)
        NewData(this, new NewDataEventArgs(_dataCounter + 5000, tmpPoint, filteredData, (DataFilter != null)));

    }
    
    /// <summary>
    /// Mouse mode reads the current cursor position as its sample.
    /// </summary>
    private Point getFakeData()
    {
      return Cursor.Position;
    }

    
    #region calibration
    /// <summary>
    /// Resets Origin to the middle so the averaged samples carry no shift, clears the calibration
    /// flags, and hooks calibOrigin onto NewData. calibOrigin unhooks itself when the run finishes.
    /// </summary>
    public void startCalibrate()
    {
      Trace.WriteLineIf(true, string.Format("{0}: startCalibrate()", System.DateTime.Now) );

      Origin = new PointF(32767.5f, 32767.5f);

      IsOriginCalibrated = false;
      IsCalibrated = false;
      calibSum = new PointF(0, 0);
      _nbStepData = 0;
      _calibrating = true;

      this.NewData += new NewDataEventHandler(calibOrigin);

    }

    /// <summary>
    /// The flag stays set for later calls of the parameterless overload.
    /// </summary>
    public void startCalibrate(bool doDismissCalibrationSamples)
    {
      _doDismissCalibrationSamples = doDismissCalibrationSamples;
      startCalibrate();
    }

    /// <summary>
    /// For example, 300 of 600 samples gives 50. It reports 100 once calibrated and 0 when idle.
    /// </summary>
    public double CalibrationPercentage
    {
      get
      {
        if (this.IsCalibrated)
        {
          return 100;
        }
        else if(this.IsCalibrating)
        {
          return (((double)(this._nbStepData)) / MaxStepData) * 100;
        }
        else
        {
          return 0;
        }
      }
    }
	
	public bool IsCalibrating { get { 
		Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : IsCalibrating {1}", System.DateTime.Now, _calibrating));
		return _calibrating; 
		} }
		
	private bool _doDismissCalibrationSamples;
	
    private int _nbStepData = 0;
	
    private bool _calibrating = false;

    private PointF calibSum;
    
    /// <summary>
    /// Adds each sample to calibSum. After MaxStepData+1 samples it sets Origin to their mean,
    /// unhooks itself and marks calibration done.
    /// </summary>
    protected void calibOrigin(Object sender, NewDataEventArgs args)
    {
      
      lock (calibLocker)
      {
        // Checked under the lock because a sample can still arrive after the run ends or while the
        // handler is being unhooked.
        if (!_calibrating) return;
        calibSum.X = calibSum.X + args.Data.X;
        calibSum.Y = calibSum.Y + args.Data.Y;

        if (_nbStepData++ >= MaxStepData)
        {

          Trace.WriteLineIf(true, string.Format("{0}: calibrate stops", System.DateTime.Now));
          this.Origin = new PointF(calibSum.X / _nbStepData, calibSum.Y / _nbStepData);
          // Removing the handler affects only later NewData raises. The raise currently in
          // progress finishes with its existing list.
          this.NewData -= new NewDataEventHandler(calibOrigin);
          _calibrating = false;

          // When requested, the samples gathered during calibration are discarded, so readers only
          // see data measured against the new Origin.
          if (_doDismissCalibrationSamples)
          {
            lock (_filteredBufferAccessLocker)
            {
              _filteredDataBuffer.Clear();
            }
            lock (_bufferAccessLocker)
            {
              _dataBuffer.Clear();
            }
          }

          this.IsOriginCalibrated = true;
          this.IsCalibrated = true;
        }
        // Also fires on the final sample, where the count reported is 601 of 600.
        if (Calibrating != null) Calibrating(this, new CalibratingEventArgs(_nbStepData, MaxStepData));
      }

    }
    #endregion

    #region reset
    public void resetLast()
    {
      return;
    }
    #endregion

    #region IDisposable Members
    /// <summary>
    /// Releases resources once and suppresses finalization.
    /// </summary>
    public void Dispose()
    {
      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : Dispose 000", System.DateTime.Now));
	  
	  //release all managed and unmanaged resource
      Dispose(true);
      //remove current object from queue without destructor being called
      GC.SuppressFinalize(this);
      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : Dispose 999", System.DateTime.Now));
    }

    /// <summary>
    /// Only the disposing path does any work. It stops the timer, finalizes the dll, releases the
    /// device and removes and closes the trace listener.
    /// </summary>
    protected virtual void Dispose(bool bDisposing)
    {
      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : Dispose (bool) 000", System.DateTime.Now));

      if (bDisposing == true)
      {
        Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : Dispose (bool) 010 - finalize", System.DateTime.Now));
        _timerReading.Stop();
		MBP_ComPortDll.Finalize();

        if (_mbpComDevice != null)
        {
          _mbpComDevice.DataRecieved -= new DataRecievedEventHandler(_mbpComDevice_DataRecieved);
          _mbpComDevice.Dispose();
          _mbpComDevice = null;
        }

        if (_traceDumpListener != null)
        {
          Trace.Listeners.Remove(_traceDumpListener);
          _traceDumpListener.Close();
          _traceDumpListener = null;
        }
      }
      Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : Dispose (bool) 999", System.DateTime.Now));
    }

    #endregion

    #region Display/Real Transformation


    /// <summary>
    /// Uses a sysCal of 1, so only zoom affects the result.
    /// </summary>
    public PointF normalizePoint(PointF pt, float zoom, Rectangle bounds)
    {
      return normalizePoint(pt, zoom, bounds, 1.0f);
    }
    /// <summary>
    /// Maps a point into a fraction of bounds. In mouse mode the two half-size terms cancel, so
    /// X=960 in a width of 1920 gives 0.5. Otherwise zoom scales distance from the centre: width
    /// 100, zoom 2 and X=60 give (-100+50+120)/100 = 0.7, which is then multiplied by sysCal.
    /// </summary>
    public PointF normalizePoint(PointF pt, float zoom, Rectangle bounds, float sysCal)
    {
      PointF ptN = new PointF();

      if (UseMouseMode)
      {
        ptN.X = (-bounds.Width / 2 + bounds.Width / 2 + pt.X) / (bounds.Width);
        ptN.Y = (-bounds.Height / 2 + bounds.Height / 2 + pt.Y) / (bounds.Height);
      }
      else
      {
        ptN.X = sysCal * ((-bounds.Width * zoom / 2 + bounds.Width / 2 + pt.X * zoom) / (bounds.Width));
        ptN.Y = sysCal * ((-bounds.Height * zoom / 2 + bounds.Height / 2 + pt.Y * zoom) / (bounds.Height));
      }
      return ptN;
    }

    #endregion

    
    /// <summary>
    /// Set by the mode switch and used as the mirroring range.
    /// </summary>
    public Rectangle HardwareBounds { get; set; }

    public Rectangle HumanBounds { get { return _humanBounds; } }

    /// <summary>
    /// The setter runs the full mode switch but, unlike SwitchToMouseMode or Connect, leaves the
    /// buffers and USB registration unchanged.
    /// </summary>
    public bool UseMouseMode
    {
      get
      {
        return _useMouseMode;
      }
      set
      {
        setUseMouseMode(value);
      }
    }

    /// <summary>
    /// Asks the dll each time it is read. Nothing is cached.
    /// </summary>
    public bool IsDevicePresent
    {
      get
      {
        return MBP_ComPortDll.IsConnected();
      }
    }

    public bool DoMirrorXAxis
    {
      get
      {
        return (_mirrorX);
      }
      set
      {
        _mirrorX = value;
      }
    }

    public bool DoMirrorYAxis
    {
      get
      {
        return (_mirrorY);
      }
      set
      {
        _mirrorY = value;
      }
    }

    /// <summary>
    /// The interval is in milliseconds and is applied to the running timer immediately.
    /// </summary>
    public double Interval
    {
      get { return _interval; }
      set
      {
        _interval = value;
        _timerReading.Interval = _interval;
      }
    }

    /// <summary>
    /// Null disables filtering. Events then report the raw point twice, and the filtered buffer
    /// stays empty.
    /// </summary>
    public DataFilters DataFilter { get; set; }

    /// <summary>
    /// Subtracted in the hardware path only. It is set by calibOrigin and reset by startCalibrate.
    /// </summary>
    public PointF Origin { get; set; }

    
    /// <summary>
    /// Cleared by startCalibrate and set by calibOrigin when a run completes.
    /// </summary>
    public bool IsCalibrated {
		get
    {
			Trace.WriteLineIf(false, string.Format("{0} MBPDLL.DeviceManager : IsCalibrated {1}", System.DateTime.Now, _isCalibrated));
			return _isCalibrated; 
		}
		
		private set { _isCalibrated = value; }
	}
	
    public string DeviceID {get; set;}
	
    /// <summary>
    /// Set together with IsCalibrated by calibration. Its setter is public, unlike IsCalibrated's.
    /// </summary>
    public bool IsOriginCalibrated { get; set; }
    public PointF HumanOrigin { get { return _humanOrigin; } }


  }
}
