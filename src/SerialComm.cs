using System;
using System.Windows.Forms;

namespace ModemDoctorUSB {
    /// <summary>
    /// A class for communicating through a serial comm port
    /// </summary>
    public class SerialComm : CommBase {
        /// <summary>
        /// Comm Port for our object.  It's static because you can apparently only open
        /// a port for reading from once
        /// </summary>
        static SerialPort com_port;

        /// <summary>
        /// A static buffer which is filled by incoming comm port data
        /// </summary>
        static string recv_buf = "";

        /// <summary>
        /// multicast delegate
        /// </summary>
        private OnCommEvent commHandler;

        /// <summary>
        /// Our statically defined comm port handler
        /// </summary>
        static OnCommEvent commEventDelegate;

        /// <summary>
        /// event handler: scream and shout anytime we receive
        /// status changes on our static port
        /// </summary>
        public event OnCommEvent OnComm {
            add { commHandler += value; }
            remove { commHandler -= value; }
        }

        /// <summary>
        /// Receive buffer accessor
        /// </summary>
        public override string Receive { get { return recv_buf; } }

        /// <summary>
        /// Timeout variable
        /// </summary>
        private int timeout;
        /// <summary>
        /// Timeout accessor
        /// </summary>
        public override int TimeOut {
            get { return timeout; }
            set { timeout = value; }
        }

        /// <summary>
        /// Port settings accessor
        /// </summary>
        public override string Settings {
            get { return com_port.SettingsString; }
            set {
                string[] settings = value.Split(',');
                if (settings.Length != 4)
                    throw new System.Exception("Invalid Settings String: " + value);
                
                com_port.BaudRate = Int32.Parse(settings[0]);
                com_port.DataBits = Int32.Parse(settings[1]);
                com_port.Parity = ((settings[2] == "N") ? Parities.None :
                                   (settings[2] == "E") ? Parities.Even :
                                   (settings[2] == "M") ? Parities.Mark :
                                   (settings[2] == "O") ? Parities.Odd :
                                   (settings[2] == "S") ? Parities.Space :
                                   Parities.None);
                com_port.StopBit = ((settings[3] == "1") ? StopBits.One :
                                    (settings[3] == "2") ? StopBits.Two :
                                    (settings[3] == "1.5") ? StopBits.OnePointFive :
                                    StopBits.One);
            }
        }

        public override Handshake FlowControl {
            get {
                return com_port.FlowControl;
            }
            set {
                com_port.FlowControl = value;
            }
        }

        /// <summary>
        /// Port # accessor
        /// </summary>
        public override string Port { get { return com_port.Port; } }

        public static bool Available(string comPort) {
            return SerialPort.Available(comPort);
        }


        /// <summary>
        /// Port connected accessor (readonly)
        /// </summary>
        public override bool Connected { get { return com_port.PortOpen; } }

        /// <summary>
        /// Clear To Send accessor (readonly)
        /// </summary>
        public override bool ReadyToSend { get { return com_port.CTSHolding; } }

        /// <summary>
        /// Data Set Ready accessor (readonly)
        /// </summary>
        public override bool DataSetReady { get { return com_port.DSRHolding; } }

        /// <summary>
        /// static ctor
        /// </summary>
        static SerialComm() { com_port = new SerialPort();recv_buf = ""; }

        static private bool firstInstance = true;
        /// <summary>
        /// True while SendCommand lets UI handlers run during its wait
        /// </summary>
        static private bool waiting = false;
        /// <summary>
        /// non-static ctor
        /// </summary>
        public SerialComm() {
            timeout = 5000;
            // The shared port is static, so its receive handler is attached only once. Later
            // instances would otherwise append every incoming chunk to recv_buf more than once.
            if (firstInstance) { firstInstance = false;
                commEventDelegate = new OnCommEvent(com_port_OnComm);
                com_port.OnComm += commEventDelegate;
            }
        }

        /// <summary>
        /// Simple iterative auto-connect, used for testing new devices to be developed.
        /// </summary>
        /// <param name="port"></param> Which port to connect to
        /// <returns></returns> whether or not the port was connected.
        public bool AutoConnect(string port) {
            // Common AT rates come first; 115200 is tried again last. Each rate is tried with 8N1,
            // 7E1 and 7O1.
            int[] bauds = new int[] { 115200, 19200, 9600, 57600, 38400, 2400, 1200, 600, 300, 115200 };
            Parities[] parities = new Parities[]{ Parities.None,  Parities.Even, Parities.Odd};
            int[] dataBits = new int[] { 8, 7, 7 };

            int timeout_save = timeout;
            // A short 500 ms timeout per probe keeps the 30 probes to about 15 seconds at most.
            timeout = 500;
            Disconnect();
            // The \\.\ prefix lets the Win32 device path reach ports above COM9.
            com_port.Port = @"\\.\" + port;
            com_port.FlowControl = Handshake.None;
            com_port.StopBit = StopBits.One;

            for (int i = 0; i < bauds.Length; i++) {
                for (int j = 0; j < parities.Length; j++) {
                    com_port.BaudRate = bauds[i];
                    com_port.Parity = parities[j];
                    com_port.DataBits = dataBits[j];
                    com_port.PortOpen = true;
                    System.Threading.Thread.Sleep(50);
                    if (SendCommand("ATE1Q0V1")) {
                        timeout = timeout_save;
                        System.Console.WriteLine("Connected at " + Settings);
                        return true;
                    }
                    else
                        com_port.PortOpen = false;
                }
            }
            timeout = timeout_save;
            Disconnect();
            return false;
        }

        public bool Connect(string port, string baud, string dataBits, Parities parity, StopBits stopBits, Handshake flowControl) {
                com_port.PortOpen = false; //close current port if it is open
                com_port.Port = @"\\.\" + port;
                com_port.BaudRate = int.Parse(baud);
                com_port.DataBits = int.Parse(dataBits);
                com_port.Parity = parity;
                com_port.StopBit = stopBits;
                com_port.FlowControl = flowControl;
                com_port.PortOpen = true;
                return com_port.PortOpen;
        }


        public override bool Connect() {
            com_port.PortOpen = true;
            return com_port.PortOpen;
        }


        public override void Disconnect() {
            com_port.PortOpen = false;
        }

        public PortBase GetRawPort() {
            // The event handler is detached while raw access is given out, so the data read
            // directly is not also taken into recv_buf. Every call must be paired with
            // ReleaseRawPort.
            com_port.OnComm -= commEventDelegate;
            return com_port;
        }

        public void ReleaseRawPort() {
            com_port.OnComm += commEventDelegate;
        }

        public override bool SendCommand(string command) {
            int start;
            // A command sent from a UI handler while another waits for its reply is refused, so
            // that it does not take the waiting command's reply.
            if (waiting)
                return false;
            SendCommandAsync(command);

            start = System.Environment.TickCount;
            // Wait until we receive \r\nOK\r\n or \r\nERROR\r\n or until the timeout elapses
            do {
                // Polls the port as well as relying on the Receive event. Either path appends to
                // the shared recv_buf.
                recv_buf += com_port.Input;
                int now = System.Environment.TickCount;
                if (now - start >= timeout) {
                    System.Console.WriteLine("Timeout (" + command + "): " + recv_buf);
                    return false;
                }
                // Keeps the UI responsive while waiting. Other UI handlers may run meanwhile.
                waiting = true;
                try { Application.DoEvents(); } finally { waiting = false; }
                System.Threading.Thread.Sleep(100);
            } while (recv_buf.IndexOf("\r\nOK\r\n") < 0 &&
                     recv_buf.IndexOf("\r\nERROR\r\n") < 0);

            Console.Write(TrimMessage(recv_buf));
            // Trim up the OK, return true.
            try {
                // Strips the echoed command (ATE1 turns echo on) so that Parse sees only the
                // reply.
                if (recv_buf.StartsWith(command))
                    recv_buf = recv_buf.Remove(0, command.Length);

                // Any "OK" counts here, even inside reply text. If the reply ended in ERROR, the
                // Remove then gets -1 and throws, and the catch returns false.
                if (recv_buf.IndexOf("OK") >= 0) {
                    // Removes only "\r\nOK" and leaves the trailing CRLF, which Trim then takes
                    // off.
                    recv_buf = recv_buf.Remove(recv_buf.IndexOf("\r\nOK\r\n"), 4);
                    recv_buf = recv_buf.Trim();
                    return true;
                }
                else {
                    recv_buf = recv_buf.Remove(recv_buf.IndexOf("\r\nERROR\r\n"), 9);
                    recv_buf = recv_buf.Trim();
                    return false;
                }
            } catch {
                return false;
            }
        }

        public override void SendCommandAsync(string command) {
            // The buffer is cleared before sending, so it holds only this command's reply.
            recv_buf = "";
            com_port.Output = command + "\r\n";
            Console.Write(TrimMessage(command + "\r\n"));
        }

        public override string Parse(string key) {
            try {
                // The +1 skips one separator after the key. A key missing from the reply gives an
                // empty value.
                if (recv_buf.IndexOf(key) < 0)
                    return string.Empty;
                int start = recv_buf.IndexOf(key) + key.Length + 1;
                int end = recv_buf.IndexOf('\n', start);
                if (end < 0) {
                    end = recv_buf.Length;
                }
                return recv_buf.Substring(start, end - start).Trim();
            } catch (System.Exception e) {
                System.Console.WriteLine("SerialComm.Parse: " + e);
                // On a parse failure the whole trimmed buffer is returned instead of a value.
                return recv_buf.Trim();
            }
        }

        private void com_port_OnComm(CommEvent e) {
            switch (e) {
                // We've received data on the port
                case CommEvent.Receive:
                    recv_buf += com_port.Input;
                    break;

                // Our CTS Status Changed!
                case CommEvent.CTS:
                    if (commHandler != null)
                        commHandler(e);
                    break;

                // We can send data without wondering if recipient will recieve it
                case CommEvent.Transmit:
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// Attempt to perform a SOS on the modem.  This is used when trying to troubleshoot
        /// passthru mode.  After performing a SOS.  Internally it sets the baud rate
        /// to 115200 and does an ATZ so that the modem can be used automatically following
        /// an SOS
        /// </summary>
        public bool PerformSOS(bool reset) {
            SerialPort port = (SerialPort)GetRawPort();
            bool retVal = port.PerformSOS();
            ReleaseRawPort();
            
            if (retVal) {
                string OldSettings = Settings;
                // After SOS the modem is reached at 115200 8N1. The old settings are restored only
                // on the reset path.
                Settings = "115200,8,N,1";
                retVal = Connect();
                if (retVal) {
                    if (reset) {
                        // Gives the modem time to settle before ATZ.
                        System.Threading.Thread.Sleep(2000);
                        retVal = SendCommand("ATZ");
                        Disconnect();
                        Settings = OldSettings;
                        retVal = Connect() && retVal;
                    }
                }
            }


            if (retVal) {
                // Up to five AT probes 3 seconds apart, so about 15 seconds for the modem to
                // answer again.
                for (int i = 0; i < 5; i++) {
                    System.Threading.Thread.Sleep(3000);
                    retVal = SendCommand("AT");
                    if (retVal) return true;
                }
            }

            if (!retVal) {
                if (reset) {
                    // Once the user has reset the modem by hand and confirmed, success is reported
                    // even though automatic recovery failed. The port was reopened at the old
                    // settings above.
                    MessageBox.Show("Failed to reset the modem automatically.\nPlease reset it manually and click OK to continue.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return true;
                }
            }
            return retVal;
        }
    }

}
