/*
 * Shows a small fixed-size dialog with a multiline text box and a Close link. Clicking the link
 * closes the form and raises LicenseCodeChanged with the box's text.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace CodePsy.UI
{
	public class License : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.TextBox m_licenseCode;
		private System.Windows.Forms.LinkLabel m_close;
		/// <summary>
		/// Carries the text box contents unchanged, with no parsing or trimming.
		/// </summary>
		public delegate void LicenseCodeEventHandler (string licenseCode);

		public License()
		{
			InitializeComponent();
		}

		/// <summary>
		/// InitializeComponent never assigns components, so only the base disposal does any work
		/// here.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		public event LicenseCodeEventHandler LicenseCodeChanged;

		/// <summary>
		/// Closes first, then passes the typed text to the subscriber.
		/// </summary>
		private void OnCloseLinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			Close();
			LicenseCodeChanged(m_licenseCode.Text);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.m_close = new System.Windows.Forms.LinkLabel();
			this.m_licenseCode = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// m_close
			// 
			this.m_close.ActiveLinkColor = System.Drawing.SystemColors.ControlText;
			this.m_close.AutoSize = true;
			this.m_close.DisabledLinkColor = System.Drawing.SystemColors.ControlText;
			this.m_close.LinkColor = System.Drawing.SystemColors.ControlText;
			this.m_close.Location = new System.Drawing.Point(208, 124);
			this.m_close.Name = "m_close";
			this.m_close.Size = new System.Drawing.Size(33, 16);
			this.m_close.TabIndex = 1;
			this.m_close.TabStop = true;
			this.m_close.Text = "Close";
			this.m_close.VisitedLinkColor = System.Drawing.SystemColors.ControlText;
			this.m_close.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnCloseLinkClicked);
			// 
			// m_licenseCode
			// 
			this.m_licenseCode.Location = new System.Drawing.Point(4, 4);
			this.m_licenseCode.Multiline = true;
			this.m_licenseCode.Name = "m_licenseCode";
			this.m_licenseCode.Size = new System.Drawing.Size(236, 116);
			this.m_licenseCode.TabIndex = 0;
			this.m_licenseCode.Text = "";
			// 
			// License
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(242, 146);
			this.Controls.Add(this.m_licenseCode);
			this.Controls.Add(this.m_close);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "License";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "CodePsy - License Code";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
