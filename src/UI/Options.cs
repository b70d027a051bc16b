/*
 * Shows a small fixed dialog where the user toggles padding and opens the license dialog. It
 * reports both changes through its own events and saves nothing itself. A padding click raises
 * PaddingChanged with the new checked state. A code entered in the License dialog is forwarded
 * through LicenseCodeChanged together with this form, so a handler can show it back through
 * LicenseCode.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace CodePsy.UI
{
	public class Options : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.CheckBox m_padding;
		private System.Windows.Forms.Label m_licenseCode;
		private System.Windows.Forms.LinkLabel m_license;
		private System.Windows.Forms.LinkLabel m_close;
		public delegate void PaddingEventHandler (bool isPadded);
		public delegate void LicenseCodeEventHandler (Options options, string licenseCode);

		public Options(bool padding, string licenseCode)
		{
			InitializeComponent();
			// Setting Checked here raises CheckedChanged only when padding is true, and no handler
			// can have subscribed yet, so the null check drops that event.
			m_padding.Checked = padding;
			LicenseCode = licenseCode;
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
		/// The new keyword hides Control.PaddingChanged, which is about layout padding; this event
		/// carries the checkbox state instead.
		/// </summary>
		public new event PaddingEventHandler PaddingChanged;
		public event LicenseCodeEventHandler LicenseCodeChanged;

		public string LicenseCode
		{
			set{m_licenseCode.Text = value == null ? "There is no license code." : "License code: " + value;}
		}

		private void OnPaddingCheckedChanged(object sender, System.EventArgs e)
		{
			if(PaddingChanged != null)
			{
				PaddingChanged(m_padding.Checked);
			}
		}

		private void OnLicenseLinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			License license = new License();
			license.LicenseCodeChanged += new License.LicenseCodeEventHandler(OnLicenseCodeChanged);
			license.ShowDialog(this);
			license.Dispose();
		}

		private void OnLicenseCodeChanged(string licenseCode)
		{
			LicenseCodeChanged(this, licenseCode);
		}

		private void OnCloseLinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			Close();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.m_padding = new System.Windows.Forms.CheckBox();
			this.m_licenseCode = new System.Windows.Forms.Label();
			this.m_license = new System.Windows.Forms.LinkLabel();
			this.m_close = new System.Windows.Forms.LinkLabel();
			this.SuspendLayout();
			// 
			// m_padding
			// 
			this.m_padding.Location = new System.Drawing.Point(8, 8);
			this.m_padding.Name = "m_padding";
			this.m_padding.Size = new System.Drawing.Size(228, 20);
			this.m_padding.TabIndex = 0;
			this.m_padding.Text = "Padding: ( x ) instead of (x)";
			this.m_padding.CheckedChanged += new System.EventHandler(this.OnPaddingCheckedChanged);
			// 
			// m_licenseCode
			// 
			this.m_licenseCode.Location = new System.Drawing.Point(8, 36);
			this.m_licenseCode.Name = "m_licenseCode";
			this.m_licenseCode.Size = new System.Drawing.Size(228, 32);
			this.m_licenseCode.TabIndex = 1;
			// 
			// m_license
			// 
			this.m_license.ActiveLinkColor = System.Drawing.SystemColors.ControlText;
			this.m_license.AutoSize = true;
			this.m_license.DisabledLinkColor = System.Drawing.SystemColors.ControlText;
			this.m_license.LinkColor = System.Drawing.SystemColors.ControlText;
			this.m_license.Location = new System.Drawing.Point(8, 76);
			this.m_license.Name = "m_license";
			this.m_license.Size = new System.Drawing.Size(80, 16);
			this.m_license.TabIndex = 2;
			this.m_license.TabStop = true;
			this.m_license.Text = "License Code...";
			this.m_license.VisitedLinkColor = System.Drawing.SystemColors.ControlText;
			this.m_license.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnLicenseLinkClicked);
			// 
			// m_close
			// 
			this.m_close.ActiveLinkColor = System.Drawing.SystemColors.ControlText;
			this.m_close.AutoSize = true;
			this.m_close.DisabledLinkColor = System.Drawing.SystemColors.ControlText;
			this.m_close.LinkColor = System.Drawing.SystemColors.ControlText;
			this.m_close.Location = new System.Drawing.Point(208, 76);
			this.m_close.Name = "m_close";
			this.m_close.Size = new System.Drawing.Size(33, 16);
			this.m_close.TabIndex = 3;
			this.m_close.TabStop = true;
			this.m_close.Text = "Close";
			this.m_close.VisitedLinkColor = System.Drawing.SystemColors.ControlText;
			this.m_close.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnCloseLinkClicked);
			// 
			// Options
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(242, 98);
			this.Controls.Add(this.m_padding);
			this.Controls.Add(this.m_licenseCode);
			this.Controls.Add(this.m_license);
			this.Controls.Add(this.m_close);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Options";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "CodePsy - Options";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
