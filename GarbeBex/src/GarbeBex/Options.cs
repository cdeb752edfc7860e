/*
 * An options dialog that loads every setting into its controls when the form loads and, on OK,
 * validates a few entries, writes every setting back to ConfigInfo and applies the proxy at once.
 * Options_Load fills the controls from ConfigInfo, and from the subscription manager's
 * showOldItems when one is given. It then calls UpdateEnabledState, which is also the shared
 * change handler that enables or disables dependent controls. btnChooseFolder_Click keeps the
 * picked folder's entry ID and name in fields until btnOk_Click saves them. Cancel and the welcome
 * wizard button close the dialog without writing anything. When OK turns subscription sync on, a
 * merge sync runs after the new settings are stored.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows.Forms;

using GarbeBex.Aggregator;
using GarbeBex.Util;

using Microsoft.Office.Interop.Outlook;

namespace GarbeBex
{
	/// <summary>
	/// The Options dialog. Each control shows its setting when the dialog opens, and OK writes
	/// every setting back; Cancel writes nothing. The caller re-reads what changed (posting
	/// buttons, scheduler, subscription sync).
	/// </summary>
	public class Options : GlobalizedForm
	{
		/// <summary>
		/// These controls are created and laid out by InitializeComponent; the CheckedChanged or
		/// TextChanged events of several of them are wired to UpdateEnabledState.
		/// </summary>
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPageGeneral;
		private System.Windows.Forms.TabPage tabPageFolders;
		private System.Windows.Forms.TabPage tabPageDisplay;
		private System.Windows.Forms.TabPage tabPageConnection;
		private System.Windows.Forms.TabPage tabPagePosting;
		private System.Windows.Forms.TabPage tabPageAccount;
		private System.Windows.Forms.TabPage tabPageAdvanced;
		private System.Windows.Forms.Label lblInterval;
		private System.Windows.Forms.NumericUpDown numInterval;
		private System.Windows.Forms.Label lblMinutes;
		private System.Windows.Forms.CheckBox chkRetrieveAtStartup;
		private System.Windows.Forms.NumericUpDown numStartupWait;
		private System.Windows.Forms.Label lblSeconds;
		private System.Windows.Forms.CheckBox chkRetrieveWhenOffline;
		private System.Windows.Forms.CheckBox chkShowOldItems;
		private System.Windows.Forms.CheckBox chkShowNewMessageNotification;
		private System.Windows.Forms.CheckBox chkShowBusyIcon;
		private System.Windows.Forms.CheckBox chkShowProgress;
		private System.Windows.Forms.CheckBox chkShowIEContextMenu;
		private System.Windows.Forms.Label lblDefaultFolder;
		private System.Windows.Forms.RadioButton radFolderAuto;
		private System.Windows.Forms.RadioButton radFolderBase;
		private System.Windows.Forms.RadioButton radFolderSpecific;
		private System.Windows.Forms.TextBox txtFolderName;
		private System.Windows.Forms.Button btnChooseFolder;
		private System.Windows.Forms.Label lblStylesheet;
		private System.Windows.Forms.ComboBox cboStylesheet;
		private System.Windows.Forms.CheckBox chkSuppressStylesheet;
		private System.Windows.Forms.Label lblNewsPagePosts;
		private System.Windows.Forms.NumericUpDown numNewsPagePosts;
		private System.Windows.Forms.Label lblNewsPageExcerpts;
		private System.Windows.Forms.NumericUpDown numNewsPageExcerpts;
		private System.Windows.Forms.CheckBox chkNewsPageShowSidebar;
		private System.Windows.Forms.Button btnColumns;
		private System.Windows.Forms.GroupBox grpProxyServer;
		private System.Windows.Forms.GroupBox grpProxyLogin;
		private System.Windows.Forms.Label lblPlugIn;
		private System.Windows.Forms.ComboBox cboPlugIn;
		private System.Windows.Forms.CheckBox chkQuoteWithFeedName;
		private System.Windows.Forms.CheckBox chkPostAlwaysEdit;
		private System.Windows.Forms.CheckBox chkPostCleanHtml;
		private System.Windows.Forms.CheckBox chkPostRemoveFontTags;
		private System.Windows.Forms.CheckBox chkPostPromptSave;
		private System.Windows.Forms.CheckBox chkPostPromptSaveOfflineOnly;
		private System.Windows.Forms.CheckBox chkMsgShowSavePostInfo;
		private System.Windows.Forms.Label lblAccount;
		private System.Windows.Forms.Label lblUsername;
		private System.Windows.Forms.TextBox txtUsername;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.CheckBox chkSyncSubscriptions;
		private System.Windows.Forms.Label lblWelcomeWizard;
		private System.Windows.Forms.Button btnWelcomeWizard;
		private System.Windows.Forms.Label lblThreadCount;
		private System.Windows.Forms.NumericUpDown numThreadCount;
		private System.Windows.Forms.Label lblMaxNNTPMessages;
		private System.Windows.Forms.NumericUpDown numMaxNNTPMessages;
		private System.Windows.Forms.CheckBox chkNeverRedirect;
		private System.Windows.Forms.CheckBox chkAlwaysCheckFeedPrefix;
		private System.Windows.Forms.CheckBox chkUseFastAddMode;
		private System.Windows.Forms.RadioButton radProxyDefault;
		private System.Windows.Forms.RadioButton radProxyCustom;
		private System.Windows.Forms.TextBox txtProxyAddress;
		private System.Windows.Forms.CheckBox chkBypassProxyOnLocal;
		private System.Windows.Forms.RadioButton radProxyNone;
		private System.Windows.Forms.RadioButton radProxyNoLogin;
		private System.Windows.Forms.RadioButton radProxyDefaultLogin;
		private System.Windows.Forms.RadioButton radProxySpecificLogin;
		private System.Windows.Forms.Label lblProxyUser;
		private System.Windows.Forms.TextBox txtProxyUser;
		private System.Windows.Forms.Label lblProxyPassword;
		private System.Windows.Forms.TextBox txtProxyPassword;
		private System.Windows.Forms.Label lblProxyDomain;
		private System.Windows.Forms.TextBox txtProxyDomain;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;

		/// <summary>
		/// Set by the account page's welcome wizard button, which closes the dialog without saving;
		/// the caller then runs the welcome wizard.
		/// </summary>
		public bool runWelcomeWizard = false;

		/// <summary>
		/// postManager supplies the Outlook application and the check that a folder lies under the
		/// news folder. news may be null: showOldItems is then read from and written to ConfigInfo,
		/// and OK never turns sync on.
		/// </summary>
		private PostManager postManager;
		private SubscriptionManager news;

		// the folder picked for new subscriptions; written on OK
		private string defaultFolderEntryID = "";
		/// <summary>
		/// The name is shown in txtFolderName and saved together with the entry ID.
		/// </summary>
		private string defaultFolderName = "";

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Opens on the given tab. The subscription manager may be null (no subscriptions loaded).
		/// </summary>
		public Options(PostManager postManager, SubscriptionManager news, int tab)
		{
			// InitializeComponent has to run first, because tabControl1 does not exist until it
			// has run.
			InitializeComponent();

			this.postManager = postManager;
			this.news = news;
			// A tab index out of range is ignored and the designer's tab 0 stays selected. For
			// example, with seven pages (0 to 6), tab 7 or -1 opens on General.
			if (tab >= 0 && tab < tabControl1.TabCount)
			{
				tabControl1.SelectedIndex = tab;
			}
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPageGeneral = new System.Windows.Forms.TabPage();
			this.tabPageFolders = new System.Windows.Forms.TabPage();
			this.tabPageDisplay = new System.Windows.Forms.TabPage();
			this.tabPageConnection = new System.Windows.Forms.TabPage();
			this.tabPagePosting = new System.Windows.Forms.TabPage();
			this.tabPageAccount = new System.Windows.Forms.TabPage();
			this.tabPageAdvanced = new System.Windows.Forms.TabPage();
			this.lblInterval = new System.Windows.Forms.Label();
			this.numInterval = new System.Windows.Forms.NumericUpDown();
			this.lblMinutes = new System.Windows.Forms.Label();
			this.chkRetrieveAtStartup = new System.Windows.Forms.CheckBox();
			this.numStartupWait = new System.Windows.Forms.NumericUpDown();
			this.lblSeconds = new System.Windows.Forms.Label();
			this.chkRetrieveWhenOffline = new System.Windows.Forms.CheckBox();
			this.chkShowOldItems = new System.Windows.Forms.CheckBox();
			this.chkShowNewMessageNotification = new System.Windows.Forms.CheckBox();
			this.chkShowBusyIcon = new System.Windows.Forms.CheckBox();
			this.chkShowProgress = new System.Windows.Forms.CheckBox();
			this.chkShowIEContextMenu = new System.Windows.Forms.CheckBox();
			this.lblDefaultFolder = new System.Windows.Forms.Label();
			this.radFolderAuto = new System.Windows.Forms.RadioButton();
			this.radFolderBase = new System.Windows.Forms.RadioButton();
			this.radFolderSpecific = new System.Windows.Forms.RadioButton();
			this.txtFolderName = new System.Windows.Forms.TextBox();
			this.btnChooseFolder = new System.Windows.Forms.Button();
			this.lblStylesheet = new System.Windows.Forms.Label();
			this.cboStylesheet = new System.Windows.Forms.ComboBox();
			this.chkSuppressStylesheet = new System.Windows.Forms.CheckBox();
			this.lblNewsPagePosts = new System.Windows.Forms.Label();
			this.numNewsPagePosts = new System.Windows.Forms.NumericUpDown();
			this.lblNewsPageExcerpts = new System.Windows.Forms.Label();
			this.numNewsPageExcerpts = new System.Windows.Forms.NumericUpDown();
			this.chkNewsPageShowSidebar = new System.Windows.Forms.CheckBox();
			this.btnColumns = new System.Windows.Forms.Button();
			this.grpProxyServer = new System.Windows.Forms.GroupBox();
			this.grpProxyLogin = new System.Windows.Forms.GroupBox();
			this.lblPlugIn = new System.Windows.Forms.Label();
			this.cboPlugIn = new System.Windows.Forms.ComboBox();
			this.chkQuoteWithFeedName = new System.Windows.Forms.CheckBox();
			this.chkPostAlwaysEdit = new System.Windows.Forms.CheckBox();
			this.chkPostCleanHtml = new System.Windows.Forms.CheckBox();
			this.chkPostRemoveFontTags = new System.Windows.Forms.CheckBox();
			this.chkPostPromptSave = new System.Windows.Forms.CheckBox();
			this.chkPostPromptSaveOfflineOnly = new System.Windows.Forms.CheckBox();
			this.chkMsgShowSavePostInfo = new System.Windows.Forms.CheckBox();
			this.lblAccount = new System.Windows.Forms.Label();
			this.lblUsername = new System.Windows.Forms.Label();
			this.txtUsername = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.chkSyncSubscriptions = new System.Windows.Forms.CheckBox();
			this.lblWelcomeWizard = new System.Windows.Forms.Label();
			this.btnWelcomeWizard = new System.Windows.Forms.Button();
			this.lblThreadCount = new System.Windows.Forms.Label();
			this.numThreadCount = new System.Windows.Forms.NumericUpDown();
			this.lblMaxNNTPMessages = new System.Windows.Forms.Label();
			this.numMaxNNTPMessages = new System.Windows.Forms.NumericUpDown();
			this.chkNeverRedirect = new System.Windows.Forms.CheckBox();
			this.chkAlwaysCheckFeedPrefix = new System.Windows.Forms.CheckBox();
			this.chkUseFastAddMode = new System.Windows.Forms.CheckBox();
			this.radProxyDefault = new System.Windows.Forms.RadioButton();
			this.radProxyCustom = new System.Windows.Forms.RadioButton();
			this.txtProxyAddress = new System.Windows.Forms.TextBox();
			this.chkBypassProxyOnLocal = new System.Windows.Forms.CheckBox();
			this.radProxyNone = new System.Windows.Forms.RadioButton();
			this.radProxyNoLogin = new System.Windows.Forms.RadioButton();
			this.radProxyDefaultLogin = new System.Windows.Forms.RadioButton();
			this.radProxySpecificLogin = new System.Windows.Forms.RadioButton();
			this.lblProxyUser = new System.Windows.Forms.Label();
			this.txtProxyUser = new System.Windows.Forms.TextBox();
			this.lblProxyPassword = new System.Windows.Forms.Label();
			this.txtProxyPassword = new System.Windows.Forms.TextBox();
			this.lblProxyDomain = new System.Windows.Forms.Label();
			this.txtProxyDomain = new System.Windows.Forms.TextBox();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.tabControl1.SuspendLayout();
			this.tabPageGeneral.SuspendLayout();
			this.tabPageFolders.SuspendLayout();
			this.tabPageDisplay.SuspendLayout();
			this.tabPageConnection.SuspendLayout();
			this.tabPagePosting.SuspendLayout();
			this.tabPageAccount.SuspendLayout();
			this.tabPageAdvanced.SuspendLayout();
			this.grpProxyServer.SuspendLayout();
			this.grpProxyLogin.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numInterval)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numStartupWait)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numNewsPagePosts)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numNewsPageExcerpts)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numThreadCount)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numMaxNNTPMessages)).BeginInit();
			this.SuspendLayout();
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPageGeneral);
			this.tabControl1.Controls.Add(this.tabPageFolders);
			this.tabControl1.Controls.Add(this.tabPageDisplay);
			this.tabControl1.Controls.Add(this.tabPageConnection);
			this.tabControl1.Controls.Add(this.tabPagePosting);
			this.tabControl1.Controls.Add(this.tabPageAccount);
			this.tabControl1.Controls.Add(this.tabPageAdvanced);
			this.tabControl1.Location = new System.Drawing.Point(8, 8);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(404, 382);
			this.tabControl1.TabIndex = 0;
			// 
			// tabPageGeneral
			// 
			this.tabPageGeneral.Controls.Add(this.lblInterval);
			this.tabPageGeneral.Controls.Add(this.numInterval);
			this.tabPageGeneral.Controls.Add(this.lblMinutes);
			this.tabPageGeneral.Controls.Add(this.chkRetrieveAtStartup);
			this.tabPageGeneral.Controls.Add(this.numStartupWait);
			this.tabPageGeneral.Controls.Add(this.lblSeconds);
			this.tabPageGeneral.Controls.Add(this.chkRetrieveWhenOffline);
			this.tabPageGeneral.Controls.Add(this.chkShowOldItems);
			this.tabPageGeneral.Controls.Add(this.chkShowNewMessageNotification);
			this.tabPageGeneral.Controls.Add(this.chkShowBusyIcon);
			this.tabPageGeneral.Controls.Add(this.chkShowProgress);
			this.tabPageGeneral.Controls.Add(this.chkShowIEContextMenu);
			this.tabPageGeneral.Location = new System.Drawing.Point(4, 22);
			this.tabPageGeneral.Name = "tabPageGeneral";
			this.tabPageGeneral.Size = new System.Drawing.Size(396, 356);
			this.tabPageGeneral.TabIndex = 0;
			this.tabPageGeneral.Text = "[tabPageGeneral]";
			// 
			// lblInterval
			// 
			this.lblInterval.Location = new System.Drawing.Point(8, 18);
			this.lblInterval.Name = "lblInterval";
			this.lblInterval.Size = new System.Drawing.Size(196, 20);
			this.lblInterval.TabIndex = 0;
			this.lblInterval.Text = "[lblInterval]";
			// 
			// numInterval
			// 
			this.numInterval.Location = new System.Drawing.Point(208, 16);
			this.numInterval.Maximum = new decimal(new int[] {10080, 0, 0, 0});
			this.numInterval.Minimum = new decimal(new int[] {1, 0, 0, 0});
			this.numInterval.Name = "numInterval";
			this.numInterval.Size = new System.Drawing.Size(60, 20);
			this.numInterval.TabIndex = 1;
			// 
			// lblMinutes
			// 
			this.lblMinutes.Location = new System.Drawing.Point(276, 18);
			this.lblMinutes.Name = "lblMinutes";
			this.lblMinutes.Size = new System.Drawing.Size(112, 20);
			this.lblMinutes.TabIndex = 2;
			this.lblMinutes.Text = "[lblMinutes]";
			// 
			// chkRetrieveAtStartup
			// 
			this.chkRetrieveAtStartup.Location = new System.Drawing.Point(8, 46);
			this.chkRetrieveAtStartup.Name = "chkRetrieveAtStartup";
			this.chkRetrieveAtStartup.Size = new System.Drawing.Size(196, 24);
			this.chkRetrieveAtStartup.TabIndex = 3;
			this.chkRetrieveAtStartup.Text = "[chkRetrieveAtStartup]";
			this.chkRetrieveAtStartup.CheckedChanged += new System.EventHandler(this.UpdateEnabledState);
			// 
			// numStartupWait
			// 
			this.numStartupWait.Location = new System.Drawing.Point(208, 48);
			this.numStartupWait.Maximum = new decimal(new int[] {3600, 0, 0, 0});
			this.numStartupWait.Minimum = new decimal(new int[] {0, 0, 0, 0});
			this.numStartupWait.Name = "numStartupWait";
			this.numStartupWait.Size = new System.Drawing.Size(60, 20);
			this.numStartupWait.TabIndex = 4;
			// 
			// lblSeconds
			// 
			this.lblSeconds.Location = new System.Drawing.Point(276, 50);
			this.lblSeconds.Name = "lblSeconds";
			this.lblSeconds.Size = new System.Drawing.Size(112, 20);
			this.lblSeconds.TabIndex = 5;
			this.lblSeconds.Text = "[lblSeconds]";
			// 
			// chkRetrieveWhenOffline
			// 
			this.chkRetrieveWhenOffline.Location = new System.Drawing.Point(8, 78);
			this.chkRetrieveWhenOffline.Name = "chkRetrieveWhenOffline";
			this.chkRetrieveWhenOffline.Size = new System.Drawing.Size(380, 24);
			this.chkRetrieveWhenOffline.TabIndex = 6;
			this.chkRetrieveWhenOffline.Text = "[chkRetrieveWhenOffline]";
			// 
			// chkShowOldItems
			// 
			this.chkShowOldItems.Location = new System.Drawing.Point(8, 106);
			this.chkShowOldItems.Name = "chkShowOldItems";
			this.chkShowOldItems.Size = new System.Drawing.Size(380, 24);
			this.chkShowOldItems.TabIndex = 7;
			this.chkShowOldItems.Text = "[chkShowOldItems]";
			// 
			// chkShowNewMessageNotification
			// 
			this.chkShowNewMessageNotification.Location = new System.Drawing.Point(8, 134);
			this.chkShowNewMessageNotification.Name = "chkShowNewMessageNotification";
			this.chkShowNewMessageNotification.Size = new System.Drawing.Size(380, 24);
			this.chkShowNewMessageNotification.TabIndex = 8;
			this.chkShowNewMessageNotification.Text = "[chkShowNewMessageNotification]";
			// 
			// chkShowBusyIcon
			// 
			this.chkShowBusyIcon.Location = new System.Drawing.Point(8, 162);
			this.chkShowBusyIcon.Name = "chkShowBusyIcon";
			this.chkShowBusyIcon.Size = new System.Drawing.Size(380, 24);
			this.chkShowBusyIcon.TabIndex = 9;
			this.chkShowBusyIcon.Text = "[chkShowBusyIcon]";
			// 
			// chkShowProgress
			// 
			this.chkShowProgress.Location = new System.Drawing.Point(8, 190);
			this.chkShowProgress.Name = "chkShowProgress";
			this.chkShowProgress.Size = new System.Drawing.Size(380, 24);
			this.chkShowProgress.TabIndex = 10;
			this.chkShowProgress.Text = "[chkShowProgress]";
			// 
			// chkShowIEContextMenu
			// 
			this.chkShowIEContextMenu.Location = new System.Drawing.Point(8, 218);
			this.chkShowIEContextMenu.Name = "chkShowIEContextMenu";
			this.chkShowIEContextMenu.Size = new System.Drawing.Size(380, 24);
			this.chkShowIEContextMenu.TabIndex = 11;
			this.chkShowIEContextMenu.Text = "[chkShowIEContextMenu]";
			// 
			// tabPageFolders
			// 
			this.tabPageFolders.Controls.Add(this.lblDefaultFolder);
			this.tabPageFolders.Controls.Add(this.radFolderAuto);
			this.tabPageFolders.Controls.Add(this.radFolderBase);
			this.tabPageFolders.Controls.Add(this.radFolderSpecific);
			this.tabPageFolders.Controls.Add(this.txtFolderName);
			this.tabPageFolders.Controls.Add(this.btnChooseFolder);
			this.tabPageFolders.Location = new System.Drawing.Point(4, 22);
			this.tabPageFolders.Name = "tabPageFolders";
			this.tabPageFolders.Size = new System.Drawing.Size(396, 356);
			this.tabPageFolders.TabIndex = 1;
			this.tabPageFolders.Text = "[tabPageFolders]";
			// 
			// lblDefaultFolder
			// 
			this.lblDefaultFolder.Location = new System.Drawing.Point(8, 16);
			this.lblDefaultFolder.Name = "lblDefaultFolder";
			this.lblDefaultFolder.Size = new System.Drawing.Size(380, 32);
			this.lblDefaultFolder.TabIndex = 0;
			this.lblDefaultFolder.Text = "[lblDefaultFolder]";
			// 
			// radFolderAuto
			// 
			this.radFolderAuto.Location = new System.Drawing.Point(24, 52);
			this.radFolderAuto.Name = "radFolderAuto";
			this.radFolderAuto.Size = new System.Drawing.Size(364, 24);
			this.radFolderAuto.TabIndex = 1;
			this.radFolderAuto.Text = "[radFolderAuto]";
			// 
			// radFolderBase
			// 
			this.radFolderBase.Location = new System.Drawing.Point(24, 80);
			this.radFolderBase.Name = "radFolderBase";
			this.radFolderBase.Size = new System.Drawing.Size(364, 24);
			this.radFolderBase.TabIndex = 2;
			this.radFolderBase.Text = "[radFolderBase]";
			// 
			// radFolderSpecific
			// 
			this.radFolderSpecific.Location = new System.Drawing.Point(24, 108);
			this.radFolderSpecific.Name = "radFolderSpecific";
			this.radFolderSpecific.Size = new System.Drawing.Size(364, 24);
			this.radFolderSpecific.TabIndex = 3;
			this.radFolderSpecific.Text = "[radFolderSpecific]";
			this.radFolderSpecific.CheckedChanged += new System.EventHandler(this.UpdateEnabledState);
			// 
			// txtFolderName
			// 
			this.txtFolderName.Location = new System.Drawing.Point(40, 136);
			this.txtFolderName.Name = "txtFolderName";
			this.txtFolderName.ReadOnly = true;
			this.txtFolderName.Size = new System.Drawing.Size(240, 20);
			this.txtFolderName.TabIndex = 4;
			this.txtFolderName.Text = "";
			// 
			// btnChooseFolder
			// 
			this.btnChooseFolder.Location = new System.Drawing.Point(288, 135);
			this.btnChooseFolder.Name = "btnChooseFolder";
			this.btnChooseFolder.Size = new System.Drawing.Size(100, 23);
			this.btnChooseFolder.TabIndex = 5;
			this.btnChooseFolder.Text = "[btnChooseFolder]";
			this.btnChooseFolder.Click += new System.EventHandler(this.btnChooseFolder_Click);
			// 
			// tabPageDisplay
			// 
			this.tabPageDisplay.Controls.Add(this.lblStylesheet);
			this.tabPageDisplay.Controls.Add(this.cboStylesheet);
			this.tabPageDisplay.Controls.Add(this.chkSuppressStylesheet);
			this.tabPageDisplay.Controls.Add(this.lblNewsPagePosts);
			this.tabPageDisplay.Controls.Add(this.numNewsPagePosts);
			this.tabPageDisplay.Controls.Add(this.lblNewsPageExcerpts);
			this.tabPageDisplay.Controls.Add(this.numNewsPageExcerpts);
			this.tabPageDisplay.Controls.Add(this.chkNewsPageShowSidebar);
			this.tabPageDisplay.Controls.Add(this.btnColumns);
			this.tabPageDisplay.Location = new System.Drawing.Point(4, 22);
			this.tabPageDisplay.Name = "tabPageDisplay";
			this.tabPageDisplay.Size = new System.Drawing.Size(396, 356);
			this.tabPageDisplay.TabIndex = 2;
			this.tabPageDisplay.Text = "[tabPageDisplay]";
			// 
			// lblStylesheet
			// 
			this.lblStylesheet.Location = new System.Drawing.Point(8, 16);
			this.lblStylesheet.Name = "lblStylesheet";
			this.lblStylesheet.Size = new System.Drawing.Size(380, 20);
			this.lblStylesheet.TabIndex = 0;
			this.lblStylesheet.Text = "[lblStylesheet]";
			// 
			// cboStylesheet
			// 
			this.cboStylesheet.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboStylesheet.Location = new System.Drawing.Point(8, 38);
			this.cboStylesheet.Name = "cboStylesheet";
			this.cboStylesheet.Size = new System.Drawing.Size(280, 21);
			this.cboStylesheet.TabIndex = 1;
			// 
			// chkSuppressStylesheet
			// 
			this.chkSuppressStylesheet.Location = new System.Drawing.Point(8, 70);
			this.chkSuppressStylesheet.Name = "chkSuppressStylesheet";
			this.chkSuppressStylesheet.Size = new System.Drawing.Size(380, 24);
			this.chkSuppressStylesheet.TabIndex = 2;
			this.chkSuppressStylesheet.Text = "[chkSuppressStylesheet]";
			// 
			// lblNewsPagePosts
			// 
			this.lblNewsPagePosts.Location = new System.Drawing.Point(8, 112);
			this.lblNewsPagePosts.Name = "lblNewsPagePosts";
			this.lblNewsPagePosts.Size = new System.Drawing.Size(280, 20);
			this.lblNewsPagePosts.TabIndex = 3;
			this.lblNewsPagePosts.Text = "[lblNewsPagePosts]";
			// 
			// numNewsPagePosts
			// 
			this.numNewsPagePosts.Location = new System.Drawing.Point(296, 110);
			this.numNewsPagePosts.Maximum = new decimal(new int[] {100, 0, 0, 0});
			this.numNewsPagePosts.Minimum = new decimal(new int[] {1, 0, 0, 0});
			this.numNewsPagePosts.Name = "numNewsPagePosts";
			this.numNewsPagePosts.Size = new System.Drawing.Size(60, 20);
			this.numNewsPagePosts.TabIndex = 4;
			// 
			// lblNewsPageExcerpts
			// 
			this.lblNewsPageExcerpts.Location = new System.Drawing.Point(8, 140);
			this.lblNewsPageExcerpts.Name = "lblNewsPageExcerpts";
			this.lblNewsPageExcerpts.Size = new System.Drawing.Size(280, 20);
			this.lblNewsPageExcerpts.TabIndex = 5;
			this.lblNewsPageExcerpts.Text = "[lblNewsPageExcerpts]";
			// 
			// numNewsPageExcerpts
			// 
			this.numNewsPageExcerpts.Location = new System.Drawing.Point(296, 138);
			this.numNewsPageExcerpts.Maximum = new decimal(new int[] {100, 0, 0, 0});
			this.numNewsPageExcerpts.Minimum = new decimal(new int[] {0, 0, 0, 0});
			this.numNewsPageExcerpts.Name = "numNewsPageExcerpts";
			this.numNewsPageExcerpts.Size = new System.Drawing.Size(60, 20);
			this.numNewsPageExcerpts.TabIndex = 6;
			// 
			// chkNewsPageShowSidebar
			// 
			this.chkNewsPageShowSidebar.Location = new System.Drawing.Point(8, 166);
			this.chkNewsPageShowSidebar.Name = "chkNewsPageShowSidebar";
			this.chkNewsPageShowSidebar.Size = new System.Drawing.Size(380, 24);
			this.chkNewsPageShowSidebar.TabIndex = 7;
			this.chkNewsPageShowSidebar.Text = "[chkNewsPageShowSidebar]";
			// 
			// btnColumns
			// 
			this.btnColumns.Location = new System.Drawing.Point(8, 210);
			this.btnColumns.Name = "btnColumns";
			this.btnColumns.Size = new System.Drawing.Size(160, 23);
			this.btnColumns.TabIndex = 8;
			this.btnColumns.Text = "[btnColumns]";
			this.btnColumns.Click += new System.EventHandler(this.btnColumns_Click);
			// 
			// tabPageConnection
			// 
			this.tabPageConnection.Controls.Add(this.grpProxyServer);
			this.tabPageConnection.Controls.Add(this.grpProxyLogin);
			this.tabPageConnection.Location = new System.Drawing.Point(4, 22);
			this.tabPageConnection.Name = "tabPageConnection";
			this.tabPageConnection.Size = new System.Drawing.Size(396, 356);
			this.tabPageConnection.TabIndex = 3;
			this.tabPageConnection.Text = "[tabPageConnection]";
			// 
			// grpProxyServer
			// 
			this.grpProxyServer.Controls.Add(this.radProxyDefault);
			this.grpProxyServer.Controls.Add(this.radProxyCustom);
			this.grpProxyServer.Controls.Add(this.txtProxyAddress);
			this.grpProxyServer.Controls.Add(this.chkBypassProxyOnLocal);
			this.grpProxyServer.Controls.Add(this.radProxyNone);
			this.grpProxyServer.Location = new System.Drawing.Point(8, 8);
			this.grpProxyServer.Name = "grpProxyServer";
			this.grpProxyServer.Size = new System.Drawing.Size(380, 144);
			this.grpProxyServer.TabIndex = 0;
			this.grpProxyServer.Text = "[grpProxyServer]";
			// 
			// radProxyDefault
			// 
			this.radProxyDefault.Location = new System.Drawing.Point(12, 20);
			this.radProxyDefault.Name = "radProxyDefault";
			this.radProxyDefault.Size = new System.Drawing.Size(356, 20);
			this.radProxyDefault.TabIndex = 0;
			this.radProxyDefault.Text = "[radProxyDefault]";
			this.radProxyDefault.CheckedChanged += new System.EventHandler(this.UpdateEnabledState);
			// 
			// radProxyCustom
			// 
			this.radProxyCustom.Location = new System.Drawing.Point(12, 44);
			this.radProxyCustom.Name = "radProxyCustom";
			this.radProxyCustom.Size = new System.Drawing.Size(356, 20);
			this.radProxyCustom.TabIndex = 1;
			this.radProxyCustom.Text = "[radProxyCustom]";
			this.radProxyCustom.CheckedChanged += new System.EventHandler(this.UpdateEnabledState);
			// 
			// txtProxyAddress
			// 
			this.txtProxyAddress.Location = new System.Drawing.Point(28, 68);
			this.txtProxyAddress.Name = "txtProxyAddress";
			this.txtProxyAddress.Size = new System.Drawing.Size(340, 20);
			this.txtProxyAddress.TabIndex = 2;
			this.txtProxyAddress.Text = "";
			// 
			// chkBypassProxyOnLocal
			// 
			this.chkBypassProxyOnLocal.Location = new System.Drawing.Point(28, 92);
			this.chkBypassProxyOnLocal.Name = "chkBypassProxyOnLocal";
			this.chkBypassProxyOnLocal.Size = new System.Drawing.Size(340, 20);
			this.chkBypassProxyOnLocal.TabIndex = 3;
			this.chkBypassProxyOnLocal.Text = "[chkBypassProxyOnLocal]";
			// 
			// radProxyNone
			// 
			this.radProxyNone.Location = new System.Drawing.Point(12, 116);
			this.radProxyNone.Name = "radProxyNone";
			this.radProxyNone.Size = new System.Drawing.Size(356, 20);
			this.radProxyNone.TabIndex = 4;
			this.radProxyNone.Text = "[radProxyNone]";
			this.radProxyNone.CheckedChanged += new System.EventHandler(this.UpdateEnabledState);
			// 
			// grpProxyLogin
			// 
			this.grpProxyLogin.Controls.Add(this.radProxyNoLogin);
			this.grpProxyLogin.Controls.Add(this.radProxyDefaultLogin);
			this.grpProxyLogin.Controls.Add(this.radProxySpecificLogin);
			this.grpProxyLogin.Controls.Add(this.lblProxyUser);
			this.grpProxyLogin.Controls.Add(this.txtProxyUser);
			this.grpProxyLogin.Controls.Add(this.lblProxyPassword);
			this.grpProxyLogin.Controls.Add(this.txtProxyPassword);
			this.grpProxyLogin.Controls.Add(this.lblProxyDomain);
			this.grpProxyLogin.Controls.Add(this.txtProxyDomain);
			this.grpProxyLogin.Location = new System.Drawing.Point(8, 160);
			this.grpProxyLogin.Name = "grpProxyLogin";
			this.grpProxyLogin.Size = new System.Drawing.Size(380, 172);
			this.grpProxyLogin.TabIndex = 1;
			this.grpProxyLogin.Text = "[grpProxyLogin]";
			// 
			// radProxyNoLogin
			// 
			this.radProxyNoLogin.Location = new System.Drawing.Point(12, 20);
			this.radProxyNoLogin.Name = "radProxyNoLogin";
			this.radProxyNoLogin.Size = new System.Drawing.Size(356, 20);
			this.radProxyNoLogin.TabIndex = 0;
			this.radProxyNoLogin.Text = "[radProxyNoLogin]";
			this.radProxyNoLogin.CheckedChanged += new System.EventHandler(this.UpdateEnabledState);
			// 
			// radProxyDefaultLogin
			// 
			this.radProxyDefaultLogin.Location = new System.Drawing.Point(12, 44);
			this.radProxyDefaultLogin.Name = "radProxyDefaultLogin";
			this.radProxyDefaultLogin.Size = new System.Drawing.Size(356, 20);
			this.radProxyDefaultLogin.TabIndex = 1;
			this.radProxyDefaultLogin.Text = "[radProxyDefaultLogin]";
			this.radProxyDefaultLogin.CheckedChanged += new System.EventHandler(this.UpdateEnabledState);
			// 
			// radProxySpecificLogin
			// 
			this.radProxySpecificLogin.Location = new System.Drawing.Point(12, 68);
			this.radProxySpecificLogin.Name = "radProxySpecificLogin";
			this.radProxySpecificLogin.Size = new System.Drawing.Size(356, 20);
			this.radProxySpecificLogin.TabIndex = 2;
			this.radProxySpecificLogin.Text = "[radProxySpecificLogin]";
			this.radProxySpecificLogin.CheckedChanged += new System.EventHandler(this.UpdateEnabledState);
			// 
			// lblProxyUser
			// 
			this.lblProxyUser.Location = new System.Drawing.Point(28, 98);
			this.lblProxyUser.Name = "lblProxyUser";
			this.lblProxyUser.Size = new System.Drawing.Size(100, 20);
			this.lblProxyUser.TabIndex = 3;
			this.lblProxyUser.Text = "[lblProxyUser]";
			// 
			// txtProxyUser
			// 
			this.txtProxyUser.Location = new System.Drawing.Point(132, 96);
			this.txtProxyUser.Name = "txtProxyUser";
			this.txtProxyUser.Size = new System.Drawing.Size(236, 20);
			this.txtProxyUser.TabIndex = 4;
			this.txtProxyUser.Text = "";
			// 
			// lblProxyPassword
			// 
			this.lblProxyPassword.Location = new System.Drawing.Point(28, 122);
			this.lblProxyPassword.Name = "lblProxyPassword";
			this.lblProxyPassword.Size = new System.Drawing.Size(100, 20);
			this.lblProxyPassword.TabIndex = 5;
			this.lblProxyPassword.Text = "[lblProxyPassword]";
			// 
			// txtProxyPassword
			// 
			this.txtProxyPassword.Location = new System.Drawing.Point(132, 120);
			this.txtProxyPassword.Name = "txtProxyPassword";
			this.txtProxyPassword.PasswordChar = '*';
			this.txtProxyPassword.Size = new System.Drawing.Size(236, 20);
			this.txtProxyPassword.TabIndex = 6;
			this.txtProxyPassword.Text = "";
			// 
			// lblProxyDomain
			// 
			this.lblProxyDomain.Location = new System.Drawing.Point(28, 146);
			this.lblProxyDomain.Name = "lblProxyDomain";
			this.lblProxyDomain.Size = new System.Drawing.Size(100, 20);
			this.lblProxyDomain.TabIndex = 7;
			this.lblProxyDomain.Text = "[lblProxyDomain]";
			// 
			// txtProxyDomain
			// 
			this.txtProxyDomain.Location = new System.Drawing.Point(132, 144);
			this.txtProxyDomain.Name = "txtProxyDomain";
			this.txtProxyDomain.Size = new System.Drawing.Size(236, 20);
			this.txtProxyDomain.TabIndex = 8;
			this.txtProxyDomain.Text = "";
			// 
			// tabPagePosting
			// 
			this.tabPagePosting.Controls.Add(this.lblPlugIn);
			this.tabPagePosting.Controls.Add(this.cboPlugIn);
			this.tabPagePosting.Controls.Add(this.chkQuoteWithFeedName);
			this.tabPagePosting.Controls.Add(this.chkPostAlwaysEdit);
			this.tabPagePosting.Controls.Add(this.chkPostCleanHtml);
			this.tabPagePosting.Controls.Add(this.chkPostRemoveFontTags);
			this.tabPagePosting.Controls.Add(this.chkPostPromptSave);
			this.tabPagePosting.Controls.Add(this.chkPostPromptSaveOfflineOnly);
			this.tabPagePosting.Controls.Add(this.chkMsgShowSavePostInfo);
			this.tabPagePosting.Location = new System.Drawing.Point(4, 22);
			this.tabPagePosting.Name = "tabPagePosting";
			this.tabPagePosting.Size = new System.Drawing.Size(396, 356);
			this.tabPagePosting.TabIndex = 4;
			this.tabPagePosting.Text = "[tabPagePosting]";
			// 
			// lblPlugIn
			// 
			this.lblPlugIn.Location = new System.Drawing.Point(8, 16);
			this.lblPlugIn.Name = "lblPlugIn";
			this.lblPlugIn.Size = new System.Drawing.Size(380, 20);
			this.lblPlugIn.TabIndex = 0;
			this.lblPlugIn.Text = "[lblPlugIn]";
			// 
			// cboPlugIn
			// 
			this.cboPlugIn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboPlugIn.Location = new System.Drawing.Point(8, 38);
			this.cboPlugIn.Name = "cboPlugIn";
			this.cboPlugIn.Size = new System.Drawing.Size(280, 21);
			this.cboPlugIn.TabIndex = 1;
			// 
			// chkQuoteWithFeedName
			// 
			this.chkQuoteWithFeedName.Location = new System.Drawing.Point(8, 72);
			this.chkQuoteWithFeedName.Name = "chkQuoteWithFeedName";
			this.chkQuoteWithFeedName.Size = new System.Drawing.Size(380, 24);
			this.chkQuoteWithFeedName.TabIndex = 2;
			this.chkQuoteWithFeedName.Text = "[chkQuoteWithFeedName]";
			// 
			// chkPostAlwaysEdit
			// 
			this.chkPostAlwaysEdit.Location = new System.Drawing.Point(8, 100);
			this.chkPostAlwaysEdit.Name = "chkPostAlwaysEdit";
			this.chkPostAlwaysEdit.Size = new System.Drawing.Size(380, 24);
			this.chkPostAlwaysEdit.TabIndex = 3;
			this.chkPostAlwaysEdit.Text = "[chkPostAlwaysEdit]";
			// 
			// chkPostCleanHtml
			// 
			this.chkPostCleanHtml.Location = new System.Drawing.Point(8, 128);
			this.chkPostCleanHtml.Name = "chkPostCleanHtml";
			this.chkPostCleanHtml.Size = new System.Drawing.Size(380, 24);
			this.chkPostCleanHtml.TabIndex = 4;
			this.chkPostCleanHtml.Text = "[chkPostCleanHtml]";
			// 
			// chkPostRemoveFontTags
			// 
			this.chkPostRemoveFontTags.Location = new System.Drawing.Point(8, 156);
			this.chkPostRemoveFontTags.Name = "chkPostRemoveFontTags";
			this.chkPostRemoveFontTags.Size = new System.Drawing.Size(380, 24);
			this.chkPostRemoveFontTags.TabIndex = 5;
			this.chkPostRemoveFontTags.Text = "[chkPostRemoveFontTags]";
			// 
			// chkPostPromptSave
			// 
			this.chkPostPromptSave.Location = new System.Drawing.Point(8, 184);
			this.chkPostPromptSave.Name = "chkPostPromptSave";
			this.chkPostPromptSave.Size = new System.Drawing.Size(380, 24);
			this.chkPostPromptSave.TabIndex = 6;
			this.chkPostPromptSave.Text = "[chkPostPromptSave]";
			this.chkPostPromptSave.CheckedChanged += new System.EventHandler(this.UpdateEnabledState);
			// 
			// chkPostPromptSaveOfflineOnly
			// 
			this.chkPostPromptSaveOfflineOnly.Location = new System.Drawing.Point(24, 212);
			this.chkPostPromptSaveOfflineOnly.Name = "chkPostPromptSaveOfflineOnly";
			this.chkPostPromptSaveOfflineOnly.Size = new System.Drawing.Size(364, 24);
			this.chkPostPromptSaveOfflineOnly.TabIndex = 7;
			this.chkPostPromptSaveOfflineOnly.Text = "[chkPostPromptSaveOfflineOnly]";
			// 
			// chkMsgShowSavePostInfo
			// 
			this.chkMsgShowSavePostInfo.Location = new System.Drawing.Point(8, 240);
			this.chkMsgShowSavePostInfo.Name = "chkMsgShowSavePostInfo";
			this.chkMsgShowSavePostInfo.Size = new System.Drawing.Size(380, 24);
			this.chkMsgShowSavePostInfo.TabIndex = 8;
			this.chkMsgShowSavePostInfo.Text = "[chkMsgShowSavePostInfo]";
			// 
			// tabPageAccount
			// 
			this.tabPageAccount.Controls.Add(this.lblAccount);
			this.tabPageAccount.Controls.Add(this.lblUsername);
			this.tabPageAccount.Controls.Add(this.txtUsername);
			this.tabPageAccount.Controls.Add(this.lblPassword);
			this.tabPageAccount.Controls.Add(this.txtPassword);
			this.tabPageAccount.Controls.Add(this.chkSyncSubscriptions);
			this.tabPageAccount.Controls.Add(this.lblWelcomeWizard);
			this.tabPageAccount.Controls.Add(this.btnWelcomeWizard);
			this.tabPageAccount.Location = new System.Drawing.Point(4, 22);
			this.tabPageAccount.Name = "tabPageAccount";
			this.tabPageAccount.Size = new System.Drawing.Size(396, 356);
			this.tabPageAccount.TabIndex = 5;
			this.tabPageAccount.Text = "[tabPageAccount]";
			// 
			// lblAccount
			// 
			this.lblAccount.Location = new System.Drawing.Point(8, 16);
			this.lblAccount.Name = "lblAccount";
			this.lblAccount.Size = new System.Drawing.Size(380, 32);
			this.lblAccount.TabIndex = 0;
			this.lblAccount.Text = "[lblAccount]";
			// 
			// lblUsername
			// 
			this.lblUsername.Location = new System.Drawing.Point(8, 62);
			this.lblUsername.Name = "lblUsername";
			this.lblUsername.Size = new System.Drawing.Size(100, 20);
			this.lblUsername.TabIndex = 1;
			this.lblUsername.Text = "[lblUsername]";
			// 
			// txtUsername
			// 
			this.txtUsername.Location = new System.Drawing.Point(112, 60);
			this.txtUsername.Name = "txtUsername";
			this.txtUsername.Size = new System.Drawing.Size(200, 20);
			this.txtUsername.TabIndex = 2;
			this.txtUsername.Text = "";
			this.txtUsername.TextChanged += new System.EventHandler(this.UpdateEnabledState);
			// 
			// lblPassword
			// 
			this.lblPassword.Location = new System.Drawing.Point(8, 90);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(100, 20);
			this.lblPassword.TabIndex = 3;
			this.lblPassword.Text = "[lblPassword]";
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(112, 88);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(200, 20);
			this.txtPassword.TabIndex = 4;
			this.txtPassword.Text = "";
			// 
			// chkSyncSubscriptions
			// 
			this.chkSyncSubscriptions.Location = new System.Drawing.Point(8, 120);
			this.chkSyncSubscriptions.Name = "chkSyncSubscriptions";
			this.chkSyncSubscriptions.Size = new System.Drawing.Size(380, 24);
			this.chkSyncSubscriptions.TabIndex = 5;
			this.chkSyncSubscriptions.Text = "[chkSyncSubscriptions]";
			// 
			// lblWelcomeWizard
			// 
			this.lblWelcomeWizard.Location = new System.Drawing.Point(8, 168);
			this.lblWelcomeWizard.Name = "lblWelcomeWizard";
			this.lblWelcomeWizard.Size = new System.Drawing.Size(380, 32);
			this.lblWelcomeWizard.TabIndex = 6;
			this.lblWelcomeWizard.Text = "[lblWelcomeWizard]";
			// 
			// btnWelcomeWizard
			// 
			this.btnWelcomeWizard.Location = new System.Drawing.Point(8, 204);
			this.btnWelcomeWizard.Name = "btnWelcomeWizard";
			this.btnWelcomeWizard.Size = new System.Drawing.Size(160, 23);
			this.btnWelcomeWizard.TabIndex = 7;
			this.btnWelcomeWizard.Text = "[btnWelcomeWizard]";
			this.btnWelcomeWizard.Click += new System.EventHandler(this.btnWelcomeWizard_Click);
			// 
			// tabPageAdvanced
			// 
			this.tabPageAdvanced.Controls.Add(this.lblThreadCount);
			this.tabPageAdvanced.Controls.Add(this.numThreadCount);
			this.tabPageAdvanced.Controls.Add(this.lblMaxNNTPMessages);
			this.tabPageAdvanced.Controls.Add(this.numMaxNNTPMessages);
			this.tabPageAdvanced.Controls.Add(this.chkNeverRedirect);
			this.tabPageAdvanced.Controls.Add(this.chkAlwaysCheckFeedPrefix);
			this.tabPageAdvanced.Controls.Add(this.chkUseFastAddMode);
			this.tabPageAdvanced.Location = new System.Drawing.Point(4, 22);
			this.tabPageAdvanced.Name = "tabPageAdvanced";
			this.tabPageAdvanced.Size = new System.Drawing.Size(396, 356);
			this.tabPageAdvanced.TabIndex = 6;
			this.tabPageAdvanced.Text = "[tabPageAdvanced]";
			// 
			// lblThreadCount
			// 
			this.lblThreadCount.Location = new System.Drawing.Point(8, 18);
			this.lblThreadCount.Name = "lblThreadCount";
			this.lblThreadCount.Size = new System.Drawing.Size(280, 20);
			this.lblThreadCount.TabIndex = 0;
			this.lblThreadCount.Text = "[lblThreadCount]";
			// 
			// numThreadCount
			// 
			this.numThreadCount.Location = new System.Drawing.Point(296, 16);
			this.numThreadCount.Maximum = new decimal(new int[] {20, 0, 0, 0});
			this.numThreadCount.Minimum = new decimal(new int[] {1, 0, 0, 0});
			this.numThreadCount.Name = "numThreadCount";
			this.numThreadCount.Size = new System.Drawing.Size(60, 20);
			this.numThreadCount.TabIndex = 1;
			// 
			// lblMaxNNTPMessages
			// 
			this.lblMaxNNTPMessages.Location = new System.Drawing.Point(8, 46);
			this.lblMaxNNTPMessages.Name = "lblMaxNNTPMessages";
			this.lblMaxNNTPMessages.Size = new System.Drawing.Size(280, 20);
			this.lblMaxNNTPMessages.TabIndex = 2;
			this.lblMaxNNTPMessages.Text = "[lblMaxNNTPMessages]";
			// 
			// numMaxNNTPMessages
			// 
			this.numMaxNNTPMessages.Location = new System.Drawing.Point(296, 44);
			this.numMaxNNTPMessages.Maximum = new decimal(new int[] {100000, 0, 0, 0});
			this.numMaxNNTPMessages.Minimum = new decimal(new int[] {1, 0, 0, 0});
			this.numMaxNNTPMessages.Name = "numMaxNNTPMessages";
			this.numMaxNNTPMessages.Size = new System.Drawing.Size(60, 20);
			this.numMaxNNTPMessages.TabIndex = 3;
			// 
			// chkNeverRedirect
			// 
			this.chkNeverRedirect.Location = new System.Drawing.Point(8, 78);
			this.chkNeverRedirect.Name = "chkNeverRedirect";
			this.chkNeverRedirect.Size = new System.Drawing.Size(380, 24);
			this.chkNeverRedirect.TabIndex = 4;
			this.chkNeverRedirect.Text = "[chkNeverRedirect]";
			// 
			// chkAlwaysCheckFeedPrefix
			// 
			this.chkAlwaysCheckFeedPrefix.Location = new System.Drawing.Point(8, 106);
			this.chkAlwaysCheckFeedPrefix.Name = "chkAlwaysCheckFeedPrefix";
			this.chkAlwaysCheckFeedPrefix.Size = new System.Drawing.Size(380, 24);
			this.chkAlwaysCheckFeedPrefix.TabIndex = 5;
			this.chkAlwaysCheckFeedPrefix.Text = "[chkAlwaysCheckFeedPrefix]";
			// 
			// chkUseFastAddMode
			// 
			this.chkUseFastAddMode.Location = new System.Drawing.Point(8, 134);
			this.chkUseFastAddMode.Name = "chkUseFastAddMode";
			this.chkUseFastAddMode.Size = new System.Drawing.Size(380, 24);
			this.chkUseFastAddMode.TabIndex = 6;
			this.chkUseFastAddMode.Text = "[chkUseFastAddMode]";
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point(256, 398);
			this.btnOk.Name = "btnOk";
			this.btnOk.TabIndex = 1;
			this.btnOk.Text = "[btnOk]";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(337, 398);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "[btnCancel]";
			// 
			// Options
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(420, 430);
			this.Controls.Add(this.tabControl1);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Options";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "[Title]";
			this.Load += new System.EventHandler(this.Options_Load);
			((System.ComponentModel.ISupportInitialize)(this.numInterval)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numStartupWait)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numNewsPagePosts)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numNewsPageExcerpts)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numThreadCount)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numMaxNNTPMessages)).EndInit();
			this.tabControl1.ResumeLayout(false);
			this.tabPageGeneral.ResumeLayout(false);
			this.tabPageFolders.ResumeLayout(false);
			this.tabPageDisplay.ResumeLayout(false);
			this.tabPageConnection.ResumeLayout(false);
			this.tabPagePosting.ResumeLayout(false);
			this.tabPageAccount.ResumeLayout(false);
			this.tabPageAdvanced.ResumeLayout(false);
			this.grpProxyServer.ResumeLayout(false);
			this.grpProxyLogin.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// The plug-ins live in the plugins folder beside the add-in; PostingPlugInPath is relative
		/// to it.
		/// </summary>
		private static string GetPlugInDirectory()
		{
			// This path has no trailing separator, unlike GetAssemblyDir; it is only passed to
			// Directory.Exists and Directory.GetFiles.
			return NGUtils.GetAssemblyDir() + "plugins";
		}

		/// <summary>
		/// Assigning a value outside Minimum..Maximum to NumericUpDown.Value throws
		/// ArgumentOutOfRangeException, so the value is clamped first. For example, a stored
		/// interval of 0 shows as 1 and 20000 shows as 10080.
		/// </summary>
		private static void SetNumber(NumericUpDown num, int value)
		{
			// a stored value out of the control's range is shown at the nearest end
			num.Value = Math.Max(num.Minimum, Math.Min(num.Maximum, value));
		}

		/// <summary>
		/// Runs on the Load event, after the constructor has stored postManager and news, so news
		/// can already be used here.
		/// </summary>
		private void Options_Load(object sender, System.EventArgs e)
		{
			// General
			SetNumber(numInterval, ConfigInfo.Interval);
			chkRetrieveAtStartup.Checked = ConfigInfo.RetrieveAtStartup;
			SetNumber(numStartupWait, ConfigInfo.RetrieveStartupWait);
			chkRetrieveWhenOffline.Checked = ConfigInfo.RetrieveWhenOffline;
			// When a subscription manager is present, its flag is used rather than ConfigInfo;
			// btnOk_Click writes the value back to the same place.
			chkShowOldItems.Checked = (news != null) ? news.showOldItems : ConfigInfo.ShowOldItems;
			chkShowNewMessageNotification.Checked = ConfigInfo.ShowNewMessageNotification;
			chkShowBusyIcon.Checked = ConfigInfo.ShowBusyIcon;
			chkShowProgress.Checked = ConfigInfo.ShowProgress;
			chkShowIEContextMenu.Checked = ConfigInfo.ShowIEContextMenu;

			// Folders: a default folder that is empty or the news folder itself means the news folder
			defaultFolderEntryID = ConfigInfo.DefaultFolderEntryID;
			defaultFolderName = ConfigInfo.DefaultFolderName;
			// The auto flag takes precedence over any stored entry ID.
			if (ConfigInfo.DefaultFolderTypeAuto)
			{
				radFolderAuto.Checked = true;
			}
			else if (defaultFolderEntryID.Length == 0 || defaultFolderEntryID.Equals(ConfigInfo.NewsFolderEntryID))
			{
				radFolderBase.Checked = true;
			}
			else
			{
				radFolderSpecific.Checked = true;
				// Only the specific case fills the text box. In the other cases
				// defaultFolderEntryID still holds the stored ID, but OK saves "" unless
				// radFolderSpecific is checked.
				txtFolderName.Text = defaultFolderName;
			}

			// Display
			string dir = NGUtils.GetRenderStylesheetDir();
			string defaultStylesheet = ConfigInfo.DefaultRenderStylesheet;
			if (Directory.Exists(dir))
			{
				// The ? wildcard at the end of the pattern lets both a.xsl and a.xslt match.
				string[] files = Directory.GetFiles(dir, "*.xsl?");
				// The full paths share one folder, so sorting them puts the list in file-name
				// order.
				Array.Sort(files);
				foreach (string file in files)
				{
					cboStylesheet.Items.Add(Path.GetFileName(file));
				}
			}
			// A stored stylesheet that is not in the folder is still added, so that SelectedItem
			// can select it and the combo box does not open with no selection.
			if (!cboStylesheet.Items.Contains(defaultStylesheet))
			{
				cboStylesheet.Items.Add(defaultStylesheet);
			}
			cboStylesheet.SelectedItem = defaultStylesheet;
			chkSuppressStylesheet.Checked = ConfigInfo.SuppressStylesheet;
			SetNumber(numNewsPagePosts, ConfigInfo.NewsPagePosts);
			SetNumber(numNewsPageExcerpts, ConfigInfo.NewsPageExcerpts);
			chkNewsPageShowSidebar.Checked = ConfigInfo.NewsPageShowSidebar;

			// Connection
			switch (ConfigInfo.ProxyServerType)
			{
				// Any stored type other than CustomProxy or NoProxy, including DefaultProxy,
				// checks radProxyDefault.
				case ConfigInfo.ProxyType.CustomProxy:
					radProxyCustom.Checked = true;
					break;
				case ConfigInfo.ProxyType.NoProxy:
					radProxyNone.Checked = true;
					break;
				default:
					radProxyDefault.Checked = true;
					break;
			}
			// Address and login fields are filled whatever the type is, so they still show their
			// values if the user switches to custom or specific login.
			txtProxyAddress.Text = ConfigInfo.ProxyAddress;
			chkBypassProxyOnLocal.Checked = ConfigInfo.BypassProxyOnLocal;
			txtProxyUser.Text = ConfigInfo.ProxyUser;
			txtProxyPassword.Text = ConfigInfo.ProxyPassword;
			txtProxyDomain.Text = ConfigInfo.ProxyDomain;
			// the proxy uses the Windows login first, then a stored user, else no login
			if (ConfigInfo.ProxyUseDefaultCredentials)
				radProxyDefaultLogin.Checked = true;
			else if (txtProxyUser.Text.Length > 0)
				radProxySpecificLogin.Checked = true;
			else
				radProxyNoLogin.Checked = true;

			// Posting
			string plugIn = ConfigInfo.PostingPlugInPath;
			// Item 0 is the no-plug-in entry; OK saves "" whenever SelectedIndex is 0. The other
			// items are bare file names, matching a PostingPlugInPath relative to the plugins
			// folder.
			cboPlugIn.Items.Add(_S("NoPlugIn"));
			if (Directory.Exists(GetPlugInDirectory()))
			{
				string[] files = Directory.GetFiles(GetPlugInDirectory(), "*.dll");
				Array.Sort(files);
				foreach (string file in files)
				{
					cboPlugIn.Items.Add(Path.GetFileName(file));
				}
			}
			// An empty stored path selects the no-plug-in entry.
			if (plugIn.Length == 0)
			{
				cboPlugIn.SelectedIndex = 0;
			}
			else
			{
				// a plug-in that is no longer in the folder stays chosen until the user changes it
				if (!cboPlugIn.Items.Contains(plugIn))
				{
					cboPlugIn.Items.Add(plugIn);
				}
				cboPlugIn.SelectedItem = plugIn;
			}
			chkQuoteWithFeedName.Checked = ConfigInfo.QuoteWithFeedName;
			chkPostAlwaysEdit.Checked = ConfigInfo.PostAlwaysEdit;
			chkPostCleanHtml.Checked = ConfigInfo.PostCleanHtml;
			chkPostRemoveFontTags.Checked = ConfigInfo.PostRemoveFontTags;
			chkPostPromptSave.Checked = ConfigInfo.PostPromptSave;
			chkPostPromptSaveOfflineOnly.Checked = ConfigInfo.PostPromptSaveOfflineOnly;
			chkMsgShowSavePostInfo.Checked = ConfigInfo.MsgShowSavePostInfo;

			// Account
			txtUsername.Text = ConfigInfo.NORLAZAUsername;
			txtPassword.Text = ConfigInfo.NORLAZAPassword;
			chkSyncSubscriptions.Checked = ConfigInfo.NORLAZASyncSubscriptions;

			// Advanced
			SetNumber(numThreadCount, ConfigInfo.ThreadCount);
			SetNumber(numMaxNNTPMessages, ConfigInfo.MaxNNTPMessages);
			chkNeverRedirect.Checked = ConfigInfo.NeverRedirect;
			chkAlwaysCheckFeedPrefix.Checked = ConfigInfo.AlwaysCheckFeedPrefix;
			chkUseFastAddMode.Checked = ConfigInfo.UseFastAddMode;

			// Setting Checked to the value it already has raises no CheckedChanged event, so this
			// call makes the enabled states match every loaded value.
			UpdateEnabledState(this, EventArgs.Empty);
		}

		/// <summary>
		/// Only toggles Enabled, so a disabled control keeps its value. btnOk_Click decides by the
		/// radio buttons (and, for sync, by Enabled) whether a value is saved.
		/// </summary>
		private void UpdateEnabledState(object sender, System.EventArgs e)
		{
			numStartupWait.Enabled = chkRetrieveAtStartup.Checked;
			txtFolderName.Enabled = radFolderSpecific.Checked;
			txtProxyAddress.Enabled = radProxyCustom.Checked;
			chkBypassProxyOnLocal.Enabled = radProxyCustom.Checked;
			// Disabling the group disables every login control inside it, whatever their own
			// Enabled values are; for example, choosing no proxy greys out all the login fields.
			grpProxyLogin.Enabled = !radProxyNone.Checked;
			txtProxyUser.Enabled = radProxySpecificLogin.Checked;
			txtProxyPassword.Enabled = radProxySpecificLogin.Checked;
			txtProxyDomain.Enabled = radProxySpecificLogin.Checked;
			chkPostPromptSaveOfflineOnly.Enabled = chkPostPromptSave.Checked;
			// subscriptions sync through the account, so there is nothing to sync without one
			chkSyncSubscriptions.Enabled = txtUsername.Text.Trim().Length > 0;
		}

		/// <summary>
		/// Only a folder inside the news folder can take new subscriptions' posts.
		/// </summary>
		private void btnChooseFolder_Click(object sender, System.EventArgs e)
		{
			// PickFolder returns null when the user cancels the picker. The folder and the
			// namespace are released in finally, including on the early return for a rejected
			// folder, so EntryID and Name are copied into strings before that.
			NameSpace nameSpace = postManager.Application.GetNamespace("MAPI");
			MAPIFolder folder = null;
			try
			{
				folder = nameSpace.PickFolder();
				if (folder != null)
				{
					// A rejected folder leaves the earlier choice and the radio buttons unchanged.
					if (!postManager.IsFolderUnderNewsFolder(folder))
					{
						MsgBox(MessageBoxButtons.OK, MessageBoxIcon.Error, "SelectedFolderNoUnderNews");
						return;
					}
					defaultFolderEntryID = folder.EntryID;
					defaultFolderName = folder.Name;
					txtFolderName.Text = defaultFolderName;
					// Checking this button raises CheckedChanged, which enables txtFolderName
					// through UpdateEnabledState.
					radFolderSpecific.Checked = true;
				}
			}
			catch (System.Exception ex)
			{
				// Failures are only logged, and the earlier choice stays in place.
				Logger.Log(Logger.Level.ERROR, "Exception picking folder", ex);
			}
			finally
			{
				NGUtils.ReleaseComObject(folder);
				NGUtils.ReleaseComObject(nameSpace);
			}
		}

		private void btnColumns_Click(object sender, System.EventArgs e)
		{
			// Whatever the column dialog returns does not affect this dialog's OK or Cancel.
			using (ColMappingDlg dlg = new ColMappingDlg())
			{
				dlg.ShowDialog(this);
			}
		}

		private void btnWelcomeWizard_Click(object sender, System.EventArgs e)
		{
			// The wizard runs after the dialog has closed; nothing on the pages is saved.
			runWelcomeWizard = true;
			// Setting DialogResult on a modal form closes it, and the caller reads
			// runWelcomeWizard afterwards.
			DialogResult = DialogResult.Cancel;
		}

		/// <summary>
		/// Checks the entries that cannot be saved as they are (the dialog then stays open on
		/// that tab), writes every setting, and puts the proxy settings into effect at once.
		/// </summary>
		private void btnOk_Click(object sender, System.EventArgs e)
		{
			// radFolderSpecific can be checked without a folder ever being picked. Nothing is
			// written until both checks pass, and DialogResult.None keeps the modal dialog open.
			if (radFolderSpecific.Checked && defaultFolderEntryID.Length == 0)
			{
				tabControl1.SelectedTab = tabPageFolders;
				MsgBox(MessageBoxIcon.Warning, "ChooseFolder");
				DialogResult = DialogResult.None;
				return;
			}
			if (radProxyCustom.Checked)
			{
				// The WebProxy is built only so that its constructor can reject a malformed
				// address with UriFormatException; the object is then discarded. A blank address
				// fails without a parse.
				bool validAddress = txtProxyAddress.Text.Trim().Length > 0;
				try
				{
					if (validAddress)
						new WebProxy(txtProxyAddress.Text.Trim());
				}
				catch (UriFormatException)
				{
					validAddress = false;
				}
				if (!validAddress)
				{
					tabControl1.SelectedTab = tabPageConnection;
					MsgBox(MessageBoxIcon.Warning, "BadProxyAddress");
					DialogResult = DialogResult.None;
					return;
				}
			}

			// General
			ConfigInfo.Interval = (int)numInterval.Value;
			ConfigInfo.RetrieveAtStartup = chkRetrieveAtStartup.Checked;
			ConfigInfo.RetrieveStartupWait = (int)numStartupWait.Value;
			ConfigInfo.RetrieveWhenOffline = chkRetrieveWhenOffline.Checked;
			// This mirrors Options_Load: the value goes to the subscription manager when there is
			// one, otherwise to ConfigInfo.
			if (news != null)
				news.showOldItems = chkShowOldItems.Checked;
			else
				ConfigInfo.ShowOldItems = chkShowOldItems.Checked;
			ConfigInfo.ShowNewMessageNotification = chkShowNewMessageNotification.Checked;
			ConfigInfo.ShowBusyIcon = chkShowBusyIcon.Checked;
			ConfigInfo.ShowProgress = chkShowProgress.Checked;
			if (chkShowIEContextMenu.Checked != ConfigInfo.ShowIEContextMenu)
				ConfigInfo.ShowIEContextMenu = chkShowIEContextMenu.Checked;

			// Folders
			ConfigInfo.DefaultFolderTypeAuto = radFolderAuto.Checked;
			// Auto and news-folder choices both save an empty ID and name. On the next load an
			// empty ID reads as the news folder unless the auto flag is set.
			ConfigInfo.DefaultFolderEntryID = radFolderSpecific.Checked ? defaultFolderEntryID : "";
			ConfigInfo.DefaultFolderName = radFolderSpecific.Checked ? defaultFolderName : "";

			// Display
			if (cboStylesheet.SelectedItem != null)
				ConfigInfo.DefaultRenderStylesheet = (string)cboStylesheet.SelectedItem;
			ConfigInfo.SuppressStylesheet = chkSuppressStylesheet.Checked;
			ConfigInfo.NewsPagePosts = (int)numNewsPagePosts.Value;
			ConfigInfo.NewsPageExcerpts = (int)numNewsPageExcerpts.Value;
			ConfigInfo.NewsPageShowSidebar = chkNewsPageShowSidebar.Checked;

			// Connection
			if (radProxyCustom.Checked)
				ConfigInfo.ProxyServerType = ConfigInfo.ProxyType.CustomProxy;
			else if (radProxyNone.Checked)
				ConfigInfo.ProxyServerType = ConfigInfo.ProxyType.NoProxy;
			else
				ConfigInfo.ProxyServerType = ConfigInfo.ProxyType.DefaultProxy;
			// The address is saved trimmed even when the custom proxy is not chosen, so it is
			// still there the next time the dialog opens.
			ConfigInfo.ProxyAddress = txtProxyAddress.Text.Trim();
			ConfigInfo.BypassProxyOnLocal = chkBypassProxyOnLocal.Checked;
			ConfigInfo.ProxyUseDefaultCredentials = radProxyDefaultLogin.Checked;
			// The user, password and domain are cleared unless a specific login is chosen; the
			// password is saved untrimmed.
			ConfigInfo.ProxyUser = radProxySpecificLogin.Checked ? txtProxyUser.Text.Trim() : "";
			ConfigInfo.ProxyPassword = radProxySpecificLogin.Checked ? txtProxyPassword.Text : "";
			ConfigInfo.ProxyDomain = radProxySpecificLogin.Checked ? txtProxyDomain.Text.Trim() : "";

			// Posting
			ConfigInfo.PostingPlugInPath = (cboPlugIn.SelectedIndex > 0) ? (string)cboPlugIn.SelectedItem : "";
			ConfigInfo.QuoteWithFeedName = chkQuoteWithFeedName.Checked;
			ConfigInfo.PostAlwaysEdit = chkPostAlwaysEdit.Checked;
			ConfigInfo.PostCleanHtml = chkPostCleanHtml.Checked;
			ConfigInfo.PostRemoveFontTags = chkPostRemoveFontTags.Checked;
			ConfigInfo.PostPromptSave = chkPostPromptSave.Checked;
			ConfigInfo.PostPromptSaveOfflineOnly = chkPostPromptSaveOfflineOnly.Checked;
			ConfigInfo.MsgShowSavePostInfo = chkMsgShowSavePostInfo.Checked;

			// Account
			ConfigInfo.NORLAZAUsername = txtUsername.Text.Trim();
			ConfigInfo.NORLAZAPassword = txtPassword.Text;
			// Sync counts as on only when the box is enabled (a non-blank username) and checked.
			// turnSyncOn is true only for a change from off to on with a subscription manager
			// present. For example, stored false plus username "x" plus the box checked calls
			// ToggleSyncOn and later a merge, while stored true stays without a call; unchecking
			// just stores false.
			bool syncOn = chkSyncSubscriptions.Enabled && chkSyncSubscriptions.Checked;
			bool turnSyncOn = news != null && syncOn && !ConfigInfo.NORLAZASyncSubscriptions;
			// ToggleSyncOn is called while ConfigInfo still holds the old, off flag.
			if (turnSyncOn)
				news.ToggleSyncOn();
			ConfigInfo.NORLAZASyncSubscriptions = syncOn;

			// Advanced
			ConfigInfo.ThreadCount = (int)numThreadCount.Value;
			ConfigInfo.MaxNNTPMessages = (int)numMaxNNTPMessages.Value;
			ConfigInfo.NeverRedirect = chkNeverRedirect.Checked;
			ConfigInfo.AlwaysCheckFeedPrefix = chkAlwaysCheckFeedPrefix.Checked;
			ConfigInfo.UseFastAddMode = chkUseFastAddMode.Checked;

			// every later request goes through the proxy just saved
			SubscriptionManager.InitProxy();
			// By this point ConfigInfo holds the new username, password and proxy, and InitProxy
			// has run, so the merge uses them.
			if (turnSyncOn)
			{
				// send everything up, as the import does after changing the list while sync is on
				try
				{
					news.DoManualSync(SyncManager.ManualSyncMode.Merge, false, false);
				}
				catch (System.Exception ex)
				{
					// The stack trace is shown only in debug mode. A failed merge does not keep
					// the dialog open, and the settings stay saved.
					MsgBox("Exception", ConfigInfo.DebugMode ? ex.Message + "\r\n\r\n" + ex.StackTrace : ex.Message);
				}
			}
			// OK is reached only after both checks have passed and every setting has been written.
			DialogResult = DialogResult.OK;
		}
	}
}
