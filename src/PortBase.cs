/*
 * Defines a base port whose virtual members do nothing and report empty input, zero bytes read and
 * a failed SOS until a subclass overrides them.
 */
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using System.Text;

namespace ModemDoctorUSB {
    public class PortBase {
       public PortBase() { }
        public virtual string Input
        {
            get { return null; }
        }
        /// <summary>
        /// Encodes the text as ASCII and forwards it, so overriding only the byte overload covers
        /// both.
        /// </summary>
        public virtual void Send(string output) { Send(System.Text.Encoding.ASCII.GetBytes(output)); }
        public virtual void Send(byte[] data) { }
        public virtual int Receive(byte[] data) { return 0; }
        public virtual bool PerformSOS() { return false; }
    }
}
