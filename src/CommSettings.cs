namespace ModemDoctorUSB {
    /// <summary>
    /// The settings SerialPort.Open applies to a port. The defaults give a plain 8N1 port at
    /// 115200 baud with no flow control.
    /// </summary>
    public class CommSettings {
		public string    port = "COM1";
		public int       baudRate = 115200;
		public Parities  parity = Parities.None;
		public int       dataBits = 8;
		public StopBits  stopBits = StopBits.One;
		/// <summary>
		/// Write timeouts in ms. A multiplier of 0 lets SerialPort pick a platform default.
		/// </summary>
		public uint      sendTimeoutMultiplier = 0;
		public uint      sendTimeoutConstant = 0;
		public bool      txFlowCTS = false;
		public bool      txFlowDSR = false;
		/// <summary>
		/// DTR and RTS line control as the DCB codes it: 0 off, 1 on, 2 handshake.
		/// </summary>
		public int       useDTR = 1;
		public bool      rxGateDSR = false;
		public bool      txWhenRxXoff = true;
		public bool      txFlowX = false;
		public bool      rxFlowX = false;
		public int       useRTS = 1;
		public char      XoffChar = (char)0x13;
		public char      XonChar = (char)0x11;
		/// <summary>
		/// Driver queue sizes and flow control water marks. 0 keeps the driver's own.
		/// </summary>
		public int       rxQueue = 0;
		public int       txQueue = 0;
		public int       rxLowWater = 0;
		public int       rxHighWater = 0;

		/// <summary>
		/// Sets the flow control fields for a standard handshake. None: no flow control with DTR
		/// and RTS on. CtsRts: output waits for CTS and RTS is the input handshake.
		/// </summary>
		public void SetStandard(Handshake handshake) {
			txFlowDSR = false;
			rxGateDSR = false;
			txFlowX = false;
			rxFlowX = false;
			useDTR = 1;
			switch (handshake) {
				case Handshake.CtsRts:
					txFlowCTS = true;
					useRTS = 2;
					break;
				default:
					txFlowCTS = false;
					useRTS = 1;
					break;
			}
		}
	}
}
