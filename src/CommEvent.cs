namespace ModemDoctorUSB {
    /// <summary>
    /// Events raised by SerialPort's receive thread.
    /// </summary>
    public enum CommEvent {
		Receive,
		Transmit,
		CTS,
		DSR
	}

	public delegate void OnCommEvent(CommEvent e);
}
