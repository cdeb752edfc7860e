using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using System.Globalization;
using System.IO;

using GarbeBex.Util;

using OutlookApp = Microsoft.Office.Interop.Outlook.Application;
using OutlookInspector = Microsoft.Office.Interop.Outlook.Inspector;
using OlFolder = Microsoft.Office.Interop.Outlook.MAPIFolder;
using OlItems = Microsoft.Office.Interop.Outlook.Items;
using OlItem = Microsoft.Office.Interop.Outlook._MailItem;
using OlExplorer = Microsoft.Office.Interop.Outlook.Explorer;
using OlNameSpace = Microsoft.Office.Interop.Outlook.NameSpace;
using OlHAlign = Microsoft.Office.Interop.Outlook.OlHorizontalAlignment;
using OlVAlign = Microsoft.Office.Interop.Outlook.OlVerticalAlignment;


namespace GarbeBex
{
	/// <summary>
	/// Summary description for AddSubscription.
	/// </summary>
	public class AddSubscription : GlobalizedForm
	{
		private System.Windows.Forms.Label lblEnterUrl;
		private System.Windows.Forms.TextBox txtUrl;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;
		private GarbeBex.Aggregator.SubscriptionManager news;
		/// <summary>
		/// Stays null until discovery succeeds and the subscription passes the second duplicate
		/// check; NewSubscription returns it.
		/// </summary>
		private GarbeBex.Aggregator.Subscription newSubscription = null;


		private System.Windows.Forms.RadioButton chkAuto;
		private System.Windows.Forms.Label lblChooseFeedPlacement;
		private System.Windows.Forms.Label lblPlacedByTitle;
		private System.Windows.Forms.RadioButton chkBase;
		private System.Windows.Forms.RadioButton chkSpecific;
		private System.Windows.Forms.TextBox txtFolderName;
		private System.Windows.Forms.HelpProvider helpProvider1;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.RadioButton useDefaultCredentials;
		private System.Windows.Forms.TextBox txtUsername;
		private System.Windows.Forms.Label lblDomain;
		private System.Windows.Forms.RadioButton useSpecificCredentials;
		private System.Windows.Forms.CheckBox chkUseCredentials;
		private System.Windows.Forms.TextBox txtDomain;
		private System.Windows.Forms.Label lblUsername;
		private System.Windows.Forms.TextBox txtPassword;
		
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPageFolder;
		private System.Windows.Forms.TabPage tabPageCredentials;
		private System.Windows.Forms.TabPage tabPageOptions;
		private System.Windows.Forms.CheckBox chkModifiedPosts;
		private System.Windows.Forms.TextBox txtInterval;
		private System.Windows.Forms.CheckBox chkInterval;
		private System.Windows.Forms.Button btnUrlHelp;
		private System.Windows.Forms.CheckBox chkIncludeInNewsPage;

		/// <summary>
		/// Lets tabControl1_SelectedIndexChanged act only on the first tab change after Load.
		/// </summary>
		private bool changedTabs = false;
		private System.Windows.Forms.TabPage tabPageRendering;
		private System.Windows.Forms.ComboBox cboStylesheet;
		private System.Windows.Forms.RadioButton radUseSpecificStylesheet;
		private System.Windows.Forms.RadioButton radUseDefaultStylesheet;
		private System.Windows.Forms.Label lblSelectStylesheet;
		private System.Windows.Forms.CheckBox chkDownloadAttachments;
		private System.Windows.Forms.RadioButton useNORLAZACredentials;
	
		/// <summary>
		/// True when a NORLAZA username is configured; it gates the NORLAZA credential option.
		/// </summary>
		private bool allowNORLAZA = false;
		private System.Windows.Forms.CheckBox chkSynchronize;

		private System.ComponentModel.Container components = null;
		/// <summary>
		/// ANSI HTML Help entry point, used only to show the popup text next to the URL box.
		/// </summary>
		[DllImport("hhctrl.ocx", CharSet=CharSet.Ansi)]
		private static extern int HtmlHelpA(int hwnd, string lpHelpFile, int wCommand, ref HH_POPUP dwData);
		private System.Windows.Forms.Button btnChooseFolder;
		/// <summary>
		/// COM folder picked by the user or loaded from the configured default folder; this form
		/// owns it, so it is released when replaced or disposed.
		/// </summary>
		private OlFolder mFolder;
		private PostManager postManager;

		/// <summary>
		/// Public Constructor, used for new subcription
		/// </summary>
		/// <param name="aggie"></param>
		public AddSubscription(GarbeBex.Aggregator.SubscriptionManager aggie, PostManager _postManager)
		{
			InitializeComponent();

			news = aggie;
			// The synchronise box can only be changed when subscription sync is configured on.
			chkSynchronize.Enabled = ConfigInfo.NORLAZASyncSubscriptions;
			postManager = _postManager;
		}

		/// <summary>
		/// Public Constructor, used for subscribe to this feed in web page
		/// </summary>
		/// <param name="aggie"></param>
		/// <param name="initUrl"></param>
		public AddSubscription(GarbeBex.Aggregator.SubscriptionManager aggie, PostManager _postManager, string initUrl)
		{
			InitializeComponent();
			news = aggie;
			postManager = _postManager;
			txtUrl.Text = initUrl;
			// Sync starts checked only when sync is configured, and stays enabled either way.
			chkSynchronize.Checked = ConfigInfo.NORLAZASyncSubscriptions;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// 
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				// The COM folder is released before the components, and only on explicit disposal.
				if (mFolder != null)
				{
					NGUtils.ReleaseComObject(mFolder);
					mFolder = null;
				}

				if( components != null )
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(AddSubscription));
			this.lblEnterUrl = new System.Windows.Forms.Label();
			this.txtUrl = new System.Windows.Forms.TextBox();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.chkAuto = new System.Windows.Forms.RadioButton();
			this.lblChooseFeedPlacement = new System.Windows.Forms.Label();
			this.lblPlacedByTitle = new System.Windows.Forms.Label();
			this.chkBase = new System.Windows.Forms.RadioButton();
			this.chkSpecific = new System.Windows.Forms.RadioButton();
			this.txtFolderName = new System.Windows.Forms.TextBox();
			this.helpProvider1 = new System.Windows.Forms.HelpProvider();
			this.lblPassword = new System.Windows.Forms.Label();
			this.useDefaultCredentials = new System.Windows.Forms.RadioButton();
			this.txtUsername = new System.Windows.Forms.TextBox();
			this.lblDomain = new System.Windows.Forms.Label();
			this.useSpecificCredentials = new System.Windows.Forms.RadioButton();
			this.chkUseCredentials = new System.Windows.Forms.CheckBox();
			this.txtDomain = new System.Windows.Forms.TextBox();
			this.lblUsername = new System.Windows.Forms.Label();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPageOptions = new System.Windows.Forms.TabPage();
			this.chkSynchronize = new System.Windows.Forms.CheckBox();
			this.chkDownloadAttachments = new System.Windows.Forms.CheckBox();
			this.chkIncludeInNewsPage = new System.Windows.Forms.CheckBox();
			this.txtInterval = new System.Windows.Forms.TextBox();
			this.chkInterval = new System.Windows.Forms.CheckBox();
			this.chkModifiedPosts = new System.Windows.Forms.CheckBox();
			this.tabPageCredentials = new System.Windows.Forms.TabPage();
			this.useNORLAZACredentials = new System.Windows.Forms.RadioButton();
			this.tabPageFolder = new System.Windows.Forms.TabPage();
			this.btnChooseFolder = new System.Windows.Forms.Button();
			this.tabPageRendering = new System.Windows.Forms.TabPage();
			this.cboStylesheet = new System.Windows.Forms.ComboBox();
			this.radUseSpecificStylesheet = new System.Windows.Forms.RadioButton();
			this.radUseDefaultStylesheet = new System.Windows.Forms.RadioButton();
			this.lblSelectStylesheet = new System.Windows.Forms.Label();
			this.btnUrlHelp = new System.Windows.Forms.Button();
			this.tabControl1.SuspendLayout();
			this.tabPageOptions.SuspendLayout();
			this.tabPageCredentials.SuspendLayout();
			this.tabPageFolder.SuspendLayout();
			this.tabPageRendering.SuspendLayout();
			this.SuspendLayout();
			// 
			// lblEnterUrl
			// 
			this.lblEnterUrl.Location = new System.Drawing.Point(16, 8);
			this.lblEnterUrl.Name = "lblEnterUrl";
			this.lblEnterUrl.Size = new System.Drawing.Size(352, 48);
			this.lblEnterUrl.TabIndex = 0;
			this.lblEnterUrl.Text = "[lblEnterUrl]";
			// 
			// txtUrl
			// 
			this.txtUrl.Location = new System.Drawing.Point(16, 64);
			this.txtUrl.Name = "txtUrl";
			this.txtUrl.Size = new System.Drawing.Size(320, 20);
			this.txtUrl.TabIndex = 1;
			this.txtUrl.Text = "http://";
			this.txtUrl.Validated += new System.EventHandler(this.txtUrl_Validated);
			// 
			// btnOk
			// 
			this.btnOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.btnOk.Location = new System.Drawing.Point(116, 368);
			this.btnOk.Name = "btnOk";
			this.btnOk.TabIndex = 4;
			this.btnOk.Text = "[btnOk]";
			this.btnOk.Click += new System.EventHandler(this.btnAdd_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(204, 368);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "[btnCancel]";
			// 
			// chkAuto
			// 
			this.chkAuto.Checked = true;
			this.chkAuto.Location = new System.Drawing.Point(24, 56);
			this.chkAuto.Name = "chkAuto";
			this.chkAuto.Size = new System.Drawing.Size(312, 16);
			this.chkAuto.TabIndex = 3;
			this.chkAuto.TabStop = true;
			this.chkAuto.Text = "[chkAuto]";
			// 
			// lblChooseFeedPlacement
			// 
			this.lblChooseFeedPlacement.Location = new System.Drawing.Point(8, 16);
			this.lblChooseFeedPlacement.Name = "lblChooseFeedPlacement";
			this.lblChooseFeedPlacement.Size = new System.Drawing.Size(328, 32);
			this.lblChooseFeedPlacement.TabIndex = 2;
			this.lblChooseFeedPlacement.Text = "[lblChooseFeedPlacement]";
			// 
			// lblPlacedByTitle
			// 
			this.lblPlacedByTitle.Location = new System.Drawing.Point(40, 72);
			this.lblPlacedByTitle.Name = "lblPlacedByTitle";
			this.lblPlacedByTitle.Size = new System.Drawing.Size(264, 36);
			this.lblPlacedByTitle.TabIndex = 4;
			this.lblPlacedByTitle.Text = "[lblPlacedByTitle]";
			// 
			// chkBase
			// 
			this.chkBase.Location = new System.Drawing.Point(24, 112);
			this.chkBase.Name = "chkBase";
			this.chkBase.Size = new System.Drawing.Size(312, 24);
			this.chkBase.TabIndex = 5;
			this.chkBase.Text = "[chkBase]";
			// 
			// chkSpecific
			// 
			this.chkSpecific.Location = new System.Drawing.Point(24, 136);
			this.chkSpecific.Name = "chkSpecific";
			this.chkSpecific.Size = new System.Drawing.Size(312, 24);
			this.chkSpecific.TabIndex = 6;
			this.chkSpecific.Text = "[chkSpecific]";
			this.chkSpecific.CheckedChanged += new System.EventHandler(this.chkSpecific_CheckedChanged);
			// 
			// txtFolderName
			// 
			this.txtFolderName.Location = new System.Drawing.Point(40, 160);
			this.txtFolderName.Name = "txtFolderName";
			this.txtFolderName.ReadOnly = true;
			this.txtFolderName.Size = new System.Drawing.Size(256, 20);
			this.txtFolderName.TabIndex = 7;
			this.txtFolderName.Text = "";
			// 
			// helpProvider1
			// 
			this.helpProvider1.HelpNamespace = "";
			// 
			// lblPassword
			// 
			this.lblPassword.Location = new System.Drawing.Point(56, 153);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(280, 23);
			this.lblPassword.TabIndex = 6;
			this.lblPassword.Text = "[lblPassword]";
			// 
			// useDefaultCredentials
			// 
			this.useDefaultCredentials.Location = new System.Drawing.Point(22, 34);
			this.useDefaultCredentials.Name = "useDefaultCredentials";
			this.useDefaultCredentials.Size = new System.Drawing.Size(322, 27);
			this.useDefaultCredentials.TabIndex = 1;
			this.useDefaultCredentials.Text = "[useDefaultCredentials]";
			// 
			// txtUsername
			// 
			this.txtUsername.Location = new System.Drawing.Point(56, 129);
			this.txtUsername.Name = "txtUsername";
			this.txtUsername.Size = new System.Drawing.Size(240, 20);
			this.txtUsername.TabIndex = 5;
			this.txtUsername.Text = "";
			// 
			// lblDomain
			// 
			this.lblDomain.Location = new System.Drawing.Point(56, 193);
			this.lblDomain.Name = "lblDomain";
			this.lblDomain.Size = new System.Drawing.Size(280, 23);
			this.lblDomain.TabIndex = 8;
			this.lblDomain.Text = "[lblDomain]";
			// 
			// useSpecificCredentials
			// 
			this.useSpecificCredentials.Location = new System.Drawing.Point(22, 87);
			this.useSpecificCredentials.Name = "useSpecificCredentials";
			this.useSpecificCredentials.Size = new System.Drawing.Size(322, 22);
			this.useSpecificCredentials.TabIndex = 3;
			this.useSpecificCredentials.Text = "[useSpecificCredentials]";
			this.useSpecificCredentials.CheckedChanged += new System.EventHandler(this.useSpecificCredentials_CheckedChanged);
			// 
			// chkUseCredentials
			// 
			this.chkUseCredentials.Location = new System.Drawing.Point(10, 8);
			this.chkUseCredentials.Name = "chkUseCredentials";
			this.chkUseCredentials.Size = new System.Drawing.Size(334, 24);
			this.chkUseCredentials.TabIndex = 0;
			this.chkUseCredentials.Text = "[chkUseCredentials]";
			this.chkUseCredentials.CheckedChanged += new System.EventHandler(this.chkUseCredentials_CheckedChanged);
			// 
			// txtDomain
			// 
			this.txtDomain.Location = new System.Drawing.Point(56, 209);
			this.txtDomain.Name = "txtDomain";
			this.txtDomain.Size = new System.Drawing.Size(240, 20);
			this.txtDomain.TabIndex = 9;
			this.txtDomain.Text = "";
			// 
			// lblUsername
			// 
			this.lblUsername.Location = new System.Drawing.Point(56, 113);
			this.lblUsername.Name = "lblUsername";
			this.lblUsername.Size = new System.Drawing.Size(280, 23);
			this.lblUsername.TabIndex = 4;
			this.lblUsername.Text = "[lblUsername]";
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(56, 169);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(240, 20);
			this.txtPassword.TabIndex = 7;
			this.txtPassword.Text = "";
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.tabPageOptions,
																					  this.tabPageRendering,
																					  this.tabPageCredentials,
																					  this.tabPageFolder});
			this.tabControl1.Location = new System.Drawing.Point(16, 96);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(360, 264);
			this.tabControl1.TabIndex = 3;
			this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
			// 
			// tabPageOptions
			// 
			this.tabPageOptions.Controls.AddRange(new System.Windows.Forms.Control[] {
																						 this.chkSynchronize,
																						 this.chkDownloadAttachments,
																						 this.chkIncludeInNewsPage,
																						 this.txtInterval,
																						 this.chkInterval,
																						 this.chkModifiedPosts});
			this.tabPageOptions.Location = new System.Drawing.Point(4, 22);
			this.tabPageOptions.Name = "tabPageOptions";
			this.tabPageOptions.Size = new System.Drawing.Size(352, 238);
			this.tabPageOptions.TabIndex = 2;
			this.tabPageOptions.Text = "[tabPageOptions]";
			// 
			// chkSynchronize
			// 
			this.chkSynchronize.Checked = true;
			this.chkSynchronize.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkSynchronize.Location = new System.Drawing.Point(13, 16);
			this.chkSynchronize.Name = "chkSynchronize";
			this.chkSynchronize.Size = new System.Drawing.Size(323, 24);
			this.chkSynchronize.TabIndex = 9;
			this.chkSynchronize.Text = "[chkSynchronize]";
			this.chkSynchronize.CheckedChanged += new System.EventHandler(this.chkSynchronize_CheckedChanged);
			// 
			// chkDownloadAttachments
			// 
			this.chkDownloadAttachments.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
			this.chkDownloadAttachments.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
			this.chkDownloadAttachments.Location = new System.Drawing.Point(13, 152);
			this.chkDownloadAttachments.Name = "chkDownloadAttachments";
			this.chkDownloadAttachments.Size = new System.Drawing.Size(323, 40);
			this.chkDownloadAttachments.TabIndex = 8;
			this.chkDownloadAttachments.Text = "[chkDownloadAttachments]";
			this.chkDownloadAttachments.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			// 
			// chkIncludeInNewsPage
			// 
			this.chkIncludeInNewsPage.Checked = true;
			this.chkIncludeInNewsPage.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkIncludeInNewsPage.Location = new System.Drawing.Point(13, 123);
			this.chkIncludeInNewsPage.Name = "chkIncludeInNewsPage";
			this.chkIncludeInNewsPage.Size = new System.Drawing.Size(323, 24);
			this.chkIncludeInNewsPage.TabIndex = 7;
			this.chkIncludeInNewsPage.Text = "[chkIncludeInNewsPage]";
			// 
			// txtInterval
			// 
			this.txtInterval.Enabled = false;
			this.txtInterval.Location = new System.Drawing.Point(32, 99);
			this.txtInterval.Name = "txtInterval";
			this.txtInterval.Size = new System.Drawing.Size(64, 20);
			this.txtInterval.TabIndex = 5;
			this.txtInterval.Text = "";
			// 
			// chkInterval
			// 
			this.chkInterval.Location = new System.Drawing.Point(13, 68);
			this.chkInterval.Name = "chkInterval";
			this.chkInterval.Size = new System.Drawing.Size(323, 24);
			this.chkInterval.TabIndex = 4;
			this.chkInterval.Text = "[chkInterval]";
			this.chkInterval.CheckedChanged += new System.EventHandler(this.chkInterval_CheckedChanged);
			// 
			// chkModifiedPosts
			// 
			this.chkModifiedPosts.Checked = true;
			this.chkModifiedPosts.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkModifiedPosts.Location = new System.Drawing.Point(13, 43);
			this.chkModifiedPosts.Name = "chkModifiedPosts";
			this.chkModifiedPosts.Size = new System.Drawing.Size(323, 24);
			this.chkModifiedPosts.TabIndex = 1;
			this.chkModifiedPosts.Text = "[chkModifiedPosts]";
			// 
			// tabPageCredentials
			// 
			this.tabPageCredentials.Controls.AddRange(new System.Windows.Forms.Control[] {
																							 this.useNORLAZACredentials,
																							 this.useDefaultCredentials,
																							 this.txtUsername,
																							 this.lblUsername,
																							 this.useSpecificCredentials,
																							 this.txtDomain,
																							 this.chkUseCredentials,
																							 this.txtPassword,
																							 this.lblPassword,
																							 this.lblDomain});
			this.tabPageCredentials.Location = new System.Drawing.Point(4, 22);
			this.tabPageCredentials.Name = "tabPageCredentials";
			this.tabPageCredentials.Size = new System.Drawing.Size(352, 238);
			this.tabPageCredentials.TabIndex = 1;
			this.tabPageCredentials.Text = "[tabPageCredentials]";
			// 
			// useNORLAZACredentials
			// 
			this.useNORLAZACredentials.Location = new System.Drawing.Point(22, 61);
			this.useNORLAZACredentials.Name = "useNORLAZACredentials";
			this.useNORLAZACredentials.Size = new System.Drawing.Size(322, 24);
			this.useNORLAZACredentials.TabIndex = 2;
			this.useNORLAZACredentials.Text = "[useNORLAZACredentials]";
			// 
			// tabPageFolder
			// 
			this.tabPageFolder.Controls.AddRange(new System.Windows.Forms.Control[] {
																						this.btnChooseFolder,
																						this.txtFolderName,
																						this.chkAuto,
																						this.lblPlacedByTitle,
																						this.chkBase,
																						this.chkSpecific,
																						this.lblChooseFeedPlacement});
			this.tabPageFolder.Location = new System.Drawing.Point(4, 22);
			this.tabPageFolder.Name = "tabPageFolder";
			this.tabPageFolder.Size = new System.Drawing.Size(352, 238);
			this.tabPageFolder.TabIndex = 0;
			this.tabPageFolder.Text = "[tabPageFolder]";
			// 
			// btnChooseFolder
			// 
			this.btnChooseFolder.Location = new System.Drawing.Point(40, 184);
			this.btnChooseFolder.Name = "btnChooseFolder";
			this.btnChooseFolder.Size = new System.Drawing.Size(112, 23);
			this.btnChooseFolder.TabIndex = 9;
			this.btnChooseFolder.Text = "[btnChooseFolder]";
			this.btnChooseFolder.Click += new System.EventHandler(this.btnChooseFolder_Click);
			// 
			// tabPageRendering
			// 
			this.tabPageRendering.Controls.AddRange(new System.Windows.Forms.Control[] {
																						   this.cboStylesheet,
																						   this.radUseSpecificStylesheet,
																						   this.radUseDefaultStylesheet,
																						   this.lblSelectStylesheet});
			this.tabPageRendering.Location = new System.Drawing.Point(4, 22);
			this.tabPageRendering.Name = "tabPageRendering";
			this.tabPageRendering.Size = new System.Drawing.Size(352, 238);
			this.tabPageRendering.TabIndex = 3;
			this.tabPageRendering.Text = "[tabPageRendering]";
			// 
			// cboStylesheet
			// 
			this.cboStylesheet.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboStylesheet.Location = new System.Drawing.Point(40, 111);
			this.cboStylesheet.Name = "cboStylesheet";
			this.cboStylesheet.Size = new System.Drawing.Size(248, 21);
			this.cboStylesheet.TabIndex = 7;
			// 
			// radUseSpecificStylesheet
			// 
			this.radUseSpecificStylesheet.Location = new System.Drawing.Point(24, 85);
			this.radUseSpecificStylesheet.Name = "radUseSpecificStylesheet";
			this.radUseSpecificStylesheet.Size = new System.Drawing.Size(312, 16);
			this.radUseSpecificStylesheet.TabIndex = 6;
			this.radUseSpecificStylesheet.Text = "[radUseSpecificStylesheet]";
			this.radUseSpecificStylesheet.CheckedChanged += new System.EventHandler(this.radUseSpecificStylesheet_CheckedChanged);
			// 
			// radUseDefaultStylesheet
			// 
			this.radUseDefaultStylesheet.Location = new System.Drawing.Point(24, 48);
			this.radUseDefaultStylesheet.Name = "radUseDefaultStylesheet";
			this.radUseDefaultStylesheet.Size = new System.Drawing.Size(312, 32);
			this.radUseDefaultStylesheet.TabIndex = 5;
			this.radUseDefaultStylesheet.Text = "[radUseDefaultStylesheet]";
			// 
			// lblSelectStylesheet
			// 
			this.lblSelectStylesheet.Location = new System.Drawing.Point(8, 14);
			this.lblSelectStylesheet.Name = "lblSelectStylesheet";
			this.lblSelectStylesheet.Size = new System.Drawing.Size(328, 34);
			this.lblSelectStylesheet.TabIndex = 4;
			this.lblSelectStylesheet.Text = "[lblSelectStylesheet]";
			// 
			// btnUrlHelp
			// 
			this.btnUrlHelp.Image = ((System.Drawing.Image)(resources.GetObject("btnUrlHelp.Image")));
			this.btnUrlHelp.Location = new System.Drawing.Point(349, 62);
			this.btnUrlHelp.Name = "btnUrlHelp";
			this.btnUrlHelp.Size = new System.Drawing.Size(24, 24);
			this.btnUrlHelp.TabIndex = 2;
			this.btnUrlHelp.Click += new System.EventHandler(this.btnUrlHelp_Click);
			// 
			// AddSubscription
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(394, 400);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.btnUrlHelp,
																		  this.tabControl1,
																		  this.btnCancel,
																		  this.btnOk,
																		  this.txtUrl,
																		  this.lblEnterUrl});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.helpProvider1.SetHelpKeyword(this, "refsubscriptionlist.htm");
			this.helpProvider1.SetHelpNavigator(this, System.Windows.Forms.HelpNavigator.Topic);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddSubscription";
			this.helpProvider1.SetShowHelp(this, true);
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "[Title]";
			this.Load += new System.EventHandler(this.AddSubscription_Load);
			this.tabControl1.ResumeLayout(false);
			this.tabPageOptions.ResumeLayout(false);
			this.tabPageCredentials.ResumeLayout(false);
			this.tabPageFolder.ResumeLayout(false);
			this.tabPageRendering.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void btnAdd_Click(object sender, System.EventArgs e)
		{
			try
			{
				System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
				// Stays 0 when the interval box is unchecked, and 0 is what gets stored on the
				// subscription.
				int interval = 0;
				if (chkInterval.Checked)
				{
					try
					{
						// int.Parse throws on empty, non-numeric or overflowing text, for example
						// "abc" or "99999999999", which shows BadInterval.
						interval = int.Parse(txtInterval.Text);
					}
					catch (Exception)
					{
						MsgBox(MessageBoxIcon.Error, "BadInterval");
						// DialogResult.None keeps the dialog open so the user can correct the
						// value.
						DialogResult = DialogResult.None;
						return;
					}

					// Parsed values such as "0" or "-5" are rejected separately.
					if (interval <= 0)
					{
						MsgBox(MessageBoxIcon.Error, "NegativeInterval");
						DialogResult = DialogResult.None;
						return;
					}
				}

				try // show any exceptions creating a subscription in an exception handler, so we can close cursor if that happens
				{
					//test to see if this subscription already exists

					string newUrl = txtUrl.Text;
					string username = "";
					string password = "";
					string domain = "";

					if (newUrl.ToLower(CultureInfo.InvariantCulture).StartsWith("feed://"))
					{
						//feed://feeds.example/index.xml  ==>> http://feeds.example/index.xml
						newUrl = newUrl.Substring(7);
						if (!newUrl.StartsWith("http"))
						{
							newUrl = "http://" + newUrl;
						}
					}

					// Without credentials the mode stays Custom with empty username, password and
					// domain, and those values go to both duplicate checks and to Discover.
					GarbeBex.Aggregator.Subscription.CredentialMode mode = GarbeBex.Aggregator.Subscription.CredentialMode.Custom;

					bool useCredentials = chkUseCredentials.Checked;
					if (useCredentials)
					{
						if (useDefaultCredentials.Checked)
						{
							mode = GarbeBex.Aggregator.Subscription.CredentialMode.Default;
						}
						else if (useNORLAZACredentials.Checked)
						{
							mode = GarbeBex.Aggregator.Subscription.CredentialMode.NORLAZA;
						}
						else
						{
							mode = GarbeBex.Aggregator.Subscription.CredentialMode.Custom;
							username = txtUsername.Text;
							password = txtPassword.Text;
							domain = txtDomain.Text;
						}
					}

					// This first check uses the URL as typed, before any network discovery.
					if (news.duplicateSubscriptionURL(newUrl, mode, username, password, domain))
					{
						System.Windows.Forms.Cursor.Current = Cursors.Default;
						MsgBox("AlreadySubscribed");
						return;
					}

					try
					{
						// Any exception from discovery or the later steps is shown as CantLoad. A
						// status other than Succeeded shows nothing and leaves the dialog open.
						GarbeBex.Aggregator.Subscription subscrip = GarbeBex.Aggregator.Subscription.Discover(newUrl, mode, username, password, domain);
						if (subscrip.status == GarbeBex.Aggregator.Subscription.State.Succeeded) // good to go
						{
							//there's a chance that they entered a duplicate url that would get picked up here
							//so test for that too
							if (news.duplicateSubscriptionURL(subscrip.url, mode, username, password, domain))
							{
								System.Windows.Forms.Cursor.Current = Cursors.Default;
								MsgBox(MessageBoxButtons.OK, MessageBoxIcon.Warning, "AlreadySubscribed2", subscrip.url);
								return;
							}

							newSubscription = subscrip;
							// The Auto option clears FolderName and leaves LocalFolderEID unset.
							// Base targets the configured news folder. Specific uses the picked
							// folder's EntryID, or "" if none was picked.
							if (chkAuto.Checked)
							{
								subscrip.AutoFolderName = true;
								subscrip.FolderName = "";
							}
							else if (chkBase.Checked)
							{
								subscrip.AutoFolderName = false;
								subscrip.FolderName = "";
								subscrip.LocalFolderEID = ConfigInfo.NewsFolderEntryID;
							}
							else if (chkSpecific.Checked)
							{
								subscrip.AutoFolderName = false;
								subscrip.FolderName = txtFolderName.Text.Trim();
								subscrip.LocalFolderEID = mFolder != null ? mFolder.EntryID : "";
							}

							if (radUseDefaultStylesheet.Checked)
							{
								subscrip.RenderTransformPath = "";
							}
							else
							{
								// The stylesheet is stored as the bare file name listed by
								// PopulateDefaultStylesheets.
								subscrip.RenderTransformPath = cboStylesheet.SelectedItem.ToString();
							}

							//private
							subscrip.IsPrivate = (!chkSynchronize.Checked) ||
								(!ConfigInfo.NORLAZASyncSubscriptions) ||
								(GarbeBex.Aggregator.Subscription.SubscriptionIsPrivate(subscrip.url));

							// Tracking modified posts means not identifying items by GUID, so the
							// two settings are opposites.
							subscrip.UseGuid = !chkModifiedPosts.Checked;
							subscrip.Interval = interval;
							subscrip.IncludeInNewsPage = chkIncludeInNewsPage.Checked;
							subscrip.DownloadAttachments = GetDownloadAttachments();
							
							news.Add(subscrip);
							
							// The move happens only with sync configured and a folder actually
							// picked; the Add call must come first.
							if (chkSpecific.Checked && ConfigInfo.NORLAZASyncSubscriptions && mFolder != null)
							{
								//need to wait until we add the feed to server
								//so that we don't try moving the subscription
								//before it's on the server
								news.MoveSubscription(subscrip, mFolder.EntryID);
							}

							//if the folder is manually specified we need to make sure
							//folder is not ageable
							if(mFolder != null)
							{
								// FolderName is non-empty only in the Specific branch with
								// non-blank text, so only that case marks the folder as manual.
								if(!subscrip.AutoFolderName && subscrip.FolderName != "")
								{
									postManager.MarkFolderAsManual(mFolder.EntryID);
								}
							}
							
							// The OPML is saved after Add, so the file includes the new
							// subscription.
							news.WriteToOPML();
							DialogResult = DialogResult.OK;
							this.Close();
						}
					}
					catch (Exception ex)
					{
						System.Windows.Forms.Cursor.Current = Cursors.Default;
						MsgBox(MessageBoxButtons.OK, MessageBoxIcon.Warning, "CantLoad", ex.Message);
					}
				}
				finally
				{
					// Restores the cursor on every path through the inner block, including the
					// early returns.
					System.Windows.Forms.Cursor.Current = Cursors.Default;
				}		
			}
			catch (Exception oe)
			{
				#region Error Handling

				// Unexpected errors are swallowed unless debug mode is on, in which case the
				// message and stack trace are shown.
				if (ConfigInfo.DebugMode)
				{
					MessageBox.Show("Exception - " + oe.Message + "\r\n" + oe.StackTrace);
				}
				#endregion
			}
		}

		private void AddSubscription_Load(object sender, System.EventArgs e)
		{
			try
			{
				helpProvider1.HelpNamespace = ConfigInfo.HelpPath;

				allowNORLAZA = (ConfigInfo.NORLAZAUsername.Length > 0);
			
				if (ConfigInfo.DefaultFolderTypeAuto)
				{
					chkAuto.Checked = true;
					txtFolderName.Enabled = false;
				}
				else
				{
					// Check to see if folder exists and is not the default
					try
					{
						// The default folder is looked up only when it is set and differs from the
						// news folder. Lookup errors are ignored, which leaves mFolder null and
						// falls back to the Base option.
						if (((!ConfigInfo.NewsFolderEntryID.Equals(ConfigInfo.DefaultFolderEntryID)) &&
							(ConfigInfo.DefaultFolderEntryID != "")))
						{
							mFolder = postManager.GetFolderFromEID(ConfigInfo.DefaultFolderEntryID, false);
						}
					}
					catch {}

					if (mFolder == null)
					{
						chkBase.Checked = true;
						txtFolderName.Enabled = false;
					}
					else
					{
						chkSpecific.Checked = true;
						txtFolderName.Enabled = true;
						txtFolderName.Text = mFolder.Name;
					}
				}

				// All credential controls start disabled. Specific is preselected so that checking
				// chkUseCredentials at once enables the username, password and domain boxes.
				chkUseCredentials.Checked = false;
				useSpecificCredentials.Checked = true;
				useDefaultCredentials.Enabled = false;
				useNORLAZACredentials.Enabled = false;
				useSpecificCredentials.Enabled = false;
				txtUsername.Enabled = false;
				txtPassword.Enabled = false;
				txtDomain.Enabled = false;
				// Modified-post tracking can be changed only while sync is unchecked.
				chkModifiedPosts.Enabled = !chkSynchronize.Checked;

				IDataObject iData = Clipboard.GetDataObject();
				if (txtUrl.Text == "http://" && iData != null && iData.GetDataPresent(DataFormats.Text))
				{
					string url = (string) iData.GetData(DataFormats.Text);
					try
					{
						Uri uri = new Uri(url);
						txtUrl.Text = uri.AbsoluteUri;
					}
					catch (UriFormatException)
					{
						// This is a string which is not a valid URI.
					}
				}

				// Lists the stylesheets and preselects the configured one, but the default option
				// starts checked, so the combo stays disabled until the user chooses a specific
				// stylesheet.
				PopulateDefaultStylesheets();
				radUseDefaultStylesheet.Checked = true;
				cboStylesheet.Enabled = false;

				// Reset after the setup above so that the first real tab change is still treated
				// as the first.
				changedTabs = false;

			}
			catch (Exception exc)
			{
				#region Error Handling

				if (ConfigInfo.DebugMode)
				{
					MessageBox.Show("Exception - " + exc.Message + "\r\n" + exc.StackTrace);
				}
				#endregion
			}
		}

		private void PopulateDefaultStylesheets()
		{

			string renderStylesheetDir = NGUtils.GetRenderStylesheetDir();
			// The "?" in the pattern matches zero or one character, so both .xsl and .xslt files
			// are listed; they are sorted by full path, so they appear alphabetically.
			string[] stylesheets = Directory.GetFiles(renderStylesheetDir, "*.xsl?");
			Array.Sort(stylesheets);

			string currStylesheet = ConfigInfo.DefaultRenderStylesheet;
			foreach (string stylesheet in stylesheets)
			{
				string stylesheetName = Path.GetFileName(stylesheet);
				cboStylesheet.Items.Add(stylesheetName);

				// If no file matches the configured default, nothing is selected.
				if (currStylesheet.Equals(stylesheetName))
				{
					cboStylesheet.SelectedItem = stylesheetName;
				}
			}
		}

		private void chkSpecific_CheckedChanged(object sender, System.EventArgs e)
		{
			txtFolderName.Enabled = (chkSpecific.Checked);
		}

		private void chkUseCredentials_CheckedChanged(object sender, System.EventArgs e)
		{
			useDefaultCredentials.Enabled = chkUseCredentials.Checked;
			// The NORLAZA option is offered only when an NORLAZA username is configured (allowNORLAZA is
			// set on load).
			useNORLAZACredentials.Enabled = chkUseCredentials.Checked && allowNORLAZA;
			useSpecificCredentials.Enabled = chkUseCredentials.Checked;
			// The username, password and domain boxes need both the master checkbox and the
			// Specific option.
			txtUsername.Enabled = chkUseCredentials.Checked && useSpecificCredentials.Checked;
			txtPassword.Enabled = chkUseCredentials.Checked && useSpecificCredentials.Checked;
			txtDomain.Enabled = chkUseCredentials.Checked && useSpecificCredentials.Checked;
		}

		private void useSpecificCredentials_CheckedChanged(object sender, System.EventArgs e)
		{
			// Also runs when the option becomes unchecked, which disables the boxes again.
			bool enabled = chkUseCredentials.Checked && useSpecificCredentials.Checked;
			txtUsername.Enabled = enabled;
			txtPassword.Enabled = enabled;
			txtDomain.Enabled = enabled;
		}

		private void chkInterval_CheckedChanged(object sender, System.EventArgs e)
		{
			txtInterval.Enabled = chkInterval.Checked;
		}

		private void btnUrlHelp_Click(object sender, System.EventArgs e)
		{
			HH_POPUP hh_popup;
			// cbStruct must hold the marshalled size of the structure.
			hh_popup.cbStruct = Marshal.SizeOf(typeof(HH_POPUP));
			hh_popup.hInst = 0;
			hh_popup.idString = 0;
			hh_popup.pszText = _S("HelpText");

			// NOTE: this is a good place to show first-chance exceptions, if you're having problems with the popup.
			hh_popup.pt = PointToScreen(new Point(txtUrl.Right, txtUrl.Top));

			// A value of -1 for the colours and margins leaves them at the HtmlHelp defaults.
			hh_popup.clrForeground = -1;
			hh_popup.clrBackground = -1;
			hh_popup.rcMargins.left = -1;
			hh_popup.rcMargins.top = -1;
			hh_popup.rcMargins.right = -1;
			hh_popup.rcMargins.bottom = -1;
			hh_popup.pszFont = "";
			HtmlHelpA((int) txtUrl.Handle, null, 0x000E, ref hh_popup);
		}

		private void radUseSpecificStylesheet_CheckedChanged(object sender, System.EventArgs e)
		{
			cboStylesheet.Enabled = radUseSpecificStylesheet.Checked;
		}

		/// <summary>
		/// Field order matches the native rectangle layout that HH_POPUP embeds.
		/// </summary>
		private struct RECT
		{
			public int left;
			public int top;
			public int right;
			public int bottom;
		}

		/// <summary>
		/// Marshalled to HtmlHelpA by field order, with the strings passed as ANSI.
		/// </summary>
		private struct HH_POPUP
		{
			public int cbStruct;
			public int hInst;
			public int idString;
			public string pszText;
			public Point pt;
			public int clrForeground;
			public int clrBackground;
			public RECT rcMargins;
			public string pszFont;
		}

		/// <summary>
		/// Reads the attachment checkbox; btnAdd_Click stores this value on the subscription.
		/// </summary>
		private bool GetDownloadAttachments()
		{

			return chkDownloadAttachments.Checked;
		}

		/// <summary>
		/// Only the first tab change after Load does anything, because changedTabs is then set.
		/// </summary>
		private void tabControl1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			//initialize the download attachments checkbox value the first time the user
			//changes tabs

			if (!changedTabs)
			{
				chkDownloadAttachments.Checked = this.GetDownloadAttachments();
				changedTabs = true;
			}
		}

		/// <summary>
		/// Runs when focus leaves the URL box. A private URL unchecks sync, which through
		/// chkSynchronize_CheckedChanged also enables chkModifiedPosts.
		/// </summary>
		private void txtUrl_Validated(object sender, System.EventArgs e)
		{
			bool isPrivate = GarbeBex.Aggregator.Subscription.SubscriptionIsPrivate(txtUrl.Text);
			chkSynchronize.Checked = !isPrivate;
		}

		private void btnChooseFolder_Click(object sender, System.EventArgs e)
		{
			// The MAPI namespace is released in the finally block on every path.
			OlNameSpace nameSpace = postManager.Application.GetNamespace("MAPI");
			
			// The previous folder is held here so it is released only after a new pick passes the
			// news-folder check; a cancelled or rejected pick keeps it.
			OlFolder tempFolder = mFolder;
			// Cleared so that a failed PickFolder leaves no reference to the old folder in
			// mFolder.
			mFolder = null;

			try 
			{
				mFolder = nameSpace.PickFolder();

				if (mFolder != null) 
				{
					// Folders outside the news folder are released and the previous choice is
					// restored.
					if (!postManager.IsFolderUnderNewsFolder(mFolder))
					{
						MsgBox(MessageBoxButtons.OK, MessageBoxIcon.Error, "SelectedFolderNoUnderNews");
						NGUtils.ReleaseComObject(mFolder);
						mFolder = tempFolder;
						return;
					}

					if (tempFolder != null)
					{
						NGUtils.ReleaseComObject(tempFolder);
					}

					txtFolderName.Text = mFolder.Name;
					chkSpecific.Checked = true;
				}
				else
				{
					// PickFolder returns null when the user cancels, so the previous folder is
					// kept.
					mFolder = tempFolder;
				}
			}
			catch (Exception ex)
			{
				// Errors are only logged, and the dialog stays open.
				Logger.Log(Logger.Level.ERROR, "Exception picking folder", ex);
			}
			finally 
			{
				NGUtils.ReleaseComObject(nameSpace);
				nameSpace = null;
			}
		}

		private void chkSynchronize_CheckedChanged(object sender, System.EventArgs e)
		{
			// Same rule as in the Load handler: modified posts can be set only when not
			// synchronising.
			chkModifiedPosts.Enabled = !chkSynchronize.Checked;
		}

		/// <summary>
		/// Non-null only after a subscription passed discovery and duplicate checks in
		/// btnAdd_Click.
		/// </summary>
		public GarbeBex.Aggregator.Subscription NewSubscription
		{
			get{ return newSubscription;}
		}
	}
}
