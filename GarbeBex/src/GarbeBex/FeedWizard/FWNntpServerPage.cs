/*
 * Collects an NNTP server name and optional login on a wizard page, and downloads that server's
 * newsgroup list when the user moves forward. The server name, username, password and downloaded
 * list are kept in static fields of FeedWizardInternalData, so they outlive one visit to the page.
 * When the user comes back with the same three values and a non-empty saved list, the download is
 * skipped. Any error while connecting, logging in or downloading is shown in a message box, and
 * the wizard stays on this page.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using Microsoft.Win32;

namespace GarbeBex.FeedWizard
{
	public class FWNntpServerPage : FeedWizardIntPage
	{
		private System.Windows.Forms.TextBox txtPassword;

		private System.Windows.Forms.TextBox txtUsername;

		private System.Windows.Forms.Label label13;

		private System.Windows.Forms.Label label14;

		private System.Windows.Forms.Label label12;

		private System.Windows.Forms.TextBox txtNntpServer;

		private System.Windows.Forms.Label label3;

		private System.Windows.Forms.Label label2;

		private System.ComponentModel.IContainer components = null;
		public FWNntpServerPage()
		{
			InitializeComponent();
		}
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		private void InitializeComponent()
		{
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.txtUsername = new System.Windows.Forms.TextBox();
			this.label13 = new System.Windows.Forms.Label();
			this.label14 = new System.Windows.Forms.Label();
			this.label12 = new System.Windows.Forms.Label();
			this.txtNntpServer = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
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
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(176, 237);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(136, 20);
			this.txtPassword.TabIndex = 15;
			this.txtPassword.Text = "";
			// 
			// txtUsername
			// 
			this.txtUsername.Location = new System.Drawing.Point(176, 205);
			this.txtUsername.Name = "txtUsername";
			this.txtUsername.Size = new System.Drawing.Size(136, 20);
			this.txtUsername.TabIndex = 13;
			this.txtUsername.Text = "";
			// 
			// label13
			// 
			this.label13.Location = new System.Drawing.Point(64, 208);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(104, 23);
			this.label13.TabIndex = 12;
			this.label13.Text = "[label13]";
			// 
			// label14
			// 
			this.label14.Location = new System.Drawing.Point(64, 240);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(104, 23);
			this.label14.TabIndex = 14;
			this.label14.Text = "label14";
			// 
			// label12
			// 
			this.label12.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.label12.Location = new System.Drawing.Point(48, 160);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(408, 32);
			this.label12.TabIndex = 11;
			this.label12.Text = "[label12]";
			// 
			// txtNntpServer
			// 
			this.txtNntpServer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.txtNntpServer.Location = new System.Drawing.Point(160, 117);
			this.txtNntpServer.Name = "txtNntpServer";
			this.txtNntpServer.Size = new System.Drawing.Size(256, 20);
			this.txtNntpServer.TabIndex = 10;
			this.txtNntpServer.Text = "";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(64, 120);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(88, 23);
			this.label3.TabIndex = 9;
			this.label3.Text = "[label3]";
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.label2.Location = new System.Drawing.Point(48, 72);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(408, 40);
			this.label2.TabIndex = 8;
			this.label2.Text = "[label2]";
			// 
			// FWNntpServerPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.txtPassword,
																		  this.txtUsername,
																		  this.label13,
																		  this.label14,
																		  this.label12,
																		  this.txtNntpServer,
																		  this.label3,
																		  this.label2,
																		  this.headerPicture,
																		  this.subtitleLabel,
																		  this.titleLabel,
																		  this.headerSeparator,
																		  this.headerPanel});
			this.Name = "FWNntpServerPage";
			this.ResumeLayout(false);

		}
		/// <summary>
		/// Returning null keeps the wizard on this page, so the group selection page is reached
		/// only when the lookup succeeds.
		/// </summary>
		protected internal override string OnWizardNext()
		{
			if (OnNNTPFindGroups()) 
				return "FWNntpSelectGroupsPage";
			return null;
		}
		protected internal override string OnWizardBack()
		{
			return "FWSelectModePage";
		}
		private FeedWizardInternalData InternalData 
		{
			get { return ((FeedWizardForm)Wizard).InternalData; }
		}
		/// <summary>
		/// Returns true to let the wizard advance. It validates the input, writes the trimmed name
		/// back to the box and copies the credentials. It then compares them with the saved static
		/// values and overwrites those values before deciding whether to download. For example, a
		/// second visit with the same server, username and password and a saved list of 40 groups
		/// sets useThese to true, and no connection is made.
		/// </summary>
		private bool OnNNTPFindGroups()
		{
			try
			{
				// An empty box stops here with the "NoServer" message, before any saved state is
				// changed.
				if (txtNntpServer.Text.Length == 0)
				{
					MsgBox(MessageBoxIcon.Error, "NoServer");
					return false;
				}
				// trim the server name to remove any white spaces
				txtNntpServer.Text = txtNntpServer.Text.Trim();
	
				// read the box values into our variables
				InternalData.userName = txtUsername.Text;
				InternalData.password = txtPassword.Text;
				// grab a temp for this
				string nntpServerName = txtNntpServer.Text.Trim();

				// see if we have all the same values here
				bool useThese = 
					(FeedWizardInternalData.saveNntpServerName == nntpServerName)
					&&  (FeedWizardInternalData.saveNntpServerUsername == InternalData.userName) 
					&&  (FeedWizardInternalData.saveNntpServerPassword == InternalData.password) 
					&& FeedWizardInternalData.saveNntpGroupList != null
					&& FeedWizardInternalData.saveNntpGroupList.Count > 0;
				// These are written before the download, so a retry with identical input skips the
				// download only if the saved list is non-empty.
				FeedWizardInternalData.saveNntpServerName = nntpServerName;
				FeedWizardInternalData.saveNntpServerUsername = InternalData.userName;
				FeedWizardInternalData.saveNntpServerPassword = InternalData.password;
				if (! useThese)
				{
					FeedWizardInternalData.saveNntpGroupList.Clear();
					NNTP nntp = new NNTP();
					nntp.Connect(nntpServerName);
					try 
					{
						// log into the server
						if (InternalData.userName.Length > 0)
							nntp.AuthenticateUser(InternalData.userName, InternalData.password);
						Cursor.Current = Cursors.WaitCursor;
						// get the whole list of groups, and their info
						FeedWizardInternalData.saveNntpGroupList = GroupDownloadStatus.GetGroups(this, nntp);
					} 
					finally 
					{
						// Disconnect and the cursor reset sit in finally so both happen even when
						// the login or the group download throws.
						nntp.Disconnect();
						Cursor.Current = Cursors.Default;
					}
				}
				// if we have something in the save list
				if (FeedWizardInternalData.saveNntpGroupList != null)
					return true;
				else
					FeedWizardInternalData.saveNntpGroupList = new ArrayList();
				return false;
			} 
			catch (Exception ex) 
			{
				// In debug mode the stack trace is added to the shown message after a blank line.
				MsgBox(MessageBoxIcon.Error, "ErrorSearching", (ConfigInfo.DebugMode ? ex.Message + "\r\n\r\n" + ex.StackTrace : ex.Message));
				return false;
			}
		}
	}
}
