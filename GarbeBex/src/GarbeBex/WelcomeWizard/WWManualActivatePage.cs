/*
 * Offers a fallback activation path. The page shows the last activation error and lets the user
 * load an activation file from disk. When that file yields a valid license, it jumps straight to
 * WWMachinePage. A link opens the configured base URL in the browser.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

using GarbeBex.WizardBase;

namespace GarbeBex.WelcomeWizard
{
	public class WWManualActivatePage : WelcomeWizardIntPage
	{
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.LinkLabel lnkNorlaza;
		private System.Windows.Forms.Button btnBrowse;
		private System.ComponentModel.Container components = null;

		public WWManualActivatePage()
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
            base.Dispose(disposing);
        }

        private WelcomeWizardInternalData InternalData
        {
            get { return (Wizard as WelcomeWizardForm).InternalData; }
        }

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.label2 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.lnkNorlaza = new System.Windows.Forms.LinkLabel();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.SuspendLayout();
			
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 144);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(472, 112);
			this.label2.TabIndex = 8;
			this.label2.Text = "[label2]";
			
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(16, 64);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(472, 72);
			this.label4.TabIndex = 10;
			this.label4.Text = "[label4]";
			
			// 
			// lnkNorlaza
			// 
			this.lnkNorlaza.Location = new System.Drawing.Point(16, 274);
			this.lnkNorlaza.Name = "lnkNorlaza";
			this.lnkNorlaza.Size = new System.Drawing.Size(248, 23);
			this.lnkNorlaza.TabIndex = 11;
			this.lnkNorlaza.TabStop = true;
			this.lnkNorlaza.Text = "[lnkNorlaza]";
			this.lnkNorlaza.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkNorlaza_LinkClicked);
			// 
			// btnBrowse
			// 
			this.btnBrowse.Location = new System.Drawing.Point(336, 270);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Size = new System.Drawing.Size(152, 23);
			this.btnBrowse.TabIndex = 12;
			this.btnBrowse.Text = "[btnBrowse]";
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			
			// 
			// WWManualActivatePage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
				this.lnkNorlaza,
				this.btnBrowse,
				this.headerPicture,
				this.subtitleLabel,
				this.titleLabel,
				this.label4,
				this.label2,
				this.headerSeparator,
				this.headerPanel});
			this.Name = "WWManualActivatePage";
			this.ResumeLayout(false);
		}

		#endregion


		protected internal override bool OnSetActive()
		{
			if (!base.OnSetActive())
				return false;

            // The error text comes from InternalData. btnBrowse_Click also updates it on a
            // refusal, so the message reappears when the page is shown again.
            label4.Text = InternalData.ErrorMessage;
            
            // Back should be accessible at this point
            Wizard.SetWizardButtons(WizardButton.Back);
            // Only Back is enabled here; a successful activation leaves this page through
            // ActivatePage instead of Next.
            return true;
            
		}

		/// <summary>
		/// Next and Back both return to WWNorlazaPage.
		/// </summary>
		protected internal override string OnWizardNext()
		{
            return "WWNorlazaPage";
		}

		protected internal override string OnWizardBack()
		{
			// return to the NORLAZA page
			return "WWNorlazaPage";
		}

		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			DialogResult result = openFileDialog1.ShowDialog(this);

            if (result == DialogResult.OK)
            {
                try
                {
                    // Any failure opening, reading or parsing the file lands in the catch below,
                    // which shows the message and skips the license check.
                    using (Stream fstream = openFileDialog1.OpenFile())
                    using (StreamReader reader = new StreamReader(fstream))
                    { 
                        GarbeBex.Activation.Activation.ParseActivationString(reader.ReadToEnd());
                        reader.Close();
                        fstream.Close();
                    }
                    // The file holds the activation service's answer; it is stored and verified
                    // like one. One that does not verify is refused here.
                    Licensing.LicenseUpdated();
                    // On a refusal the message is both shown and stored in
                    // InternalData.ErrorMessage, and the user stays on this page.
                    if (Licensing.IsLicensed)
                        Wizard.ActivatePage("WWMachinePage");
                    else
                        label4.Text = InternalData.ErrorMessage = _S("ActivationFileRefused");
                }
                catch (Exception ex)
                {
                    MsgBox("ErrorLoadingFile", ex.Message);
                }
            }
		}

		/// <summary>
		/// The address comes from the "BaseURL" string resource and is handed to Process.Start to
		/// open.
		/// </summary>
		private void lnkNorlaza_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// Start the browser with the given URL
			System.Diagnostics.Process.Start(_S("BaseURL"));
		}
	}
}
