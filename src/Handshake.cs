namespace ModemDoctorUSB {
    /// <summary>
    /// Flow control of a serial port. CommSettings.SetStandard turns it into DCB settings.
    /// </summary>
    public enum Handshake {
		None,
		CtsRts
	}
}
