/*
 * Each test opens a ModemStandIn on a serial port or over telnet, adds a fresh ConnectionPage to a
 * shown host form, sets the page's private controls by field name through FormDriver, and calls
 * OnWizardNext as a wizard's Next button would. Results are read from ModemSettings.Current.Port
 * and from the log WaitFor returns, in which each command follows the port settings or telnet
 * address it arrived on. xUnit makes one instance per test, so Dispose disconnects the shared port
 * and closes the form after every test.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace ModemDoctorUSB.Tests {
    /// <summary>
    /// ConnectionPage.OnWizardNext as a wizard calls it, on a page shown in a form.
    /// </summary>
    public class ConnectionPageTests : IDisposable {
        private Form host = new Form();
        private ConnectionPage page;

        /// <summary>
        /// Must run before Get, because page is null until it is created here.
        /// </summary>
        private ConnectionPage Show() {
            page = new ConnectionPage();
            host.Controls.Add(page);
            host.Show();
            return page;
        }

        private T Get<T>(string field) {
            return FormDriver.Get<T>(page, field);
        }

        public void Dispose() {
            // The connection lives on the shared ModemSettings.Current, not on this instance, so
            // it is dropped here to leave the port free for the next test.
            ModemSettings.Current.Port.Disconnect();
            host.Close();
        }

        [Fact]
        public void SerialAutoDetectConnectsAboveCom9() {
            // COM12 takes the name above COM9; the modem answers only at 9600,7,E,1, so auto
            // detect has to find those settings.
            using (ModemStandIn modem = ModemStandIn.Serial("COM12", "9600,7,E,1", "airlink")) {
                Show();
                Get<ComboBox>("PortCombo").Text = "COM12";
                page.OnWizardNext();
                Assert.IsType<SerialComm>(ModemSettings.Current.Port);
                Assert.True(ModemSettings.Current.Port.Connected);
                string output = modem.WaitFor("9600,7,E,1: ATE0Q0V1");
                // Auto detect probes with ATE1Q0V1 before the page sends ATE0Q0V1 at the settings
                // it found.
                Assert.True(output.IndexOf("9600,7,E,1: ATE1Q0V1") < output.IndexOf("9600,7,E,1: ATE0Q0V1"));
            }
        }

        [Fact]
        public void SerialManualSettingsConnect() {
            using (ModemStandIn modem = ModemStandIn.Serial("COM3", "9600,7,E,1", "airlink")) {
                Show();
                Get<ComboBox>("PortCombo").Text = "COM3";
                // With auto detect off, the chosen baud, data bits and parity are used as given,
                // so the log holds no ATE1Q0V1 probe.
                Get<CheckBox>("AutoDetectCheck").Checked = false;
                Get<ComboBox>("BaudCombo").SelectedItem = "9600";
                Get<ComboBox>("DataBitsCombo").SelectedItem = "7";
                Get<ComboBox>("ParityCombo").SelectedItem = Parities.Even;
                page.OnWizardNext();
                Assert.True(ModemSettings.Current.Port.Connected);
                string output = modem.WaitFor("9600,7,E,1: ATE0Q0V1");
                Assert.DoesNotContain("ATE1Q0V1", output);
                // Data bits that the port cannot take leave it closed and are reported.
                Get<ComboBox>("DataBitsCombo").SelectedItem = "4";
                Exception refused = Assert.Throws<Exception>(delegate { page.OnWizardNext(); });
                Assert.StartsWith("Unable to connect to port.", refused.Message);
                // Going back to 7 data bits shows a refused attempt leaves the page able to
                // connect again.
                Get<ComboBox>("DataBitsCombo").SelectedItem = "7";
                page.OnWizardNext();
                Assert.True(ModemSettings.Current.Port.Connected);
            }
        }

        [Fact]
        public void EthernetLogsInAndConnects() {
            using (ModemStandIn modem = ModemStandIn.Telnet("airlink")) {
                Show();
                Get<RadioButton>("radioButtonEthernet").Checked = true;
                // Each item is the adapter's description followed by its interface name, here
                // "AirLink USB Net" and usb0.
                Get<ComboBox>("comboBoxAdapter").SelectedItem = "AirLink USB Netusb0";
                page.OnWizardNext();
                Assert.IsType<TelnetComm>(ModemSettings.Current.Port);
                Assert.True(ModemSettings.Current.Port.Connected);
                string at = "\ntelnet 192.168.14.100: ";
                // Expected order: login, ATE0Q0V1, AT*TELNETTIMEOUT=1, then ATE0Q0V1 again, all
                // from 192.168.14.100.
                modem.WaitFor("password 12345 accepted" + at + "ATE0Q0V1" + at + "AT*TELNETTIMEOUT=1" + at + "ATE0Q0V1");
            }
        }

        [Fact]
        public void FailuresAreThrownWithTheirMessage() {
            using (ModemStandIn modem = ModemStandIn.Serial("COM3", "115200,8,N,1", "airlink")) {
                // A second SerialPort holds COM3 so the page's open fails as in use; the finally
                // releases it even if an assertion fails.
                SerialPort other = ModemStandIn.Hold("COM3");
                try {
                    Show();
                    Get<ComboBox>("PortCombo").Text = "COM3";
                    Exception held = Assert.Throws<Exception>(delegate { page.OnWizardNext(); });
                    Assert.StartsWith("Unable to open port because it is already in use.", held.Message);
                } finally {
                    other.PortOpen = false;
                }
            }
            // The same page is reused for the Ethernet case after the serial modem has been
            // disposed.
            Get<RadioButton>("radioButtonEthernet").Checked = true;
            Get<ComboBox>("comboBoxAdapter").SelectedItem = "Office LANeth1";
            ModemStandIn.Ip("addr flush dev eth1");
            try {
                Exception unplugged = Assert.Throws<Exception>(delegate { page.OnWizardNext(); });
                Assert.Equal("Currently selected network adapter has been disabled/unplugged, please re-select.", unplugged.Message);
            } finally {
                ModemStandIn.Ip("addr add 198.51.100.10/24 dev eth1");
            }
        }
    }
}
