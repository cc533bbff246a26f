/*
 * Wizard page where the user picks a serial port or a network adapter for the modem and then opens
 * that link. The constructor fills the serial choices and Load fills the adapter list. The
 * radio-button and auto-detect handlers enable only the controls for the chosen link. OnWizardNext
 * disconnects the current port and builds a SerialComm or TelnetComm from the controls. It stores
 * the new link in ModemSettings.Current.Port only after it checks out, and reports every failure
 * by throwing an Exception whose message is meant for the user.
 */
using System;
using System.Drawing;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Forms;

namespace ModemDoctorUSB 
{
	public class ConnectionPage : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.ComboBox PortCombo;
		private System.Windows.Forms.ComboBox BaudCombo;
		private System.Windows.Forms.ComboBox DataBitsCombo;
		private System.Windows.Forms.ComboBox ParityCombo;
		private System.Windows.Forms.ComboBox StopBitsCombo;
		private System.Windows.Forms.ComboBox FlowControlCombo;
		private System.Windows.Forms.CheckBox AutoDetectCheck;
		private System.Windows.Forms.RadioButton radioButtonSerial;
		private System.Windows.Forms.GroupBox groupBoxSerial1;
		private System.Windows.Forms.GroupBox groupBoxSerial2;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.RadioButton radioButtonEthernet;
		private System.Windows.Forms.TextBox textBoxPassword;
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.ComboBox comboBoxAdapter;
		private System.ComponentModel.IContainer components = null;

		public ConnectionPage()
		{
			// Must run first because it creates the combos filled below; parity items are enum
			// values rather than strings so OnWizardNext can cast SelectedItem back to Parities.
			InitializeComponent();

			//---------- ParityCombo

			ParityCombo.Items.Add(Parities.None);
			ParityCombo.Items.Add(Parities.Even);
			ParityCombo.Items.Add(Parities.Odd);
			ParityCombo.Items.Add(Parities.Mark);
			ParityCombo.Items.Add(Parities.Space);

			//---------- PortCombo

			StringCollection ports = SerialPort.EnumPorts();

			foreach(String port in ports)
			{
				PortCombo.Items.Add(port);
			}

			if(PortCombo.Items.Count > 0)
			{
				// With no ports enumerated nothing is selected and PortCombo.Text stays empty.
				PortCombo.SelectedIndex = 0;
			}

			//---------- BaudCombo

			BaudCombo.SelectedIndex = 9;

			//---------- DataBitsCombo

			DataBitsCombo.SelectedIndex = 4;

			//---------- ParityCombo

			ParityCombo.SelectedIndex = 0;

			//---------- StopBitsCombo

			StopBitsCombo.SelectedIndex = 0;

			//---------- FlowControlCombo

			FlowControlCombo.SelectedIndex = 0;

            // Defaults above are indexes into the designer lists: baud index 9 is "115200", data
            // bits index 4 is "8", index 0 gives None parity, 1 stop bit and no flow control. The
            // designer set radioButtonSerial.Checked before attaching this handler, so it never
            // fired; calling it here applies the initial enabled state.
            radioButton_CheckedChanged(null, null);
        }

		/// <summary>
		/// Ends by sending ATE0Q0V1 (echo off, result codes on, verbose results) to whatever port
		/// is current. A throw in either branch leaves the old, now disconnected port in
		/// ModemSettings.
		/// </summary>
		public void OnWizardNext()
		{
            // connect using either serial or ethernet

            ModemSettings.Current.Port.Disconnect();

            if(radioButtonSerial.Checked)
            {
                //---------- initialize new port instance

			    SerialComm port = new SerialComm();

			    //---------- first check if port is already open

			    if(!SerialComm.Available(@"\\.\" + this.PortCombo.Text))
			    {
				    // The availability check uses the Win32 device path form, e.g. \\.\COM3, while
				    // Connect below gets the bare name.
				    throw new Exception("Unable to open port because it is already in use.\nPlease ensure no other applications are using the\nCOM port and try again.");
			    }

			    //---------- if auto-detection is selected, use auto detection otherwise use ports defaults.

			    if(AutoDetectCheck.Checked == true)
			    {
				    if(!port.AutoConnect(this.PortCombo.Text))
				    {
					    // Unchecking fires AutoDetectCheck_CheckedChanged, which enables the
					    // manual settings for the next attempt.
					    AutoDetectCheck.Checked = false;
					    throw new Exception("Unable to automatically detect port settings\nPlease manually configure settings or\nreset your modem and try again.");
				    }
			    }
			    else
			    {
				    StopBits stopbits;

				    // Index 1 is the "1.5" item; no selection (-1) falls through to one stop bit.
				    switch(this.StopBitsCombo.SelectedIndex)
				    {
					    case 0:

						    stopbits = StopBits.One;
						    break;

					    case 1:

						    stopbits = StopBits.OnePointFive;
						    break;

					    case 2:

						    stopbits = StopBits.Two;
						    break;

					    default:

						    stopbits = StopBits.One;
						    break;

				    }

				    Handshake flowcontrol;

				    // Index 1 is the "Hardware" item; anything else means no flow control.
				    switch(this.FlowControlCombo.SelectedIndex)
				    {
					    case 0:

						    flowcontrol = Handshake.None;
						    break;

					    case 1:

						    flowcontrol = Handshake.CtsRts;
						    break;

					    default:

						    flowcontrol = Handshake.None;
						    break;

				    }
				
				    // Baud rate and data bits are passed as the combo text, so a typed value
				    // reaches Connect as entered.
				    port.Connect(this.PortCombo.Text, this.BaudCombo.Text, this.DataBitsCombo.Text, (Parities)this.ParityCombo.SelectedItem, stopbits, flowcontrol);
			    }

			    //---------- test connectivity

			    if(!port.Connected || !port.ReadyToSend)
			    {
				    // Closed before throwing so the failed port is not left open.
				    port.Disconnect();
				    throw new Exception("Unable to connect to port. Please ensure the modem\nis plugged in, powered on, and the comm port is not\nalready in use.");
			    }

			    ModemSettings.Current.Port = port;
            }
            else if(radioButtonEthernet.Checked)
            {
                // find adapter info for current combobox selection

                TelnetComm.AdapterInfo[] adapters = TelnetComm.GetAdapters();
                string adapterName = null;
                string adapterAddress = null;
                foreach(TelnetComm.AdapterInfo info in adapters)
                {
                    // Items are keyed by description followed by name, the same string
                    // UpdateAdapterList puts in the combo; if several adapters match, the last one
                    // wins.
                    if(info.description + info.name == (string) comboBoxAdapter.SelectedItem)
                    {
                        adapterName = info.name;
                        adapterAddress = info.address;
                    }
                }

                // make sure adapter is still valid, else update list, else connect

                if(adapterAddress == null || adapterAddress == "0.0.0.0")
                {
                    UpdateAdapterList();
                    throw new Exception("Currently selected network adapter has been disabled/unplugged, please re-select.");
                }
                else
                {
                    TelnetComm port = new TelnetComm();

                    port.TimeOut = 5000;
                    port.Settings = adapterName;
                    port.Password = this.textBoxPassword.Text;

                    port.Connect();

                    // On failure this throws without storing the new TelnetComm.
                    if(!port.Connected)
                    {
                        throw new Exception("Unable to connect to Sierra Wireless modem.  Please ensure:\n1. The green light on the modem's RJ45 port is on.  If not, use a cross-over cable.\n2. The modem has been powered on for at least 20 seconds.\n3. The ethernet port where the modem is connected is set to use DHCP.");
                    }

                    // Pauses half a second before the link is stored and the reset command is
                    // sent.
                    System.Threading.Thread.Sleep(500);

                    ModemSettings.Current.Port = port;
                }
            }

            // reset modem to known state before beginning tests

            ModemSettings.Current.Port.SendCommand("ATE0Q0V1");
        }

		protected override void Dispose(bool disposing)
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The adapter combo is Sorted, so its order differs from GetAdapters; that is why
		/// selection is matched by string, not index. AutoDetectCheck starts checked and the serial
		/// settings groups start disabled.
		/// </summary>
		private void InitializeComponent()
		{
			this.PortCombo = new System.Windows.Forms.ComboBox();
			this.groupBoxSerial1 = new System.Windows.Forms.GroupBox();
			this.ParityCombo = new System.Windows.Forms.ComboBox();
			this.DataBitsCombo = new System.Windows.Forms.ComboBox();
			this.BaudCombo = new System.Windows.Forms.ComboBox();
			this.StopBitsCombo = new System.Windows.Forms.ComboBox();
			this.groupBoxSerial2 = new System.Windows.Forms.GroupBox();
			this.FlowControlCombo = new System.Windows.Forms.ComboBox();
			this.AutoDetectCheck = new System.Windows.Forms.CheckBox();
			this.radioButtonSerial = new System.Windows.Forms.RadioButton();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.comboBoxAdapter = new System.Windows.Forms.ComboBox();
			this.textBoxPassword = new System.Windows.Forms.TextBox();
			this.labelPassword = new System.Windows.Forms.Label();
			this.radioButtonEthernet = new System.Windows.Forms.RadioButton();
			this.groupBoxSerial1.SuspendLayout();
			this.groupBoxSerial2.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// PortCombo
			// 
			this.PortCombo.Location = new System.Drawing.Point(168, 24);
			this.PortCombo.Name = "PortCombo";
			this.PortCombo.Size = new System.Drawing.Size(64, 21);
			this.PortCombo.TabIndex = 0;
			// 
			// groupBoxSerial1
			// 
			this.groupBoxSerial1.Controls.Add(this.ParityCombo);
			this.groupBoxSerial1.Controls.Add(this.DataBitsCombo);
			this.groupBoxSerial1.Controls.Add(this.BaudCombo);
			this.groupBoxSerial1.Controls.Add(this.StopBitsCombo);
			this.groupBoxSerial1.Enabled = false;
			this.groupBoxSerial1.Location = new System.Drawing.Point(48, 72);
			this.groupBoxSerial1.Name = "groupBoxSerial1";
			this.groupBoxSerial1.Size = new System.Drawing.Size(228, 40);
			this.groupBoxSerial1.TabIndex = 3;
			this.groupBoxSerial1.TabStop = false;
			this.groupBoxSerial1.Text = "Baud Rate, Data Bits, Parity, Stop Bits";
			// 
			// ParityCombo
			// 
			this.ParityCombo.Location = new System.Drawing.Point(116, 14);
			this.ParityCombo.Name = "ParityCombo";
			this.ParityCombo.Size = new System.Drawing.Size(56, 21);
			this.ParityCombo.TabIndex = 2;
			// 
			// DataBitsCombo
			// 
			this.DataBitsCombo.Items.AddRange(new object[] {
				"4",
				"5",
				"6",
				"7",
				"8"});
			this.DataBitsCombo.Location = new System.Drawing.Point(72, 14);
			this.DataBitsCombo.Name = "DataBitsCombo";
			this.DataBitsCombo.Size = new System.Drawing.Size(40, 21);
			this.DataBitsCombo.TabIndex = 1;
			// 
			// BaudCombo
			// 
			this.BaudCombo.Items.AddRange(new object[] {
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
			this.BaudCombo.Location = new System.Drawing.Point(4, 14);
			this.BaudCombo.Name = "BaudCombo";
			this.BaudCombo.Size = new System.Drawing.Size(64, 21);
			this.BaudCombo.TabIndex = 0;
			// 
			// StopBitsCombo
			// 
			this.StopBitsCombo.Items.AddRange(new object[] {
				"1",
				"1.5",
				"2"});
			this.StopBitsCombo.Location = new System.Drawing.Point(176, 14);
			this.StopBitsCombo.Name = "StopBitsCombo";
			this.StopBitsCombo.Size = new System.Drawing.Size(48, 21);
			this.StopBitsCombo.TabIndex = 3;
			// 
			// groupBoxSerial2
			// 
			this.groupBoxSerial2.Controls.Add(this.FlowControlCombo);
			this.groupBoxSerial2.Enabled = false;
			this.groupBoxSerial2.Location = new System.Drawing.Point(280, 72);
			this.groupBoxSerial2.Name = "groupBoxSerial2";
			this.groupBoxSerial2.Size = new System.Drawing.Size(144, 40);
			this.groupBoxSerial2.TabIndex = 4;
			this.groupBoxSerial2.TabStop = false;
			this.groupBoxSerial2.Text = "Flow Control";
			// 
			// FlowControlCombo
			// 
			this.FlowControlCombo.Items.AddRange(new object[] {
				"None",
				"Hardware"});
			this.FlowControlCombo.Location = new System.Drawing.Point(4, 16);
			this.FlowControlCombo.Name = "FlowControlCombo";
			this.FlowControlCombo.Size = new System.Drawing.Size(136, 21);
			this.FlowControlCombo.TabIndex = 0;
			// 
			// AutoDetectCheck
			// 
			this.AutoDetectCheck.Checked = true;
			this.AutoDetectCheck.CheckState = System.Windows.Forms.CheckState.Checked;
			this.AutoDetectCheck.Location = new System.Drawing.Point(32, 48);
			this.AutoDetectCheck.Name = "AutoDetectCheck";
			this.AutoDetectCheck.Size = new System.Drawing.Size(152, 24);
			this.AutoDetectCheck.TabIndex = 7;
			this.AutoDetectCheck.Text = "Auto Detect Port Settings";
			this.AutoDetectCheck.CheckedChanged += new System.EventHandler(this.AutoDetectCheck_CheckedChanged);
			// 
			// radioButtonSerial
			// 
			this.radioButtonSerial.Checked = true;
			this.radioButtonSerial.Location = new System.Drawing.Point(16, 24);
			this.radioButtonSerial.Name = "radioButtonSerial";
			this.radioButtonSerial.Size = new System.Drawing.Size(160, 24);
			this.radioButtonSerial.TabIndex = 8;
			this.radioButtonSerial.TabStop = true;
			this.radioButtonSerial.Text = "Connected to a Serial Port:";
			this.radioButtonSerial.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.comboBoxAdapter);
			this.groupBox1.Controls.Add(this.textBoxPassword);
			this.groupBox1.Controls.Add(this.labelPassword);
			this.groupBox1.Controls.Add(this.radioButtonEthernet);
			this.groupBox1.Controls.Add(this.AutoDetectCheck);
			this.groupBox1.Controls.Add(this.PortCombo);
			this.groupBox1.Controls.Add(this.groupBoxSerial2);
			this.groupBox1.Controls.Add(this.radioButtonSerial);
			this.groupBox1.Controls.Add(this.groupBoxSerial1);
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(448, 184);
			this.groupBox1.TabIndex = 9;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Modem Connection";
			// 
			// comboBoxAdapter
			// 
			this.comboBoxAdapter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxAdapter.Location = new System.Drawing.Point(192, 120);
			this.comboBoxAdapter.Name = "comboBoxAdapter";
			this.comboBoxAdapter.Size = new System.Drawing.Size(232, 21);
			this.comboBoxAdapter.Sorted = true;
			this.comboBoxAdapter.TabIndex = 12;
			// 
			// textBoxPassword
			// 
			this.textBoxPassword.Location = new System.Drawing.Point(104, 152);
			this.textBoxPassword.Name = "textBoxPassword";
			this.textBoxPassword.PasswordChar = '*';
			this.textBoxPassword.TabIndex = 11;
			this.textBoxPassword.Text = "12345";
			// 
			// labelPassword
			// 
			this.labelPassword.Location = new System.Drawing.Point(32, 152);
			this.labelPassword.Name = "labelPassword";
			this.labelPassword.Size = new System.Drawing.Size(64, 20);
			this.labelPassword.TabIndex = 10;
			this.labelPassword.Text = "Password:";
			this.labelPassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// radioButtonEthernet
			// 
			this.radioButtonEthernet.Location = new System.Drawing.Point(16, 120);
			this.radioButtonEthernet.Name = "radioButtonEthernet";
			this.radioButtonEthernet.Size = new System.Drawing.Size(184, 24);
			this.radioButtonEthernet.TabIndex = 9;
			this.radioButtonEthernet.Text = "Connected to an Ethernet Port:";
			this.radioButtonEthernet.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
			// 
			// ConnectionPage
			// 
			this.Controls.Add(this.groupBox1);
			this.Name = "ConnectionPage";
			this.Size = new System.Drawing.Size(464, 200);
			this.Load += new System.EventHandler(this.ConnectionPage_Load);
			this.groupBoxSerial1.ResumeLayout(false);
			this.groupBoxSerial2.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);
		}

        /// <summary>
        /// Manual serial settings are editable only while auto-detection is off.
        /// </summary>
        private void AutoDetectCheck_CheckedChanged(object sender, EventArgs e)
        {
            // disable manual selections

            this.groupBoxSerial1.Enabled = this.groupBoxSerial2.Enabled = !AutoDetectCheck.Checked;
        }

        /// <summary>
        /// Rebuilds the adapter list, then picks a default: first the preferred addresses, then the
        /// first adapter outside the excluded prefixes, then the first item.
        /// </summary>
        private void UpdateAdapterList()
        {
            TelnetComm.AdapterInfo[] adapters = TelnetComm.GetAdapters();

            // fill adapter list boxes with valid adapters
            comboBoxAdapter.Items.Clear();
            // Clearing the selection lets each fallback below test SelectedIndex < 0.
            comboBoxAdapter.SelectedIndex = -1;

            foreach(TelnetComm.AdapterInfo info in adapters) 
            {
                comboBoxAdapter.Items.Add(info.description + info.name);
            }

            // favor cross-over adapter, followed by public adapter,
            // followed by the first adapter in the list

            if(comboBoxAdapter.SelectedIndex < 0) 
            {
                foreach(TelnetComm.AdapterInfo info in adapters) 
                {
                    // There is no break here, so if several adapters match, the last one stays
                    // selected.
                    if(info.address == "192.168.36.24" || info.address.StartsWith("192.168.13."))
                    {
                        comboBoxAdapter.SelectedItem = info.description + info.name;
                    }
                }
            }

            if(comboBoxAdapter.SelectedIndex < 0) 
            {
                foreach(TelnetComm.AdapterInfo info in adapters) 
                {
                    if(  !info.address.StartsWith("169.254.") &&
                        (!info.address.StartsWith("172.16.") &&
                        !info.address.StartsWith("192.168.") &&
                        !info.address.StartsWith("203.0.113.") &&
                         info.address != "0.0.0.0"))
                    {
                        comboBoxAdapter.SelectedItem = info.description + info.name;
                        break;
                    }
                }
            }

            if(comboBoxAdapter.SelectedIndex < 0 && comboBoxAdapter.Items.Count > 0) 
            {
                // Final fallback is the first entry in sorted order.
                comboBoxAdapter.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Both radio buttons fire this on every switch, so it runs twice per change; it reads only
        /// current state, so the result is the same.
        /// </summary>
        private void radioButton_CheckedChanged(object sender, EventArgs e)
        {
            // switch between serial and ethernet connections

            this.PortCombo.Enabled = this.AutoDetectCheck.Enabled = this.groupBoxSerial1.Enabled = 
                this.groupBoxSerial2.Enabled = this.radioButtonSerial.Checked;
            this.comboBoxAdapter.Enabled = this.textBoxPassword.Enabled = this.labelPassword.Enabled = 
                this.radioButtonEthernet.Checked;

            if(this.radioButtonSerial.Checked)
            {
                // Reapplies the auto-detect rule so the serial settings groups enabled just above
                // stay disabled while auto-detect is checked.
                AutoDetectCheck_CheckedChanged(null, null);
            }
        }

        private void ConnectionPage_Load(object sender, EventArgs e)
        {
            // Adapters are listed on Load, and again when OnWizardNext finds the selection stale.
            UpdateAdapterList();
        }
    }
}
