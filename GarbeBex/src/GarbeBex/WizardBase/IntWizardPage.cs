/*
 * Builds the shared header for interior wizard pages: a white 499 by 58 panel with a bold title,
 * an indented subtitle and a 49-pixel picture at the right, and a separator line just below it at
 * y 58.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarbeBex.WizardBase
{
	/// <summary>
	/// IntWizardPage is the base class for an Interior WizardPage: a white header with a title,
	/// a subtitle and a picture, over a separator line. The header controls are created here; the
	/// derived pages set them up and add them to their Controls.
	/// </summary>
	public class IntWizardPage : WizardPage
	{
		protected System.Windows.Forms.PictureBox headerPicture;
		protected System.Windows.Forms.Label titleLabel;
		protected System.Windows.Forms.Label subtitleLabel;
		/// <summary>
		/// Built as a GroupBox only 2 pixels high, so its border shows as a line across the page.
		/// </summary>
		protected System.Windows.Forms.Control headerSeparator;
		protected System.Windows.Forms.Panel headerPanel;

		public IntWizardPage()
		{
			AlternateResourceClassNames.Add("IntWizardPage");

			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.headerPicture = new System.Windows.Forms.PictureBox();
			this.titleLabel = new System.Windows.Forms.Label();
			this.subtitleLabel = new System.Windows.Forms.Label();
			this.headerSeparator = new System.Windows.Forms.GroupBox();
			this.headerPanel = new System.Windows.Forms.Panel();
			this.SuspendLayout();
			// 
			// headerPicture
			// 
			this.headerPicture.BackColor = System.Drawing.Color.White;
			this.headerPicture.Location = new System.Drawing.Point(437, 5);
			this.headerPicture.Name = "headerPicture";
			this.headerPicture.Size = new System.Drawing.Size(49, 49);
			this.headerPicture.TabIndex = 0;
			this.headerPicture.TabStop = false;
			// 
			// titleLabel
			// 
			this.titleLabel.BackColor = System.Drawing.Color.White;
			this.titleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.titleLabel.Location = new System.Drawing.Point(16, 10);
			this.titleLabel.Name = "titleLabel";
			this.titleLabel.Size = new System.Drawing.Size(410, 16);
			this.titleLabel.TabIndex = 1;
			this.titleLabel.Text = "[titleLabel]";
			// 
			// subtitleLabel
			// 
			this.subtitleLabel.BackColor = System.Drawing.Color.White;
			this.subtitleLabel.Location = new System.Drawing.Point(32, 28);
			this.subtitleLabel.Name = "subtitleLabel";
			this.subtitleLabel.Size = new System.Drawing.Size(394, 28);
			this.subtitleLabel.TabIndex = 2;
			this.subtitleLabel.Text = "[subtitleLabel]";
			// 
			// headerSeparator
			// 
			this.headerSeparator.Location = new System.Drawing.Point(0, 58);
			this.headerSeparator.Name = "headerSeparator";
			this.headerSeparator.Size = new System.Drawing.Size(499, 2);
			this.headerSeparator.TabIndex = 3;
			this.headerSeparator.TabStop = false;
			// 
			// headerPanel
			// 
			this.headerPanel.BackColor = System.Drawing.Color.White;
			this.headerPanel.Location = new System.Drawing.Point(0, 0);
			this.headerPanel.Name = "headerPanel";
			this.headerPanel.Size = new System.Drawing.Size(499, 58);
			this.headerPanel.TabIndex = 4;
			// 
			// IntWizardPage
			// 
			this.Name = "IntWizardPage";
			this.Size = new System.Drawing.Size(497, 313);
			this.ResumeLayout(false);
		}
	}
}
