/*
 * The feed wizard's closing page. It shows a title and a text label in the exterior-page layout
 * and allows only Back or Finish. Back returns to the page the user came from, which is not always
 * the one before it in order.
 */
using System.Drawing;
using GarbeBex.WizardBase;

namespace GarbeBex.FeedWizard
{
	public class FWFinishPage : GarbeBex.WizardBase.ExtWizardPage
	{
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public FWFinishPage()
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
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FWFinishPage));
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// titleLabel
			// 
			this.titleLabel.Size = new System.Drawing.Size(292, 59);
			this.titleLabel.Text = "Completing the Feed Wizard";
			// 
			// watermarkPicture
			// 
			this.watermarkPicture.Image = ((System.Drawing.Bitmap)(resources.GetObject("watermarkPicture.Image")));
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(170, 74);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(296, 142);
			this.label1.TabIndex = 2;
			this.label1.Text = "[label1]";
			// 
			// FWFinishPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		 this.watermarkPicture,
																		 this.titleLabel,
																		 this.label1});
			this.Name = "FWFinishPage";
			this.ResumeLayout(false);

		}

		protected internal override string OnWizardBack()
		{
			// WizardForm records the leaving page's Name on each successful page switch, and Back
			// looks that name up among its pages.
			return Wizard.GetPreviousPageName();
		}

		protected internal override bool OnSetActive()
		{
			// If the base refuses activation, the buttons keep their current state.
			if (!base.OnSetActive()) return false;
			// With Finish set, Next is hidden and Finish becomes the accept button.
			Wizard.SetWizardButtons(GarbeBex.WizardBase.WizardButton.Back|GarbeBex.WizardBase.WizardButton.Finish);
			return true;
		}
	}
}
