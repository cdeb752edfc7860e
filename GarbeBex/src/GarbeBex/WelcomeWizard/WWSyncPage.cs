/*
 * Offers two plans as radio buttons, with merging preselected. On Next, the other plan returns
 * that page's name and leaves the shared data untouched. Merging records the Merge mode in the
 * form's WelcomeWizardInternalData and goes straight to WWWorkingPage, which carries out the plan
 * on Finish.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GarbeBex.SyncWizard;
using GarbeBex.Util;

namespace GarbeBex.WelcomeWizard
{
	/// <summary>
	/// Page shown when both this computer and the NORLAZA account have subscriptions. The usual
	/// plan merges both lists; the user may instead choose another plan on WWInvalidPlanPage
	/// (whose page name is "WWFileLocPage").
	/// </summary>
	public class WWSyncPage : WelcomeWizardIntPage
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.RadioButton radMerge;
		private System.Windows.Forms.RadioButton radChoose;
		private System.ComponentModel.IContainer components = null;

		public WWSyncPage()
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
			this.radMerge = new System.Windows.Forms.RadioButton();
			this.radChoose = new System.Windows.Forms.RadioButton();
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
			this.label1.Size = new System.Drawing.Size(432, 56);
			this.label1.TabIndex = 5;
			this.label1.Text = "[label1]";
			// 
			// radMerge
			// 
			this.radMerge.Checked = true;
			this.radMerge.Location = new System.Drawing.Point(48, 136);
			this.radMerge.Name = "radMerge";
			this.radMerge.Size = new System.Drawing.Size(408, 24);
			this.radMerge.TabIndex = 6;
			this.radMerge.TabStop = true;
			this.radMerge.Text = "[radMerge]";
			// 
			// radChoose
			// 
			this.radChoose.Location = new System.Drawing.Point(48, 168);
			this.radChoose.Name = "radChoose";
			this.radChoose.Size = new System.Drawing.Size(408, 24);
			this.radChoose.TabIndex = 7;
			this.radChoose.Text = "[radChoose]";
			// 
			// WWSyncPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
				this.radChoose,
				this.radMerge,
				this.label1,
				this.headerPicture,
				this.subtitleLabel,
				this.titleLabel,
				this.headerSeparator,
				this.headerPanel});
			this.Name = "WWSyncPage";
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Requires the page to sit on a WelcomeWizardForm. Anywhere else the as cast yields null
		/// and the member access throws.
		/// </summary>
		private WelcomeWizardInternalData InternalData
		{
			get { return (Wizard as WelcomeWizardForm).InternalData; }
		}

		/// <summary>
		/// Writing Merge here replaces whatever value Mode held before. WWWorkingPage maps that
		/// value to a manual sync mode and names it in its plan text.
		/// </summary>
		protected internal override string OnWizardNext()
		{
			if (radChoose.Checked)
				return "WWFileLocPage";

			InternalData.Mode = SyncWizardMode.Merge;
			Logger.Info("WWSyncPage: merging local and online subscriptions");
			return "WWWorkingPage";
		}
	}
}
