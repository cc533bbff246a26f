using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ModemDoctorUSB.Tests {
    /// <summary>
    /// ModemSettings' queries over a SerialComm connected to the modem stand-in, one test per
    /// profile, then pass-through and TelnetPort.
    /// </summary>
    public class ModemSettingsTests : IDisposable {
        /// <summary>
        /// Current is one instance shared by every test, and Model and Technology are static, so
        /// state carries over between tests unless Connect resets it.
        /// </summary>
        private ModemSettings modem = ModemSettings.Current;

        private ModemStandIn Connect(string profile) {
            ModemStandIn standIn = ModemStandIn.Serial("COM3", "115200,8,N,1", profile);
            SerialComm comm = new SerialComm();
            Assert.True(comm.Connect("COM3", "115200", "8", Parities.None, StopBits.One, Handshake.None));
            modem.Port = comm;
            // Zeroing both statics makes GetModel and GetTechnology detect from scratch instead of
            // reusing a previous test's result.
            ModemSettings.Model = 0;
            ModemSettings.Technology = 0;
            return standIn;
        }

        public void Dispose() {
            // xUnit calls this after every test, but it only closes the port assigned last, so a
            // test that replaces modem.Port must close the earlier one itself.
            modem.Port.Disconnect();
        }

        [Fact]
        public void AirLinkModelTechnologyAndESN() {
            using (Connect("airlink")) {
                modem.GetModel();
                Assert.Equal(Models.RavenX, ModemSettings.Model);
                Assert.True(modem.GetTechnology());
                Assert.Equal(Technologies.EVDO_EM5625, ModemSettings.Technology);
                Assert.True(modem.GetESN());
                Assert.Equal("9F123456", ModemSettings.ESN);
                Assert.Equal(40321, modem.GetPRLVer());
                Assert.True(modem.ResetModem());
                Assert.False(modem.Send("AT+UNKNOWN"));
                // A command that a UI event sends while another waits is refused; the waiting
                // command keeps its own reply.
                bool nested = true;
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 1;
                timer.Tick += delegate { timer.Stop(); nested = modem.Send("ATI3"); };
                // A Forms timer ticks only while the thread pumps messages, and Thread.Sleep does
                // not pump, so the 1 ms tick is still pending when Send("ATI1") starts and can
                // only fire while that command waits.
                timer.Start();
                Thread.Sleep(50);
                Assert.True(modem.Send("ATI1"));
                // Receive must hold ATI1's reply, showing that the refused ATI3 did not overwrite
                // it.
                Assert.Equal("AirLink Raven X EV-DO\r\n0403", modem.Port.Receive);
                Assert.False(nested);
            }
        }

        [Fact]
        public void SB555Queries() {
            using (Connect("sb555")) {
                Assert.True(modem.GetTechnology());
                Assert.Equal(Technologies.CDMA_SB555, ModemSettings.Technology);
                Assert.Equal("", modem.Port.Parse("GSN"));    // not in the ATI0 reply
                Assert.True(modem.GetESN());
                Assert.Equal("09000801569", ModemSettings.ESN);
                Assert.Equal(384, modem.GetChannel());
                Assert.Equal(-75, modem.GetRSSI());
                Assert.Equal(10042, modem.GetPRLVer());
                Assert.Equal(3, modem.GetMessageCount((MessageType)1));
                Assert.Contains("Service activated", modem.GetMessage((MessageType)1, 0));
                Assert.Equal(2, modem.GetPKIndex());
                Assert.Equal(0x1A2B, modem.GetPKOI());
                Assert.Equal(4, modem.GetRsaKeys());
                Assert.Equal("192.0.2.10", modem.GetPHA());
                Assert.Equal("192.0.2.11", modem.GetSHA());
                Assert.Equal("300", modem.GetHASPI());
                Assert.Equal("2", modem.GetAAASPI());
            }
        }

        [Fact]
        public void WavecomQueries() {
            using (Connect("wavecom")) {
                Assert.True(modem.GetTechnology());
                Assert.Equal(Technologies.GPRS_WAVECOM, ModemSettings.Technology);
                Assert.Equal(-73, modem.GetRSSI());
                Assert.Equal(128, modem.GetChannel());
                Assert.Equal(0, modem.GetMessageCount((MessageType)1));
                // Only a CDMA WAVECOM module's messages are counted.
                ModemSettings.Technology = Technologies.CDMA_WAVECOM;
                Assert.Equal(2, modem.GetMessageCount((MessageType)1));
            }
        }

        [Fact]
        public void PassThroughIsDetectedAndLeft() {
            // A model left by reopening the port, at 7 data bits and even parity: the reopened
            // port must still hear the modem.
            using (ModemStandIn standIn = ModemStandIn.Serial("COM3", "9600,7,E,1", "airlink")) {
                SerialComm comm = new SerialComm();
                Assert.True(comm.Connect("COM3", "9600", "7", Parities.Even, StopBits.One, Handshake.None));
                modem.Port = comm;
                // RavenE selects the exit path that reopens the port, which here must restore 7
                // data bits and even parity.
                ModemSettings.Model = Models.RavenE;
                Assert.True(modem.Send("AT\\APASSTHRU"));
                Assert.True(modem.InPassthruMode());
                Assert.True(modem.ExitPassthruMode());
                modem.GetModel();
                // RavenX is the airlink profile's answer, so a correct model proves the modem
                // answers ordinary commands again.
                Assert.Equal(Models.RavenX, ModemSettings.Model);
                Assert.False(modem.InPassthruMode());
                // A model left by SOS whose ATZ at 115200 goes unheard: after the manual reset
                // the port is open again at the old settings.
                ModemSettings.Model = Models.PinPointX;
                // This bounds how long the unheard ATZ waits before ExitPassthruMode falls back to
                // the manual reset.
                comm.TimeOut = 1000;
                Assert.True(modem.Send("AT\\APASSTHRU"));
                List<string> texts = FormDriver.Run(delegate { Assert.True(modem.ExitPassthruMode()); });
                // The first collected text must be the automatic-reset failure notice shown during
                // the exit.
                Assert.StartsWith("Failed to reset the modem automatically.", texts[0]);
                Assert.True(modem.Send("AT"));
                // Connect below replaces modem.Port, and Dispose would then only close the new
                // port, so this one is closed here.
                comm.Disconnect();
            }
            // A model left by the SOS sequence.
            using (ModemStandIn standIn = Connect("airlink")) {
                Assert.False(modem.InPassthruMode());
                ModemSettings.Model = Models.PinPointX;
                Assert.True(modem.Send("AT\\APASSTHRU"));
                Assert.True(modem.InPassthruMode());
                Assert.True(modem.ExitPassthruMode());
                Assert.False(modem.InPassthruMode());
                string output = standIn.Output;
                Assert.Contains("pass-through off", output);
                Assert.Contains("115200,8,N,1: ATZ", output);    // the SOS recovery
            }
        }

        [Fact]
        public void TelnetPortPeeksTakesAndSends() {
            using (ModemStandIn standIn = ModemStandIn.Telnet("airlink")) {
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(new IPEndPoint(IPAddress.Parse("192.168.14.31"), 2332));
                TelnetPort port = new TelnetPort(socket);
                Thread.Sleep(300);
                Assert.Contains("AirLink AT Command Interpreter", port.Input);
                // Reading Input twice with the banner both times shows that Input peeks without
                // consuming.
                Assert.Contains("AirLink AT Command Interpreter", port.Input);
                byte[] data = new byte[1024];
                Assert.True(port.Receive(data) > 0);
                // Receive takes the buffered bytes, so nothing is left for a second call.
                Assert.Equal(0, port.Receive(data));
                port.Send("12345\rATI1\r");
                standIn.WaitFor("ATI1");
                Thread.Sleep(300);
                Assert.Contains("0403", port.Input);
                socket.Close();
            }
        }
    }
}
