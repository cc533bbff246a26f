using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;
using System.Collections.Specialized;

namespace ModemDoctorUSB {
    /// <summary>
    /// Represents a Win32 serial port.
    /// </summary>
    public class SerialPort : PortBase {
		/// <summary>
		/// Opened with FILE_FLAG_OVERLAPPED, so every ReadFile, WriteFile and WaitCommEvent on this
		/// handle takes an OVERLAPPED pointer.
		/// </summary>
		private IntPtr        hPort;
		private IntPtr	      ptrOverlapped;
		private CommSettings  settings;
		private Thread        rxThread;
		private bool          online = false;
		/// <summary>
		/// The receive thread appends to this buffer and Input and Receive drain it. It is also the
		/// lock for that exchange. Bytes beyond its 1024 capacity are dropped until a reader drains
		/// it.
		/// </summary>
		private byte[]        receiveBuf = new byte[1024];
		private int           receiveCount = 0;
		private Handshake     flow;
        private OnCommEvent   commHandler;

		/// <summary>
		/// Triggers when a comm event occurs.
		/// </summary>
		public event OnCommEvent OnComm {
			// Synchronized locks this instance, so concurrent subscribe and unsubscribe calls
			// cannot lose a delegate while combining.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { commHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { commHandler -= value; }
		}

        /// <summary>
        /// The name of the serial port (COM4, COM5, etc).
        /// </summary>
        /// <example>
        /// \\.\CNCA0
        /// </example>
        public string Port {
			get { return settings.port; }
			set { settings.port = value; }
		}

        /// <summary>
        /// The flow control setting of the port.
        /// </summary>
        /// <example>
        /// Handshake.None
        /// </example>
        public Handshake FlowControl {
			get { return flow; }
			// Like the other port properties, this only changes settings. It takes effect at the
			// next Open, for example by setting PortOpen to true again.
			set {
				flow = value;
				settings.SetStandard(value);
			}
		}

        /// <summary>
        /// The current baud rate of the port.
        /// </summary>
        public int BaudRate {
			get { return settings.baudRate; }
			set { settings.baudRate = value; }
		}

        /// <summary>
        /// The parity setting.
        /// </summary>
        public Parities Parity {
			get { return settings.parity; }
			set { settings.parity = value; }
		}
		
        /// <summary>
        /// The number of data bits per frame
        /// </summary>
        public int DataBits {
			get { return settings.dataBits; }
			set { settings.dataBits = value; }
		}
		
        /// <summary>
        /// The number of stop bits per frame
        /// </summary>
        public StopBits StopBit {
			get { return settings.stopBits; }
			set { settings.stopBits = value; }
		}

        /// <summary>
        /// Read from the serial port.  Don't forget to call open first.
        /// </summary>
        /// <example>
        /// Port.Input;
        /// </example>
        public override string Input {
			// Reading empties the buffer, so the returned text is gone for later Input or Receive
			// calls. ASCII decoding turns bytes above 127 into '?'.
			get { 
				string ret;
				lock(receiveBuf) {
					ret = Encoding.ASCII.GetString(receiveBuf,0,receiveCount);
					receiveCount = 0;
				}
				return ret;
			}
		}
		
		/// <summary>
		/// Write to the serial port. Data cannot contain NULL
		/// </summary>
        /// <example>
        /// Port.Output = "Hello" + input;
        /// </example>
		public string Output {
			set { Send(value); }
		}

        /// <summary>
        /// Clear to send.
        /// </summary>
        public bool CTSHolding {
            // Queries the line afresh on every read, so the port must be open.
            get {
                uint b;
                Win32Com.GetCommModemStatus(hPort,out b);
                return ((b & Win32Com.MS_CTS_ON) != 0);
            }
        }

        /// <summary>
        /// Data set ready.
        /// True if ready to establish communication.
        /// </summary>
        public bool DSRHolding {
            get {
                uint b;
                Win32Com.GetCommModemStatus(hPort,out b);
                return ((b & Win32Com.MS_DSR_ON) != 0);
            }
        }

        /// <summary>
        /// Gets or sets the state of the serial port.
        /// true = port is open
        /// false = port is closed
        /// </summary>
        /// <example>
        /// CommPort.PortOpen = true;
        /// </example>
        public bool PortOpen {
			// Setting true while already open closes and reopens the port, which applies the
			// current settings. Settings that the port cannot take leave it closed.
			get { return online; }			
			set {
				if (value) {
					if (online) {
						this.Close();
					}
					if (!this.Open() && online) this.Close();
				}
				else {
					if (online) {
						this.Close();
					}
				}
			}
		}
		
        /// <summary>
        /// Gets a setting string useable for CreateFile.
        /// </summary>
        public string SettingsString {
			// For example, 9600 baud, 8 data bits, Parities.Even and StopBits.One give
			// "9600,8,E,1".
			get {
				StringBuilder x = new StringBuilder();
				x.Append(settings.baudRate + ",");
				x.Append(settings.dataBits + ",");
				x.Append(settings.parity.ToString()[0] + ",");
				switch (settings.stopBits)
                {
					case StopBits.One:		x.Append("1"); break;
					case StopBits.OnePointFive: x.Append("1.5"); break;
					case StopBits.Two:		x.Append("2"); break;
				}
				return x.ToString();
			}
		}

        /// <summary>
        /// Checks for serial port existance.
        /// </summary>
        /// <param name="port">String. i.e.-"com5"</param>
        /// <returns>Boolean. True on succes.</returns>
        public static bool Available(string port) {
            // Share mode 0 asks for exclusive access, so a port already held elsewhere also
            // reports false.
            IntPtr m_hPort = IntPtr.Zero;

            m_hPort = Win32Com.CreateFile(port,
                                          Win32Com.GENERIC_READ|Win32Com.GENERIC_WRITE,
                                          0,
                                          IntPtr.Zero,
                                          Win32Com.OPEN_EXISTING,
                                          Win32Com.FILE_FLAG_OVERLAPPED,
                                          IntPtr.Zero);

			if (m_hPort == new IntPtr(Win32Com.INVALID_HANDLE_VALUE)) {
                return false;
            }
            else {
            	Win32Com.CloseHandle(m_hPort);
            	return true;
            }

        }
		
        /// <summary>
        /// Checks for available serial ports on local computer.
        /// </summary>
        /// <returns>String collection.</returns>
        /// <example>
        /// String[] myPorts = sp.EnumPorts();
        /// </example>
        public static StringCollection EnumPorts() {
            StringCollection ports = new StringCollection();

            // Only COM1 to COM32 are probed. The \\.\ prefix is needed from COM10 upward, and the
            // names returned leave it out.
            for (int i=1; i<=32; i++) {

                if (Available(@"\\.\COM" + i))
                    ports.Add("COM"+i);
            }

            return ports;
		}

        /// <summary>
        /// Create instance of SerialPort class.
        /// </summary>
        /// <example>
        /// SerialPort CommPort = new SerialPort();
        /// </example>
        public SerialPort() 
        {
            receiveCount = 0;
           	settings = new CommSettings();
			flow = Handshake.None;
			settings.SetStandard(flow);
        }

        private bool Open() 
        {
			Win32Com.DCB dcb = new Win32Com.DCB();
			Win32Com.COMMTIMEOUTS ct = new Win32Com.COMMTIMEOUTS();
			Win32Com.OVERLAPPED oreadin = new Win32Com.OVERLAPPED();

			// Return if port already open
			if (online) {
                return false;
            }

			// Attempt to open port
			hPort = Win32Com.CreateFile(settings.port,
								Win32Com.GENERIC_READ|Win32Com.GENERIC_WRITE,
								0,
								IntPtr.Zero,
								Win32Com.OPEN_EXISTING,
								Win32Com.FILE_FLAG_OVERLAPPED,
								IntPtr.Zero);

			if (hPort == new IntPtr(Win32Com.INVALID_HANDLE_VALUE)) {
				return false;
			}
			// From here on the handle is held and Close releases it.
			online = true;  // Set port as open

			// Setup port
			ct.ReadIntervalTimeout = 0xFFFFFFFF;
			// With ReadIntervalTimeout at MAXDWORD and both read totals zero, ReadFile returns at
			// once with whatever is queued, possibly nothing. The receive loop stops on that zero.
			ct.ReadTotalTimeoutConstant = 0;
			ct.ReadTotalTimeoutMultiplier = 0;
			// A multiplier of 0 picks a platform default: none on NT-family systems, 10000 ms per
			// byte elsewhere.
			if (settings.sendTimeoutMultiplier == 0) {
				if (Environment.OSVersion.Platform == PlatformID.Win32NT) // hack for WinXP/2000
					ct.WriteTotalTimeoutMultiplier = 0;
				else
					ct.WriteTotalTimeoutMultiplier = 10000;
			} else {
				ct.WriteTotalTimeoutMultiplier = settings.sendTimeoutMultiplier;
			}
			ct.WriteTotalTimeoutConstant = settings.sendTimeoutConstant;
			// Parity checking is switched on only for Odd or Even.
			dcb.init(settings.parity == Parities.Odd || settings.parity == Parities.Even,
					 settings.txFlowCTS,
					 settings.txFlowDSR,
					 settings.useDTR,
					 settings.rxGateDSR,
					 !settings.txWhenRxXoff,
					 settings.txFlowX,
					 settings.rxFlowX,
					 settings.useRTS);
            dcb.BaudRate = settings.baudRate;
            dcb.ByteSize = (byte)settings.dataBits;
            // The enum values are cast straight into DCB bytes, so their numbers must equal the
            // Win32 codes.
            dcb.Parity = (byte)settings.parity;
            dcb.StopBits = (byte)settings.stopBits;
            dcb.XoffChar = (byte)settings.XoffChar;
            dcb.XonChar = (byte)settings.XonChar;
		
			// Check buffer size settings
			if (settings.rxQueue!=0 || settings.txQueue!=0) {
				if (!Win32Com.SetupComm(hPort,(uint)settings.rxQueue,(uint)settings.txQueue)) {
					return false;
				}
			}
			
			// Check watermark settings
			if (settings.rxLowWater==0 || settings.rxHighWater==0) {
				Win32Com.COMMPROP props;
                if (!Win32Com.GetCommProperties(hPort, out props))
                    props.dwCurrentRxQueue = 0;

                if (props.dwCurrentRxQueue > 0) {
                    dcb.XoffLim = dcb.XonLim = (short)(props.dwCurrentRxQueue / 10);
                }
                else {
                    dcb.XonLim = 8;
                    dcb.XoffLim = 8;
                }
            }
            else {
                dcb.XoffLim = (short)settings.rxHighWater;
                dcb.XonLim = (short)settings.rxLowWater;
            }

			// Set the state and timeouts
			if (!Win32Com.SetCommState(hPort, ref dcb))
				return false;

			if (!Win32Com.SetCommTimeouts(hPort, ref ct))
				return false;

			// Create ptr for read overlapped object
			ptrOverlapped = Marshal.AllocHGlobal(Marshal.SizeOf(oreadin));
			Marshal.StructureToPtr(oreadin,ptrOverlapped,true);

			// Start comm thread
			rxThread = new Thread(new ThreadStart(this.ReceiveThread));
			rxThread.Name = "ReceiveThread";
			rxThread.Priority = ThreadPriority.AboveNormal;
			rxThread.Start();
			
			return true;
        }

        // Receive thread
        private void ReceiveThread() {
			// Runs until an I/O call fails or Close aborts it. Each pass re-arms the event mask
			// and waits for the next event.
			byte[] readbuf = new byte[64];
			uint n;
			OnCommEvent handler;
								// rw nonsignaled on creation, auto reset, anonymous
			AutoResetEvent hRxEvent = new AutoResetEvent(false);

			Win32Com.OVERLAPPED oreadev;
			oreadev.Offset = 0;
			oreadev.OffsetHigh = 0;
			oreadev.hEvent = hRxEvent.SafeWaitHandle.DangerousGetHandle();

			// WaitCommEvent and ReadFile share this OVERLAPPED, so both signal hRxEvent.
			IntPtr lpOverlapped = Marshal.AllocHGlobal(Marshal.SizeOf(oreadev));
			Marshal.StructureToPtr(oreadev,lpOverlapped,true);

			uint mask = 0;

			// WaitCommEvent writes the mask when it completes, so the mask needs unmanaged memory
			// that stays put until then.
			IntPtr ptrMask = Marshal.AllocHGlobal(Marshal.SizeOf(mask));

			try {
			 while (true) {
                if (!Win32Com.SetCommMask(hPort,
                    Win32Com.EV_RXCHAR | Win32Com.EV_TXEMPTY |
                    Win32Com.EV_CTS | Win32Com.EV_DSR |
                    Win32Com.EV_RLSD | Win32Com.EV_BREAK |
                    Win32Com.EV_ERR | Win32Com.EV_RING))
                        throw new Exception("IO Error [001]");

                // Cleared before each wait so that a leftover mask is not taken as a new event.
                Marshal.WriteInt32(ptrMask,0);
				if (!Win32Com.WaitCommEvent(hPort,ptrMask,lpOverlapped)) {
					// ERROR_IO_PENDING is the normal overlapped result. The mask is valid only
					// once the event signals.
					if (Marshal.GetLastWin32Error() == Win32Com.ERROR_IO_PENDING) {
						hRxEvent.WaitOne();
					}
					else {
                        throw new Exception("IO Error [002]");
                    }
				}
				mask = (uint)Marshal.ReadInt32(ptrMask);

				// Check if data is available
				if ((mask & Win32Com.EV_RXCHAR) != 0) {	
					// Drains the driver queue in 64-byte chunks and stops on a read of 0 bytes.
					do { 
						n = 0;
						if (!Win32Com.ReadFile(hPort,readbuf,(uint)readbuf.Length,out n,lpOverlapped)) {
                        throw new Exception("IO Error [004]");
						}
						if (n > 0) {
							lock(receiveBuf) {
								// Once the shared buffer is full, the rest of the chunk is
								// discarded. With receiveCount at 1000 and n at 64, 24 bytes are
								// kept and 40 dropped. Receive is still raised.
								int copy = Math.Min((int)n, receiveBuf.Length - receiveCount);
								Array.Copy(readbuf,0,receiveBuf,receiveCount,copy);
								receiveCount += copy;
							}
							if ((handler = commHandler)!=null) {
								// Handlers run on the receive thread. A Windows Forms handler must
								// marshal to the UI thread before touching controls.
								handler(CommEvent.Receive);
							}
						}
					}
					while (n>0);
				} // End if

				if ((mask & Win32Com.EV_TXEMPTY) != 0) {
					if ((handler = commHandler)!=null) handler(CommEvent.Transmit);
				}

				if ((mask & Win32Com.EV_CTS) != 0) {
					if ((handler = commHandler)!=null) handler(CommEvent.CTS);
				}

				if ((mask & Win32Com.EV_DSR) != 0) {
					if ((handler = commHandler)!=null) handler(CommEvent.DSR);
				}
			  } // END while()
			} // END try
			catch {
				// Any failure ends the thread here, including the abort from Close. This thread's
				// own pending wait or read is cancelled and waited for before the OVERLAPPED and
				// the mask that it writes to are freed.
				Win32Com.CancelIo(hPort);
				Win32Com.GetOverlappedResult(hPort,lpOverlapped,out n,true);
				if (lpOverlapped!=IntPtr.Zero) Marshal.FreeHGlobal(lpOverlapped);
				Marshal.FreeHGlobal(ptrMask);
				hRxEvent.Close();
			}		
		} // END ReceiveThread()

        /// <summary>
        /// Send to serial port.  
        /// </summary>
        /// <param name="data">Byte.</param>
        /// <example>
        /// CommPort.Send("Hello");
        /// </example>
        public override void Send(byte[] data)
        {
			int err;
			uint n = 0;

			// A pending write is waited for, with data pinned, so neither data nor the OVERLAPPED
			// is still in use when Send returns. Other failures are only written to the console
			// and never thrown.
			GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
			if (!Win32Com.WriteFile(hPort,data,(uint)data.Length,out n,ptrOverlapped)) {
				if ((err = Marshal.GetLastWin32Error()) != Win32Com.ERROR_IO_PENDING)
				    Console.WriteLine("Send to serial port failed (error " + err + ")");
				else
					Win32Com.GetOverlappedResult(hPort,ptrOverlapped,out n,true);
			}
			pin.Free();
		}

        /// <summary>
        /// Receive 'count' bytes from the serial port.
        /// </summary>
        /// <param name="data">Byte.</param>
        /// <example>
        /// byte[] data;
        /// CommPort.Receive(data);
        /// </example>
        public override int Receive(byte[] data)
		{
			// Returns everything buffered and empties the buffer. data must hold receiveCount
			// bytes, up to 1024, or Array.Copy throws.
			int count;

			lock(receiveBuf) {
				count = receiveCount;
				Array.Copy(receiveBuf,0,data,0,count);
				receiveCount = 0;
			}

			return count;
		}
        private void Close()
        {
			// This thread's pending I/O is cancelled first (the receive thread cancels its own as it
			// ends), then the receive thread is aborted with a wait of at most 100 ms, before the
			// handle it uses is closed.
			Win32Com.CancelIo(hPort);

			if (rxThread!=null) {
				rxThread.Abort();
				rxThread.Join(100);
				rxThread = null;
			}

			Win32Com.CloseHandle(hPort);

			try {
			  if (ptrOverlapped != IntPtr.Zero) {
					Marshal.FreeHGlobal(ptrOverlapped);
					ptrOverlapped = IntPtr.Zero;
		      }
			} catch { }

			online = false;
        }
        
		/// <summary>
		/// DTR goes low for 100 ms, then three groups of three pulses follow, high for 200, 500 and
		/// 200 ms, with 100 ms low after each. DTR ends high. The caller is blocked for about 3.7
		/// s.
		/// </summary>
		public override bool PerformSOS()
		{
			Win32Com.EscapeCommFunction(hPort, Win32Com.CLRDTR);
			Thread.Sleep(100);
			for (int outer = 0; outer < 3; outer++)
			{
				int pulse = outer == 1 ? 500 : 200;
				for (int inner = 0; inner < 3; inner++)
				{
					Win32Com.EscapeCommFunction(hPort, Win32Com.SETDTR);
					Thread.Sleep(pulse);
					Win32Com.EscapeCommFunction(hPort, Win32Com.CLRDTR);
					Thread.Sleep(100);
				}
			}
			Win32Com.EscapeCommFunction(hPort, Win32Com.SETDTR);
			return true;
		}
	}
} // END namespace
