/*
 * Shows a text label and a link and takes no input from the user. Next always goes to the finish
 * page and Back always goes to the mode selection page, and nothing here touches the wizard's
 * shared data.
 */
using System.Drawing;
using System.Web.Services.Protocols;
using System.ComponentModel;
using System.Windows.Forms;

namespace GarbeBex.FeedWizard
{
	/// <summary>
	/// Summary description for FWNorlazaUpsellPage.
	/// </summary>
	public class FWNorlazaUpsellPage : FeedWizardIntPage
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.LinkLabel lnkNorlaza;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public FWNorlazaUpsellPage()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.lnkNorlaza = new System.Windows.Forms.LinkLabel();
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
			this.label1.Location = new System.Drawing.Point(40, 80);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(448, 88);
			this.label1.TabIndex = 5;
			this.label1.Text = "[label1]";
			// 
			// lnkNorlaza
			// 
			this.lnkNorlaza.Location = new System.Drawing.Point(40, 176);
			this.lnkNorlaza.Name = "lnkNorlaza";
			this.lnkNorlaza.Size = new System.Drawing.Size(208, 23);
			this.lnkNorlaza.TabIndex = 6;
			this.lnkNorlaza.TabStop = true;
			this.lnkNorlaza.Text = "[lnkNorlaza]";
			this.lnkNorlaza.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkNorlaza_LinkClicked);
			// 
			// FWNorlazaUpsellPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.headerPicture,
																		  this.subtitleLabel,
																		  this.titleLabel,
																		  this.headerSeparator,
																		  this.headerPanel,
																		  this.lnkNorlaza,
																		  this.label1});
			this.Name = "FWNorlazaUpsellPage";
			this.ResumeLayout(false);

		}
		#endregion

		protected internal override string OnWizardNext()
		{
			return "FWFinishPage";
		}

		protected internal override string OnWizardBack()
		{
			return "FWSelectModePage";
		}

		private void lnkNorlaza_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// Passing a URL to Process.Start hands it to the shell, which opens it with the
			// registered handler, usually the default browser.
			System.Diagnostics.Process.Start(
				_S("BaseURL"));
		}
	}
}
