namespace ModemDoctorUSB {
    /// <summary>
    /// Parity of a serial port. The values are the Win32 DCB parity codes, and the first letter of
    /// each name is the one SerialPort.SettingsString writes.
    /// </summary>
    public enum Parities {
		None = 0,
		Odd = 1,
		Even = 2,
		Mark = 3,
		Space = 4
	}
}
