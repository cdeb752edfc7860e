/*
 * A welcome wizard page made of static labels and a watermark image loaded from resources, which
 * shows only the Next button when it becomes active.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GarbeBex;
using GarbeBex.WizardBase;

namespace GarbeBex.FeedWizard
{
	public class FWWelcomePage : GarbeBex.WizardBase.ExtWizardPage
	{

		private System.Windows.Forms.Label label1;
		/// <summary>
		/// label2, label5 and label7 are 8-pixel-wide marks drawn in the Symbol font at x=178, each
		/// beside label3, label4 or label6 at the same y (111, 155, 194), forming a bulleted list.
		/// </summary>
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label8;
		private System.ComponentModel.IContainer components = null;

		public FWWelcomePage()
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FWWelcomePage));
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// titleLabel
			// 
			this.titleLabel.Size = new System.Drawing.Size(310, 39);
			// 
			// watermarkPicture
			// 
			this.watermarkPicture.Image = ((System.Drawing.Image)(resources.GetObject("watermarkPicture.Image")));
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(170, 64);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(310, 40);
			this.label1.TabIndex = 3;
			this.label1.Text = "[label1]";
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Symbol", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(2)));
			this.label2.Location = new System.Drawing.Point(178, 111);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(8, 23);
			this.label2.TabIndex = 4;
			this.label2.Text = "·";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(194, 111);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(286, 41);
			this.label3.TabIndex = 5;
			this.label3.Text = "[label3]";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(194, 155);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(286, 34);
			this.label4.TabIndex = 7;
			this.label4.Text = "[label4]";
			// 
			// label5
			// 
			this.label5.Font = new System.Drawing.Font("Symbol", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(2)));
			this.label5.Location = new System.Drawing.Point(178, 155);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(8, 18);
			this.label5.TabIndex = 6;
			this.label5.Text = "·";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(194, 194);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(286, 35);
			this.label6.TabIndex = 7;
			this.label6.Text = "[label6]";
			// 
			// label7
			// 
			this.label7.Font = new System.Drawing.Font("Symbol", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(2)));
			this.label7.Location = new System.Drawing.Point(178, 194);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(8, 25);
			this.label7.TabIndex = 6;
			this.label7.Text = "·";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(170, 249);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(310, 47);
			this.label8.TabIndex = 8;
			this.label8.Text = "[label8]";
			// 
			// FWWelcomePage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.label8,
																		  this.label4,
																		  this.label5,
																		  this.label3,
																		  this.label2,
																		  this.label1,
																		  this.watermarkPicture,
																		  this.titleLabel,
																		  this.label6,
																		  this.label7});
			this.Name = "FWWelcomePage";
			this.ResumeLayout(false);

		}
		#endregion

		#region Wizard Functions
		protected internal override  bool OnSetActive()
		{
			if (!base.OnSetActive())
				return false;

			// hide the back button
			Wizard.SetWizardButtons(GarbeBex.WizardBase.WizardButton.Next);
			// Reached only when base activation succeeds; if the base refuses, the buttons are
			// left as they were.
			return true;
		}
		#endregion
	}
}
