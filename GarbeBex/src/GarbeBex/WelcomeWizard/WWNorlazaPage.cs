using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

using GarbeBex.Util;

namespace GarbeBex.WelcomeWizard
{
	/// <summary>
	/// Page where the user signs in with a NORLAZA account, which the activation service checks
	/// for this computer, or goes on without an account. A failed activation leads to
	/// WWManualActivatePage with the service's reason.
	/// </summary>
	public class WWNorlazaPage : WelcomeWizardIntPage
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.RadioButton radAccount;
		private System.Windows.Forms.Label lblUsername;
		private System.Windows.Forms.TextBox txtUsername;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.RadioButton radNoAccount;
		private System.Windows.Forms.Label label2;
		private System.ComponentModel.IContainer components = null;

		public WWNorlazaPage()
		{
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
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.radAccount = new System.Windows.Forms.RadioButton();
			this.lblUsername = new System.Windows.Forms.Label();
			this.txtUsername = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.radNoAccount = new System.Windows.Forms.RadioButton();
			this.label2 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// titleLabel
			// 
			this.titleLabel.Text = "[titleLabel]";
			// 
			// subtitleLabel
			// 
			this.subtitleLabel.Text = "[subtitleLabel]";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(48, 72);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(432, 40);
			this.label1.TabIndex = 5;
			this.label1.Text = "[label1]";
			// 
			// radAccount
			// 
			this.radAccount.Checked = true;
			this.radAccount.Location = new System.Drawing.Point(48, 116);
			this.radAccount.Name = "radAccount";
			this.radAccount.Size = new System.Drawing.Size(408, 24);
			this.radAccount.TabIndex = 6;
			this.radAccount.TabStop = true;
			this.radAccount.Text = "[radAccount]";
			this.radAccount.CheckedChanged += new System.EventHandler(this.radAccount_CheckedChanged);
			// 
			// lblUsername
			// 
			this.lblUsername.Location = new System.Drawing.Point(72, 148);
			this.lblUsername.Name = "lblUsername";
			this.lblUsername.Size = new System.Drawing.Size(100, 20);
			this.lblUsername.TabIndex = 7;
			this.lblUsername.Text = "[lblUsername]";
			// 
			// txtUsername
			// 
			this.txtUsername.Location = new System.Drawing.Point(176, 145);
			this.txtUsername.Name = "txtUsername";
			this.txtUsername.Size = new System.Drawing.Size(176, 20);
			this.txtUsername.TabIndex = 8;
			this.txtUsername.Text = "";
			// 
			// lblPassword
			// 
			this.lblPassword.Location = new System.Drawing.Point(72, 176);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(100, 20);
			this.lblPassword.TabIndex = 9;
			this.lblPassword.Text = "[lblPassword]";
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(176, 173);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(176, 20);
			this.txtPassword.TabIndex = 10;
			this.txtPassword.Text = "";
			// 
			// radNoAccount
			// 
			this.radNoAccount.Location = new System.Drawing.Point(48, 208);
			this.radNoAccount.Name = "radNoAccount";
			this.radNoAccount.Size = new System.Drawing.Size(408, 24);
			this.radNoAccount.TabIndex = 11;
			this.radNoAccount.Text = "[radNoAccount]";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(72, 236);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(400, 56);
			this.label2.TabIndex = 12;
			this.label2.Text = "[label2]";
			// 
			// WWNorlazaPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
				this.label2,
				this.radNoAccount,
				this.txtPassword,
				this.lblPassword,
				this.txtUsername,
				this.lblUsername,
				this.radAccount,
				this.label1,
				this.headerPicture,
				this.subtitleLabel,
				this.titleLabel,
				this.headerSeparator,
				this.headerPanel});
			this.Name = "WWNorlazaPage";
			this.ResumeLayout(false);
		}
		#endregion

		private WelcomeWizardInternalData InternalData
		{
			get { return (Wizard as WelcomeWizardForm).InternalData; }
		}

		/// <summary>
		/// An empty user name box gets the stored account's name.
		/// </summary>
		protected internal override bool OnSetActive()
		{
			if (!base.OnSetActive())
				return false;

			if (txtUsername.Text.Length == 0)
				txtUsername.Text = ConfigInfo.NORLAZAUsername;
			return true;
		}

		/// <summary>
		/// Without an account the wizard goes to its last page and sets up no sync. With one, the
		/// account is stored and the activation service is asked for this computer's licence; the
		/// answer is stored and verified (Licensing). A refusal - an error from the service or an
		/// answer that does not verify - goes to WWManualActivatePage with the reason; a valid
		/// licence goes on to naming this computer for sync.
		/// </summary>
		protected internal override string OnWizardNext()
		{
			if (radNoAccount.Checked)
			{
				InternalData.MachineName = null;
				return "WWWorkingPage";
			}

			string userName = txtUsername.Text.Trim();
			string password = txtPassword.Text;
			if (userName.Length == 0 || password.Length == 0)
			{
				MsgBox(MessageBoxIcon.Error, "NoAccount");
				return null;
			}

			ConfigInfo.NORLAZAUsername = userName;
			ConfigInfo.NORLAZAPassword = password;

			Cursor.Current = Cursors.WaitCursor;
			try
			{
				GarbeBex.Activation.Activation.CheckActivation(userName, password);
				Licensing.LicenseUpdated();
			}
			catch (Exception ex)
			{
				// A refused sign-in is an HTTP error, shown with the service's status text.
				HttpWebResponse response = ex is WebException ? ((WebException)ex).Response as HttpWebResponse : null;
				InternalData.ErrorMessage = response != null
					? _S("ServiceRefused", (int)response.StatusCode, response.StatusDescription)
					: ex.Message;
				return "WWManualActivatePage";
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}

			if (!Licensing.IsLicensed)
			{
				Logger.Info("WWNorlazaPage: the activation answer does not verify");
				InternalData.ErrorMessage = _S("NotLicensed");
				return "WWManualActivatePage";
			}
			return "WWMachinePage";
		}

		private void radAccount_CheckedChanged(object sender, EventArgs e)
		{
			txtUsername.Enabled = radAccount.Checked;
			txtPassword.Enabled = radAccount.Checked;
		}
	}
}
