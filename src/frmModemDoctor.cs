/*
 * A Windows Forms dialog lets the user choose a serial port or a network adapter, connect to a
 * modem over it, and send it one reset-configuration AT command. On load it fills the adapter,
 * port and parity lists, sets default selections, and runs the radio-button handler so each
 * control's enabled state matches the checked transport. The erase button calls OnWizardNext. That
 * method first disconnects the shared ModemSettings port, then builds a SerialComm or TelnetComm,
 * connects, sends the command and reports the result in a message box. Every path through
 * OnWizardNext ends in Application.Exit, so each launch makes one attempt.
 */
using System;
using System.Drawing;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;

namespace ModemDoctorUSB
{
	public class frmModemDoctor : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnEraseNVRAM;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ComboBox comboBoxAdapter;
		private System.Windows.Forms.TextBox textBoxPassword;
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.RadioButton radioButtonEthernet;
		private System.Windows.Forms.CheckBox AutoDetectCheck;
		private System.Windows.Forms.ComboBox PortCombo;
		private System.Windows.Forms.GroupBox groupBoxSerial2;
		private System.Windows.Forms.ComboBox FlowControlCombo;
		private System.Windows.Forms.RadioButton radioButtonSerial;
		private System.Windows.Forms.GroupBox groupBoxSerial1;
		private System.Windows.Forms.ComboBox ParityCombo;
		private System.Windows.Forms.ComboBox DataBitsCombo;
		private System.Windows.Forms.ComboBox BaudCombo;
		private System.Windows.Forms.ComboBox StopBitsCombo;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public frmModemDoctor()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			btnEraseNVRAM = new System.Windows.Forms.Button();
			btnCancel = new System.Windows.Forms.Button();
			groupBox1 = new System.Windows.Forms.GroupBox();
			comboBoxAdapter = new System.Windows.Forms.ComboBox();
			textBoxPassword = new System.Windows.Forms.TextBox();
			labelPassword = new System.Windows.Forms.Label();
			radioButtonEthernet = new System.Windows.Forms.RadioButton();
			AutoDetectCheck = new System.Windows.Forms.CheckBox();
			PortCombo = new System.Windows.Forms.ComboBox();
			groupBoxSerial2 = new System.Windows.Forms.GroupBox();
			FlowControlCombo = new System.Windows.Forms.ComboBox();
			radioButtonSerial = new System.Windows.Forms.RadioButton();
			groupBoxSerial1 = new System.Windows.Forms.GroupBox();
			ParityCombo = new System.Windows.Forms.ComboBox();
			DataBitsCombo = new System.Windows.Forms.ComboBox();
			BaudCombo = new System.Windows.Forms.ComboBox();
			StopBitsCombo = new System.Windows.Forms.ComboBox();
			groupBox1.SuspendLayout();
			groupBoxSerial2.SuspendLayout();
			groupBoxSerial1.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnEraseNVRAM
			// 
			btnEraseNVRAM.Location = new System.Drawing.Point(264, 208);
			btnEraseNVRAM.Name = "btnEraseNVRAM";
			btnEraseNVRAM.Size = new System.Drawing.Size(88, 23);
			btnEraseNVRAM.TabIndex = 11;
			btnEraseNVRAM.Text = "Erase NV Data";
			btnEraseNVRAM.Click += new System.EventHandler(this.btnEraseNVRAM_Click);
			// 
			// btnCancel
			// 
			btnCancel.Location = new System.Drawing.Point(376, 208);
			btnCancel.Name = "btnCancel";
			btnCancel.TabIndex = 12;
			btnCancel.Text = "Cancel";
			btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// groupBox1
			// 
			groupBox1.Controls.Add(comboBoxAdapter);
			groupBox1.Controls.Add(textBoxPassword);
			groupBox1.Controls.Add(labelPassword);
			groupBox1.Controls.Add(radioButtonEthernet);
			groupBox1.Controls.Add(AutoDetectCheck);
			groupBox1.Controls.Add(PortCombo);
			groupBox1.Controls.Add(groupBoxSerial2);
			groupBox1.Controls.Add(radioButtonSerial);
			groupBox1.Controls.Add(groupBoxSerial1);
			groupBox1.Location = new System.Drawing.Point(8, 8);
			groupBox1.Name = "groupBox1";
			groupBox1.Size = new System.Drawing.Size(448, 184);
			groupBox1.TabIndex = 13;
			groupBox1.TabStop = false;
			groupBox1.Text = "Modem Connection";
			// 
			// comboBoxAdapter
			// 
			comboBoxAdapter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			comboBoxAdapter.Location = new System.Drawing.Point(160, 120);
			comboBoxAdapter.Name = "comboBoxAdapter";
			comboBoxAdapter.Size = new System.Drawing.Size(264, 21);
			comboBoxAdapter.Sorted = true;
			comboBoxAdapter.TabIndex = 12;
			// 
			// textBoxPassword
			// 
			textBoxPassword.Location = new System.Drawing.Point(104, 152);
			textBoxPassword.Name = "textBoxPassword";
			textBoxPassword.PasswordChar = '*';
			textBoxPassword.TabIndex = 11;
			textBoxPassword.Text = "12345";
			// 
			// labelPassword
			// 
			labelPassword.Location = new System.Drawing.Point(32, 152);
			labelPassword.Name = "labelPassword";
			labelPassword.Size = new System.Drawing.Size(64, 20);
			labelPassword.TabIndex = 10;
			labelPassword.Text = "Password:";
			labelPassword.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// radioButtonEthernet
			// 
			radioButtonEthernet.Checked = true;
			radioButtonEthernet.Location = new System.Drawing.Point(16, 120);
			radioButtonEthernet.Name = "radioButtonEthernet";
			radioButtonEthernet.Size = new System.Drawing.Size(152, 24);
			radioButtonEthernet.TabIndex = 9;
			radioButtonEthernet.TabStop = true;
			radioButtonEthernet.Text = "Connected to USB/Net:";
			radioButtonEthernet.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
			// 
			// AutoDetectCheck
			// 
			AutoDetectCheck.Location = new System.Drawing.Point(32, 48);
			AutoDetectCheck.Name = "AutoDetectCheck";
			AutoDetectCheck.Size = new System.Drawing.Size(152, 24);
			AutoDetectCheck.TabIndex = 7;
			AutoDetectCheck.Text = "Auto Detect Port Settings";
			AutoDetectCheck.CheckedChanged += new System.EventHandler(this.AutoDetectCheck_CheckedChanged);
			// 
			// PortCombo
			// 
			PortCombo.Location = new System.Drawing.Point(160, 24);
			PortCombo.Name = "PortCombo";
			PortCombo.Size = new System.Drawing.Size(72, 21);
			PortCombo.TabIndex = 0;
			// 
			// groupBoxSerial2
			// 
			groupBoxSerial2.Controls.Add(FlowControlCombo);
			groupBoxSerial2.Enabled = false;
			groupBoxSerial2.Location = new System.Drawing.Point(280, 72);
			groupBoxSerial2.Name = "groupBoxSerial2";
			groupBoxSerial2.Size = new System.Drawing.Size(144, 40);
			groupBoxSerial2.TabIndex = 4;
			groupBoxSerial2.TabStop = false;
			groupBoxSerial2.Text = "Flow Control";
			// 
			// FlowControlCombo
			// 
			FlowControlCombo.Items.AddRange(new object[] {
				"None",
				"Hardware"});
			FlowControlCombo.Location = new System.Drawing.Point(4, 16);
			FlowControlCombo.Name = "FlowControlCombo";
			FlowControlCombo.Size = new System.Drawing.Size(136, 21);
			FlowControlCombo.TabIndex = 0;
			// 
			// radioButtonSerial
			// 
			radioButtonSerial.Location = new System.Drawing.Point(16, 24);
			radioButtonSerial.Name = "radioButtonSerial";
			radioButtonSerial.Size = new System.Drawing.Size(160, 24);
			radioButtonSerial.TabIndex = 8;
			radioButtonSerial.Text = "Connected to USB Serial:";
			radioButtonSerial.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
			// 
			// groupBoxSerial1
			// 
			groupBoxSerial1.Controls.Add(ParityCombo);
			groupBoxSerial1.Controls.Add(DataBitsCombo);
			groupBoxSerial1.Controls.Add(BaudCombo);
			groupBoxSerial1.Controls.Add(StopBitsCombo);
			groupBoxSerial1.Enabled = false;
			groupBoxSerial1.Location = new System.Drawing.Point(48, 72);
			groupBoxSerial1.Name = "groupBoxSerial1";
			groupBoxSerial1.Size = new System.Drawing.Size(228, 40);
			groupBoxSerial1.TabIndex = 3;
			groupBoxSerial1.TabStop = false;
			groupBoxSerial1.Text = "Baud Rate, Data Bits, Parity, Stop Bits";
			// 
			// ParityCombo
			// 
			ParityCombo.Location = new System.Drawing.Point(116, 14);
			ParityCombo.Name = "ParityCombo";
			ParityCombo.Size = new System.Drawing.Size(56, 21);
			ParityCombo.TabIndex = 2;
			// 
			// DataBitsCombo
			// 
			DataBitsCombo.Items.AddRange(new object[] {
				"4",
				"5",
				"6",
				"7",
				"8"});
			DataBitsCombo.Location = new System.Drawing.Point(72, 14);
			DataBitsCombo.Name = "DataBitsCombo";
			DataBitsCombo.Size = new System.Drawing.Size(40, 21);
			DataBitsCombo.TabIndex = 1;
			// 
			// BaudCombo
			// 
			BaudCombo.Items.AddRange(new object[] {
				"300",
				"600",
				"1200",
				"2400",
				"4800",
				"9600",
				"19200",
				"38400",
				"57600",
				"115200"});
			BaudCombo.Location = new System.Drawing.Point(4, 14);
			BaudCombo.Name = "BaudCombo";
			BaudCombo.Size = new System.Drawing.Size(64, 21);
			BaudCombo.TabIndex = 0;
			// 
			// StopBitsCombo
			// 
			StopBitsCombo.Items.AddRange(new object[] {
				"1",
				"1.5",
				"2"});
			StopBitsCombo.Location = new System.Drawing.Point(176, 14);
			StopBitsCombo.Name = "StopBitsCombo";
			StopBitsCombo.Size = new System.Drawing.Size(48, 21);
			StopBitsCombo.TabIndex = 3;
			// 
			// frmModemDoctor
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(464, 238);
			this.Controls.Add(groupBox1);
			this.Controls.Add(btnCancel);
			this.Controls.Add(btnEraseNVRAM);
			this.Name = "frmModemDoctor";
			this.Text = "Modem Doctor USB";
			this.Load += new System.EventHandler(this.frmModemDoctor_Load);
			groupBox1.ResumeLayout(false);
			groupBoxSerial2.ResumeLayout(false);
			groupBoxSerial1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new frmModemDoctor());
		}

		private void btnEraseNVRAM_Click(object sender, System.EventArgs e)
		{
			// All of the erase work lives in OnWizardNext, which also closes the application.
			OnWizardNext();
		}

		private void AutoDetectCheck_CheckedChanged(object sender, System.EventArgs e)
		{
			// Serial parameters are greyed out while auto-detect is checked, because AutoConnect
			// works out the settings itself.
			groupBoxSerial1.Enabled = groupBoxSerial2.Enabled = !AutoDetectCheck.Checked;
		}

		/// <summary>
		/// Each list item is the adapter description followed directly by its name, and
		/// OnWizardNext finds the adapter by that same string, so both places must build it the
		/// same way. The selection is chosen in up to four passes, and each pass runs only while
		/// nothing is selected yet.
		/// </summary>
		private void UpdateAdapterList()
		{
			TelnetComm.AdapterInfo[] adapters = TelnetComm.GetAdapters();
			comboBoxAdapter.Items.Clear();
			// Clearing the selection lets the later SelectedIndex < 0 checks tell whether a pass
			// found a match.
			comboBoxAdapter.SelectedIndex = -1;

			foreach (TelnetComm.AdapterInfo info in adapters)
			{
				comboBoxAdapter.Items.Add(info.description + info.name);
				// The loop does not break, so the last adapter whose description has this prefix
				// stays selected.
				if (info.description.StartsWith("AirLink"))
				{
					comboBoxAdapter.SelectedItem = info.description + info.name;
				}
			}

			/* if there's no AirCard/AirLink device adapter already selected try and select one that looks likely */
			if (comboBoxAdapter.SelectedIndex < 0)
			{
				foreach (TelnetComm.AdapterInfo info in adapters)
				{
					// As above, the last matching adapter wins. The address is compared with a
					// fixed value or a fixed prefix.
					if ( (info.address == "192.168.36.24") || (info.address.StartsWith("192.168.14")) )
					{
						comboBoxAdapter.SelectedItem = info.description + info.name;
					}
				}
			}

			/* if there's still no AirCard/AirLink device adapter already selected try and select another interface that looks likely */
			if (comboBoxAdapter.SelectedIndex < 0)
			{
				foreach (TelnetComm.AdapterInfo info in adapters)
				{
					// Picks the first adapter whose address starts with none of the listed
					// prefixes and is not 0.0.0.0.
					if (!info.address.StartsWith("169.254.") &&
						!info.address.StartsWith("172.16.") &&
						!info.address.StartsWith("192.168.") &&
						!info.address.StartsWith("203.0.113.") &&
						(info.address != "0.0.0.0"))
					{
						comboBoxAdapter.SelectedItem = info.description + info.name;
						break;
					}
				}
			}

			/* if there's no AirCard/AirLink device adapter already selected try and just select the first item */
			if (comboBoxAdapter.SelectedIndex < 0)
			{
				if (comboBoxAdapter.Items.Count > 0)
				{
					// The combo is Sorted, so index 0 is the alphabetically first entry, not the
					// first adapter GetAdapters returned.
					comboBoxAdapter.SelectedIndex = 0;
				}
			}
		}

		private void radioButton_CheckedChanged(object sender, System.EventArgs e)
		{
			// The serial controls follow the serial radio and the network controls follow the
			// other radio, through chained assignment.
			PortCombo.Enabled
				= AutoDetectCheck.Enabled
				= groupBoxSerial1.Enabled
				= groupBoxSerial2.Enabled
				= radioButtonSerial.Checked;

			comboBoxAdapter.Enabled
				= textBoxPassword.Enabled
				= labelPassword.Enabled
				= radioButtonEthernet.Checked;

			if (radioButtonSerial.Checked)
			{
				AutoDetectCheck_CheckedChanged(null, null);
			}
		}

		public void OnWizardNext()
		{
			// Drops any open shared connection before a new one is made on the same device.
			ModemSettings.Current.Port.Disconnect();

			/* try and determine connection type */
			if (radioButtonSerial.Checked)
			{
				/* serial connection selected */
				SerialComm comm = new SerialComm();

				// The availability check uses the \\.\ device-path form of the port name, while
				// Connect and AutoConnect get the bare name. If the port is busy, the application
				// exits at once.
				if (!SerialComm.Available(@"\\.\" + PortCombo.Text))
				{
					MessageBox.Show("Unable to open port because it is already in use.\nPlease ensure no other applications are using the\nCOM port and try again.", "Modem Doctor (USB)", MessageBoxButtons.OK, MessageBoxIcon.Error);
					Application.Exit();
					return;
				}

				if (AutoDetectCheck.Checked)
				{
					if (!comm.AutoConnect(PortCombo.Text))
					{
						// Unchecking re-enables the manual settings groups. Flow then reaches the
						// Connected check, which shows its own failure message as well.
						AutoDetectCheck.Checked = false;
						MessageBox.Show("Unable to automatically detect port settings\nPlease manually configure settings or\nreset your modem and try again.");
					}
				}
				else
				{
					// The cases follow the designer order "1", "1.5", "2". An index of -1, which
					// happens when nothing is selected, falls back to one stop bit.
					int index = StopBitsCombo.SelectedIndex;
					StopBits stopBits;

					switch (index)
					{
						case 0: stopBits = StopBits.One; break;
						case 1: stopBits = StopBits.OnePointFive; break;
						case 2: stopBits = StopBits.Two; break;
						default: stopBits = StopBits.One; break;
					}

					// Index 1 is "Hardware", which becomes RTS/CTS handshaking. Anything else
					// means none.
					index = FlowControlCombo.SelectedIndex;
					Handshake flowControl;

					switch (index)
					{
						case 0: flowControl = Handshake.None; break;
						case 1: flowControl = Handshake.CtsRts; break;
						default: flowControl = Handshake.None; break;
					}

					/* try making the connection */
					comm.Connect(PortCombo.Text,
						BaudCombo.Text,
						DataBitsCombo.Text,
						(Parities)ParityCombo.SelectedItem,
						stopBits,
						flowControl);
				}

				// The command is sent only if the port is both open and ready to send.
				if (!comm.Connected || !comm.ReadyToSend)
				{
					MessageBox.Show("Unable to connect to port. Please ensure the modem\nis plugged in, powered on, and the comm port is not\nalready in use.", "Modem Doctor (USB)", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else
				{
					/* erase nvram */
					comm.SendCommandAsync("AT*RESETCFG");
					MessageBox.Show("Erase NVRAM command sent successfully.",
						"Modem Doctor (USB)",
						MessageBoxButtons.OK,
						MessageBoxIcon.Information);
				}

				if (comm.Connected)
				{
					comm.Disconnect();
				}
			}
			else if (radioButtonEthernet.Checked)
			{
				TelnetComm.AdapterInfo[] adapters = TelnetComm.GetAdapters();

				string adapter = null;
				string device = null;
				string server = null;

				/* find the selected adapter */
				foreach (TelnetComm.AdapterInfo info in adapters)
				{
					// The same description-plus-name string the list was built from. If several
					// adapters match, the last one is used.
					if (info.description + info.name == (string)comboBoxAdapter.SelectedItem)
					{
						adapter = info.name;
						device = info.address;
					}
				}

				/* if the adapter has changed status on us (handle user error [bad bad USER!!]) */
				if (device == null || device == "0.0.0.0")
				{
					// Refreshes the list for a new choice, though the application still exits
					// after this message.
					UpdateAdapterList();
					MessageBox.Show("Currently selected network adapter has been disabled/unplugged, please re-select.", "Modem Doctor (USB)", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else
				{
					/* determine server address - doesn't work for IPv6 */
					string query = string.Format(
						"SELECT Description,IPAddress,DefaultIPGateway,DHCPServer FROM Win32_NetworkAdapterConfiguration", new object[0]);

					// Queries WMI for every adapter configuration. For each one whose description
					// has the prefix, device becomes that entry's last default gateway and server
					// becomes its DHCP server. If nothing matches, device keeps the adapter's own
					// address and server stays null.
					System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(query);

					System.Management.ManagementObjectCollection objCol = searcher.Get();

					foreach (System.Management.ManagementObject obj in objCol)
					{
						if (obj["Description"] != null)
						{
							System.Console.WriteLine(obj["Description"].ToString());
							if (obj["Description"].ToString().StartsWith("AirLink"))
							{
								if (obj["DefaultIPGateway"] != null)
								{
									string[] addresses = (string[])obj["DefaultIPGateway"];
									foreach (string address in addresses)
									{
										device = address;
									}
								}
								if (obj["DHCPServer"] != null)
								{
									server = (string)obj["DHCPServer"];
								}
							}
						}
					}

					/* try communication with device address */
					TelnetComm comm = new TelnetComm();
					// The first attempt targets the device address, which is the gateway if WMI
					// found one.
					comm.TimeOut = 5000;
					comm.Settings = adapter;
					comm.DestAddr = device;
					comm.Password = textBoxPassword.Text;
					comm.Connect();
				
					/* if we fail, try communication with server address */
					if (!comm.Connected)
					{
						// Retries with the DHCP server address using the same adapter, timeout and
						// password.
						comm.TimeOut = 5000;
						comm.Settings = adapter;
						comm.DestAddr = server;
						comm.Password = textBoxPassword.Text;
						comm.Connect();

						/* if we fail, pop-up message, if we succeed, erase nvram */
						if (!comm.Connected)
						{
							MessageBox.Show("Unable to connect to JalleTro modem.  Please ensure:\n1. Currently selected network adapter has been disabled/unplugged, please re-select.\n2. The modem has been powered on for at least 20 seconds.\n", "Modem Doctor (USB)", MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
						else
						{
							/* add an artificial wait for 1/2 a second for interface to settle */
							Thread.Sleep(500);
							// The pause before sending matches the one in the direct-success
							// branch below.
							comm.SendCommandAsync("AT*RESETCFG");
							MessageBox.Show("Erase NVRAM command sent successfully.",
									"Modem Doctor (USB)",
									MessageBoxButtons.OK,
									MessageBoxIcon.Information);
						}
					}
					else
					{
						/* add an artificial wait for 1/2 a second for interface to settle */
						Thread.Sleep(500);
						comm.SendCommandAsync("AT*RESETCFG");
						MessageBox.Show("Erase NVRAM command sent successfully.",
								"Modem Doctor (USB)",
								MessageBoxButtons.OK,
								MessageBoxIcon.Information);
					}
				}
			}
			// Reached after both serial and network attempts, whatever their outcome.
			Application.Exit();
		}

		private void frmModemDoctor_Load(object sender, System.EventArgs e)
		{
			UpdateAdapterList();

			// The items are stored as Parities values because OnWizardNext casts SelectedItem
			// straight back to Parities.
			ParityCombo.Items.Add(Parities.None);
			ParityCombo.Items.Add(Parities.Even);
			ParityCombo.Items.Add(Parities.Odd);
			ParityCombo.Items.Add(Parities.Mark);
			ParityCombo.Items.Add(Parities.Space);

			StringCollection ports = SerialPort.EnumPorts();
			foreach (string port in ports)
			{
				PortCombo.Items.Add(port);
			}

			if (PortCombo.Items.Count > 0)
			{
				PortCombo.SelectedIndex = 0;
			}

			// These indexes point into the designer lists: baud 9 is "115200", data bits 4 is "8",
			// and index 0 selects parity None, one stop bit and no flow control.
			BaudCombo.SelectedIndex = 9;
			DataBitsCombo.SelectedIndex = 4;
			ParityCombo.SelectedIndex = 0;
			StopBitsCombo.SelectedIndex = 0;
			FlowControlCombo.SelectedIndex = 0;

			// Brings the enabled states in line with the default checked Ethernet radio.
			radioButton_CheckedChanged(null, null);
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			// Cancel closes the application without contacting the modem.
			Application.Exit();
		}
	}
}
