/*
 * An interior wizard page for feeds. It loads its header image from resources, stretches it to
 * fit, and places the inherited header controls on the page.
 */
using System.Drawing;
using System.ComponentModel;
using GarbeBex.WizardBase;

namespace GarbeBex.FeedWizard {
	public class FeedWizardIntPage : GarbeBex.WizardBase.IntWizardPage
	{
		private System.ComponentModel.IContainer components = null;

		public FeedWizardIntPage()
		{
			InitializeComponent();
		}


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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager( typeof ( FeedWizardIntPage ) );
			this.SuspendLayout();
			// 
			// headerPicture
			// 
			this.headerPicture.Image = ( (System.Drawing.Bitmap) ( resources.GetObject( "headerPicture.Image" ) ) );
			this.headerPicture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			// 
			// FeedWizardIntPage
			// 
			this.Controls.AddRange( new System.Windows.Forms.Control[] {
																		   this.headerPicture,
																		   this.subtitleLabel,
																		   this.titleLabel,
																		   this.headerSeparator,
																		   this.headerPanel} );
			this.Name = "FeedWizardIntPage";
			this.ResumeLayout( false );

		}
	}
}
