using System;

namespace ModemDoctorUSB {
    /// <summary>
    /// Contains all hardware specific AT commands & behaviors
    /// </summary>
    class ModemSettings {
        private static string settings = null;
        private static ModemSettings current = new ModemSettings();

        /// <summary>
        /// Access to the technology the modem is using
        /// </summary>
        public static Technologies Technology;

        /// <summary>
        /// Access to the modem's model
        /// </summary>
        public static Models Model;

        /// <summary>
        /// Access to the modem's ESN
        /// </summary>
        public static string ESN;

        /// <summary>
        /// Access to the firmware version
        /// </summary>
        public static string Firmware;

        /// <summary>
        /// Port Accessor (internal to assembly)
        /// </summary>
        private CommBase port;
        /// <summary>
        /// Access to the port settings
        /// </summary>
        public CommBase Port {
            get { return port; }
            set { port = value; }
        }

        private Handshake oldFlowControl;

        /// <summary>
        /// Object state to make passthru_thread quit.
        /// </summary>
        private bool PassthruDone = false;
        /// <summary>
        /// Access to the modem settings
        /// </summary>
        public static ModemSettings Current { get { return current; } }

        /// <summary>
        /// Private ctor to prevent instatiation of any more objects.
        /// </summary>
        private ModemSettings() {
            port = new SerialComm();
        }

        /// <summary>
        /// This thread sends passthru to the modem with a 60 second timeout.
        /// </summary>
        private void ATPassthruThread()
        {
            int TimeOut = port.TimeOut;
            port.TimeOut = 60000;
            port.SendCommand("AT\\APASSTHRU");
            port.TimeOut = TimeOut;
            PassthruDone = true;
        }

        /// <summary>
        /// Determines whether or not the current modem is in passthru mode
        /// </summary>
        /// <returns></returns>
        public bool InPassthruMode()
        {
            bool retVal = false;
            bool cmdOK = port.SendCommand("ATI1");
            // Checked against the whole reply to ATI1. A reply naming the manufacturer but not
            // AirLink counts as pass-through, since the pass-through command answers ATI1 in a
            // non-standard way.
            if (port.Receive.IndexOf("Manufacturer: Sierra Wireless") >= 0) { // Open Port passthru command returns non-standard response
                retVal =  !cmdOK || port.Receive.IndexOf("AirLink") < 0;
            }
            else if (port.Receive.IndexOf("AirLink") < 0) {
                retVal = !cmdOK || port.Receive.IndexOf("Sierra Wireless") < 0;
            }
            else if (port.Receive.IndexOf("Sierra Wireless") < 0) {
                retVal = !cmdOK || port.Receive.IndexOf("AirLink") < 0;
            }

            // A closed port always reports not in pass-through, whatever the reply held.
            return retVal && port.Connected;
        }

        /// <summary>
        /// Exits passthru mode if the modem is in it, and waits until exiting the modem
        /// will reveal a usable serial port
        /// </summary>
        /// <returns></returns>
        public bool ExitPassthruMode()
        {
            // Do nothing if we're not in passthru mode
            if (0 == Model || !InPassthruMode()) return true;

            switch (Model) {
                case Models.RavenE:
                case Models.RavenE3G:
                    // On these models reopening the port is enough to drop out of pass-through.
                    port.Disconnect();
                    port.Connect();
                    return true;
                case Models.PinPointE:
                case Models.RavenX:
                case Models.PinPointX:
                    // Over serial these models need the SOS sequence; on other port types a
                    // reconnect is used instead.
                    if (port is SerialComm)
                        return ((SerialComm)port).PerformSOS(true);
                    port.Disconnect();
                    port.Connect();
                    return true;
                default:
                    // The cast throws InvalidCastException if Port has been set to a CommBase that
                    // is not SerialComm.
                    return ((SerialComm)port).PerformSOS(true);
            }
        }

        /// <summary>
        /// Sends ATZ to the modem and returns whether it's okay or not
        /// </summary>
        /// <returns></returns>
        public bool ResetModem()
        {
            return port.SendCommand("ATZ");
        }

        /// <summary>
        /// Gets the modem's model and stores it in the Models enumeration
        /// </summary>
        public void GetModel()
        {
            // Check Aircards and Shackles
            if (port.SendCommand("ATI1") && (port.Receive.IndexOf("AirLink") >= 0 || port.Receive.IndexOf("Sierra Wireless") >= 0)) {
                // The model ID is taken from the line after the first CRLF; with no CRLF, IndexOf
                // gives -1 and the reply is read from its first character.
                string idLine = port.Receive.Substring(port.Receive.IndexOf("\r\n") + 2);

                // The first two characters are a hex model code, e.g. "0A" gives model 10. A reply
                // shorter than two characters throws here, and nothing catches it.
                string modelCode = idLine.Substring(0, 2);
                Model = (Models)Convert.ToUInt32(modelCode, 16);
            } else if (port.SendCommand("ATI0") && (port.Receive.IndexOf("SB 555") >= 0 || port.Receive.IndexOf("WAVECOM") >= 0 || port.Receive.IndexOf("Research In Motion") >= 0)) {
                Model = Models.Redwing;
            } else {
                Model = Models.UNKNOWN;
            }
            Console.WriteLine("Model = " + Model);
        }

        /// <summary>
        /// Gets the modem's ESN and stores it in the ESN string
        /// </summary>
        public bool GetESN()
        {
            ESN = "";
            // Model 0 takes the AT+GSN path. Every other value, UNKNOWN included, polls ATI3 until
            // something comes back.
            if (0 == Model) {
                try {
                    port.SendCommand("AT+GSN");
                    if (Technologies.CDMA_SB555 == Technology)
                        ESN = ESNHexToDec(port.Parse("GSN"));
                    else
                        ESN = port.Parse("GSN");
                } catch {
                    ESN = string.Empty;
                }
            } else {
                int now;
                int start = Environment.TickCount;
                do {
                    port.SendCommand("ATI3");
                    // One second between retries. The 15 second limit therefore allows roughly a
                    // dozen tries, each also waiting on the port timeout.
                    System.Threading.Thread.Sleep(1000);
                    now = Environment.TickCount;
                    // TickCount wraps after about 24.9 days of uptime; the subtraction still gives
                    // the right elapsed time across the wrap.
                    if ((now - start) > 15000) {
                        // Lot of time has elapsed
                        return false;
                    }
                } while (port.Receive.Length == 0);

                // The whole trimmed ATI3 reply is kept as the ESN, not just a parsed field.
                ESN = port.Receive;
            }
            return true;
        }

        /// <summary>
        /// Converts an 8 digit hex ESN to an 11 digit decimal ESN
        /// (3 digits manufacturer code, 8 digits serial number).
        /// </summary>
        /// <param name="esn_string"></param>
        /// <returns></returns>
        public static string ESNHexToDec(string esn_string){
            // The first two hex digits are the manufacturer code and the rest is the serial. For
            // example "9F123456" gives 159 and 1193046, which becomes "15901193046".
            long mfg = long.Parse(esn_string.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            long sn = long.Parse(esn_string.Substring(2), System.Globalization.NumberStyles.HexNumber);

            string ret_val = mfg.ToString();
            // Left-pad so the result is always 3 + 8 digits. A serial above 99999999 would make it
            // longer.
            while (ret_val.Length < 3) {
                ret_val = "0" + ret_val;
            }

            string sn_val = sn.ToString();
            while (sn_val.Length < 8) {
                sn_val = "0" + sn_val;
            }
            ret_val += sn_val;
            return ret_val;
        }

        /// <summary>
        /// Converts an 11 digit decimal ESN to an 8 digit hex ESN.
        /// </summary>
        /// <param name="esn_string"></param>
        /// <returns></returns>
        public static string ESNDecToHex(string esn_string) {
            // The input needs at least 11 characters. Substring(3, 8) throws on shorter input, and
            // extra characters are ignored.
            UInt32 mfg = Convert.ToUInt32(esn_string.Substring(0, 3));
            UInt32 sn = Convert.ToUInt32(esn_string.Substring(3, 8));
            // For example "15901193046" gives "9F" + "123456". A manufacturer code above 255 would
            // give more than 8 hex digits.
            string hex_esn = mfg.ToString("X").PadLeft(2, '0') + sn.ToString("X").PadLeft(6, '0');

            return hex_esn;
        }

        /// <summary>
        /// Gets the technology that the modem is using and stores it in the Technologies enumeration
        /// </summary>
        public bool GetTechnology()
        {
            if (0 != Model && Models.UNKNOWN != Model) {
                bool ati1OK = port.SendCommand("ATI1");
                DELAY();
                if (!ati1OK)
                    return false;

                try {
                    // Find the Sierra Device Model
                    string idLine = port.Receive.Substring(port.Receive.IndexOf("\r\n") + 2);

                    // The second pair of hex digits on the ATI1 ID line is the technology code,
                    // e.g. "0A03..." gives technology 3.
                    string technologyCode = idLine.Substring(2, 2);

                    // Find the Sierra Technology
                    Technology = (Technologies)Int32.Parse(technologyCode, System.Globalization.NumberStyles.HexNumber);
                    Console.WriteLine("Technology = " + Technology);
                    return true;
                } catch { return false; }
            } else {
                // For Aircards, we need to find the Hardware model.
                bool ati0OK = port.SendCommand("ATI0");
                if (!ati0OK)
                    return false;

                // Check For Hardware Models (SB555 || GPRS_RIM || GPRS_WAVECOM || CDMA_WAVECOM)

                if (port.Receive.IndexOf("SB") >= 0 && port.Receive.IndexOf("555") >= 0) // SB 555
                    Technology = Technologies.CDMA_SB555;
                else if (port.Receive.IndexOf("Research In Motion") >= 0) // GPRS_RIM
                    Technology = Technologies.GPRS_RIM;
                else if (port.Receive.ToLower().IndexOf("wavecom") >= 0) { // {C,G}PRS_WAVECOM
                    // A WAVECOM reply naming both the G850 and 1900 bands is GPRS. Any other
                    // WAVECOM reply is taken as CDMA.
                    if ((port.Receive.IndexOf("G850") >= 0 && port.Receive.IndexOf("1900") >= 0)) // GPRS_WAVECOM
                        Technology = Technologies.GPRS_WAVECOM;
                    else // CDMA_WAVECOM
                        Technology = Technologies.CDMA_WAVECOM;
                }
                else {
                    return false;
                }
                Console.WriteLine("Technology = " + Technology);
                return true;
            }
        }

        /// <summary>
        /// Gets the modem's primary home agent.
        /// </summary>
        /// <returns></returns>
        public string GetPHA()
        {

            try {
                port.SendCommand("AT$QCMIPGETP");
                return port.Parse("Primary HA");
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the modem's secondary home agent.
        /// </summary>
        /// <returns></returns>
        public string GetSHA()
        {
            try {
                port.SendCommand("AT$QCMIPGETP");
                return port.Parse("Secondary HA");
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the modem's assigned channel
        /// </summary>
        /// <returns></returns>
        public int GetChannel()
        {
            try {
                int channel = 0;
                switch (Technology) {
                    case Technologies.CDMA_SB555:
                        port.SendCommand("AT!STATUS");
                        channel = int.Parse(port.Parse("channel"));
                        break;
                    case Technologies.GPRS_RIM:
                    case Technologies.GPRS_WAVECOM:
                    case Technologies.CDMA_WAVECOM:
                        port.SendCommand("AT+CCED=0,1");
                        // The channel is taken as the second comma-separated field of the whole
                        // reply.
                        channel = int.Parse(port.Receive.Split(',')[1]);
                        break;
                }
                return channel;
            } catch { return 0; }
        }

        /// <summary>
        /// Gets the modem's receiver signal strength from the base station
        /// </summary>
        /// <returns></returns>
        public int GetRSSI()
        {
            try {
                // -125 dBm is returned when the technology has no RSSI query or parsing fails.
                int rssi = -125;
                switch (Technology) {
                    case Technologies.CDMA_SB555:
                        port.SendCommand("AT!RSSI?");
                        rssi = int.Parse(port.Receive.Trim());
                        break;
                    case Technologies.GPRS_RIM:
                    case Technologies.GPRS_WAVECOM:
                    case Technologies.CDMA_WAVECOM:
                        port.SendCommand("AT+CSQ");
                        int inRssi;
                        string[] rssiModem = port.Receive.Split(':')[1].Trim().Split(',');
                        // A three-field reply already carries dBm as a positive magnitude, so it
                        // is only negated.
                        if (rssiModem.Length == 3) {
                            rssi = -int.Parse(rssiModem[0]);
                        } else { // Convert the 0-31 CSQ scale to dBm
                            inRssi = int.Parse(rssiModem[0]);
                            // CSQ to dBm: 2 maps to -109 and 30 to -53, i.e. 2 dBm per step. 99
                            // means unknown and is reported as 0.
                            rssi = (inRssi == 0) ? -113 : // < -113
                                (inRssi == 1) ? -111 : // = -111
                                (inRssi == 99) ? 0 : // Unknown
                                (inRssi >= 31) ? -51 : // >= -51
                                ((inRssi - 2) * 2 + -109); // -109..-53
                        }
                        break;
                }
                return rssi;
            } catch { return -125; }
        }

        /// <summary>
        /// Gets the total number of messages of the specified MessageType
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public int GetMessageCount(MessageType type)
        {
            if (Technologies.CDMA_SB555 == Technology) {
                if (!port.SendCommand("AT!CNTSMS"))
                    return 0;

                string cnt = port.Parse("{Index = " + ((int)type).ToString() + "}");
                try {
                    return int.Parse(cnt);
                } catch { return 0; }
            } else if (Technologies.CDMA_WAVECOM == Technology) {
                port.SendCommand("AT+CMGL=\"UREAD\"");
                // Each "+CMGL" header splits the reply once, so the number of pieces minus one is
                // the message count.
                System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("\\+CMGL");
                string[] messages = r.Split(port.Receive);
                return messages.Length - 1;
            }
            return 0;
        }

        /// <summary>
        /// Gets a message at index idx of the specified MessageType
        /// </summary>
        /// <param name="type"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public string GetMessage(MessageType type, int index)
        {
            if (Technologies.CDMA_SB555 == Technology) {
                port.SendCommand("AT!GSMS?" + ((int)type).ToString() + "," + index.ToString());
                return port.Receive;
            } else
                return string.Empty;
        }

        public int GetPRLVer()
        {
            try {
                if (!port.SendCommand("AT+GMR")) return -1;
                // The PRL version is the second comma field of the AT+GMR reply. A reply without a
                // comma ends in the catch and returns -1.
                string prlverstring = port.Receive.Split(',')[1];
                switch (Technology) {
                    case Technologies.CDMA_SB555:
                    case Technologies.EVDO_EM5625:
                        // Some devices contain the version and date, remove the date
                        if (prlverstring.IndexOf(" ") >= 0)
                            prlverstring = prlverstring.Split(' ')[0];
                        return Int32.Parse(prlverstring.Trim());
                    case Technologies.CDMA_EM3420:
                        // On this device the version is the third space-separated word of that
                        // field.
                        return System.Convert.ToInt32(prlverstring.Trim().Split(' ')[2]);
                    default:
                        return -1;
                }
            } catch {
                return -1;
            }
        }

        public int GetPKIndex()
        {
            if (Technology == Technologies.CDMA_SB555) {
                // AT!NIK=188 is sent before the key query. Its result is not checked.
                port.SendCommand("AT!NIK=188");
                System.Threading.Thread.Sleep(350);
                port.SendCommand("AT!PKINDEX?");
                try {
                    return (Int32.Parse(port.Parse("Index")));
                } catch {
                    return -1;
                }
            } else {
                return -1;
            }
        }

        public int GetPKOI() {
            if (Technology == Technologies.CDMA_SB555) {
                port.SendCommand("AT!NIK=188");
                System.Threading.Thread.Sleep(350);
                port.SendCommand("AT!PKO?");
                try {
                    // The first two characters (e.g. "0x") are dropped before the hex parse.
                    return (Int32.Parse(port.Parse("PKOI:").Substring(2), System.Globalization.NumberStyles.HexNumber));
                } catch {
                    Console.WriteLine("error parsing PKOI");
                    return -1;
                }
            } else {
                Console.WriteLine("GetPKOI: not SB555");
                return -1;
            }
        }



        // SB 555 Specific stuff
        public int GetRsaKeys()
        {
            if (Technology == Technologies.CDMA_SB555) {
                port.SendCommand("AT!FILE=l");
                DELAY();
                string rsaKeys = port.Receive;
                // If "rsakeys" is missing, IndexOf returns -1 and the scan starts at 6. The first
                // number anywhere after that point is returned.
                int sidx = rsaKeys.IndexOf("rsakeys") + 7;
                int index;
                try {
                    // Move directly to the first number
                    do {
                        sidx++;
                    } while (sidx < rsaKeys.Length && !Char.IsDigit(rsaKeys[sidx]));

                    index = sidx;
                    do {
                        index++;
                    } while (index < rsaKeys.Length && !Char.IsWhiteSpace(rsaKeys[index]));
                    // The digits run up to the next whitespace; a number at the end of the buffer
                    // is taken to its end.
                    return Int32.Parse(rsaKeys.Substring(sidx, index - sidx));
                } catch {
                    Console.WriteLine("error parsing rsakeys");
                    return -1;
                }
            } else {
                Console.WriteLine("GetRsaKeys: not SB555");
                return -1;
            }
        }

        public string GetHASPI()
        {
            try {
                port.SendCommand("AT$QCMIPGETP");
                return port.Parse("MN-HA SPI");
            } catch {
                return string.Empty;
            }
        }

        public string GetAAASPI()
        {
            try {
                port.SendCommand("AT$QCMIPGETP");
                return port.Parse("MN-AAA SPI");
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sends an AT command to the modem and returns whether it's okay or not
        /// </summary>
        /// <param name="atcmd"></param>
        /// <returns></returns>
        public bool Send(string atcmd)
        {
            // The 350 ms pause follows every command sent through here.
            bool cmdOK = port.SendCommand(atcmd);
            DELAY();
            return cmdOK;
        }

        /// <summary>
        /// General-purpose delay during an AT commmand sequence.
        /// </summary>
        private void DELAY() { System.Threading.Thread.Sleep(350); }
    }
}
