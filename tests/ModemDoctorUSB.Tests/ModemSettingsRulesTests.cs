/*
 * Checks ModemSettings' reply parsing by putting a ScriptedPort into the shared
 * ModemSettings.Current in the constructor and the saved port back in Dispose. Model and
 * Technology are static and reset to 0 before each test, so each test sets the ones its query
 * depends on. ScriptedPort maps an exact command string to the text Receive then gives.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace ModemDoctorUSB.Tests {
    /// <summary>
    /// The parsing rules behind ModemSettings' queries, over a port that answers from a script.
    /// </summary>
    public class ModemSettingsRulesTests : IDisposable {
        /// <summary>
        /// Answers each command with its scripted reply; a command without one gets ERROR.
        /// </summary>
        private class ScriptedPort : CommBase {
            public Dictionary<string, string> replies = new Dictionary<string, string>();
            private string receive = "";

            public override bool Connected { get { return true; } }
            public override string Receive { get { return receive; } }

            /// <summary>
            /// A command with no entry returns false and empties Receive, as an ERROR reply would,
            /// so a query's failure path is reached by removing its entry.
            /// </summary>
            public override bool SendCommand(string command) {
                bool ok = replies.TryGetValue(command, out receive);
                if (!ok) receive = "";
                return ok;
            }
        }

        private ModemSettings modem = ModemSettings.Current;
        private ScriptedPort port = new ScriptedPort();
        private CommBase saved = ModemSettings.Current.Port;

        public ModemSettingsRulesTests() {
            modem.Port = port;
            ModemSettings.Model = 0;
            ModemSettings.Technology = 0;
        }

        public void Dispose() {
            modem.Port = saved;
        }

        [Fact]
        public void CsqMapsToDbm() {
            ModemSettings.Technology = Technologies.GPRS_WAVECOM;
            string[] replies = { "+CSQ: 0,99", "+CSQ: 1,99", "+CSQ: 2,99", "+CSQ: 30,99", "+CSQ: 31,99", "+CSQ: 99,99", "+CSQ: 75,99,0" };
            // For 0 to 31 the value is -113 + 2 × n, so 30 gives -53; 99 gives 0, and 75 with a
            // third field gives -75.
            int[] dbm = { -113, -111, -109, -53, -51, 0, -75 };
            for (int i = 0; i < replies.Length; i++) {
                port.replies["AT+CSQ"] = replies[i];
                Assert.Equal(dbm[i], modem.GetRSSI());
            }
            port.replies.Remove("AT+CSQ");
            // With no reply at all the query gives -125.
            Assert.Equal(-125, modem.GetRSSI());
        }

        [Fact]
        public void PrlVersionIsParsedPerTechnology() {
            // For CDMA_SB555 the number after the comma is the PRL version; a GPRS technology
            // gives -1 for the same reply.
            port.replies["AT+GMR"] = "p2200,10042 070101";
            ModemSettings.Technology = Technologies.CDMA_SB555;
            Assert.Equal(10042, modem.GetPRLVer());
            ModemSettings.Technology = Technologies.GPRS_WAVECOM;
            Assert.Equal(-1, modem.GetPRLVer());
            // CDMA_EM3420 reads the number after "PRL Ver", and a reply without it gives -1.
            port.replies["AT+GMR"] = "R1.0, PRL Ver 20031";
            ModemSettings.Technology = Technologies.CDMA_EM3420;
            Assert.Equal(20031, modem.GetPRLVer());
            port.replies["AT+GMR"] = "p2200";
            Assert.Equal(-1, modem.GetPRLVer());
        }

        [Fact]
        public void TechnologyComesFromATI0OrTheATI1Code() {
            // With no model set, the ATI0 text alone picks the technology; text that matches none
            // gives false.
            string[] ati0 = { "SB 555", "Research In Motion", "WAVECOM MULTIBAND G850 1900", "WAVECOM CDMA" };
            Technologies[] technologies = { Technologies.CDMA_SB555, Technologies.GPRS_RIM, Technologies.GPRS_WAVECOM, Technologies.CDMA_WAVECOM };
            for (int i = 0; i < ati0.Length; i++) {
                port.replies["ATI0"] = ati0[i];
                Assert.True(modem.GetTechnology());
                Assert.Equal(technologies[i], ModemSettings.Technology);
            }
            port.replies["ATI0"] = "Some other card";
            Assert.False(modem.GetTechnology());

            // Once a model is set, the technology comes from ATI1: with no ATI1 reply it fails,
            // and "0402" is model 04 (RavenX) and technology 02 (CDMA_EM3420).
            ModemSettings.Model = Models.RavenX;
            Assert.False(modem.GetTechnology());
            port.replies["ATI1"] = "AirLink Raven X\r\n0402";
            Assert.True(modem.GetTechnology());
            Assert.Equal(Technologies.CDMA_EM3420, ModemSettings.Technology);
        }

        [Fact]
        public void ErrorRepliesAnswerFalse() {
            // ATZ with no scripted reply answers false, as does an unknown command; an empty reply
            // counts as success.
            Assert.False(modem.ResetModem());
            Assert.False(modem.Send("AT+FOO"));
            port.replies["ATZ"] = "";
            Assert.True(modem.ResetModem());
        }
    }
}
