/*
 * About box form: on load it fills the version label and link text through _S, and clicking the
 * link hands that text to Process.Start, showing any failure through MsgBox.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarbeBex
{
	/// <summary>
	/// The about box: product, version and the web site.
	/// </summary>
	public class About : GlobalizedForm
	{
		private System.Windows.Forms.PictureBox picLogo;
		private System.Windows.Forms.Label lblProduct;
		private System.Windows.Forms.Label lblVersion;
		private System.Windows.Forms.Label lblCopyright;
		private System.Windows.Forms.LinkLabel lnkWebsite;
		private System.Windows.Forms.Button btnOk;

		public About()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.picLogo = new System.Windows.Forms.PictureBox();
			this.lblProduct = new System.Windows.Forms.Label();
			this.lblVersion = new System.Windows.Forms.Label();
			this.lblCopyright = new System.Windows.Forms.Label();
			this.lnkWebsite = new System.Windows.Forms.LinkLabel();
			this.btnOk = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// picLogo
			// 
			this.picLogo.Location = new System.Drawing.Point(12, 12);
			this.picLogo.Name = "picLogo";
			this.picLogo.Size = new System.Drawing.Size(64, 64);
			this.picLogo.TabStop = false;
			// 
			// lblProduct
			// 
			this.lblProduct.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
			this.lblProduct.Location = new System.Drawing.Point(88, 12);
			this.lblProduct.Name = "lblProduct";
			this.lblProduct.Size = new System.Drawing.Size(240, 20);
			this.lblProduct.Text = "[lblProduct]";
			// 
			// lblVersion
			// 
			this.lblVersion.Location = new System.Drawing.Point(88, 36);
			this.lblVersion.Name = "lblVersion";
			this.lblVersion.Size = new System.Drawing.Size(240, 20);
			// 
			// lblCopyright
			// 
			this.lblCopyright.Location = new System.Drawing.Point(88, 60);
			this.lblCopyright.Name = "lblCopyright";
			this.lblCopyright.Size = new System.Drawing.Size(240, 20);
			this.lblCopyright.Text = "[lblCopyright]";
			// 
			// lnkWebsite
			// 
			this.lnkWebsite.Location = new System.Drawing.Point(88, 84);
			this.lnkWebsite.Name = "lnkWebsite";
			this.lnkWebsite.Size = new System.Drawing.Size(240, 20);
			this.lnkWebsite.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkWebsite_LinkClicked);
			// 
			// btnOk
			// 
			this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOk.Location = new System.Drawing.Point(253, 116);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(75, 23);
			this.btnOk.Text = "[btnOk]";
			// 
			// About
			// 
			this.AcceptButton = this.btnOk;
			this.CancelButton = this.btnOk;
			this.ClientSize = new System.Drawing.Size(340, 151);
			this.Controls.Add(this.picLogo);
			this.Controls.Add(this.lblProduct);
			this.Controls.Add(this.lblVersion);
			this.Controls.Add(this.lblCopyright);
			this.Controls.Add(this.lnkWebsite);
			this.Controls.Add(this.btnOk);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "About";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "[_Title]";
			this.Load += new System.EventHandler(this.About_Load);
			this.ResumeLayout(false);
		}

		private void About_Load(object sender, System.EventArgs e)
		{
			// The version shown is that of the assembly that holds this form.
			lblVersion.Text = _S("Version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
			lnkWebsite.Text = _S("BaseURL");
		}

		private void lnkWebsite_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				// Opens whatever text the link shows, so the BaseURL string must be something the
				// shell can start.
				System.Diagnostics.Process.Start(lnkWebsite.Text);
			}
			catch (System.Exception ex)
			{
				MsgBox(MessageBoxIcon.Error, "ExceptionMethodName", "lnkWebsite_LinkClicked", ex.Message);
			}
		}
	}
}
