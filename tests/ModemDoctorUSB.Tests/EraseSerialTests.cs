/*
 * Drives the main form's erase button over a serial ModemStandIn, choosing the connection on the
 * form's own controls. Open selects serial, the port and auto detect; Erase clicks the button
 * inside FormDriver.Run, which closes each message box shown and returns their texts in order.
 * Tests check those texts, the modem's command log, and whether the form closed itself.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace ModemDoctorUSB.Tests {
    /// <summary>
    /// Erase NV Data over USB serial, through the main window.
    /// </summary>
    public class EraseSerialTests {
        private static frmModemDoctor Open(string port, bool autoDetect) {
            frmModemDoctor form = new frmModemDoctor();
            form.Show();
            FormDriver.Get<RadioButton>(form, "radioButtonSerial").Checked = true;
            FormDriver.Get<ComboBox>(form, "PortCombo").Text = port;
            FormDriver.Get<CheckBox>(form, "AutoDetectCheck").Checked = autoDetect;
            return form;
        }

        private static List<string> Erase(frmModemDoctor form) {
            return FormDriver.Run(delegate { FormDriver.Get<Button>(form, "btnEraseNVRAM").PerformClick(); });
        }

        [Fact]
        public void AutoDetectFindsTheSettingsThenErases() {
            using (ModemStandIn modem = ModemStandIn.Serial("COM3", "9600,7,E,1", "airlink")) {
                frmModemDoctor form = Open("COM3", true);
                Assert.Equal(new string[] { "Erase NVRAM command sent successfully." }, Erase(form));
                string output = modem.WaitFor("configuration reset");
                // At the first settings tried, 115200,8,N,1, the modem ignores the probe, so auto
                // detect goes on to 9600,7,E,1 and probes there before AT*RESETCFG is sent.
                Assert.Contains("115200,8,N,1: ignored ATE1Q0V1", output);
                Assert.True(output.IndexOf("9600,7,E,1: ATE1Q0V1") < output.IndexOf("9600,7,E,1: AT*RESETCFG"));
                // A successful erase leaves the form disposed.
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void ManualSettingsEraseWithoutSearching() {
            using (ModemStandIn modem = ModemStandIn.Serial("COM3", "9600,7,E,1", "airlink")) {
                frmModemDoctor form = Open("COM3", false);
                FormDriver.Get<ComboBox>(form, "BaudCombo").SelectedItem = "9600";
                FormDriver.Get<ComboBox>(form, "DataBitsCombo").SelectedItem = "7";
                FormDriver.Get<ComboBox>(form, "ParityCombo").SelectedItem = Parities.Even;
                Assert.Equal(new string[] { "Erase NVRAM command sent successfully." }, Erase(form));
                string output = modem.WaitFor("configuration reset");
                Assert.Contains("9600,7,E,1: AT*RESETCFG", output);
                // With auto detect off, AT*RESETCFG at 9600,7,E,1 is sent with no probe before it.
                Assert.DoesNotContain("ATE1Q0V1", output);
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void PortHeldElsewhereIsReported() {
            using (ModemStandIn modem = ModemStandIn.Serial("COM3", "115200,8,N,1", "airlink")) {
                // Holding COM3 elsewhere makes the open fail: exactly one message is shown and
                // nothing reaches the modem.
                SerialPort other = ModemStandIn.Hold("COM3");
                try {
                    frmModemDoctor form = Open("COM3", false);
                    List<string> messages = Erase(form);
                    Assert.StartsWith("Unable to open port because it is already in use.", messages[0]);
                    Assert.Single(messages);
                    Assert.DoesNotContain("AT*RESETCFG", modem.Output);
                } finally {
                    other.PortOpen = false;
                }
            }
        }

        [Fact]
        public void AutoDetectGivesUpOnSettingsItNeverTries() {
            // The modem answers only at 4800 baud, which auto detect never tries, so detection
            // fails, the auto detect box is cleared and no erase is sent.
            using (ModemStandIn modem = ModemStandIn.Serial("COM3", "4800,8,N,1", "airlink")) {
                frmModemDoctor form = Open("COM3", true);
                List<string> messages = Erase(form);
                Assert.StartsWith("Unable to automatically detect port settings", messages[0]);
                Assert.False(FormDriver.Get<CheckBox>(form, "AutoDetectCheck").Checked);
                Assert.DoesNotContain("AT*RESETCFG", modem.Output);
            }
        }
    }
}
