/*
 * Wraps a serial port for a USB-attached device. FindDevice enumerates the COM ports, takes the
 * first whose device ID contains the given vendor and product IDs, creates the given subclass and
 * opens the port through Initialise. Incoming text arrives through the port's DataReceived event,
 * and Read does the same work in a loop while _reading is set. Each line is turned into bytes with
 * the port encoding, wrapped in the InputReport from CreateInputReport and passed to
 * HandleDataReceived. Read failures go to HandleError, or to removal handling once
 * SomeDeviceRemoved has set its flag, and Dispose ends the loop and closes the port.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;

namespace EvteVio
{
    /// <summary>
    /// Subclasses must override CreateInputReport to return a report, because both read paths call
    /// SetData on it. FindDevice creates them through Activator.CreateInstance, so they also need a
    /// public parameterless constructor.
    /// </summary>
    internal class COMDevice : Win32Usb, IDisposable
    {
        /// <summary>
        /// Null until Initialise succeeds, and null again after a failed Initialise or after
        /// Dispose.
        /// </summary>
        private SerialPort _port;
        private Thread _readThread;
        private bool _reading;
        /// <summary>
        /// Set by SomeDeviceRemoved and cleared only by Initialise; while it is set, read
        /// exceptions are treated as device removal rather than reported through HandleError.
        /// </summary>
        private bool _someDeviceRemoved;

        #region Constructor/Destructor
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With bDisposing false nothing is released. The read loop is stopped before the port is
        /// closed, so Read is not left inside ReadLine on a closed port.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                // Terminate the reading thread
                if (_readThread != null)
                {
                    _reading = false;   // this causes the _readThread to end
                    Console.Write("COMDevice: Trying to close Reading Thread...");
                    // A ReadLine that is waiting returns within the 2000 ms ReadTimeout, with a
                    // line or by throwing. Either way Read then sees _reading false and returns,
                    // which ends this wait.
                    while (_readThread.IsAlive)
                    {
                        Console.Write(".");
                        Thread.Sleep(100);
                    }
                    Console.WriteLine(" Success!");
                    _readThread = null;
                }

                // close the port
                if (_port != null)
                {
                    bool exit = false;
                    int attempts = 0;
                    Console.Write("COMDevice: Trying to close port...");
                    while (!exit)
                    {
                        try
                        {
                            // Close is tried up to 10 times, until it throws no exception; the
                            // port is disposed either way.
                            _port.Close();
                            exit = true;
                            Console.WriteLine(" Success!");
                        }
                        catch
                        {
                            Console.Write(".");
                            // The pre-increment counts each failure: the first failure gives
                            // attempts 1, and the tenth gives 10 and ends the loop.
                            exit = ++attempts >= 10;
                        }
                    }
                    _port.Dispose();
                    _port = null;
                }
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Opens the serial port with the given settings
        /// </summary>
        protected void Initialise(string portName, int baudrate, int databits, Parity parity, StopBits stopbits, Handshake handshake, string newLine)
        {
            // Any failure while configuring or opening is rethrown as an ArgumentException naming
            // the port. _port is reset to null, so NewLine and Dispose treat the device as never
            // opened.
            try
            {
                this._someDeviceRemoved = false;
                this._port = new SerialPort(portName);
                this._port.BaudRate = baudrate;
                this._port.DataBits = databits;
                this._port.Parity = parity;
                this._port.StopBits = stopbits;
                this._port.Handshake = handshake;
                // Both read paths convert received strings back to bytes with this same encoding,
                // so the report data is in this encoding.
                this._port.Encoding = Encoding.Default;
                this._port.NewLine = newLine;
                // ReadLine throws TimeoutException after 2 s without a complete line; in Read that
                // ends the loop.
                this._port.WriteTimeout = 2000;
                this._port.ReadTimeout = 2000;
                // Handlers are attached before Open, so they are already in place when the first
                // data arrives.
                this._port.DataReceived += new SerialDataReceivedEventHandler(this._port_DataReceived);
                this._port.ErrorReceived += new SerialErrorReceivedEventHandler(this._port_ErrorReceived);
                this._port.Open();

                this._reading = true;
                this._readThread = new System.Threading.Thread(this.Read);
                this._readThread.Name = "COMDevice::_readThread";
            }
            catch (Exception e)
            {
                this._port = null;
                throw new ArgumentException("Failed to open port " + portName + ":\r\n" + e.Message);
            }
        }

        /// <summary>
        /// Reads only while more bytes are buffered than the newline has characters. With NewLine
        /// "\r\n", at least 3 bytes must be waiting. ReadLine strips the newline, so the report
        /// carries only the payload.
        /// </summary>
        private void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                while (this._port.BytesToRead > this.NewLine.Length)
                {
                    string lineReceived = this._port.ReadLine();
                    byte[] inData = this._port.Encoding.GetBytes(lineReceived);

                    InputReport inRep = this.CreateInputReport();
                    inRep.SetData(inData);

                    this.HandleDataReceived(inRep);
                }
            }
            catch (Exception exep)
            {
                // With no removal flagged, the error is reported and the event thread pauses 1 s
                // before returning. Otherwise the exception is traced and removal handling runs.
                if (this._someDeviceRemoved == false)
                {
                    this.HandleError(exep.Message);
                    System.Threading.Thread.Sleep(1000);
                }
                else
                {
                    Trace.WriteLine(string.Format("{0}: COMDevice: Caught Exception while trying to read from Port. Device is removed.\n{1}", DateTime.Now, exep.Message));
                    this.HandleDeviceRemoved();
                }
            }
        }

        private void _port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Trace.WriteLine(string.Format("{0}: COMDevice: Error while reading from port {1}:\n{2}", DateTime.Now, this._port.PortName, e.EventType));
        }

        /// <summary>
        /// The first exception of any kind, a timeout included, stops the loop for good.
        /// HandleDeviceRemoved is always raised, and HandleError is raised as well unless
        /// SomeDeviceRemoved was called.
        /// </summary>
        public void Read()
        {
            while (this._reading)
            {
                try
                {
                    string lineReceived = this._port.ReadLine();
                    byte[] inData = this._port.Encoding.GetBytes(lineReceived);

                    InputReport inRep = this.CreateInputReport();
                    inRep.SetData(inData);

                    this.HandleDataReceived(inRep);
                }
                catch (Exception e)
                {
                    Console.WriteLine("ComDevice.Read(): Exception is caught; reading is stopped. " + e.Message);
                    this._reading = false;
                    this.HandleDeviceRemoved();
                    if (this._someDeviceRemoved == false)
                    {
                        this.HandleError(e.Message);
                    }
                    break;
                }
            }
        }

        #endregion

        #region Virtual Methods
        /// <summary>
        /// To be overridden by inheriting classes
        /// </summary>
        protected virtual void HandleError(string errorMessage)
        {
            Trace.WriteLine(string.Format("{0}: COMDevice: Error while reading from port {1}:\n{2}", DateTime.Now, this._port.PortName, errorMessage));
        }

        /// <summary>
        /// To be overridden by inheriting classes
        /// </summary>
        protected virtual void HandleDataReceived(InputReport inRep)
        {
        }

        /// <summary>
        /// To be overridden by inheriting classes
        /// </summary>
        protected virtual void HandleDeviceRemoved()
        {
            // With no subscribers nothing happens. Because the handlers run asynchronously, they
            // may still be running after this method returns.
            if (this.OnDeviceRemoved != null)
            {   // issue the event
                EventArgs args = new EventArgs();
                // BeginInvoke raises the event on a thread-pool thread without waiting. It needs a
                // delegate with exactly one target, so each handler is invoked on its own.
                foreach (EventHandler handler in this.OnDeviceRemoved.GetInvocationList())
                {
                    handler.BeginInvoke(this, args, null, null);
                }
            }
        }

        /// <summary>
        /// To be overridden by inheriting classes
        /// </summary>
        protected virtual InputReport CreateInputReport()
        {
            return null;
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Creates a device of the given type on the first COM port matching the vendor and product ID
        /// </summary>
        public static COMDevice FindDevice(Type type, string deviceName, string vid, string pid, int baudrate, int databits, Parity parity, StopBits stopbits, Handshake handshake, string newLine)
        {
            List<COMPortInfo> comPorts = new List<COMPortInfo>();

            bool done = false;
            while (!done)
            {
                try
                {
                    comPorts = COMPortInfo.GetCOMPortsInfo();
                    done = true;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error while getting COM Ports: " + e.Message);
                    Thread.Sleep(100);
                }
            }

            foreach (COMPortInfo comPort in comPorts)
            {
                if (comPort.DeviceID.Contains("VID_" + vid) && comPort.DeviceID.Contains("PID_" + pid))
                {
                    COMDevice device = (COMDevice)Activator.CreateInstance(type);
                    try
                    {
                        device.Initialise(comPort.Name, baudrate, databits, parity, stopbits, handshake, newLine);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("COMDevice: Problem initialising - " + e.Message);
                        device.HandleDeviceRemoved();
                    }
                    comPorts.Clear();
                    comPorts = null;
                    
                    return device;
                }
            }

            comPorts.Clear();
            comPorts = null;
            return null;
        }

        /// <summary>
        /// Lists the available COM ports
        /// </summary>
        public static string ListDevices()
        {
            // Unlike FindDevice, there is no retry here, so an enumeration exception propagates.
            // Each port adds one "Name: Description - DeviceID" line, and the result is an empty
            // string when no ports are found.
            List<COMPortInfo> comPorts = COMPortInfo.GetCOMPortsInfo();

            string outString = "";
            foreach (COMPortInfo comPort in comPorts)
            {
                outString += String.Format("{0}: {1} - {2}\r\n", comPort.Name, comPort.Description, comPort.DeviceID);
            }
            return outString;
        }
        #endregion

        #region Events
        public event EventHandler OnDeviceRemoved;
        #endregion

        #region Properties
        /// <summary>
        /// The getter returns null before the port is opened, and the setter does nothing then.
        /// DataReceived uses its length as the byte threshold.
        /// </summary>
        public string NewLine
        {
            get
            {
                if (this._port == null) return null;
                return this._port.NewLine;
            }
            protected set
            {
                if (this._port == null) return;
                this._port.NewLine = value;
            }
        }
        #endregion

        /// <summary>
        /// After this call, read exceptions lead to HandleDeviceRemoved instead of HandleError
        /// until Initialise runs again.
        /// </summary>
        public void SomeDeviceRemoved()
        {
            this._someDeviceRemoved = true;
        }
    }
}
