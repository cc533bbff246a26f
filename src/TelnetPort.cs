/*
 * Adapts a connected socket to PortBase. Input peeks at up to 1024 bytes without consuming them.
 * Receive reads only when data is already waiting and returns 0 otherwise.
 */
using System.Net.Sockets;
using System.Text;

namespace ModemDoctorUSB {
    public class TelnetPort : PortBase {
		private Socket socket;

        public TelnetPort(Socket socket)
        {
			this.socket = socket;
		}

        public override string Input {
		    get {
				byte[] buffer = new byte[1024];
				int count = socket.Receive(buffer, SocketFlags.Peek);
				return (count > 0) ? Encoding.ASCII.GetString(buffer, 0, count) : "";
			}
		}

        public override void Send(byte[] data)
        {
			socket.Send(data);
		}

        public override int Receive(byte[] data)
        {
			return (socket.Available > 0) ? socket.Receive(data) : 0;
		}
    }
} // END namespace
