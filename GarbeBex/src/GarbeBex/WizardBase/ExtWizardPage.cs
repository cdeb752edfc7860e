using System;
using System.Drawing;
using GarbeBex;
using System.Windows.Forms;

namespace GarbeBex.WizardBase
{
	/// <summary>
	/// ExtWizardPage is the base class for an Exterior WizardPage - a page to be layed out
	/// on belong a WizardForm.
	/// The ExtWizardPage presents the default image and label.
	/// </summary>
	public class ExtWizardPage : WizardPage
	{
		protected System.Windows.Forms.Label titleLabel;
		/// <summary>
		/// The watermark is 164 wide at x=0, and the title starts at x=170, leaving a 6-pixel gap.
		/// </summary>
		protected System.Windows.Forms.PictureBox watermarkPicture;

		public ExtWizardPage()
		{
			// ResourceClassName follows the derived page's type, so this base name is added as an
			// alternate resource class.
			AlternateResourceClassNames.Add("ExtWizardPage");

			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.titleLabel = new System.Windows.Forms.Label();
			this.watermarkPicture = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// titleLabel
			// 
			this.titleLabel.BackColor = System.Drawing.Color.White;
			this.titleLabel.Font = new System.Drawing.Font("Verdana", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.titleLabel.Location = new System.Drawing.Point(170, 13);
			this.titleLabel.Name = "titleLabel";
			this.titleLabel.Size = new System.Drawing.Size(292, 39);
			this.titleLabel.TabIndex = 0;
			this.titleLabel.Text = "[titleLabel]";
			// 
			// watermarkPicture
			// 
			this.watermarkPicture.BackColor = System.Drawing.Color.White;
			this.watermarkPicture.Name = "watermarkPicture";
			this.watermarkPicture.Size = new System.Drawing.Size(164, 312);
			this.watermarkPicture.TabIndex = 1;
			this.watermarkPicture.TabStop = false;
			// 
			// ExtWizardPage
			// 
			this.BackColor = System.Drawing.Color.White;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		 this.watermarkPicture,
																		 this.titleLabel});
			this.Name = "ExtWizardPage";
			this.ResumeLayout(false);

		}
	}
}
