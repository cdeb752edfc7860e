/*
 * Lets the user pick an Outlook mail or post folder, points that folder's web view at a local HTML
 * page, and passes the folder's store and entry IDs on to the wizard. btnFolder_Click runs the
 * Outlook folder picker in a loop until the user cancels or picks an acceptable folder. It stores
 * the IDs in storeId and entryId and shows the folder name. OnWizardNext refuses to advance until
 * those IDs are set, then copies them to the wizard form and to its InternalData. GetNewsPageUrl
 * builds the file URL that the picker code assigns as the web view.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;

namespace GarbeBex.WelcomeWizard
{
	public class WWFolderPage : WelcomeWizardIntPage
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button btnFolder;
		private System.Windows.Forms.Label lblFolder;
		private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Both start empty, so Next is refused until a folder has been picked. They are only
        /// written together, from the same folder object.
        /// </summary>
        private string storeId = "";
        private string entryId = "";
		public WWFolderPage()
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
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.btnFolder = new System.Windows.Forms.Button();
            this.lblFolder = new System.Windows.Forms.Label();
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
            this.label1.Size = new System.Drawing.Size(432, 48);
            this.label1.TabIndex = 5;
            this.label1.Text = "[label1]";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(48, 176);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(432, 40);
            this.label2.TabIndex = 6;
            this.label2.Text = "[label2]";
            // 
            // btnFolder
            // 
            this.btnFolder.Location = new System.Drawing.Point(48, 128);
            this.btnFolder.Name = "btnFolder";
            this.btnFolder.Size = new System.Drawing.Size(136, 23);
            this.btnFolder.TabIndex = 7;
            this.btnFolder.Text = "[btnFolder]";
            this.btnFolder.Click += new System.EventHandler(this.btnFolder_Click);
            // 
            // lblFolder
            // 
            this.lblFolder.Location = new System.Drawing.Point(198, 132);
            this.lblFolder.Name = "lblFolder";
            this.lblFolder.Size = new System.Drawing.Size(280, 23);
            this.lblFolder.TabIndex = 8;
            // 
            // WWFolderPage
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.headerPicture,
            this.subtitleLabel,
            this.titleLabel,
            this.headerSeparator,
            this.headerPanel,
            this.lblFolder,
            this.btnFolder,
            this.label2,
            this.label1});
            this.Name = "WWFolderPage";
            this.ResumeLayout(false);

        }
		#endregion

        /// <summary>
        /// Validation fails while either ID is null or empty, which is the case until a pick
        /// succeeds. On success the IDs are stored twice: on the form and in InternalData.
        /// </summary>
        protected internal override string OnWizardNext()
        {
            // Check to make sure we have a valid folder
            if (storeId == null || storeId.Length == 0 ||
                entryId == null || entryId.Length == 0)
            {
                MsgBox(MessageBoxIcon.Error, "SelectFolder");
                return null;
            }

            // We have a valid folder.
            WelcomeWizardForm iwform = (WelcomeWizardForm)this.Wizard;
            iwform.NewsFolderStoreId = storeId;
            iwform.NewsFolderEntryId = entryId;

            (Wizard as WelcomeWizardForm).InternalData.NewsFolderEID = entryId;
            (Wizard as WelcomeWizardForm).InternalData.NewsFolderSID = storeId;

            return "";
        }


        private void btnFolder_Click(object sender, System.EventArgs e)
        {
            MAPIFolder mapiFolder = null;
            NameSpace ns = null;
            try
            {
                bool PickAgain = true;

                ns = (Wizard as WelcomeWizardForm).InternalData.idApp.GetNamespace("MAPI");

                // The loop repeats only when the user rejects the Inbox or picks a folder that is
                // not mail or post. Cancelling the picker gives a null folder, which ends the loop
                // and keeps the previous selection.
                while (PickAgain)
                {
                    PickAgain = false;
					mapiFolder = ns.PickFolder();

					if (mapiFolder != null)
					{
						OlItemType fType = mapiFolder.DefaultItemType;
						if (fType == OlItemType.olMailItem || fType == OlItemType.olPostItem)
						{
							// Check to see if it's the Inbox.  If so — warn them
							bool CheckForInbox = true;
							MAPIFolder InboxFolder = ns.GetDefaultFolder(OlDefaultFolders.olFolderInbox);

							if (InboxFolder != null)
							{
								string InboxEntryID = InboxFolder.EntryID;
								string InboxStoreID = InboxFolder.StoreID;
								NGUtils.ReleaseComObject(InboxFolder);

								// A folder counts as the Inbox only when both its entry ID and its
								// store ID match, so an Inbox in another store is not flagged.
								if (mapiFolder.EntryID == InboxEntryID && mapiFolder.StoreID == InboxStoreID)
								{
									if (MsgBox(MessageBoxButtons.YesNo, MessageBoxIcon.Warning, "DontUseInbox") == DialogResult.Yes)
									{
										// Accepting the Inbox skips the web-view setup below, but
										// its IDs are still stored.
										CheckForInbox = false;
									}
									else
									{
										// Release the ComObject
										NGUtils.ReleaseComObject(mapiFolder);
										mapiFolder = null;
										PickAgain = true;
										continue;
									}
								}
							}

							if (CheckForInbox)
							{
								// Check to see if there's any HTML in there
								string WVURL = mapiFolder.WebViewURL;
								if (WVURL == null) WVURL = "";
								string MyURL = GetNewsPageUrl();
								// An empty web view, or one already equal to our URL, is
								// overwritten silently. A different one is replaced only if the
								// user agrees, and the folder is kept either way.
								if (WVURL.Length > 0 && WVURL != MyURL)
								{
									// It's a different HTML file — bug the user
									if (MsgBox(MessageBoxButtons.YesNo, MessageBoxIcon.Warning, "AlreadyHtmlView") == DialogResult.Yes)
									{
										mapiFolder.WebViewURL = MyURL;
										mapiFolder.WebViewOn = true;
									}
								}
								else
								{
									mapiFolder.WebViewURL = MyURL;
									mapiFolder.WebViewOn = true;
								}
							}

							// Expected path... get the values out and close
							if (mapiFolder != null)
							{
								storeId = mapiFolder.StoreID;
								entryId = mapiFolder.EntryID;
								lblFolder.Text = mapiFolder.Name;
								// Release the ComObject
								NGUtils.ReleaseComObject(mapiFolder);
								// Nulling after the release stops the catch block from releasing
								// the same object a second time.
								mapiFolder = null;
							}
						}
						else
						{
							// User picked a bad folder type...
							NGUtils.ReleaseComObject(mapiFolder);
							mapiFolder = null;
							MsgBox(MessageBoxIcon.Warning, "MailOrPost");
							PickAgain = true;
						}
					}
				}

				// Release the ComObject
				if (ns != null) NGUtils.ReleaseComObject(ns);
			}
			catch (System.Exception ex)
			{
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.ERROR, "Exception picking folder", ex);
				if (ConfigInfo.DebugMode) MessageBox.Show("Exception - " + ex.Message + "\r\n" + ex.StackTrace);
				NGUtils.ReleaseComObject(mapiFolder);
				NGUtils.ReleaseComObject(ns);
			}
		}

		private string GetNewsPageUrl()
		{
			Microsoft.Office.Interop.Outlook.Application idApp = (Wizard as WelcomeWizardForm).InternalData.idApp;
			string ver = idApp.Version;
			// Only versions starting with "10" or "11" get NewsPage.htm. For example, "12.0" or
			// "9.0" get NewsPg2K.htm.
			bool isNewUI = ver.StartsWith("10") || ver.StartsWith("11");

			string assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
			string dirName = System.IO.Path.GetDirectoryName(assemblyPath);

			if (!dirName.EndsWith("\\"))
				dirName += "\\";
				
			// Example: an assembly in C:\App gives file:C:\App\NewsPage.htm. The separator is
			// added only when the directory does not already end with one.
			string ret = "file:" + dirName;
			if (isNewUI)
				ret += "NewsPage.htm";
			else
				ret += "NewsPg2K.htm";

			return ret;
		}
	}
}
