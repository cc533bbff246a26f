namespace ModemDoctorUSB {
    /// <summary>
    /// Modem models by the hex code on the second line of the ATI1 reply. 0 means the model has
    /// not been read yet.
    /// </summary>
    public enum Models {
		RavenE = 0x01,
		RavenE3G = 0x02,
		PinPointE = 0x03,
		RavenX = 0x04,
		PinPointX = 0x05,
		/// <summary>
		/// An AirCard (SB555, WAVECOM or RIM module) that answers ATI0 but not ATI1.
		/// </summary>
		Redwing = 0xFE,
		UNKNOWN = 0xFF
	}
}
