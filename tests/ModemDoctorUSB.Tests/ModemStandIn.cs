using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModemDoctorUSB.Tests {
    /// <summary>
    /// Runs stubs/modem.py for one test and keeps what it prints.
    /// </summary>
    public class ModemStandIn : IDisposable {
        private Process process;
        private List<string> lines = new List<string>();

        public static string Stubs {
            get {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs/modem.py")))
                    dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, "stubs");
            }
        }

        /// <summary>
        /// Starts the stand-in with the given arguments and waits until it is ready.
        /// </summary>
        public ModemStandIn(string arguments) {
            string command = "-u " + Path.Combine(Stubs, "modem.py") + " " + arguments;
            ProcessStartInfo info = new ProcessStartInfo("python3", command);
            // The telnet side runs on the modem side of the USB/Net namespaces (stubs/usbnet.sh).
            if (arguments.Contains("--telnet"))
                info = new ProcessStartInfo("ip", "netns exec mdmodem python3 " + command);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            process = Process.Start(info);
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                if (e.Data != null) lock (lines) lines.Add(e.Data);
            };
            process.BeginOutputReadLine();
            WaitFor(arguments.Contains("--telnet") ? "listening" : "serial:");
        }

        public static ModemStandIn Serial(string port, string settings, string profile) {
            return new ModemStandIn("--serial " + port + " --settings " + settings + " --profile " + profile);
        }

        public static ModemStandIn Telnet(string profile) {
            return new ModemStandIn("--telnet 192.168.14.31 --profile " + profile);
        }

        /// <summary>
        /// Opens the port as another program would; it stays held until PortOpen is set false.
        /// </summary>
        public static SerialPort Hold(string port) {
            SerialPort other = new SerialPort();
            other.Port = @"\\.\" + port;
            other.PortOpen = true;
            return other;
        }

        /// <summary>
        /// Runs ip with the given arguments, for changing the PC side's adapters.
        /// </summary>
        public static void Ip(string arguments) {
            Process ip = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false });
            ip.WaitForExit();
        }

        /// <summary>
        /// Everything printed so far, one line each.
        /// </summary>
        public string Output {
            get { lock (lines) return string.Join("\n", lines.ToArray()); }
        }

        /// <summary>
        /// Waits up to 10 s for a line that holds text, and returns the output up to then.
        /// </summary>
        public string WaitFor(string text) {
            for (int i = 0; i < 100 && !Output.Contains(text); i++)
                Thread.Sleep(100);
            Assert.Contains(text, Output);
            return Output;
        }

        public void Dispose() {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }
}
