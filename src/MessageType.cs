namespace ModemDoctorUSB {
    /// <summary>
    /// The modem's SMS message type index, as AT!CNTSMS counts them and AT!GSMS? reads them.
    /// </summary>
    public enum MessageType {
	}
}
