using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace GarbeBex.FeedWizard
{
	/// <summary>
	/// Summary description for FWNntpSelectGroupsPage.
	/// </summary>
	public class FWNntpSelectGroupsPage : FeedWizardIntPage
	{
		private System.Windows.Forms.TextBox txtGroupFilter;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.CheckedListBox lstNntpGroups;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Names of the checked groups, independent of which items the current filter shows.
		/// </summary>
		ArrayList selectedGroups = new ArrayList();

		public FWNntpSelectGroupsPage()
		{
			// This call is required by the Windows.Forms Designer.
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
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.txtGroupFilter = new System.Windows.Forms.TextBox();
			this.label11 = new System.Windows.Forms.Label();
			this.lstNntpGroups = new System.Windows.Forms.CheckedListBox();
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
			// txtGroupFilter
			// 
			this.txtGroupFilter.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
			this.txtGroupFilter.Location = new System.Drawing.Point(48, 96);
			this.txtGroupFilter.Name = "txtGroupFilter";
			this.txtGroupFilter.Size = new System.Drawing.Size(384, 20);
			this.txtGroupFilter.TabIndex = 6;
			this.txtGroupFilter.Text = "";
			this.txtGroupFilter.TextChanged += new System.EventHandler(this.txtGroupFilter_TextChanged);
			// 
			// label11
			// 
			this.label11.Location = new System.Drawing.Point(48, 72);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(376, 16);
			this.label11.TabIndex = 5;
			this.label11.Text = "[label11]";
			//
			// lstNntpGroups
			//
			this.lstNntpGroups.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.lstNntpGroups.CheckOnClick = true;
			this.lstNntpGroups.Location = new System.Drawing.Point(48, 128);
			this.lstNntpGroups.Name = "lstNntpGroups";
			this.lstNntpGroups.Size = new System.Drawing.Size(384, 169);
			this.lstNntpGroups.TabIndex = 7;
			this.lstNntpGroups.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.lstNntpGroups_ItemCheck);
			// 
			// FWNntpSelectGroupsPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.txtGroupFilter,
																		  this.label11,
																		  this.lstNntpGroups,
																		  this.headerPicture,
																		  this.subtitleLabel,
																		  this.titleLabel,
																		  this.headerSeparator,
																		  this.headerPanel});
			this.Name = "FWNntpSelectGroupsPage";
			this.ResumeLayout(false);

		}
		#endregion

		private FeedWizardInternalData InternalData
		{
			get { return ((FeedWizardForm)Wizard).InternalData; }
		}
		
		protected internal override string OnWizardBack()
		{
			return "FWNntpServerPage";
		}

		protected internal override string OnWizardNext()
		{
			InternalData.FeedUrls.Clear();
			int count = selectedGroups.Count;
			if (count > 0)
			{
				for(int i=0;i<count;i++)
				{
					InternalData.FeedUrls.Add(new FeedUrlInfo("news://" + FeedWizardInternalData.saveNntpServerName + "/" + selectedGroups[i].ToString(), InternalData.userName, InternalData.password));
				}
				return "FWFinishPage";
			}
			else
			{
				MsgBox( MessageBoxIcon.Error, "SelFeeds");
				return null;
			}
		}

		protected internal override bool OnSetActive()
		{
			if (!base.OnSetActive())
				return false;

			selectedGroups.Clear();
			lstNntpGroups.Items.Clear();

			if (FeedWizardInternalData.saveNntpGroupList != null)
			{
				// The saved list is sorted in place, so the filter handler, which reads the same
				// list, also shows the groups in sorted order.
				FeedWizardInternalData.saveNntpGroupList.Sort();

				lstNntpGroups.BeginUpdate();
				foreach (string s in FeedWizardInternalData.saveNntpGroupList)
				{
					lstNntpGroups.Items.Add(s);
				}
				lstNntpGroups.EndUpdate();
				return true;
			}
			else
				return true;
		}

		private void txtGroupFilter_TextChanged(object sender, System.EventArgs e)
		{
			string filter = txtGroupFilter.Text.Trim();

			lstNntpGroups.Items.Clear();
			// As in OnSetActive, no saved group list leaves the list empty.
			if (FeedWizardInternalData.saveNntpGroupList == null)
				return;

			lstNntpGroups.BeginUpdate();
			bool found;
			if (filter.Length == 0)
			{
				foreach (string s in FeedWizardInternalData.saveNntpGroupList)
				{
					found = selectedGroups.IndexOf(s) >= 0;
					lstNntpGroups.Items.Add(s, found ? CheckState.Checked : CheckState.Unchecked);
				}
			}
			else
			{
				foreach (string s in FeedWizardInternalData.saveNntpGroupList)
				{
					// This is a case-sensitive substring match, so a filter of comp matches
					// comp.lang but not Comp.lang.
					if (s.IndexOf(filter) >= 0)
					{
						found = selectedGroups.IndexOf(s) >= 0;
						lstNntpGroups.Items.Add(s, found ? CheckState.Checked : CheckState.Unchecked);
					}
				}
			}
			lstNntpGroups.EndUpdate();
		}

		private void lstNntpGroups_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
		{
			// ItemCheck fires before the item's state changes, so e.NewValue, not the current
			// check state, tells which way the box is going; the IndexOf test keeps duplicate
			// names out.
			string s = lstNntpGroups.Items[e.Index].ToString();
			if (e.NewValue == CheckState.Checked)
			{
				if (selectedGroups.IndexOf(s) < 0)
				{
					selectedGroups.Add(s);
				}
			}
			else
			{
				selectedGroups.Remove(s);
			}
		}

	}
}
