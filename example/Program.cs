using System;
using System.Windows.Forms;

namespace ModemDoctorUSB
{
	/// <summary>
	/// Does a wizard's share for ConnectionPage: shows the page, and Next calls OnWizardNext and
	/// shows "Connected" or the reason it failed.
	/// </summary>
	public class ConnectionPageExample : Form
	{
		private ConnectionPage page = new ConnectionPage();
		private Button next = new Button();

		public ConnectionPageExample()
		{
			Text = "ConnectionPage example";
			ClientSize = new System.Drawing.Size(464, 238);
			next.Text = "Next >";
			next.Location = new System.Drawing.Point(376, 208);
			next.Click += new EventHandler(next_Click);
			Controls.Add(page);
			Controls.Add(next);
		}

		private void next_Click(object sender, EventArgs e)
		{
			try
			{
				page.OnWizardNext();
				MessageBox.Show("Connected");
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		[STAThread]
		static void Main()
		{
			Application.Run(new ConnectionPageExample());
		}
	}
}
