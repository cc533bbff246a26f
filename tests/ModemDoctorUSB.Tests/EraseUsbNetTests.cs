using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ModemDoctorUSB.Tests {
    /// <summary>
    /// Erase NV Data over USB/Net and the adapter list, through the main window, in the PC side
    /// of stubs/usbnet.sh.
    /// </summary>
    public class EraseUsbNetTests {
        private static List<string> Erase(frmModemDoctor form) {
            return FormDriver.Run(delegate { FormDriver.Get<Button>(form, "btnEraseNVRAM").PerformClick(); });
        }

        [Fact]
        public void ErasesOverTheAirLinkAdapter() {
            using (ModemStandIn modem = ModemStandIn.Telnet("airlink")) {
                frmModemDoctor form = new frmModemDoctor();
                form.Show();
                ComboBox adapters = FormDriver.Get<ComboBox>(form, "comboBoxAdapter");
                object[] items = new object[adapters.Items.Count];
                adapters.Items.CopyTo(items, 0);
                // The list holds these two adapters in this order, and the AirLink one is selected
                // when the form opens.
                Assert.Equal(new object[] { "AirLink USB Netusb0", "Office LANeth1" }, items);
                Assert.Equal("AirLink USB Netusb0", adapters.SelectedItem);
                Assert.Equal(new string[] { "Erase NVRAM command sent successfully." }, Erase(form));
                string output = modem.WaitFor("configuration reset");
                Assert.Contains("password 12345 accepted", output);
                // Login first, then echo off, then the telnet timeout, then the erase.
                Assert.True(output.IndexOf(": ATE0Q0V1") < output.IndexOf(": AT*TELNETTIMEOUT=1"));
                Assert.True(output.IndexOf(": AT*TELNETTIMEOUT=1") < output.IndexOf(": AT*RESETCFG"));
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void UnreachableModemIsReported() {
            // No ModemStandIn is running, so nothing answers and a single connect failure message
            // is shown.
            frmModemDoctor form = new frmModemDoctor();
            form.Show();
            List<string> messages = Erase(form);
            Assert.Equal(1, messages.Count);
            Assert.StartsWith("Unable to connect to JalleTro modem.", messages[0]);
        }

        [Fact]
        public void AdapterThatLostItsAddressIsReported() {
            frmModemDoctor form = new frmModemDoctor();
            form.Show();
            FormDriver.Get<ComboBox>(form, "comboBoxAdapter").SelectedItem = "Office LANeth1";
            ModemStandIn.Ip("addr flush dev eth1");
            try {
                Assert.Equal(new string[] { "Currently selected network adapter has been disabled/unplugged, please re-select." }, Erase(form));
            } finally {
                ModemStandIn.Ip("addr add 198.51.100.10/24 dev eth1");
            }
        }

        [Fact]
        public void AdapterListPrefersAirLinkThenModemAddressThenPublicThenFirst() {
            frmModemDoctor form = new frmModemDoctor();
            form.Show();
            ComboBox adapters = FormDriver.Get<ComboBox>(form, "comboBoxAdapter");
            // UpdateAdapterList is private, so it is found by reflection and invoked after each
            // change to rebuild the list.
            MethodInfo update = typeof(frmModemDoctor).GetMethod("UpdateAdapterList", BindingFlags.NonPublic | BindingFlags.Instance);
            try {
                // With the alias renamed, usb0 is still chosen, by its 192.168.14.* address rather
                // than its name.
                ModemStandIn.Ip("link set usb0 alias \"Broadband USB\"");
                update.Invoke(form, null);
                Assert.Equal("Broadband USBusb0", adapters.SelectedItem);    // 192.168.14.*
                // Once usb0 has no address, eth1's public address makes it the choice.
                ModemStandIn.Ip("addr flush dev usb0");
                update.Invoke(form, null);
                Assert.Equal("Office LANeth1", adapters.SelectedItem);       // a public address
                ModemStandIn.Ip("addr replace 172.16.0.5/24 dev eth1");
                ModemStandIn.Ip("addr del 198.51.100.10/24 dev eth1");
                update.Invoke(form, null);
                Assert.Equal("Broadband USBusb0", adapters.SelectedItem);    // the first item
            } finally {
                // Puts back eth1's address, usb0's address, the default route and usb0's alias
                // that the steps above changed.
                ModemStandIn.Ip("addr flush dev eth1");
                ModemStandIn.Ip("addr add 198.51.100.10/24 dev eth1");
                ModemStandIn.Ip("addr replace 192.168.14.100/24 dev usb0");
                ModemStandIn.Ip("route replace default via 192.168.14.31 dev usb0");
                ModemStandIn.Ip("link set usb0 alias \"AirLink USB Net\"");
                form.Close();
            }
        }
    }
}
