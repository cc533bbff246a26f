namespace ModemDoctorUSB {
    /// <summary>
    /// Radio technologies by the hex code after the model code in the ATI1 reply. AirCards are
    /// told apart by their ATI0 reply instead. 0 means the technology has not been read yet.
    /// </summary>
    public enum Technologies {
		CDMA_SB555 = 0x01,
		CDMA_EM3420 = 0x02,
		EVDO_EM5625 = 0x03,
		CDMA_WAVECOM = 0x04,
		GPRS_WAVECOM = 0x05,
		GPRS_RIM = 0x06
	}
}
