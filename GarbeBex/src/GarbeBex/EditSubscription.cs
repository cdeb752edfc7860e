/*
 * Shows a tabbed dialog for editing one or more feed subscriptions and writes the accepted
 * settings into the elements of EditSites. The Load handler fills the controls from those
 * subscriptions: one subscription shows its exact values, while several show shared values and
 * leave differing ones Indeterminate or unselected. The OK handler validates the interval, applies
 * folder placement through SetFolderSettings, and applies credentials through the SetCredentials
 * methods. It then copies each determinate option onto every subscription and recomputes
 * IsPrivate. A folder picked with the Outlook picker is held in mFolder between the picker, the OK
 * handler and Dispose, and SubscriptionManager moves subscriptions whose local folder changes.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using GarbeBex.Aggregator;
using GarbeBex.Util;

using Microsoft.Office.Interop.Outlook;

namespace GarbeBex
{
    public class EditSubscription : GarbeBex.GlobalizedForm
    {
        private System.Windows.Forms.TextBox txtFolderName;
        private System.Windows.Forms.RadioButton chkSpecific;
        private System.Windows.Forms.RadioButton chkBase;
        private System.Windows.Forms.Label lblPlacedByTitle;
        private System.Windows.Forms.RadioButton chkAuto;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOk;
        /// <summary>
        /// The subscriptions being edited. Load reads them, and btnOk_Click writes the accepted
        /// settings into these same elements, so the caller sees the changes through this array.
        /// Load and the OK handler index element 0, so the array must hold at least one element; an
        /// empty one makes Load fail and cancel the dialog.
        /// </summary>
        public GarbeBex.Aggregator.Subscription[] EditSites;
        private System.Windows.Forms.TextBox txtUrl;
        private System.Windows.Forms.Label lblChooseFeedPlacement;
        private System.Windows.Forms.HelpProvider helpProvider1;
        private System.Windows.Forms.CheckBox chkUseCredentials;
        private System.Windows.Forms.Label lblUsername;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.Label lblDomain;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.TextBox txtDomain;
        private System.Windows.Forms.RadioButton useDefaultCredentials;
        private System.Windows.Forms.RadioButton useSpecificCredentials;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPageFolder;
        private System.Windows.Forms.TabPage tabPageCredentials;
        private System.Windows.Forms.TabPage tabPageOptions;
        private System.Windows.Forms.CheckBox chkModifiedPosts;
        private System.Windows.Forms.CheckBox chkInterval;
        private System.Windows.Forms.TextBox txtInterval;
        private System.Windows.Forms.CheckBox chkIncludeInNewsPage;
        private System.Windows.Forms.TabPage tabPageRendering;
        private System.Windows.Forms.Label lblSelectStylesheet;
        private System.Windows.Forms.RadioButton radUseDefaultStylesheet;
        private System.Windows.Forms.RadioButton radUseSpecificStylesheet;
        private System.Windows.Forms.ComboBox cboStylesheet;
        private System.Windows.Forms.CheckBox chkDownloadAttachments;
        private System.Windows.Forms.RadioButton useNORLAZACredentials;
        private System.Windows.Forms.Label lblUrl;
        private System.Windows.Forms.CheckBox chkSynchronize;
        private System.Windows.Forms.Button btnChooseFolder;
        /// <summary>
        /// Supplies the Outlook application for the folder picker, tells whether a picked folder
        /// lies under the news folder, and records folders chosen by hand.
        /// </summary>
        private PostManager postManager;
        /// <summary>
        /// Entry IDs of local folders whose subscriptions leave manual placement for auto
        /// placement. Each SetFolderSettings call rebuilds the list and then passes it to
        /// ResetManualFoldersToNormal.
        /// </summary>
        private ArrayList changedManualFolders;

        /// <summary>
        /// Load sets this flag from whether ConfigInfo.NORLAZAUsername is non-empty. While it is
        /// false, every rule in this form that enables useNORLAZACredentials keeps that radio
        /// button disabled.
        /// </summary>
        private Boolean allowNORLAZA = false;

        /// <summary>
        /// Folder accepted through btnChooseFolder_Click, or null if none was accepted. The form
        /// owns this COM reference: it is released when replaced or on Dispose, and
        /// SetFolderSettings copies its EntryID into subscriptions placed in a specific folder.
        /// </summary>
        private MAPIFolder mFolder = null;
        /// <summary>
        /// Used by SetFolderSettings to move subscriptions to a new local folder and to reset
        /// folders that are no longer manually placed.
        /// </summary>
        private GarbeBex.Aggregator.SubscriptionManager news = null;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public EditSubscription(GarbeBex.Aggregator.Subscription[] sites,
            PostManager _postManager, GarbeBex.Aggregator.SubscriptionManager _news)
        {
            // Lets this form also look up strings under the AddSubscription resource class, so
            // shared labels resolve.
            this.AlternateResourceClassNames.Add("AddSubscription");
            // The controls are created here but stay at their designer values until the Load
            // handler fills them from EditSites.
            InitializeComponent();

            // The array reference is stored, not copied, so the edits made on OK land in the
            // caller's subscriptions.
            this.EditSites = sites;
            this.postManager = _postManager;
            this.news = _news;
            // A fresh list for each form; SetFolderSettings clears it before each use.
            this.changedManualFolders = new ArrayList();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // mFolder is a COM folder held across clicks, so it is released explicitly here rather
            // than left to the finalizer.
            if( disposing )
            {
                if(mFolder != null)
                {
                    NGUtils.ReleaseComObject(mFolder);
                    mFolder = null;
                }
                
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtFolderName = new System.Windows.Forms.TextBox();
            this.chkSpecific = new System.Windows.Forms.RadioButton();
            this.chkBase = new System.Windows.Forms.RadioButton();
            this.lblPlacedByTitle = new System.Windows.Forms.Label();
            this.lblChooseFeedPlacement = new System.Windows.Forms.Label();
            this.chkAuto = new System.Windows.Forms.RadioButton();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.lblUrl = new System.Windows.Forms.Label();
            this.txtUrl = new System.Windows.Forms.TextBox();
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            this.chkUseCredentials = new System.Windows.Forms.CheckBox();
            this.lblUsername = new System.Windows.Forms.Label();
            this.lblPassword = new System.Windows.Forms.Label();
            this.lblDomain = new System.Windows.Forms.Label();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.txtDomain = new System.Windows.Forms.TextBox();
            this.useDefaultCredentials = new System.Windows.Forms.RadioButton();
            this.useSpecificCredentials = new System.Windows.Forms.RadioButton();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPageFolder = new System.Windows.Forms.TabPage();
            this.btnChooseFolder = new System.Windows.Forms.Button();
            this.tabPageOptions = new System.Windows.Forms.TabPage();
            this.chkSynchronize = new System.Windows.Forms.CheckBox();
            this.chkDownloadAttachments = new System.Windows.Forms.CheckBox();
            this.chkIncludeInNewsPage = new System.Windows.Forms.CheckBox();
            this.txtInterval = new System.Windows.Forms.TextBox();
            this.chkInterval = new System.Windows.Forms.CheckBox();
            this.chkModifiedPosts = new System.Windows.Forms.CheckBox();
            this.tabPageCredentials = new System.Windows.Forms.TabPage();
            this.useNORLAZACredentials = new System.Windows.Forms.RadioButton();
            this.tabPageRendering = new System.Windows.Forms.TabPage();
            this.cboStylesheet = new System.Windows.Forms.ComboBox();
            this.radUseSpecificStylesheet = new System.Windows.Forms.RadioButton();
            this.radUseDefaultStylesheet = new System.Windows.Forms.RadioButton();
            this.lblSelectStylesheet = new System.Windows.Forms.Label();
            this.tabControl1.SuspendLayout();
            this.tabPageFolder.SuspendLayout();
            this.tabPageOptions.SuspendLayout();
            this.tabPageCredentials.SuspendLayout();
            this.tabPageRendering.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtFolderName
            // 
            this.txtFolderName.Enabled = false;
            this.txtFolderName.Location = new System.Drawing.Point(40, 153);
            this.txtFolderName.Name = "txtFolderName";
            this.txtFolderName.ReadOnly = true;
            this.txtFolderName.Size = new System.Drawing.Size(256, 20);
            this.txtFolderName.TabIndex = 7;
            this.txtFolderName.Text = "";
            // 
            // chkSpecific
            // 
            this.chkSpecific.Location = new System.Drawing.Point(24, 129);
            this.chkSpecific.Name = "chkSpecific";
            this.chkSpecific.Size = new System.Drawing.Size(312, 24);
            this.chkSpecific.TabIndex = 6;
            this.chkSpecific.Text = "[chkSpecific]";
            this.chkSpecific.CheckedChanged += new System.EventHandler(this.chkSpecific_CheckedChanged);
            // 
            // chkBase
            // 
            this.chkBase.Location = new System.Drawing.Point(24, 105);
            this.chkBase.Name = "chkBase";
            this.chkBase.Size = new System.Drawing.Size(312, 24);
            this.chkBase.TabIndex = 5;
            this.chkBase.Text = "[chkBase]";
            // 
            // lblPlacedByTitle
            // 
            this.lblPlacedByTitle.Location = new System.Drawing.Point(40, 70);
            this.lblPlacedByTitle.Name = "lblPlacedByTitle";
            this.lblPlacedByTitle.Size = new System.Drawing.Size(264, 34);
            this.lblPlacedByTitle.TabIndex = 4;
            this.lblPlacedByTitle.Text = "[lblPlacedByTitle]";
            // 
            // lblChooseFeedPlacement
            // 
            this.lblChooseFeedPlacement.Location = new System.Drawing.Point(8, 16);
            this.lblChooseFeedPlacement.Name = "lblChooseFeedPlacement";
            this.lblChooseFeedPlacement.Size = new System.Drawing.Size(328, 32);
            this.lblChooseFeedPlacement.TabIndex = 2;
            this.lblChooseFeedPlacement.Text = "[lblChooseFeedPlacement]";
            // 
            // chkAuto
            // 
            this.chkAuto.Location = new System.Drawing.Point(24, 49);
            this.chkAuto.Name = "chkAuto";
            this.chkAuto.Size = new System.Drawing.Size(312, 16);
            this.chkAuto.TabIndex = 3;
            this.chkAuto.Text = "[chkAuto]";
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(204, 367);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 10;
            this.btnCancel.Text = "[btnCancel]";
            // 
            // btnOk
            // 
            this.btnOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnOk.Location = new System.Drawing.Point(116, 367);
            this.btnOk.Name = "btnOk";
            this.btnOk.TabIndex = 9;
            this.btnOk.Text = "[btnOk]";
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // lblUrl
            // 
            this.lblUrl.Location = new System.Drawing.Point(16, 7);
            this.lblUrl.Name = "lblUrl";
            this.lblUrl.Size = new System.Drawing.Size(160, 16);
            this.lblUrl.TabIndex = 0;
            this.lblUrl.Text = "[lblUrl]";
            // 
            // txtUrl
            // 
            this.txtUrl.Location = new System.Drawing.Point(19, 27);
            this.txtUrl.Name = "txtUrl";
            this.txtUrl.Size = new System.Drawing.Size(349, 20);
            this.txtUrl.TabIndex = 1;
            this.txtUrl.Text = "";
            this.txtUrl.Validated += new System.EventHandler(this.txtUrl_Validated);
            // 
            // helpProvider1
            // 
            this.helpProvider1.HelpNamespace = "";
            // 
            // chkUseCredentials
            // 
            this.chkUseCredentials.Location = new System.Drawing.Point(11, 11);
            this.chkUseCredentials.Name = "chkUseCredentials";
            this.chkUseCredentials.Size = new System.Drawing.Size(325, 24);
            this.chkUseCredentials.TabIndex = 0;
            this.chkUseCredentials.Text = "[chkUseCredentials]";
            this.chkUseCredentials.CheckedChanged += new System.EventHandler(this.chkUseCredentials_CheckedChanged);
            // 
            // lblUsername
            // 
            this.lblUsername.Location = new System.Drawing.Point(40, 136);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new System.Drawing.Size(296, 23);
            this.lblUsername.TabIndex = 4;
            this.lblUsername.Text = "[lblUsername]";
            // 
            // lblPassword
            // 
            this.lblPassword.Location = new System.Drawing.Point(40, 176);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(296, 23);
            this.lblPassword.TabIndex = 6;
            this.lblPassword.Text = "[lblPassword]";
            // 
            // lblDomain
            // 
            this.lblDomain.Location = new System.Drawing.Point(40, 216);
            this.lblDomain.Name = "lblDomain";
            this.lblDomain.Size = new System.Drawing.Size(296, 23);
            this.lblDomain.TabIndex = 8;
            this.lblDomain.Text = "[lblDomain]";
            // 
            // txtUsername
            // 
            this.txtUsername.Location = new System.Drawing.Point(40, 152);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(256, 20);
            this.txtUsername.TabIndex = 5;
            this.txtUsername.Text = "";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(40, 192);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(256, 20);
            this.txtPassword.TabIndex = 7;
            this.txtPassword.Text = "";
            // 
            // txtDomain
            // 
            this.txtDomain.Location = new System.Drawing.Point(40, 232);
            this.txtDomain.Name = "txtDomain";
            this.txtDomain.Size = new System.Drawing.Size(256, 20);
            this.txtDomain.TabIndex = 9;
            this.txtDomain.Text = "";
            // 
            // useDefaultCredentials
            // 
            this.useDefaultCredentials.Location = new System.Drawing.Point(21, 40);
            this.useDefaultCredentials.Name = "useDefaultCredentials";
            this.useDefaultCredentials.Size = new System.Drawing.Size(315, 32);
            this.useDefaultCredentials.TabIndex = 1;
            this.useDefaultCredentials.Text = "[useDefaultCredentials]";
            // 
            // useSpecificCredentials
            // 
            this.useSpecificCredentials.Location = new System.Drawing.Point(21, 112);
            this.useSpecificCredentials.Name = "useSpecificCredentials";
            this.useSpecificCredentials.Size = new System.Drawing.Size(315, 24);
            this.useSpecificCredentials.TabIndex = 3;
            this.useSpecificCredentials.Text = "[useSpecificCredentials]";
            this.useSpecificCredentials.CheckedChanged += new System.EventHandler(this.useSpecificCredentials_CheckedChanged);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPageFolder);
            this.tabControl1.Controls.Add(this.tabPageRendering);
            this.tabControl1.Controls.Add(this.tabPageOptions);
            this.tabControl1.Controls.Add(this.tabPageCredentials);
            this.tabControl1.Location = new System.Drawing.Point(16, 56);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(360, 304);
            this.tabControl1.TabIndex = 11;
            // 
            // tabPageFolder
            // 
            this.tabPageFolder.Controls.Add(this.btnChooseFolder);
            this.tabPageFolder.Controls.Add(this.txtFolderName);
            this.tabPageFolder.Controls.Add(this.chkAuto);
            this.tabPageFolder.Controls.Add(this.chkBase);
            this.tabPageFolder.Controls.Add(this.chkSpecific);
            this.tabPageFolder.Controls.Add(this.lblPlacedByTitle);
            this.tabPageFolder.Controls.Add(this.lblChooseFeedPlacement);
            this.tabPageFolder.Location = new System.Drawing.Point(4, 22);
            this.tabPageFolder.Name = "tabPageFolder";
            this.tabPageFolder.Size = new System.Drawing.Size(352, 278);
            this.tabPageFolder.TabIndex = 0;
            this.tabPageFolder.Text = "[tabPageFolder]";
            // 
            // btnChooseFolder
            // 
            this.btnChooseFolder.Location = new System.Drawing.Point(40, 177);
            this.btnChooseFolder.Name = "btnChooseFolder";
            this.btnChooseFolder.Size = new System.Drawing.Size(112, 23);
            this.btnChooseFolder.TabIndex = 8;
            this.btnChooseFolder.Text = "[btnChooseFolder]";
            this.btnChooseFolder.Click += new System.EventHandler(this.btnChooseFolder_Click);
            // 
            // tabPageOptions
            // 
            this.tabPageOptions.Controls.Add(this.chkSynchronize);
            this.tabPageOptions.Controls.Add(this.chkDownloadAttachments);
            this.tabPageOptions.Controls.Add(this.chkIncludeInNewsPage);
            this.tabPageOptions.Controls.Add(this.txtInterval);
            this.tabPageOptions.Controls.Add(this.chkInterval);
            this.tabPageOptions.Controls.Add(this.chkModifiedPosts);
            this.tabPageOptions.Location = new System.Drawing.Point(4, 22);
            this.tabPageOptions.Name = "tabPageOptions";
            this.tabPageOptions.Size = new System.Drawing.Size(352, 278);
            this.tabPageOptions.TabIndex = 2;
            this.tabPageOptions.Text = "[tabPageOptions]";
            // 
            // chkSynchronize
            // 
            this.chkSynchronize.Location = new System.Drawing.Point(13, 16);
            this.chkSynchronize.Name = "chkSynchronize";
            this.chkSynchronize.Size = new System.Drawing.Size(315, 24);
            this.chkSynchronize.TabIndex = 10;
            this.chkSynchronize.Text = "[chkSynchronize]";
            this.chkSynchronize.CheckedChanged += new System.EventHandler(this.chkSynchronize_CheckedChanged);
            // 
            // chkDownloadAttachments
            // 
            this.chkDownloadAttachments.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.chkDownloadAttachments.Location = new System.Drawing.Point(13, 150);
            this.chkDownloadAttachments.Name = "chkDownloadAttachments";
            this.chkDownloadAttachments.Size = new System.Drawing.Size(323, 56);
            this.chkDownloadAttachments.TabIndex = 9;
            this.chkDownloadAttachments.Text = "[chkDownloadAttachments]";
            this.chkDownloadAttachments.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            // 
            // chkIncludeInNewsPage
            // 
            this.chkIncludeInNewsPage.Checked = true;
            this.chkIncludeInNewsPage.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkIncludeInNewsPage.Location = new System.Drawing.Point(13, 120);
            this.chkIncludeInNewsPage.Name = "chkIncludeInNewsPage";
            this.chkIncludeInNewsPage.Size = new System.Drawing.Size(323, 24);
            this.chkIncludeInNewsPage.TabIndex = 8;
            this.chkIncludeInNewsPage.Text = "[chkIncludeInNewsPage]";
            // 
            // txtInterval
            // 
            this.txtInterval.Location = new System.Drawing.Point(32, 96);
            this.txtInterval.Name = "txtInterval";
            this.txtInterval.Size = new System.Drawing.Size(64, 20);
            this.txtInterval.TabIndex = 2;
            this.txtInterval.Text = "";
            // 
            // chkInterval
            // 
            this.chkInterval.Location = new System.Drawing.Point(13, 64);
            this.chkInterval.Name = "chkInterval";
            this.chkInterval.Size = new System.Drawing.Size(315, 24);
            this.chkInterval.TabIndex = 1;
            this.chkInterval.Text = "[chkInterval]";
            this.chkInterval.CheckedChanged += new System.EventHandler(this.chkInterval_CheckedChanged);
            // 
            // chkModifiedPosts
            // 
            this.chkModifiedPosts.Location = new System.Drawing.Point(13, 40);
            this.chkModifiedPosts.Name = "chkModifiedPosts";
            this.chkModifiedPosts.Size = new System.Drawing.Size(315, 24);
            this.chkModifiedPosts.TabIndex = 0;
            this.chkModifiedPosts.Text = "[chkModifiedPosts]";
            // 
            // tabPageCredentials
            // 
            this.tabPageCredentials.Controls.Add(this.useDefaultCredentials);
            this.tabPageCredentials.Controls.Add(this.txtUsername);
            this.tabPageCredentials.Controls.Add(this.useSpecificCredentials);
            this.tabPageCredentials.Controls.Add(this.chkUseCredentials);
            this.tabPageCredentials.Controls.Add(this.txtDomain);
            this.tabPageCredentials.Controls.Add(this.lblUsername);
            this.tabPageCredentials.Controls.Add(this.txtPassword);
            this.tabPageCredentials.Controls.Add(this.useNORLAZACredentials);
            this.tabPageCredentials.Controls.Add(this.lblPassword);
            this.tabPageCredentials.Controls.Add(this.lblDomain);
            this.tabPageCredentials.Location = new System.Drawing.Point(4, 22);
            this.tabPageCredentials.Name = "tabPageCredentials";
            this.tabPageCredentials.Size = new System.Drawing.Size(352, 278);
            this.tabPageCredentials.TabIndex = 1;
            this.tabPageCredentials.Text = "[tabPageCredentials]";
            // 
            // useNORLAZACredentials
            // 
            this.useNORLAZACredentials.Location = new System.Drawing.Point(21, 80);
            this.useNORLAZACredentials.Name = "useNORLAZACredentials";
            this.useNORLAZACredentials.Size = new System.Drawing.Size(315, 24);
            this.useNORLAZACredentials.TabIndex = 2;
            this.useNORLAZACredentials.Text = "[useNORLAZACredentials]";
            // 
            // tabPageRendering
            // 
            this.tabPageRendering.Controls.Add(this.cboStylesheet);
            this.tabPageRendering.Controls.Add(this.radUseSpecificStylesheet);
            this.tabPageRendering.Controls.Add(this.radUseDefaultStylesheet);
            this.tabPageRendering.Controls.Add(this.lblSelectStylesheet);
            this.tabPageRendering.Location = new System.Drawing.Point(4, 22);
            this.tabPageRendering.Name = "tabPageRendering";
            this.tabPageRendering.Size = new System.Drawing.Size(352, 278);
            this.tabPageRendering.TabIndex = 3;
            this.tabPageRendering.Text = "[tabPageRendering]";
            // 
            // cboStylesheet
            // 
            this.cboStylesheet.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboStylesheet.Location = new System.Drawing.Point(41, 128);
            this.cboStylesheet.Name = "cboStylesheet";
            this.cboStylesheet.Size = new System.Drawing.Size(248, 21);
            this.cboStylesheet.TabIndex = 3;
            // 
            // radUseSpecificStylesheet
            // 
            this.radUseSpecificStylesheet.Location = new System.Drawing.Point(24, 104);
            this.radUseSpecificStylesheet.Name = "radUseSpecificStylesheet";
            this.radUseSpecificStylesheet.Size = new System.Drawing.Size(312, 16);
            this.radUseSpecificStylesheet.TabIndex = 2;
            this.radUseSpecificStylesheet.Text = "[radUseSpecificStylesheet]";
            this.radUseSpecificStylesheet.CheckedChanged += new System.EventHandler(this.radUseSpecificStylesheet_CheckedChanged);
            // 
            // radUseDefaultStylesheet
            // 
            this.radUseDefaultStylesheet.Location = new System.Drawing.Point(24, 64);
            this.radUseDefaultStylesheet.Name = "radUseDefaultStylesheet";
            this.radUseDefaultStylesheet.Size = new System.Drawing.Size(312, 32);
            this.radUseDefaultStylesheet.TabIndex = 1;
            this.radUseDefaultStylesheet.Text = "[radUseDefaultStylesheet]";
            // 
            // lblSelectStylesheet
            // 
            this.lblSelectStylesheet.Location = new System.Drawing.Point(8, 16);
            this.lblSelectStylesheet.Name = "lblSelectStylesheet";
            this.lblSelectStylesheet.Size = new System.Drawing.Size(328, 40);
            this.lblSelectStylesheet.TabIndex = 0;
            this.lblSelectStylesheet.Text = "[lblSelectStylesheet]";
            // 
            // EditSubscription
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(394, 400);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.txtUrl);
            this.Controls.Add(this.lblUrl);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.helpProvider1.SetHelpKeyword(this, "refsubscriptionlist.htm");
            this.helpProvider1.SetHelpNavigator(this, System.Windows.Forms.HelpNavigator.Topic);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditSubscription";
            this.helpProvider1.SetShowHelp(this, true);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "[Title]";
            this.Load += new System.EventHandler(this.EditSubscription_Load);
            this.tabControl1.ResumeLayout(false);
            this.tabPageFolder.ResumeLayout(false);
            this.tabPageOptions.ResumeLayout(false);
            this.tabPageCredentials.ResumeLayout(false);
            this.tabPageRendering.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// A failure part-way through would leave the remaining controls at their designer
        /// defaults, so it is shown and the dialog closes without saving.
        /// </summary>
        private void EditSubscription_Load(object sender, System.EventArgs e)
        {
            try
            {
                // Points the F1 help provider at the configured help file; the topic keyword was
                // set when the controls were built.
                helpProvider1.HelpNamespace = ConfigInfo.HelpPath;

                // The combo box is filled before any subscription is read, so the SelectedItem
                // assignments further down can match a listed file name.
                PopulateDefaultStylesheets();

                // For example, an empty configured user name gives false, which keeps the NORLAZA
                // option disabled for the rest of the dialog's life.
                allowNORLAZA = ConfigInfo.NORLAZAUsername.Length > 0;
                
                //Initialize settings if there is only one site edited
                if(EditSites.Length == 1)
                {
                    // A single subscription is shown with its exact values. Multi-edit marks
                    // differing values as Indeterminate instead.
                    txtUrl.Text = EditSites[0].url;

                    // Auto placement takes precedence over the folder name. Otherwise an empty
                    // name means the base folder, and any other name means a specific folder whose
                    // text box is enabled to show it.
                    if(EditSites[0].AutoFolderName)
                        chkAuto.Checked = true;
                    else if(EditSites[0].FolderName.Length == 0)
                        chkBase.Checked = true;
                    else
                    {
                        chkSpecific.Checked = true;
                        txtFolderName.Enabled = true;
                        txtFolderName.Text = EditSites[0].FolderName;
                    }

                    // Default and NORLAZA modes both check the credentials box and disable the
                    // three text fields, because neither mode takes a user name, password or
                    // domain from this form.
                    if(EditSites[0].SubscriptionCredentialMode == Aggregator.Subscription.CredentialMode.Default)
                    {
                        chkUseCredentials.Checked = true;
                        useDefaultCredentials.Checked = true;
                        txtUsername.Enabled = false;
                        txtPassword.Enabled = false;
                        txtDomain.Enabled = false;
                    }
                    else if(EditSites[0].SubscriptionCredentialMode == Aggregator.Subscription.CredentialMode.NORLAZA)
                    {
                        chkUseCredentials.Checked = true;
                        useNORLAZACredentials.Checked = true;
                        txtUsername.Enabled = false;
                        txtPassword.Enabled = false;
                        txtDomain.Enabled = false;
                    }
                    else
                    {
                        useSpecificCredentials.Checked = true;
                        // In Custom mode, an empty user name means the subscription uses no
                        // credentials.
                        bool use = (EditSites[0].UserName.Length > 0);
                        chkUseCredentials.Checked = use;
                        if(use)
                        {
                            txtUsername.Text = EditSites[0].UserName;
                            txtPassword.Text = EditSites[0].Password;
                            txtDomain.Text = EditSites[0].Domain;
                            useSpecificCredentials.Checked = true;
                        }

                        // With no user name the three text fields stay disabled and empty, which
                        // matches the unchecked credentials box.
                        txtUsername.Enabled = use;
                        txtPassword.Enabled = use;
                        txtDomain.Enabled = use;
                    }
                    
                    // The box shows the opposite of UseGuid, so a subscription with UseGuid false
                    // appears with modified-post tracking checked.
                    chkModifiedPosts.Checked = !EditSites[0].UseGuid;

                    chkIncludeInNewsPage.Checked = EditSites[0].IncludeInNewsPage;

                    chkDownloadAttachments.Checked = EditSites[0].DownloadAttachments;

                    // A public subscription (IsPrivate false) shows synchronisation checked. An
                    // NNTP subscription gets the box disabled, and the final block of this method
                    // can disable it further.
                    chkSynchronize.Checked = !EditSites[0].IsPrivate;
                    chkSynchronize.Enabled = (!EditSites[0].IsNNTPSubscription());

                    // An interval of zero or less means no custom interval, so the box is cleared
                    // and the text box is disabled and left empty; for example, 30 checks the box
                    // and shows "30".
                    int interval = EditSites[0].Interval;
                    if(interval > 0)
                    {
                        chkInterval.Checked = true;
                        txtInterval.Enabled = true;
                        txtInterval.Text = interval.ToString();
                    }
                    else
                    {
                        chkInterval.Checked = false;
                        txtInterval.Enabled = false;
                    }

                    // An empty transform path stands for the default stylesheet. The shared
                    // stylesheet block after this branch sets the same controls again from this
                    // one subscription.
                    string siteRenderPath = EditSites[0].RenderTransformPath;
                    if(siteRenderPath.Length == 0)
                    {
                        radUseDefaultStylesheet.Checked = true;
                    }
                    else
                    {
                        radUseSpecificStylesheet.Checked = true;
                        cboStylesheet.SelectedItem = siteRenderPath;
                    }
                    cboStylesheet.Enabled = radUseSpecificStylesheet.Checked;

                    // Tracking modified posts is only editable when synchronisation is off.
                    chkModifiedPosts.Enabled = !chkSynchronize.Checked;
                }
                else
                {
                    // The placeholder text comes from the localized "multiple" string, and the
                    // read-only flag stops it from being edited.
                    txtUrl.Text = "<" + _S("multiple") + ">";
                    txtUrl.ReadOnly = true;

                    // Element 0 is the reference for every comparison that follows. The loops
                    // starting at 1 compare the others against it, while this first loop also
                    // visits element 0 itself.
                    bool AutoPlacement = EditSites[0].AutoFolderName;
                    string FolderName = EditSites[0].FolderName;
                    bool SameFolder = true;
                    chkSynchronize.Checked = false;
                    bool hasPrivate = false;
                    bool hasNonPrivate = false;

                    // This one pass over every subscription tracks folder sameness and the
                    // private/public mix together.
                    for(int i=0; i<EditSites.Length; i++)
                    {
                        if(AutoPlacement != EditSites[i].AutoFolderName)
                        {
                            SameFolder = false;
                        }
                        // Folder names are compared only while element 0 uses manual placement;
                        // for example, two auto-placed subscriptions with different stored names
                        // still count as the same folder.
                        if(!AutoPlacement)
                            if(EditSites[i].FolderName != FolderName)
                            {
                                SameFolder = false;
                            }
                        // Any public subscription checks the sync box, so after the loop the box
                        // is checked if at least one subscription is public.
                        if(!(EditSites[i].IsPrivate))
                        {
                            chkSynchronize.Checked = true;
                            hasNonPrivate = true;
                        }
                        else
                        {
                            hasPrivate = true;
                        }
                        // Enabled stays true only while every subscription seen so far is not
                        // NNTP, so one NNTP subscription disables the box for the whole selection.
                        chkSynchronize.Enabled = 
                            (chkSynchronize.Enabled) && (!EditSites[i].IsNNTPSubscription());
                    }

                    // When both private and public subscriptions are present, the sync box becomes
                    // undecided.
                    if(hasNonPrivate)
                    {
                        if (hasPrivate)
                        {
                            chkSynchronize.CheckState = CheckState.Indeterminate;
                            chkModifiedPosts.Enabled = false;
                        }
                    }

                    // Any public subscription disables modified-post tracking, whether or not
                    // private ones are mixed in; only an all-private selection enables it.
                    if (hasNonPrivate)
                    {
                        chkModifiedPosts.Enabled = false;
                    }
                    else
                    {
                        chkModifiedPosts.Enabled = true;
                    }


                    //Set folder placement
                    if(SameFolder)
                    {
                        // If placements differed, none of these radio buttons is checked, so
                        // btnOk_Click calls no SetFolderSettings branch unless the user picks a
                        // placement.
                        if(AutoPlacement)
                            chkAuto.Checked = true;
                        else if(FolderName.Length == 0)
                            chkBase.Checked = true;
                        else
                        {
                            chkSpecific.Checked = true;
                            txtFolderName.Enabled = true;
                            txtFolderName.Text = FolderName;
                        }
                    }

                    // Element 0's credential values are the reference; the mode is compared first,
                    // then the three strings, each case-sensitively.
                    string Username = EditSites[0].UserName;
                    string Password = EditSites[0].Password;
                    string Domain = EditSites[0].Domain;
                    Aggregator.Subscription.CredentialMode CredMode = 
                        EditSites[0].SubscriptionCredentialMode;
                    // Credentials count as the same only when mode, user name, password and domain
                    // all match element 0.
                    bool SameCred = true;
                    for(int i=1; i<EditSites.Length; i++)
                    {
                        if(EditSites[i].SubscriptionCredentialMode != CredMode) 
                        {
                            SameCred = false;
                            break;
                        }
                        if(EditSites[i].UserName != Username || EditSites[i].Password != Password 
                            || EditSites[i].Domain != Domain)
                        {
                            SameCred = false;
                            break;
                        }
                    }

                    //Set credential placement controls
                    if(SameCred)
                    {
                        // The same pattern as for a single subscription. The Custom branch also
                        // gates the three radio buttons on whether a user name exists, though the
                        // final block of this method sets them again from the credentials
                        // checkbox.
                        if(EditSites[0].SubscriptionCredentialMode == Aggregator.Subscription.CredentialMode.Default)
                        {
                            chkUseCredentials.Checked = true;
                            useDefaultCredentials.Checked = true;
                            txtUsername.Enabled = false;
                            txtPassword.Enabled = false;
                            txtDomain.Enabled = false;
                        }
                        else if(EditSites[0].SubscriptionCredentialMode == Aggregator.Subscription.CredentialMode.NORLAZA)
                        {
                            chkUseCredentials.Checked = true;
                            useNORLAZACredentials.Checked = true;
                            txtUsername.Enabled = false;
                            txtPassword.Enabled = false;
                            txtDomain.Enabled = false;
                        }
                        else
                        {
                            useSpecificCredentials.Checked = true;
                            bool use = (EditSites[0].UserName.Length > 0);
                            chkUseCredentials.Checked = use;
                            if(use)
                            {
                                txtUsername.Text = EditSites[0].UserName;
                                txtPassword.Text = EditSites[0].Password;
                                txtDomain.Text = EditSites[0].Domain;
                            }

                            txtUsername.Enabled = use;
                            txtPassword.Enabled = use;
                            txtDomain.Enabled = use;

                            useDefaultCredentials.Enabled = use;
                            useNORLAZACredentials.Enabled = (use) && (allowNORLAZA);
                            useSpecificCredentials.Enabled = use;
                        }
                    }
                    else
                    {
                        // With mixed credentials, the checkbox is undecided and every credential
                        // control is disabled. Saving then leaves each subscription's credentials
                        // as they were.
                        chkUseCredentials.CheckState = CheckState.Indeterminate;
                        txtUsername.Enabled = false;
                        txtPassword.Enabled = false;
                        txtDomain.Enabled = false;
                        useDefaultCredentials.Enabled = false;
                        useNORLAZACredentials.Enabled = false;
                        useSpecificCredentials.Enabled = false;
                    }

                    //Set ModifiedPosts status
                    bool ModifiedPosts = !(EditSites[0].UseGuid);
                    bool SameModifiedPosts = true;
                    for(int i=1; i<EditSites.Length; i++)
                    {
                        // ModifiedPosts is the negation of element 0's UseGuid, so a site whose
                        // UseGuid equals it differs from element 0. For example, element 0 with
                        // UseGuid true gives ModifiedPosts false, and a site with UseGuid false
                        // then ends the scan as a mismatch.
                        if(EditSites[i].UseGuid == ModifiedPosts)
                        {
                            SameModifiedPosts = false;
                            break;
                        }
                    }

                    if(SameModifiedPosts)
                        chkModifiedPosts.Checked = ModifiedPosts;
                    else
                        chkModifiedPosts.CheckState = CheckState.Indeterminate;

                    // The news-page, attachment and interval checks below follow the same scan:
                    // the first differing element stops the loop and leaves the box Indeterminate.
                    bool IncludeInNewsPage = EditSites[0].IncludeInNewsPage;
                    bool SameInNewsPage = true;
                    for(int i=1; i<EditSites.Length; i++)
                    {
                        if(EditSites[i].IncludeInNewsPage != IncludeInNewsPage)
                        {
                            SameInNewsPage = false;
                            break;
                        }
                    }

                    if(SameInNewsPage)
                        chkIncludeInNewsPage.Checked = IncludeInNewsPage;
                    else
                        chkIncludeInNewsPage.CheckState = CheckState.Indeterminate;

                    bool DownloadAttachments = EditSites[0].DownloadAttachments;
                    bool SameDownload = true;
                    for(int i=1; i<EditSites.Length; i++)
                    {
                        if(EditSites[i].DownloadAttachments != DownloadAttachments)
                        {
                            SameDownload = false;
                            break;
                        }
                    }

                    if(SameDownload)
                        chkDownloadAttachments.Checked = DownloadAttachments;
                    else
                        chkDownloadAttachments.CheckState = CheckState.Indeterminate;

                    bool sync = !EditSites[0].IsPrivate;
                    for(int i=1; i<EditSites.Length; i++)
                    {
                        sync = sync && !(EditSites[i].IsPrivate);
                    }
                
                    int Interval = EditSites[0].Interval;
                    bool SameInterval = true;
                    for(int i=1; i<EditSites.Length; i++)
                    {
                        if(EditSites[i].Interval != Interval)
                        {
                            SameInterval = false;
                            break;
                        }
                    }

                    if(SameInterval)
                    {
                        if (Interval > 0)
                        {
                            chkInterval.Checked = true;
                            txtInterval.Enabled = true;
                            txtInterval.Text = Interval.ToString();
                        }
                        else
                        {
                            chkInterval.Checked = false;
                            txtInterval.Enabled = false;
                        }
                    }
                    else
                    {
                        // With differing intervals the text box stays empty and disabled;
                        // chkInterval_CheckedChanged enables it again once the user ticks the box.
                        chkInterval.CheckState = CheckState.Indeterminate;
                        txtInterval.Enabled = false;
                    }
                }

                // The stylesheet is compared across every subscription, which also covers the
                // single-site case. A mismatch leaves both radio buttons unchecked and the combo
                // box disabled. On save, with neither radio checked, each keeps its stylesheet.
                string renderPath = EditSites[0].RenderTransformPath;
                bool sameTransform = true;
                for(int i=1; i<EditSites.Length; i++)
                {
                    // Equals is called on element 0's path, so that path must not be null; each
                    // later path must match it exactly, including case.
                    if(!renderPath.Equals(EditSites[i].RenderTransformPath)) 
                    {
                        sameTransform = false;
                        break;
                    }
                }
                if(sameTransform)
                {
                    if (renderPath.Length == 0)
                    {
                        radUseDefaultStylesheet.Checked = true;
                    }
                    else
                    {
                        radUseSpecificStylesheet.Checked = true;
                        cboStylesheet.SelectedItem = renderPath;
                    }
                    cboStylesheet.Enabled = radUseSpecificStylesheet.Checked;
                }
                else
                {
                    cboStylesheet.Enabled = false;
                }

                // These lines run last so they override the per-branch enabling above. The NORLAZA
                // option is also gated on allowNORLAZA, which is set only when an NORLAZA user name is
                // configured.
                useDefaultCredentials.Enabled = 
                    (chkUseCredentials.CheckState != CheckState.Indeterminate) && 
                    (chkUseCredentials.Checked);
                useNORLAZACredentials.Enabled = 
                    (chkUseCredentials.CheckState != CheckState.Indeterminate) && 
                    (chkUseCredentials.Checked) && (allowNORLAZA);
                useSpecificCredentials.Enabled = 
                    (chkUseCredentials.CheckState != CheckState.Indeterminate) && 
                    (chkUseCredentials.Checked);
                // Synchronisation can only be edited when NORLAZASyncSubscriptions is on and no
                // edited subscription is NNTP.
                chkSynchronize.Enabled = (chkSynchronize.Enabled) && (ConfigInfo.NORLAZASyncSubscriptions);
             }
             catch(System.Exception ex)
             {
                 // In debug mode the stack trace is appended to the exception message.
                 MsgBox(MessageBoxIcon.Error, "ExceptionMethodName", "EditSubscription_Load", ConfigInfo.DebugMode ? ex.Message + "\r\n" + ex.StackTrace : ex.Message);
                 // Setting DialogResult ends a dialog shown with ShowDialog, so a failed load
                 // never reaches the OK handler.
                 DialogResult = DialogResult.Cancel;
             }
        }

        /// <summary>
        /// Fills the combo box with the stylesheet file names in sorted order, then preselects the
        /// configured default stylesheet if it is found. The "*.xsl?" pattern follows
        /// Directory.GetFiles wildcard rules.
        /// </summary>
        private void PopulateDefaultStylesheets()
        {
            // GetFiles throws if the directory does not exist; the exception reaches Load's catch
            // and cancels the dialog.
            string dir = NGUtils.GetRenderStylesheetDir();
            string[] files = System.IO.Directory.GetFiles(dir, "*.xsl?");
            // The full paths all share one directory, so sorting them orders the list by file name
            // under the default string comparer.
            System.Array.Sort(files);
            String defaultStylesheet = ConfigInfo.DefaultRenderStylesheet;
            foreach(string file in files)
            {
                String filename = System.IO.Path.GetFileName(file);
                cboStylesheet.Items.Add(filename);
                // The comparison is case-sensitive, so a configured name that differs only in case
                // is not preselected and the combo box keeps no selection; defaultStylesheet must
                // not be null.
                if(defaultStylesheet.Equals(filename))
                {
                    cboStylesheet.SelectedItem = filename;
                }
            }
        }

        private void chkSpecific_CheckedChanged(object sender, System.EventArgs e)
        {
            // Only the text box follows this radio button. btnChooseFolder stays enabled, and
            // picking a folder checks chkSpecific itself.
            txtFolderName.Enabled = chkSpecific.Checked;
        }

        /// <summary>
        /// Only settings whose checkbox is not Indeterminate are written back, so mixed values stay
        /// untouched per subscription. The folder placement and stylesheet are written when one of
        /// their radio buttons is checked. An exception is shown and the dialog stays open.
        /// </summary>
        private void btnOk_Click(object sender, System.EventArgs e)
        {
            // The finally block restores the cursor on every path, including the early returns for
            // a bad interval.
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                //Check Interval
                int Interval = 0;
                // The interval is parsed only when the box is fully checked. Non-numeric text and
                // values of zero or less keep the dialog open by resetting DialogResult to None.
                // An unchecked box writes 0 to every subscription, and an undecided box writes
                // nothing.
                if(chkInterval.CheckState == CheckState.Checked)
                {
                    try
                    {
                        // int.Parse rejects blank, non-numeric and out-of-range text such as "" or
                        // "abc", but it accepts surrounding spaces, so " 15 " gives 15.
                        Interval = int.Parse(txtInterval.Text);
                    }
                    catch(System.Exception)
                    {
                        MsgBox(MessageBoxIcon.Error, "BadInterval");
                        // None keeps the form open, and the method returns before any subscription
                        // is changed.
                        DialogResult = DialogResult.None;
                        return;
                    }

                    if(Interval <= 0)
                    {
                        MsgBox(MessageBoxIcon.Error, "NegativeInterval");
                        DialogResult = DialogResult.None;
                        return;
                    }
                }

                // Auto and base placement both pass an empty folder name; only the auto flag tells
                // them apart inside SetFolderSettings.
                if(chkAuto.Checked)
                    SetFolderSettings(true, "");
                else if(chkBase.Checked)
                    SetFolderSettings(false, "");
                else if(chkSpecific.Checked)
                {
                    // The typed name is trimmed, so " News " is stored as "News".
                    SetFolderSettings(false, txtFolderName.Text.Trim());
                    // The picked folder is marked as manual only when a folder was chosen through
                    // the picker in this dialog. Typed text alone never triggers this.
                    if(mFolder != null)
                    {
                        postManager.MarkFolderAsManual(mFolder.EntryID);
                    }
                }

                //was this passworded, if so save the new info
                if(chkUseCredentials.CheckState != CheckState.Indeterminate)
                {
                    // A checked box stores the mode of the selected radio button, with Custom as
                    // the fallback when neither Default nor NORLAZA is checked. An unchecked box
                    // stores Custom mode with empty strings, which Load reads back as "no
                    // credentials".
                    if(chkUseCredentials.Checked)
                    {
                        if(useDefaultCredentials.Checked)
                            SetCredentialsDefault();
                        else if(useNORLAZACredentials.Checked)
                            SetCredentialsNORLAZA();
                        else
                            SetCredentials(txtUsername.Text,txtPassword.Text,txtDomain.Text);
                    }
                    else
                        SetCredentials("","","");
                }

                // The box is the inverse of UseGuid, mirroring how Load filled it.
                if(chkModifiedPosts.CheckState != CheckState.Indeterminate)
                    for(int i=0; i<EditSites.Length; i++)
                        EditSites[i].UseGuid = !chkModifiedPosts.Checked;

                if(chkIncludeInNewsPage.CheckState != CheckState.Indeterminate)
                {
                    for(int i=0; i<EditSites.Length; i++)
                    {
                        EditSites[i].IncludeInNewsPage = chkIncludeInNewsPage.Checked;
                    }
                }

                if(chkDownloadAttachments.CheckState != CheckState.Indeterminate)
                {
                    for(int i=0; i<EditSites.Length; i++)
                    {
                        EditSites[i].DownloadAttachments = chkDownloadAttachments.Checked;
                    }
                }

                if(chkInterval.CheckState != CheckState.Indeterminate)
                {
                    for(int i=0; i<EditSites.Length; i++)
                    {
                        EditSites[i].Interval = Interval;
                    }
                }

                // The URL is only written back for a single subscription, because multi-edit shows
                // a read-only placeholder.
                if(EditSites.Length == 1)
                {
                    // The URL is stored exactly as typed; this handler does no trimming or format
                    // check.
                    EditSites[0].url = txtUrl.Text;
                }

                // A checked default radio button clears the path, which Load reads back as the
                // default stylesheet.
                if(radUseDefaultStylesheet.Checked)
                {
                    for (int i=0; i<EditSites.Length;i++)
                    {
                        EditSites[i].RenderTransformPath = "";
                    }
                }
                else if(radUseSpecificStylesheet.Checked)
                {
                    // SelectedItem is read without a null check. If no stylesheet is selected, the
                    // exception lands in the catch below and the rest of the write-back is
                    // skipped.
                    string renderPath = cboStylesheet.SelectedItem.ToString();
                    for (int i=0; i<EditSites.Length;i++)
                    {
                        EditSites[i].RenderTransformPath = renderPath;
                    }
                }

                // IsPrivate is recomputed for every edited subscription; a sync box left undecided
                // keeps each one's own setting. NNTP subscriptions, URLs that SubscriptionIsPrivate
                // flags, and an unchecked sync box all force IsPrivate. A private subscription then
                // has its SyncUrl cleared.
                for (int i=0; i<EditSites.Length;i++)
                {
                    bool IsPrivateUrl = Subscription.SubscriptionIsPrivate(EditSites[i].url);
                    EditSites[i].IsPrivate = (EditSites[i].IsNNTPSubscription())
                        ||(chkSynchronize.CheckState == CheckState.Indeterminate ? EditSites[i].IsPrivate : !chkSynchronize.Checked)
                        || (IsPrivateUrl);
                    // SyncUrl is only cleared here, never set. For example, with the sync box
                    // checked, a non-NNTP subscription whose URL is not flagged becomes public and
                    // keeps its SyncUrl.
                    if(EditSites[i].IsPrivate == true)
                        EditSites[i].SyncUrl = "";
                }
            }
            catch(System.Exception ex)
            {
                // The dialog stays open because DialogResult is not set, but any settings written
                // before the failure remain in the subscriptions.
                MsgBox(MessageBoxIcon.Error, "ExceptionMethodName", "btnOk_Click", ConfigInfo.DebugMode ? ex.Message + "\r\n" + ex.StackTrace : ex.Message);
                return;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
            // Reached only when every step succeeded; setting OK closes the dialog.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Applies one folder placement to all edited subscriptions. The changedManualFolders list
        /// is cleared first, so it only holds folders collected during this call.
        /// </summary>
        private void SetFolderSettings(bool auto, string foldername)
        {
            //Remember the OriginalFolderEntryIDs too
            changedManualFolders.Clear();

            for(int i=0; i<EditSites.Length; i++)
            {
                // Records whether this subscription's placement or folder name was actually
                // altered.
                bool changed = false;

                // The check reads AutoFolderName before the assignment further down changes it. A
                // subscription that was manually placed and now switches to auto placement has its
                // old local folder queued for reset. Empty entry IDs and duplicates are never
                // queued.
                if(!(EditSites[i].AutoFolderName)) //odd conditional, but auto is after the subscription is modified
                {
                    if((auto) && (EditSites[i].LocalFolderEID != ""))
                    {
                        if(!(changedManualFolders.Contains(EditSites[i].LocalFolderEID)))
                        {
                            changedManualFolders.Add(EditSites[i].LocalFolderEID);
                        }
                    }
                }

                if(EditSites[i].AutoFolderName != auto)
                {
                    EditSites[i].AutoFolderName = auto;
                    changed = true;
                }
                // The comparison is case-sensitive, so renaming "news" to "News" counts as a
                // change; FolderName must not be null.
                if(!(EditSites[i].FolderName.Equals(foldername)))
                {
                    EditSites[i].FolderName = foldername;
                    changed = true;
                }

                // The local folder ID is only rewritten when placement or folder name actually
                // changed. A folder picked for the specific placement takes priority. A base
                // placement (not auto, empty name) maps to the configured news folder. Otherwise
                // the ID is cleared, and an empty ID is never sent to MoveSubscription.
                if(changed)
                {
                    // mFolder can still hold an earlier pick after the user switches to another
                    // placement; the chkSpecific check makes sure that folder is used only for the
                    // specific placement.
                    if(mFolder != null && chkSpecific.Checked)
                        EditSites[i].LocalFolderEID = mFolder.EntryID;
                    else if((foldername == "") && !auto)
                        EditSites[i].LocalFolderEID = ConfigInfo.NewsFolderEntryID;
                    else
                        EditSites[i].LocalFolderEID = "";
                    // Subscriptions are moved only when NORLAZASyncSubscriptions is on; otherwise
                    // only the stored folder IDs change.
                    if(ConfigInfo.NORLAZASyncSubscriptions)
                        if(EditSites[i].LocalFolderEID != "")
                            news.MoveSubscription(EditSites[i],EditSites[i].LocalFolderEID);
                }
            }

            // Old manual folders are reset in one call, after every subscription has been updated.
            if(changedManualFolders.Count > 0)
            {
                // The list object itself is passed, and the next call of this method clears it.
                news.ResetManualFoldersToNormal(changedManualFolders);
            }
        }
        /// <summary>
        /// Stores Custom mode with the given values on every edited subscription; the OK handler
        /// calls it with three empty strings when the credentials box is unchecked.
        /// </summary>
        private void SetCredentials(string user, string pass, string domain)
        {
            for(int i=0; i<EditSites.Length; i++)
            {
                EditSites[i].SubscriptionCredentialMode = Subscription.CredentialMode.Custom;
                EditSites[i].UserName = user;
                EditSites[i].Password = pass;
                EditSites[i].Domain = domain;
            }
        }

        /// <summary>
        /// Default mode keeps no stored user name, password or domain, so the strings are emptied
        /// and Load later shows empty fields.
        /// </summary>
        private void SetCredentialsDefault()
        {
            for(int i=0; i<EditSites.Length; i++)
            {
                EditSites[i].SubscriptionCredentialMode = Subscription.CredentialMode.Default;
                EditSites[i].UserName = "";
                EditSites[i].Password = "";
                EditSites[i].Domain = "";
            }
        }
        /// <summary>
        /// Same as SetCredentialsDefault but with NORLAZA mode, which also takes no stored values
        /// from this form.
        /// </summary>
        private void SetCredentialsNORLAZA()
        {
            for(int i=0; i<EditSites.Length; i++)
            {
                EditSites[i].SubscriptionCredentialMode = Subscription.CredentialMode.NORLAZA;
                EditSites[i].UserName = "";
                EditSites[i].Password = "";
                EditSites[i].Domain = "";
            }
        }
        /// <summary>
        /// The text fields are enabled only when credentials are used and the specific option is
        /// selected.
        /// </summary>
        private void chkUseCredentials_CheckedChanged(object sender, System.EventArgs e)
        {
            useDefaultCredentials.Enabled = (chkUseCredentials.Checked);
            useNORLAZACredentials.Enabled = (chkUseCredentials.Checked) && allowNORLAZA;
            useSpecificCredentials.Enabled = (chkUseCredentials.Checked);

            txtUsername.Enabled = (chkUseCredentials.Checked) && (useSpecificCredentials.Checked);
            txtPassword.Enabled = (chkUseCredentials.Checked) && (useSpecificCredentials.Checked);
            txtDomain.Enabled = (chkUseCredentials.Checked) && (useSpecificCredentials.Checked);
        }

        /// <summary>
        /// Applies the same text-field rule as chkUseCredentials_CheckedChanged when the radio
        /// selection changes instead of the checkbox.
        /// </summary>
        private void useSpecificCredentials_CheckedChanged(object sender, System.EventArgs e)
        {
            bool enable = (chkUseCredentials.Checked)&&(useSpecificCredentials.Checked);

            txtUsername.Enabled = enable;
            txtPassword.Enabled = enable;
            txtDomain.Enabled = enable;
        }

        private void chkInterval_CheckedChanged(object sender, System.EventArgs e)
        {
            // Unticking keeps the typed text, but btnOk_Click reads it only while the box is
            // checked.
            txtInterval.Enabled = chkInterval.Checked;
        }

        private void radUseSpecificStylesheet_CheckedChanged(object sender, System.EventArgs e)
        {
            // The combo box keeps its selection while disabled, but btnOk_Click reads it only when
            // this radio button is checked.
            cboStylesheet.Enabled = radUseSpecificStylesheet.Checked;
        }

        /// <summary>
        /// Runs after the URL box loses focus and validates. A URL that SubscriptionIsPrivate flags
        /// turns synchronisation off, but a public URL never turns it back on. The literal
        /// "&lt;multiple&gt;" is excluded so the multi-edit placeholder cannot count as a private
        /// URL.
        /// </summary>
        private void txtUrl_Validated(object sender, System.EventArgs e)
        {
            bool priv = (GarbeBex.Aggregator.Subscription.SubscriptionIsPrivate(txtUrl.Text))
                && (txtUrl.Text != "<multiple>");
            // For example, a flagged URL unchecks the sync box, which in turn enables
            // modified-post tracking again through chkSynchronize_CheckedChanged.
            if(priv)
                chkSynchronize.Checked = false;
        }

        /// <summary>
        /// The current folder is kept in previousFolder so it can be restored if the pick is rejected or
        /// cancelled. A rejected pick is one outside the news folder tree. The MAPI namespace COM
        /// object is always released.
        /// </summary>
        private void btnChooseFolder_Click(object sender, System.EventArgs e)
        {
            NameSpace ns = this.postManager.Application.GetNamespace("MAPI");

            MAPIFolder previousFolder = mFolder;
            mFolder = null;

            try
            {
                // PickFolder shows Outlook's folder picker and returns null when the user cancels.
                mFolder = ns.PickFolder();

                if(mFolder != null)
                {
                    if (! postManager.IsFolderUnderNewsFolder(mFolder))
                    {
                        MsgBox(MessageBoxButtons.OK, MessageBoxIcon.Error, "SelectedFolderNoUnderNews");
                        // The rejected folder is released before previousFolder is restored, so
                        // the form holds only one folder reference at a time.
                        NGUtils.ReleaseComObject(mFolder);
                        mFolder = previousFolder;
                    }
                    else
                    {
                        if(previousFolder != null)	//Not likely, but handle it anyway
                        {
                            NGUtils.ReleaseComObject(previousFolder);
                        }

                        txtFolderName.Text = mFolder.Name;
                        // Checking chkSpecific also enables the folder text box through its
                        // CheckedChanged handler.
                        chkSpecific.Checked = true;
                    }
                }
                else
                {
                    mFolder = previousFolder;
                }

            }
            catch(System.Exception Exc)
            {
                // Errors are only logged; no message is shown to the user.
                Logger.Log(Logger.Level.ERROR, "Exception picking folder", Exc);
            }
            finally
            {
                NGUtils.ReleaseComObject(ns);
                ns = null;
            }
        }

        /// <summary>
        /// Tracking modified posts is only editable while synchronisation is off.
        /// </summary>
        private void chkSynchronize_CheckedChanged(object sender, System.EventArgs e)
        {
            chkModifiedPosts.Enabled = !(chkSynchronize.Checked);
        }
    }
}
