/*
 * Checks that SerialComm's settings string round-trips and is rejected when incomplete. It also
 * checks that ModemSettings' ESN conversions map hex and decimal forms both ways.
 */
using System;
using Xunit;

namespace ModemDoctorUSB.Tests {
    /// <summary>
    /// The settings string and ESN conversions that connecting and the modem queries rest on.
    /// </summary>
    public class SettingsTests {
        [Fact]
        public void SettingsStringReadsBackWhatWasSet() {
            SerialComm comm = new SerialComm();
            comm.Settings = "9600,7,E,1";
            Assert.Equal("9600,7,E,1", comm.Settings);
            comm.Settings = "115200,8,N,1";
            Assert.Equal("115200,8,N,1", comm.Settings);
            // Assert.Throws needs exactly Exception, not a subclass, when a stop-bits field is
            // missing.
            Assert.Throws<Exception>(delegate { comm.Settings = "9600,7,E"; });
        }

        [Fact]
        public void ESNConvertsBetweenHexAndDecimal() {
            Assert.Equal("15901193046", ModemSettings.ESNHexToDec("9F123456"));
            Assert.Equal("9F123456", ModemSettings.ESNDecToHex("15901193046"));
            // Each part converts separately: 9F to 159 and 123456 to 01193046 give 15901193046,
            // and 01 to 001 and 000001 to 00000001 keep leading zeros.
            Assert.Equal("00100000001", ModemSettings.ESNHexToDec("01000001"));
        }
    }
}
