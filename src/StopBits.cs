namespace ModemDoctorUSB {
    /// <summary>
    /// Stop bits of a serial port. The values are the Win32 DCB stop bit codes.
    /// </summary>
    public enum StopBits {
		One = 0,
		OnePointFive = 1,
		Two = 2
	}
}
