/*
 * Drives a modem's AT command interpreter over a TCP connection to port 2332. Connect may first
 * add a host route to the modem through the adapter named in Settings. It then waits for a banner,
 * sends the password, sends two setup commands and starts a 10 s keepalive timer. SendCommand
 * writes a command in small chunks, then polls the socket while pumping UI messages until an OK or
 * ERROR line arrives or the timeout passes. The reply stays in recv_buf for Parse and Receive.
 * Disconnect swaps in a fresh socket so that Connect can run again.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Windows.Forms;

namespace ModemDoctorUSB {
	public class TelnetComm : CommBase
	{
		/// <summary>
		/// One adapter as read by GetAdapters: its name, description, first address string and
		/// interface index.
		/// </summary>
		public class AdapterInfo
		{
			public string name;
			public string description;
			public string address;
			public uint index;
		}

		/// <summary>
		/// Fourteen uint fields in declaration order, the native route-row layout that
		/// CreateIpForwardEntry and DeleteIpForwardEntry take and that DeleteRoute walks in place.
		/// </summary>
		private struct MIB_IPFORWARDROW
		{
			public uint dwForwardDest;
			public uint dwForwardMask;
			public uint dwForwardPolicy;
			public uint dwForwardNextHop;
			public uint dwForwardIfIndex;
			public uint dwForwardType;
			public uint dwForwardProto;
			public uint dwForwardAge;
			public uint dwForwardNextHopAS;
			public uint dwForwardMetric1;
			public uint dwForwardMetric2;
			public uint dwForwardMetric3;
			public uint dwForwardMetric4;
			public uint dwForwardMetric5;
		};
  
	    /// <summary>
	    /// Called twice by GetAdapters: first with a null buffer to learn the size, then to fill
	    /// the buffer.
	    /// </summary>
	    [DllImport("iphlpapi.dll")]
		private static extern int GetAdaptersInfo(IntPtr pTable, ref int pSize);
  
		[DllImport("iphlpapi.dll")]
		private static extern int GetIpForwardTable(IntPtr table, ref int size, bool sort);

		[DllImport("iphlpapi.dll")]
		private static extern int CreateIpForwardEntry(ref MIB_IPFORWARDROW row);

		[DllImport("iphlpapi.dll")]
		private static extern int DeleteIpForwardEntry(ref MIB_IPFORWARDROW row);

		/// <summary>
		/// Never reused after Close: Disconnect replaces it with a new unconnected socket.
		/// </summary>
		private Socket socket;
		/// <summary>
		/// Milliseconds. SendCommandImp counts its 100 ms waits against this value.
		/// </summary>
		private int    timeout;
		// MODEMDOCTOR_MODEM_ADDRESS points the first connection elsewhere, for example at a test modem.
		private string destAddr = Environment.GetEnvironmentVariable("MODEMDOCTOR_MODEM_ADDRESS") ?? "192.168.13.31";
		private string password = "12345";
		/// <summary>
		/// The adapter name passed to CreateRoute, also printed in the connect messages.
		/// </summary>
		private string setting = "";
		/// <summary>
		/// Reply text since the last SendCommandAsync, which clears it. PollSocket output is
		/// appended to it.
		/// </summary>
		private string recv_buf = "";
		private bool   waiting = false; // true while SendCommandImp lets UI handlers run
		private byte[] buf = new byte[1024];
		private System.Threading.Timer keepalive = null;
		private byte[] telnetGoAhead = { 255, 249 }; // Telnet GA command
		/// <summary>
		/// Host-route template. CreateRoute and DeleteRoute overwrite NextHop and IfIndex before
		/// each call.
		/// </summary>
		private MIB_IPFORWARDROW ipForwardRow = new MIB_IPFORWARDROW();
		private static ASCIIEncoding ascii = new ASCIIEncoding();
		/// <summary>
		/// Static, so it is shared by all instances. It counts quiet returns from CreateRoute when
		/// the adapter was not found, and Disconnect resets it.
		/// </summary>
		private static int retrycnt = 0;

		public TelnetComm()
		{
			ipForwardRow.dwForwardDest = 0x1f0da8c0; /* 192.168.13.31 in host byte order */
			ipForwardRow.dwForwardMask = 0xffffffff; /* 255.255.255.255 in host byte order */
			ipForwardRow.dwForwardPolicy = 0;
			ipForwardRow.dwForwardNextHop = 0;
			ipForwardRow.dwForwardIfIndex = 0;
			ipForwardRow.dwForwardType = 3;   /* local */
			ipForwardRow.dwForwardProto = 3;  /* local */
			ipForwardRow.dwForwardAge = 0;
			ipForwardRow.dwForwardNextHopAS = 0;
			ipForwardRow.dwForwardMetric1 = 1;
			ipForwardRow.dwForwardMetric2 = ~0U;
			ipForwardRow.dwForwardMetric3 = ~0U;
			ipForwardRow.dwForwardMetric4 = ~0U;
			ipForwardRow.dwForwardMetric5 = ~0U;

			socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// A 500 ms receive timeout on this first socket; sockets made by Disconnect get 100
			// ms.
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 500);
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
			socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, 1);
			timeout = (int) socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout);
		}

		~TelnetComm()
		{
			Disconnect();
		}

		public string DestAddr {
			set {
				destAddr = value;
			}
		}

		public override string Password {
			get {
				return password;
			}

			set {
				password = value;
			}
		}

		/// <summary>
		/// Each read appends any pending data, so repeated reads grow the text until the next
		/// command clears it.
		/// </summary>
		public override string Receive {
			get {
				recv_buf += PollSocket();
				return recv_buf;
			}
		}

		public override int TimeOut {
			get {
				return timeout;
			}

			set {
				// Stores the value in timeout and applies it to the current socket as the send
				// timeout.
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout = value);
			}
		}

		public override string Settings {
			get {
				return setting;
			}

			set {
				setting = value;
			}
		}

		public override bool Connected {
			get {
				return socket.Connected;
			}
		}

		public override bool ReadyToSend {
			get {
				return Connected;
			}
		}

		/// <summary>
		/// Any exception, including the one CreateRoute throws, is swallowed and gives false.
		/// </summary>
		public override bool Connect()
		{
			bool status = false;

			try {
				CreateRoute(setting);

				EndPoint endpoint = new IPEndPoint(IPAddress.Parse(destAddr), 2332);

				socket.Connect(endpoint);

				if(Connected) {
					{ // Wait for the modem prompt
						// Up to 101 polls of 100 ms each, about 10 s, with UI messages pumped.
						// Receive then runs even if nothing arrived, and it throws once the
						// receive timeout expires.
						for(int poll = 0; poll <= 100; poll++) {
							Application.DoEvents();
							if(socket.Poll(100 * 1000, SelectMode.SelectRead))
								break;
						}
						recv_buf = ascii.GetString(buf, 0, socket.Receive(buf));
						bool airLinkPrompt = recv_buf.IndexOf("AirLink AT Command Interpreter") >= 0;
						bool sierraPrompt = recv_buf.IndexOf("Sierra Wireless AT Command Interpreter") >= 0;
						// With exactly one banner the password is sent. With neither banner the
						// link is dropped. With both banners the connection stays open without the
						// password.
						if(airLinkPrompt != sierraPrompt) {
							if(socket.Send(ascii.GetBytes(password + "\r")) <= 0) {
								Disconnect();
							}
						}
						else if(!airLinkPrompt) {
							Disconnect();
						}
					}
				}
				
				if(Connected) {
					{ // Set WILL ECHO
						byte[] cmd = { 0xff, 0xfe, 0x01 };
						socket.Send(cmd);
					}
					
					/* Echo off, disable response, enable verbose responses */
					SendCommand("ATE0Q0V1");
					SendCommand("AT*TELNETTIMEOUT=1");
					// Fires every 10 s on a timer thread, starting 10 s after connecting.
					keepalive = new System.Threading.Timer(new TimerCallback(KeepAlive), null, 10000, 10000);
				    Console.WriteLine("Connected to modem at " + setting + "/2332");
				}
				else {
				    Console.WriteLine("Failed to connect to modem at " + setting + "/2332");
				}
				status = Connected;
			}
			catch {
			}
			
			return status;
		}

		/// <summary>
		/// Errors while sending the quit command, shutting down or closing are ignored. The 200 ms
		/// sleep gives the quit command time to go out before Close.
		/// </summary>
		public override void Disconnect()
		{
			if(keepalive != null) {
				keepalive.Dispose();
				keepalive = null;
			}
			if(Connected) {
				try {
					socket.Send(ascii.GetBytes("AT*TQUIT" + "\r"));
				}
				catch {
				}
				try {
					socket.Shutdown(SocketShutdown.Both);
				}
				catch {
				}
				Thread.Sleep(200);
			}
			try {
				socket.Close();
			}
			catch {
			}

			// Resetting the counter gives CreateRoute's three quiet retries back.
			retrycnt = 0;

			socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 100);
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
			socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, 1);
		}

		/// <summary>
		/// Poll(0) does not block, so nothing pending gives an empty string. Kept bytes are
		/// compacted in place. For A, 0xFF, 0xF9, B the 0xFF and the byte after it are skipped and
		/// "AB" is returned.
		/// </summary>
		private string PollSocket()
		{
			/* Function removes 0xff 0xfx values */
			
			if(socket.Poll(0, SelectMode.SelectRead)) {
				int offset = 0;
				int count = socket.Receive(buf);
		    
				for(int index = 0; index < count; index++,offset++) {
					while(index < count && buf[index] == 0xff) 
						index += 2;
					if(index >= count)
						break;
				    buf[offset] = buf[index];
				}
		    
				if(offset > 0) // Poll will sometimes return an empty string
					return Encoding.ASCII.GetString(buf, 0, offset);
			}
			
			return String.Empty;
		}

		public override bool SendCommand(string command)
		{
			return SendCommandImp(command, 1);
		}

		/// <summary>
		/// Exceptions lead to a reconnect and retries - 1 more attempts, so SendCommand gets one
		/// retry. Connect issues commands itself, so a reconnect also resends the setup commands.
		/// </summary>
		private bool SendCommandImp(string command, int retries)
		{
			// A command sent from a UI handler while another waits for its reply is refused.
			if(waiting)
				return false;
			try {
				SendCommandAsync(command);

				// Example: with timeout 1000, the loop stops after ten 100 ms steps unless OK or
				// ERROR shows up first.
				int inner = 0;

				/* Wait for command to complete */
				do {
					inner += 100;
					Thread.Sleep(100);
					// Set only around DoEvents. A handler that starts another command would
					// otherwise clear recv_buf through SendCommandAsync in the middle of this
					// wait.
					waiting = true;
					try { Application.DoEvents(); } finally { waiting = false; }
					recv_buf += PollSocket();
				}
				while(recv_buf.IndexOf("\r\nOK\r") < 0 &&
							recv_buf.IndexOf("\r\nERROR\r") < 0 &&
								inner < timeout);

				Console.Write(TrimMessage(recv_buf));

				int passPos = recv_buf.IndexOf("\r\nOK\r");
				int failPos = recv_buf.IndexOf("\r\nERROR\r");

				if(passPos >= 0) {
					// For "\r\nModel: X\r\nOK\r\n" recv_buf becomes "Model: X", ready for Parse.
					recv_buf = recv_buf.Substring(0, passPos).Trim();
					return true;
				}
				else {
					recv_buf = (failPos >= 0) ? recv_buf.Substring(0, failPos).Trim() : recv_buf.Trim();
					return false;
				}
			}
			catch {
				if(retries > 0) {
					Disconnect();
					Thread.Sleep(200);
					if(Connect()) {
						return SendCommandImp(command, retries - 1);
					}
				}
			}
			
			return false;
		}

		public override void SendCommandAsync(string command)
		{
			// Stale bytes are read and dropped so that recv_buf holds only this command's reply.
			while(socket.Available > 0) // Flush receive buffer
				socket.Receive(buf);
			recv_buf = "";
			
			command += "\r";

			// Chunks of 8 characters, 100 ms apart. "ATE0Q0V1" plus CR is 9 characters, so it goes
			// out as "ATE0Q0V1" and then CR, taking about 200 ms. No reply is awaited here.
			for(int pos = 0; pos < command.Length; pos += 8) {
				socket.Send(ascii.GetBytes(command.Substring(pos, Math.Min(8, command.Length - pos ))));
				Thread.Sleep(100);
			}

			Console.Write(TrimMessage(command + "\r\n")); // SendCommand complete message
		}

		public override string Parse(string key)
		{
			/* Parse pair of "xxxxxx: yyyyyyy" for single line only */
			
			try {
				// The value runs from one character past the key to the line end. For "Model: X"
				// and key "Model" it returns "X". A key missing from the reply gives "".
				if(recv_buf.IndexOf(key) < 0)
					return String.Empty;
				// Uses the first match of key, even inside a longer word. If key ends the text,
				// begIndex runs past the end and IndexOf throws, so the whole trimmed reply is
				// returned.
				int begIndex = recv_buf.IndexOf(key) + key.Length + 1;
				int endIndex = recv_buf.IndexOf('\n', begIndex);
				if(endIndex < 0)
					endIndex = recv_buf.Length;
				return recv_buf.Substring(begIndex, endIndex - begIndex).Trim();
			}
			catch( Exception ex )
			{
				Console.WriteLine("SerialComm.Parse: " + ex);
				return recv_buf.Trim();
			}
		}

		/// <summary>
		/// Sends the Telnet GA bytes. Failures, for example on a closed socket, are ignored.
		/// </summary>
		private void KeepAlive(Object ignore)
		{
			/* Keep the modem connection awake */

			try {
				socket.Send(telnetGoAhead);
			}
			catch {
			}
		}

		/// <summary>
		/// Walks the native adapter list by fixed byte offsets. The next pointer at offset 0 is
		/// read as a 4-byte int, and the walk ends when it is zero. An exception returns the
		/// adapters collected so far, and the buffer is always freed.
		/// </summary>
		public static AdapterInfo[] GetAdapters()
		{
			ArrayList list = new ArrayList();

			IntPtr pTable = IntPtr.Zero;

			try {
				int size = 0;
				GetAdaptersInfo(pTable, ref size);

				pTable = Marshal.AllocHGlobal(size);

				if(GetAdaptersInfo(pTable, ref size) == 0) {
					/* Win32Api.IP_ADAPTER_INFO structure mapping */
		    
					unsafe {
						IntPtr pos;
						pos = pTable;
						while((int) pos != 0) {
							AdapterInfo info = new AdapterInfo();
							byte[] buf = new byte [260];
							byte * ptr = (byte *) pos + 8; // +0
							int scan = 0;
							// Name
							while(*ptr != 0 && (int) ptr < (int) pos + 8 + 260) {
								buf[scan] = *ptr++;
								scan++;
							}
							info.name = ascii.GetString(buf, 0, scan);
							ptr = (byte *) pos + 268; // +260
							scan = 0;
							// Description
							while(*ptr != 0 && (int) ptr < (int) pos + 268 + 132) {
								buf[scan] = *ptr++;
								scan++;
							}
							info.description = ascii.GetString(buf, 0, scan);
							ptr = (byte *) pos + 432;
							scan = 0;
							// Address
							while(*ptr != 0 && (int) ptr < (int) pos + 432 + 15) {
								buf[scan] = *ptr++;
								scan++;
							}
							info.address = ascii.GetString(buf, 0, scan);
							// Index
							info.index = (*((uint *)((byte *) pos + 412)));

							list.Add(info);

							pos = (IntPtr) (*((int *)((byte *) pos + 0)));
						}
					}
				}
			}
			catch {
			}

			if(pTable != IntPtr.Zero)
				Marshal.FreeHGlobal(pTable);

			// ArrayList to AdapterInfo[]

			return (AdapterInfo[]) (list.ToArray(typeof (AdapterInfo)));
		}

		private void CreateRoute(string adapterName)
		{
			bool sharingModeDisabled = true;
			
			/* Determine if modem is available when internet connection sharing is in effect */

			foreach(AdapterInfo info in TelnetComm.GetAdapters()) {
				if(info.name == adapterName) {
					if(info.address == "0.0.0.0") {
						return;
					}
				}
				else if(info.address != "0.0.0.0") {
					sharingModeDisabled = false;
				}
			}

			/* Create the 192.168.13.31 route */

			/* Exit if no other adapter has an address */
			if(sharingModeDisabled) {
				return;
			}
			
			DeleteRoute(); // Delete route before attempting to create it (only if already exists)

			Thread.Sleep(1000); // Wait for routing table changes

			int rc = 0;
			bool adapterMatched = false;

			// Up to five passes, 1 s apart. Error 87 ends the pass, and the next pass starts over.
			for(int retry = 0; retry < 5; retry++) {
				foreach(TelnetComm.AdapterInfo info in TelnetComm.GetAdapters()) {
					if(adapterName == info.name) { // Found the active adapter for this instance
						ipForwardRow.dwForwardNextHop = 0;
						{
							byte[] bytes = IPAddress.Parse(info.address).GetAddressBytes();
							foreach(byte octet in bytes) {
								ipForwardRow.dwForwardNextHop = ipForwardRow.dwForwardNextHop >> 8;
								ipForwardRow.dwForwardNextHop = ipForwardRow.dwForwardNextHop | ((uint) octet) << 24;
							}
						}
						ipForwardRow.dwForwardIfIndex = info.index;
						rc = CreateIpForwardEntry(ref ipForwardRow);
						adapterMatched = true;
						if(rc == 0) // Success
							return;
						else if(rc == 87) // Invalid parameter, start over
							break;
					}
				}
				Thread.Sleep(1000);
			}

			// When no pass found the adapter, rc is still 0. The first three such calls return
			// without a route, and the fourth shows the dialog until Disconnect resets retrycnt.
			if(rc == 0 && adapterMatched == false) {
				/* Retry a few times if the adapter was not found */
				if(retrycnt < 3) {
					retrycnt++;
					return;
				}
			}

			MessageBox.Show("Failed to modify the system routing table (error " + rc + ").  This wizard likely won't\n" +
				"be able to connect to your Sierra Wireless modem.  Please do one of the following before trying again:\n" +
				"  1. Login as an administrator\n" +
				"  or\n" +
				"  2. Unplug/disable all networking connections except the one to your Sierra Wireless modem",
				"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			// Connect's catch turns this into a false result.
			throw new Exception("CreateRoute() failed");
		}

		/// <summary>
		/// Deletes every row whose destination and mask match the template, after copying that
		/// row's next hop and interface into it. The return codes are not checked.
		/// </summary>
		private void DeleteRoute()
		{
			IntPtr pTable = IntPtr.Zero;
			int size = 0;

			GetIpForwardTable(pTable, ref size, true);

			pTable = Marshal.AllocHGlobal(size);

			if(GetIpForwardTable(pTable, ref size, true) == 0) {
				unsafe {
					int count = *((int *) pTable);
					// Rows follow the 4-byte count, and ptr++ steps one whole row.
					MIB_IPFORWARDROW * ptr = (MIB_IPFORWARDROW *) (pTable + 4); // Skip rows count field

					for(int index = 0; index < count; index++, ptr++) {
						if(ptr->dwForwardDest == ipForwardRow.dwForwardDest &&
							ptr->dwForwardMask == ipForwardRow.dwForwardMask)
						{
							ipForwardRow.dwForwardNextHop = ptr->dwForwardNextHop;
							ipForwardRow.dwForwardIfIndex = ptr->dwForwardIfIndex;
							DeleteIpForwardEntry(ref ipForwardRow);
						}
					}
				}
			}

			Marshal.FreeHGlobal(pTable);
		}
	}
} // END namespace
