/*
 * Lets the user choose or type a machine name for syncing, registers the name if it is new, and
 * picks the next wizard page from whether local and online subscriptions exist. On activation,
 * PopulateMachineList fetches the known machines and the text box defaults to this computer's host
 * name. An empty list sets skipPage, so the Enter handler presses Next automatically. OnWizardNext
 * records the name in InternalData, creates the machine when it is not listed, backs up local
 * feeds and queries the online subscriptions. It routes to the sync page when both sides have
 * feeds and to the working page otherwise.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using System.Xml;

using GarbeBex.Aggregator;
using GarbeBex.Util;

namespace GarbeBex.WelcomeWizard
{
	public class WWMachinePage : WelcomeWizardIntPage
	{
		private System.Windows.Forms.TextBox txtMachineName;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.ListBox lstMachines;
		private System.Windows.Forms.Label label2;
		private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// This flag is only ever set to true, so once set the page keeps skipping itself on later
        /// entries.
        /// </summary>
        public bool skipPage = false;
		public WWMachinePage()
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
            this.txtMachineName = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.lstMachines = new System.Windows.Forms.ListBox();
            this.label2 = new System.Windows.Forms.Label();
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
            // txtMachineName
            // 
            this.txtMachineName.Location = new System.Drawing.Point(183, 233);
            this.txtMachineName.Name = "txtMachineName";
            this.txtMachineName.Size = new System.Drawing.Size(152, 20);
            this.txtMachineName.TabIndex = 9;
            this.txtMachineName.Text = "";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(48, 236);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(128, 23);
            this.label4.TabIndex = 8;
            this.label4.Text = "[label4]";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(48, 161);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(128, 23);
            this.label3.TabIndex = 6;
            this.label3.Text = "[label3]";
            // 
            // lstMachines
            // 
            this.lstMachines.Location = new System.Drawing.Point(183, 161);
            this.lstMachines.Name = "lstMachines";
            this.lstMachines.Size = new System.Drawing.Size(152, 56);
            this.lstMachines.TabIndex = 7;
            this.lstMachines.SelectedIndexChanged += new System.EventHandler(this.lstMachines_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(48, 72);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(408, 80);
            this.label2.TabIndex = 5;
            this.label2.Text = "[label2]";
            // 
            // WWMachinePage
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.txtMachineName,
            this.label4,
            this.label3,
            this.lstMachines,
            this.label2,
            this.headerPicture,
            this.subtitleLabel,
            this.titleLabel,
            this.headerSeparator,
            this.headerPanel});
            this.Name = "WWMachinePage";
            this.Enter += new System.EventHandler(this.WWMachinePage_Enter);
            this.ResumeLayout(false);

        }
		#endregion

        private WelcomeWizardInternalData InternalData
        {
            get { return (Wizard as WelcomeWizardForm).InternalData; }
        }

        protected internal override bool OnSetActive()
        {
            if (!base.OnSetActive())
                return false;
            // The host-name default and the skip flag are applied only when the fetch succeeded.
            // After a failure the page still activates, with whatever the controls held before.
            if (PopulateMachineList())
            {
                txtMachineName.Text = Dns.GetHostName();
                if (lstMachines.Items.Count == 0)
                    skipPage = true;
            }
            return true; // accept activation even if it failed
        }

        private void WWMachinePage_Enter(object sender, EventArgs e)
        {
            if (skipPage)
                (Wizard as GarbeBex.WizardBase.WizardForm).OnClickNext(sender, e);
        }

        protected internal override string OnWizardNext()
        {
            string machine = txtMachineName.Text.Trim();

            if (machine.Length > 0)
            {
                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    InternalData.MachineName = machine;


                    bool machineFound = false;

                    // validate against local machine list
                    foreach (string m in lstMachines.Items)
                    {
                        // The match is case-insensitive: typing "desk" finds a listed "DESK", and
                        // no new machine is created.
                        if (m.ToUpper().Equals(machine.ToUpper()))
                        {
                            // found local match
                            machineFound = true;
                            break;
                        }
                    }

                    if (!machineFound)
                        // create this machine in the local store
                        InternalData.News.GetSyncManager().CreateMachine(machine);

                    bool hasLocalFeeds = false;
                    bool hasOnlineFeeds = false;

                    // first test to see if we have any local feeds
                    ConfigInfo.NORLAZASyncMachineID = machine;
                    // The global machine id is assigned just above, before the init file is
                    // loaded.
                    SubscriptionManager subs = SubscriptionManager.CreateFromInitFile();
                    Subscription[] localFeeds = subs.localSubscriptionList;

                    if (localFeeds.Length > 0)
                    {
                        hasLocalFeeds = true;
                        // A timestamped OPML backup is written whenever local feeds exist, before
                        // the wizard moves on to any replace or sync step.
                        InternalData.News.WriteTimeStampedBackupOPML();
                    }

                    // now test to see if we have any feeds online
                    SyncManager syncManager = new SyncManager();
                    syncManager.MachineName = machine;

                    XmlElement onlineFeeds = null;
                    try
                    {
                        onlineFeeds = syncManager.TestOnlineSubscription(subs);
                    }
                    catch
                    {
                        // A failed online check cancels the whole wizard, not just this page.
                        MsgBox(MessageBoxIcon.Error, "ErrorCommWithNGOL");
                        Wizard.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                        Wizard.Close();
                        return "";
                    }

                    int outlineCount = 0;
                    // Counts the outline elements under the body child of the returned element. A
                    // null result counts as zero online feeds.
                    if (onlineFeeds != null)
                        outlineCount = onlineFeeds.SelectNodes("body/outline").Count;

                    if (outlineCount > 0)
                    {
                        hasOnlineFeeds = true;
                    }

                    Logger.Info("WWMachinePage: local subscriptions {0} online subscriptions {1}",
                        hasLocalFeeds, hasOnlineFeeds);

                    if (hasLocalFeeds && hasOnlineFeeds)
                        // Use the sync page as usual
                        return "WWSyncPage";

                    // Otherwise, assume we're doing a replace...
                    if (hasLocalFeeds)
                        InternalData.Mode = SyncWizard.SyncWizardMode.ReplaceOnline;
                    // Example: local feeds only gives ReplaceOnline, and online feeds only gives
                    // ReplaceLocal. With neither, Mode is left as it was and the working page
                    // still follows.
                    if (hasOnlineFeeds)
                        InternalData.Mode = SyncWizard.SyncWizardMode.ReplaceLocal;
                    // Blank sync plan. Skip and DL all. Fresh start.
                    return "WWWorkingPage";
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }

            }
            else
            {
                // An all-blank name is rejected after trimming; for example, "   " becomes empty.
                MsgBox(MessageBoxIcon.Error, "NoMachineName");
                return null;
            }
        }

        /// <summary>
        /// Fills the list, skipping empty names and names containing "GarbeBex " with its trailing
        /// space. An error is shown and false is returned. If the fetch itself throws, the old list
        /// items stay.
        /// </summary>
        protected bool PopulateMachineList()
        {
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                string[] machines = InternalData.News.GetSyncManager().GetSyncMachines();

                lstMachines.Items.Clear();
                foreach (string machineName in machines)
                {
                    // The filter is case-sensitive, so a name such as "garbebex x" stays in the
                    // list.
                    if (machineName.IndexOf("GarbeBex ", 0) < 0 && machineName != "")
                    {
                        lstMachines.Items.Add(machineName);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                MsgBox(MessageBoxIcon.Error, "ErrorGettingMachines", e.Message);
                return false;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }

        }

        private void lstMachines_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Selecting a listed machine copies it into the text box, which is the value
            // OnWizardNext actually reads.
            txtMachineName.Text = (string)lstMachines.SelectedItem;
        }
	}
}
