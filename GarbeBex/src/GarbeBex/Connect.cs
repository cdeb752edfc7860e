using System;

using Extensibility;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GarbeBex
{
	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
	
	[ProgId("GarbeBex.Connect"), ComVisible(true), Guid("A9737CA0-19FB-49E6-9ED0-935FCB8C467F")]
	public partial class Connect: GlobalizedObject, IDTExtensibility2, IGarbeBex
    {		
        // this float control point stuff will be needed for our element html rendering
		const int	_MCW_EM     =	0x0008001F;			// interrupt Exception masks
		const int	_EM_INVALID	=	0x00000010;
		const int	_EM_OVERFLOW=	0x00000004;

		/// <summary>
		/// _controlfp from the C runtime reads or sets the floating point control word. The mask
		/// argument picks which bits change.
		/// </summary>
		[DllImport("msvcrt.dll")]
		private static extern int _controlfp(int IN_New, int IN_Mask);
			
		[DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
		[return: MarshalAs(UnmanagedType.U4)]
		public static extern int GetShortPathName(
			[MarshalAs(UnmanagedType.LPTStr)] 
			string lpszLongPath, 
			[MarshalAs(UnmanagedType.LPTStr)] 
			System.Text.StringBuilder lpszShortPath, 
			[MarshalAs(UnmanagedType.U4)]  
			int cchBuffer);
			
        /// <summary>
        /// Masks the floating point exception bits before rendering, so native code does not raise
        /// floating point exceptions inside the process.
        /// </summary>
        private int runFPU()
        {
            // set the floating point control word to mask the exceptions
            return _controlfp(_MCW_EM, 0x000FFFFF);
        }

        private void restoreFPU(int val)
        {
            // Writes back a control word saved earlier, using the same wide mask as runFPU.
            _controlfp(val, 0x000FFFFF); // set the given floating point control word
        }


        private MapiHelp.MapiHelper _mapiHelp = null;
		private bool _initialized = false;
		private Microsoft.Office.Interop.Outlook.Explorers	exps = null;
		private Microsoft.Office.Interop.Outlook.Application applicationObject = null;

		/// <summary>
		/// Holds one ExplorerWrapper per open explorer. When it becomes empty, shutdown handling
		/// runs.
		/// </summary>
		System.Collections.ArrayList explorersList = null;
	
		private object addInInstance = null;

		public static	Form1		SyncForm	= null;
		public			Status		dlgStatus	= null;

		public PostManager		postManager		= null;
        private Scheduler       scheduler       = null;
        public GarbeBex.Aggregator.SubscriptionManager    news            = null;
		public FolderMonitor	folderMonitor	= null;
		public GarbeBex.Aggregator.SyncData          syncData        = null;
		private GUIScheduler	guiScheduler	= null;

		private bool			retrieveAtStartup		= false;
		private int				retrieveAtStartupWait	= 60;

		private struct OSVERSIONINFOEX
		{
			public int dwOSVersionInfoSize; 
			public int dwMajorVersion; 
			public int dwMinorVersion; 
			public int dwBuildNumber; 
			public int dwPlatformId; 
			/// <summary>
			/// szCSDVersion is a fixed inline buffer of 128 characters, matching the native layout,
			/// and must stay that size for the struct size above to be right.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)] 
			public string szCSDVersion; 
			public ushort wServicePackMajor; 
			public ushort wServicePackMinor; 
			public ushort wSuiteMask; 
			public byte wProductType; 
			public byte wReserved; 
		} 

		[DllImport("kernel32")] 
		private static extern bool GetVersionEx(ref OSVERSIONINFOEX osvi); 

		// Used to restrict instance of a single instance per user when retrieving.
		private System.Threading.Mutex	appMutex                = null;
		/// <summary>
		/// Cleared when the user keeps another running instance as the one that retrieves. The
		/// scheduler is then never initialized in this instance.
		/// </summary>
		private	bool					autoRetrieveThisInstance = true;

		public static	string		APP_NAME	= "GarbeBex";
		public			bool		wizardCanceled = false;

        private bool         inShutdown = false;

        //
        // Constructor for the Connect object.  Any .NET class that is marked
		// with either ProgId or ComVisible(true) where ComVisible(false) is
		// not specified.
		//
		public Connect()
		{
			// added for the upgraded configinfo.cs
			APP_NAME = this._S ("ApplicationName");

			explorersList = new System.Collections.ArrayList();
		}

		/// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref System.Array custom)
		{
			GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.INFO, "OnDisconnection() called");

            // Sync data is saved before the initialization check, so it is written even when
            // startup failed partway.
            if (syncData != null)
            {
                syncData.Save (Aggregator.SyncData.SYNC_STORE);
            }

            if (!_initialized)
            {
                GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.WARN, "Plugin did not initialize successfully in OnConnect(). Returning....");
                return; // There was an init error, do not try to set up.
            }

            try
            {
                // Add-in is unloading. Clean up resources!
                if (scheduler != null)
                {
                    // The scheduler is suspended before the news manager shuts down, so no
                    // scheduled retrieve starts on a manager that is closing. It is disposed
                    // further down.
                    scheduler.Suspend();
                }

                if (news != null)
                {
                    news.Shutdown();
                }

                if (postManager != null)
                {
                    postManager.Dispose();
                    postManager = null;
                }

                if (scheduler != null)
                {
                    scheduler.Dispose();
                    scheduler = null;
                }

                if (SyncForm != null)
                {
                    SyncForm.Dispose();
                    SyncForm = null;
                }

                if (appMutex != null)
                {
					// Closing releases this process's handle on the per-user mutex, so a later
					// instance no longer sees one as running.
					appMutex.Close();
					appMutex.Dispose();

					appMutex = null;
                }

                if (_mapiHelp != null)
                {
                    _mapiHelp.UnInit();
                    _mapiHelp = null;
                }
            }
            catch (System.Exception e)
            {
                GarbeBex.Util.Logger.Error("OnDisconnection caught exception", e);
            }
            finally
            {
                // The finally block clears the flag even when cleanup throws, so the other
                // lifecycle calls stop early afterwards.
                _initialized = false; // We are no longer initialized.
            }
        }

        /// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnStartupComplete(ref System.Array custom)
		{
            GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.INFO, "OnStartupComplete() called");
            
            /*
            * Check to see if the Addin died in 
            * OnConnection or the Addin was deactivated through the COM Add-Ins User Interface. 
            * In either of those cases the Addin should be unloaded
            */
            if (!_initialized)
			{
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.WARN, "Plugin did not initialize successfully in OnConnect(). Returning....");
				return; // There was an init error, do not try to set up.
			}

			Microsoft.Office.Interop.Outlook.Explorer explorer = null;

			try
			{
				explorer = applicationObject.ActiveExplorer();

                // Start only if the welcome wizard was not canceled and nothing is running yet.
                if (!wizardCanceled && folderMonitor == null)
                {
                    StartGarbeBex();
                }

                // Outlook started without a window, for example by another program. Wrapping and
                // start-up of the UI are left to OnNewExplorer.
                if (applicationObject.Explorers.Count == 0 && explorer == null)
				{
					GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.INFO, "Outlook was started without a user interface.  Waiting for explorer to be created.", "Connect.OnStartupComplete");
				}
				else if (explorersList.Count == 0) 
				{
					WrapExplorer(explorer);
					// The wrapper keeps using the explorer, so it is not released below.
					explorer = null;
				}
				// else it's already wrapped.
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Error("Exception in OnStartupComplete", e);
			}
			finally
			{
				if (explorer != null)
				{
					// An ActiveExplorer reference that was not wrapped here is released.
					NGUtils.ReleaseComObject (explorer);
				}
				explorer = null;
			}
		}
		
		/// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public		void OnAddInsUpdate(ref System.Array custom)
		{
            try
            {
                GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.INFO, "OnAddInsUpdate() called");

                if (!_initialized)
                {
                    GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.WARN, "Plugin did not initialize successfully in OnConnect(). Returning....");
                    return; // There was an init error, do not try to set up.
                }


                Microsoft.Office.Interop.Outlook.Explorer explorer = applicationObject.ActiveExplorer();

                // In the case where outlook is started without a user interface,
                // we need to wait until one is created in order to properly do initialization.
                if (applicationObject.Explorers.Count > 0 || explorer != null)
                {
                    if (explorersList.Count == 0)
                    {
                        WrapExplorer(explorer);
                    }

                    //and then call start GarbeBex which reinits the controls
                    //if they were already there
                    if (folderMonitor == null)
                    {
                        StartGarbeBex();
                    }
                }

            }
            catch (System.Exception e)
            {
                GarbeBex.Util.Logger.Error("Exception in OnAddInsUpdate", e);
            }

        }

		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref System.Array custom)
		{
			GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.INFO, "OnBeginShutdown() called. No-op.");
		}

		public void OnNewExplorer(Microsoft.Office.Interop.Outlook.Explorer target)
		{
			GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.DEBUG, "OnNewExplorer called");
			try
			{				
				// Every new explorer is wrapped, even when others are open, so each gets its own
				// toolbar wrapper.
				WrapExplorer(target);

				// Sanity check, will initialize GarbeBex if no startup event is fired
				if (folderMonitor == null)
				{
					StartGarbeBex();
				}
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Error("Error in OnNewExplorer:", e);
			}
		}
		
		//
		// Licensing.IActivation callback.
		//
		internal void OnActivationCheck()
		{
			OnLicenseChanged();
		}

		// StartGarbeBex() instantiates the GarbeBex controls.  It should be in response to either "AddInsUpdate" or "NewExplorer" messages.
		// The benefit of this is so that GarbeBex.dll is not loaded unless a new explorer comes up.  When in that rare case where
		// Outlook is initialized with an explorer and AddIns update occurs for the first time, we need to make sure that
		// we still instantiate controls by putting StartGarbeBex in both AddInsUpdate and NewExplorer.
		private void StartGarbeBex()
		{
			GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.INFO, "StartGarbeBex called");
			
			try
			{
				// create the Subscription Manager from the Init file, and try to read the existing sync store.
				news = GarbeBex.Aggregator.SubscriptionManager.CreateFromInitFile ();
				syncData = new GarbeBex.Aggregator.SyncData ();
				news.SetSyncData (syncData);
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.ERROR, "Error initializing SubscriptionManager", e);
				MsgBox ("BadSubscriptionFile",				// message key
						ConfigInfo.DebugMode?				// if in debug mode,
						e.Message+"\r\n\r\n"+e.StackTrace:	// append stack trace to message
						e.Message);							// else only show message
			}

			try
			{
				// never retrieve at startup if it is the first time that the program is being run.
				if (IsFirstTime () && news.localSubscriptionList.Length <= 20)
				{
					retrieveAtStartup		= false;
					retrieveAtStartupWait	= 0;
				}
				else
				{
					retrieveAtStartup		= ConfigInfo.RetrieveAtStartup;
					retrieveAtStartupWait	= ConfigInfo.RetrieveStartupWait;
				}				
				
				// GUI Scheduler needs to be instantiated before scheduler itself.
				guiScheduler	= new GUIScheduler (this);
                scheduler		= new Scheduler (postManager, news);				
                folderMonitor	= new FolderMonitor (this, news, syncData.folderSyncData);

                // guiScheduler.Init runs only after the scheduler and folder monitor it works with
                // exist.
                guiScheduler.Init ();
                
				// Without a subscription manager, neither the post manager nor the scheduler is
				// initialized, but the Status dialog is still created.
				if (news != null)
                {
                    InitPostManager ();                    
                    InitScheduler ();
                }
                
                // always create the Status dialog when GarbeBex is started
                dlgStatus = new Status ();
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Log (GarbeBex.Util.Logger.Level.ERROR, "Exception in StartGarbeBex()", e);
				MsgBox ("InitError", e.Message);
			}
		}

		private void WrapExplorer (Microsoft.Office.Interop.Outlook.Explorer exp)
		{
			GarbeBex.Outlook.ExplorerWrapper ew = new GarbeBex.Outlook.ExplorerWrapper (this, exp);                
			ew.Closed += new EventHandler (OnExplorerClose);
			// explorersList is locked wherever it is changed or walked, since explorers can open
			// and close while notifications are in flight.
			lock (explorersList)
			{
				explorersList.Add (ew);
			}
		}

		private void InitPostManager ()
		{
			try
			{
				postManager.Init (folderMonitor, syncData);
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.ERROR, "Exception in InitPostManager()", e);
				MsgBox (MessageBoxIcon.Error, "ExceptionMethodName", "InitPostManager", e.Message);
			}
		}

		private void InitScheduler ()
		{
			// app needs to initialize scheduler to perform retrieves, etc
			if (autoRetrieveThisInstance)
			{
				// The argument decides whether a retrieve happens right after startup, using the
				// value StartGarbeBex worked out above.
				scheduler.Init (retrieveAtStartup);
			}
		}

		protected void DoPostToWeblogFromExplorer(bool quoteSelected)
		{
			try
			{
				// Do nothing if no posting plugin installed.
				if (ConfigInfo.PostingPlugInPath.Length == 0)
				{
					return; 
				}

				// create the posting class in the right place.
				PostToWeblog post = new PostToWeblog (postManager, this);
				
				// initialize the posting plugin
				if (!post.Init ())
				{
					MsgBox ("CannotInitPlugin");
					// When the plugin fails to start, the post buttons of all explorers are
					// refreshed from the configured path.
					CheckPostingEnableState ();
					return;
				}
				
				object curNewsItemObject = null;
				if (quoteSelected)
				{
					Microsoft.Office.Interop.Outlook.Explorer exp = applicationObject.ActiveExplorer();
					if (exp != null) 
					{
						Microsoft.Office.Interop.Outlook.Selection sel = null; 
						try 
						{ 
							sel = exp.Selection;
						}
						catch (System.Exception)
						{
							// don't care.
						}

						if(sel!= null) 
						{
							// Selection is 1-based, so sel[1] is the first selected item. Only
							// that one is posted.
							if(sel.Count >= 1) curNewsItemObject = sel[1];
							NGUtils.ReleaseComObject(sel);
							sel = null;
						}
						exp = null; //can't release this, it will cause a crash
					}
				}
				post.PostThisItem (curNewsItemObject);
				if (curNewsItemObject != null)
				{
					// The selected item is released after posting. A null item, meaning no quote,
					// is posted as a new entry.
					NGUtils.ReleaseComObject (curNewsItemObject);
                    curNewsItemObject = null;
				}
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Error("Connect.DoPostToWeblogFromExplorer", e);
				MsgBox(MessageBoxIcon.Error, "ExceptionMethodName", "DoPostToWeblogFromExplorer", e.Message);
			}
		}

		private void CheckPostingEnableState ()
		{
			bool enabled = ConfigInfo.PostingPlugInPath.Length > 0;

			// toggle the enable state of the posting button in any open explorers.
			lock (explorersList)
			{
				foreach (GarbeBex.Outlook.ExplorerWrapper ew in explorersList)
				{
					ew.OnEnablePostChanged (enabled);
				}
			}
		}

		// RunWelcomeWizard() will run the wizard. On success, start the GarbeBex program.		
		public void RunWelcomeWizard (bool onStartup)
		{
			GarbeBex.WelcomeWizard.WelcomeWizardForm wizard	= new GarbeBex.WelcomeWizard.WelcomeWizardForm (applicationObject, postManager);

			// Show the dialog then check if the user completed or canceled
			DialogResult wizardResult							= wizard.ShowDialog();
			// Cancel from the startup wizard sets wizardCanceled, which keeps OnStartupComplete
			// from starting the add-in. A cancel started from Options leaves it false.
			if (wizardResult == DialogResult.Cancel)
			{
			    // Record that the user bailed on first start
			    wizardCanceled = onStartup;

                // refresh the "activation check" flag for all open explorers
                OnActivationCheck();

				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.INFO, "User elected to cancel from the welcome dialog.");
			}
			else
			{
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.INFO, "Licence is now valid");
				//reload Licence
				Licensing.LicenseUpdated(); // start wizard				

				if (onStartup)
				{
					// execute the GarbeBex start.
					StartGarbeBex ();		
				}
				
				// make sure the readonly flags and dates are updated.
				scheduler.UpdateLastChecked (-1);

				// retrieve the initial set of news.
				NewsProcessor np = new NewsProcessor (postManager, news);
				np.StartRetrieve (NewsProcessor.RetrieveMode.All);		
			}
						
			// Notify all explorers to change the toolbar state for activation
			OnLicenseChanged ();
		}

		// OnGetNewsClick() creates a NewsProcessor and then starts retrieving news items using it.
		public void OnGetNewsClick (Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault )
		{
			GetNews ();
		}
		
		public void OnPostToWeblogFromExplorer(Microsoft.Office.Core.CommandBarButton button,ref bool cancelDefault)
		{
			try
			{
				DoPostToWeblogFromExplorer (false);
			}
			catch (System.Exception caught)
			{
				GarbeBex.Util.Logger.Error("Connect.OnPostToWeblogFromExplorer caught exception", caught);
			}
			finally
			{
			}
		}

		// OnPostQuoteToWeblogFromExplorer() goes to the explorer and either finds the 
		// first selected item or opens the open item.  The user can select opening
		// or Preview pane in the options, depending on whether or not they have Outlook's
		// preview pane enabled.
		public void OnPostQuoteToWeblogFromExplorer (Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
		{
			try
			{
				DoPostToWeblogFromExplorer (true);
			}
			catch (System.Exception caught)
			{
				GarbeBex.Util.Logger.Error("Connect.OnPostQuoteToWeblogFromExplorer caught exception", caught);
			}
			finally
			{
			}
		}

		public void OnOptionsClick(Microsoft.Office.Core.CommandBarButton button,ref bool cancelDefault)
		{
			try
			{
				// Scheduled and running retrieves are stopped while options change. The finally
				// block resumes the scheduler even if the dialog throws.
				scheduler.Suspend ();
				NewsProcessor.CancelRetrieve ();
                using (GarbeBex.Options optionsDlg = new Options (this.postManager,this.news, 0))
                {
                    // Show the dialog then check if the user completed or canceled
                    DialogResult result = optionsDlg.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        // changes were made to options before closing, manage additional things required for
                        // threading:  turnoff if disabled.

                        if (news == null)
                        {
                            // the user changed from NORLAZA to another source (use-offline-store-only
                            // to a subscription source, and now needs the plugin loaded.
                            news = Aggregator.SubscriptionManager.CreateFromInitFile();
                            // Only the move event is hooked for a manager created here. The rename
                            // and delete events are not.
                            this.folderMonitor.FolderMoved += new FolderEventHandler(news.OnFolderMoved);
                        }
                        else if (!ConfigInfo.NORLAZASyncSubscriptions)
                        {
                            // nuke all fguids
                            foreach (Aggregator.Subscription s in news.GetCompleteSubscriptionList())
                            {
                                // With subscription sync off, every subscription loses its sync
                                // URL and is marked private, and folder IDs are switched to match.
                                s.SyncUrl = "";
                                s.IsPrivate = true;
                            }

                            syncData.folderSyncData.ToggleFolderIDs();
                        }

                        // check the new disable-ness
                        CheckPostingEnableState();
                        scheduler.Update();
                    }
                    // The welcome wizard can be requested whatever result the dialog returned.
                    if (optionsDlg.runWelcomeWizard)
                    {
                        RunWelcomeWizard(false);
                    }
                }
			}
			catch (System.Exception e)
			{
				MsgBox (MessageBoxIcon.Error, "ExceptionMethodName", "OnOptionsClick", e.Message);
			}
			finally
			{
				scheduler.Resume ();
			}
		}

		public void OnSubscriptionsClick(Microsoft.Office.Core.CommandBarButton button,ref bool cancelDefault)
		{
			try
			{
				if (scheduler != null)
				{
					scheduler.Suspend ();
				}
				NewsProcessor.CancelRetrieve ();
                Subscriptions subDlg = new Subscriptions(this.news, this.postManager);
                subDlg.ShowDialog();
                subDlg.Dispose();

				// Update runs before Resume, so the resumed scheduler works with the changed
				// subscription list.
				scheduler.Update ();
			}
			catch (System.Exception e)
			{
				MsgBox (MessageBoxIcon.Error, "ExceptionMethodName", "OnSubscriptionsClick", e.Message);
			}
			finally
			{
				if (scheduler != null)
				{
					scheduler.Resume ();
				}
			}
		}

		public void OnStatusClick(Microsoft.Office.Core.CommandBarButton button,ref bool cancelDefault)
		{
			try
			{
				SyncForm.ShowProgressDlg ();
			}
			catch (System.Exception e)
			{
				MsgBox (MessageBoxIcon.Error, "ExceptionMethodName", "OnStatusClick", e.Message);
			}
			finally
			{
			}
		}

		public void OnToggleDebugMode(Microsoft.Office.Core.CommandBarButton button,ref bool cancelDefault)
		{
			try
			{
				// Debug mode also adds stack traces to several error messages and to the rendered
				// summary pages.
				ConfigInfo.DebugMode = !ConfigInfo.DebugMode;
				if (ConfigInfo.DebugMode)
				{
					GarbeBex.Util.Logger.SetThreshold(GarbeBex.Util.Logger.Level.DEBUG);
					button.State = Microsoft.Office.Core.MsoButtonState.msoButtonDown;
				}
				else
				{
					GarbeBex.Util.Logger.SetThreshold(GarbeBex.Util.Logger.Level.INFO);
					button.State = Microsoft.Office.Core.MsoButtonState.msoButtonUp;
				}
			}
			catch (System.Exception e)
			{
				MsgBox (MessageBoxIcon.Error, "ExceptionMethodName", "OnStatusClick", e.Message);
			}
			finally
			{
			}
		}

		// These are all duplicated in the preview toolbar, so keep that in sync.
		public void OnNorlazaClick(Microsoft.Office.Core.CommandBarButton button,ref bool cancelDefault)
		{
			try
			{
				System.Diagnostics.Process.Start (_S ("BaseURL"));
			}
			catch (System.Exception e)
			{
				MsgBox (MessageBoxIcon.Error, "ExceptionMethodName", "OnNorlazaClick", e.Message);
			}
			finally
			{
			}
		}

		public void OnHelpClick(Microsoft.Office.Core.CommandBarButton button,ref bool cancelDefault)
		{
			try
			{
				System.Windows.Forms.Help.ShowHelp (SyncForm, ConfigInfo.HelpPath);
			}
			catch (System.Exception e)
			{
				MsgBox (MessageBoxIcon.Error, "ExceptionMethodName", "OnHelpClick", e.Message);
			}
			finally
			{
			}
		}

		public void OnAboutClick(Microsoft.Office.Core.CommandBarButton button,ref bool cancelDefault)
		{
			try
			{
                GarbeBex.About about = new GarbeBex.About ();
                about.ShowDialog ();
                about.Dispose ();
			}
			catch (System.Exception e)
			{
				MsgBox (MessageBoxIcon.Error, "ExceptionMethodName", "OnAboutClick", e.Message);
			}
			finally
			{
			}
		}
		
		public void OnWelcomeWizardClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
		{
			GarbeBex.WelcomeWizard.WelcomeWizardForm wizard	= new GarbeBex.WelcomeWizard.WelcomeWizardForm (applicationObject, postManager);
			if (DialogResult.OK == wizard.ShowDialog())
			{
				// a new NORLAZA account was added.
				// make a new manager
				news = Aggregator.SubscriptionManager.CreateFromInitFile ();						
				folderMonitor.FolderMoved		+= new FolderEventHandler (news.OnFolderMoved);
				folderMonitor.FolderRenamed		+= new FolderEventHandler (news.OnFolderRenamed);
				folderMonitor.FolderDeleted		+= new FolderEventHandler (news.OnFolderDeleted);
			}
		}

		public void OnDiagClick (Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
		{
			try
			{
				CreateDiagEmail (null);		
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Error("Connect.OnDiagClick threw exception", e);
				MsgBox (MessageBoxIcon.Error, "ExceptionMethodName", "OnDiagClick", e.Message);				
			}
			finally
			{
			}
		}

		// OnExplorerClose() is a call back when an open explorer closes, but Outlook 
		// stays open.  It is even called when OnDisconnection is called.
		public void OnExplorerClose(object sender, EventArgs ignored)
		{
			try
			{
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.DEBUG, "Connect.OnExplorerClose() called");
				int remaining = 0;
				lock (explorersList)
				{
					// The sender is always an ExplorerWrapper, because only WrapExplorer
					// subscribes this handler. Removing one that is not listed does nothing.
					explorersList.Remove ((GarbeBex.Outlook.ExplorerWrapper) sender);
					remaining = explorersList.Count;
				}

				// A bit of cleanup if that was the last explorer open.
				if (remaining == 0)
				{
                    NewsProcessor.CancelRetrieveForShutdown();
                    PostToWeblog.Cleanup();

                    HandleShutdown();
                }
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.ERROR, "Exception in Connect.OnExplorerClose", e);
				MsgBox (MessageBoxIcon.Error, "ExceptionMethodName", "OnExplorerClose", e.Message);
			}

		}

		// AddSubscription2() allows the portal applet on the web site to add a custom
		// subscription to this instance of the Addin.  It calls the necessary
		// methods to first create a new subscription from the URL, then adds
		// this to the subscription manager.  It returns the status as a 
		// string, which is displayed on the web application.
		public string AddSubscription2(string feedUrl, bool defaultCredentials, bool NORLAZACredentials, string user, string password, string domain, ref int statusCode)
		{
			string result = "";
			statusCode = (int) System.Net.HttpStatusCode.OK;
			string processedFeedUrl = feedUrl;

            try
            {
                if (processedFeedUrl.Length > 7 && processedFeedUrl.Substring (0, 7).ToLower ().Equals ("feed://"))
                    processedFeedUrl = processedFeedUrl.Substring (7);
                if (processedFeedUrl.Length > 5 && processedFeedUrl.Substring (0, 5).ToLower ().Equals ("feed:"))
                    processedFeedUrl = processedFeedUrl.Substring (5);

                // append http to url before passing to the wizard
                if (processedFeedUrl.IndexOf ("//") < 0)
                {
                    if (processedFeedUrl.ToLower ().StartsWith ("http:") && processedFeedUrl.Length > 5)
                        processedFeedUrl = "http://" + processedFeedUrl.Substring (5);
                    else if (processedFeedUrl.ToLower ().StartsWith ("https:") && processedFeedUrl.Length > 6)
                        processedFeedUrl = "https://" + processedFeedUrl.Substring (6);
                    else
                        processedFeedUrl = "http://" + processedFeedUrl;
                }

                GarbeBex.Aggregator.Subscription.CredentialMode mode;
                // Default credentials win over NORLAZA, and NORLAZA wins over custom. user, password and
                // domain only matter for the custom mode and are passed on either way.
                if (defaultCredentials)
                    mode = GarbeBex.Aggregator.Subscription.CredentialMode.Default;
                else if (NORLAZACredentials)
                    mode = GarbeBex.Aggregator.Subscription.CredentialMode.NORLAZA;
                else
                    mode = GarbeBex.Aggregator.Subscription.CredentialMode.Custom;

                // The duplicate check runs on the normalized URL before any network discovery. An
                // existing feed is then rejected without a request.
                if (news.duplicateSubscriptionURL(processedFeedUrl, mode, user, password, domain))
                {
                    return this._S ("SubscriptionAlreadyExistsSimple");
                }
                else
                {

                    Aggregator.Subscription sub = GarbeBex.Aggregator.Subscription.Discover(processedFeedUrl, mode, user, password, domain);

                    if (sub.status == Aggregator.Subscription.State.Succeeded)
                    {
                        // A second duplicate check after discovery, because discovery can resolve
                        // to a different URL than the one typed. The message reports the resolved
                        // sub.url.
                        if (news.HasSubscription(sub))
                        {
                            return this._S ("SubscriptionAlreadyExistsDetailed", sub.url);
                        }

                        else
                        {
                            // unless we can copy this from SusbscriptionWizard.cs
                            if (ConfigInfo.DefaultFolderTypeAuto)
                            {
                                sub.AutoFolderName = true;
                                sub.FolderName = "";
                            }
                            else
                            {
                                Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;
                                try
                                {
                                    // A fixed folder is used only when a default folder is set and
                                    // differs from the news root folder. Otherwise the feed gets
                                    // an empty folder name with AutoFolderName off.
                                    if (!ConfigInfo.NewsFolderEntryID.Equals(ConfigInfo.DefaultFolderEntryID) && ConfigInfo.DefaultFolderEntryID != "")
                                    {
                                        folder = postManager.GetFolderFromEID(ConfigInfo.DefaultFolderEntryID, false);
                                    }
                                }
                                catch
                                {
                                }
                                if (folder == null)
                                {
                                    // this will make it dynamically adjust, it seems.
                                    sub.AutoFolderName = false;
                                    sub.FolderName = "";
                                }
                                else
                                {
                                    sub.AutoFolderName = false;
                                    sub.FolderName = folder.Name;
                                    sub.LocalFolderEID = folder.EntryID;
                                    if (ConfigInfo.NORLAZASyncSubscriptions)
                                    {
                                        // With subscription sync on, the move is also recorded on
                                        // the sync side so the chosen folder carries over.
                                        news.MoveSubscription(sub, folder.EntryID);
                                    }
                                }
                                // The folder is released only after its Name and EntryID have been
                                // copied into the subscription.
                                if (folder != null)
                                {
                                    NGUtils.ReleaseComObject(folder);
                                }
                            }

                            news.Add(sub);
                            // The OPML file is written right after the add, before the retrieve
                            // starts, so a failed retrieve does not lose the new subscription.
                            news.WriteToOPML();
                            // report title
                            result = sub.title;

                            // initiate retrieve so new feed items will appear
                            NewsProcessor np = new NewsProcessor(postManager, news);
                            np.StartSpecificRetrieve(new GarbeBex.Aggregator.Subscription[] {sub});

                        }
                    }
                }
            }
            catch (System.Net.WebException e)
            {
                System.Net.WebResponse response = e.Response;
                if (response != null)
                {
                    System.Net.HttpWebResponse httpResponse = response as System.Net.HttpWebResponse;
                    if (httpResponse != null)
                    {
                        statusCode = (int) httpResponse.StatusCode;
                    }
                }
                GarbeBex.Util.Logger.Warn("Connect.AddSubscription2 caught exception", e);
                return this._S ("ErrorLoadingFeed", e.Message);

            }
            catch (System.Exception e)
            {
                GarbeBex.Util.Logger.Warn("Connect.AddSubscription2 caught exception", e);
                return this._S ("ErrorLoadingFeed", e.Message);
            }

            // if there's no result, it was successfully added
            if (result.Length == 0)
            {
                return this._S("SubscriptionAddedSimple");
            }
            else
            {
                return this._S("SubscriptionAddedDetailed", result);
            }
        }

		/// <summary>
		/// A plain entry point with custom credentials all empty. The status code is thrown away.
		/// </summary>
		public string AddSubscription (string url)
		{
			int statusCode = 0;
			return AddSubscription2 (url, false, false, "", "", "", ref statusCode);
		}

		public string RenderSummary(string entryId, string storeId, ref string summary, ref string stylesheetName)
		{
			try
			{
				bool isOutlookXP = true;
				if (postManager != null)
				{
					isOutlookXP = postManager.IsOutlookXP ();
				}
				SummaryPage summaryPage = new GarbeBex.SummaryPage (isOutlookXP, news, postManager, this);
				return summaryPage.Render (applicationObject, entryId, storeId, ref summary, ref stylesheetName);
			}
			catch (System.Exception e)
			{
                // The exception is passed as non-terminating, so the user may be offered a support
                // mail from inside the render call.
                OnUnhandledException (this, new UnhandledExceptionEventArgs (e, false));
				string result = _S ("UnhandledException");
				// Debug mode adds the stack trace, set apart by HTML breaks, because the result is
				// shown as a page.
				if (ConfigInfo.DebugMode)
				{
					result = result + e.Message + "<br><br>" + e.StackTrace;
				}
				else
				{
					result += e.Message;
				}
				return result;
			}
		}

		public string RenderSummaryForFolder(string entryId, string storeId, string prefix)
		{
			try
			{
				bool isOutlookXP = true;
				if (postManager != null)
				{
					isOutlookXP = postManager.IsOutlookXP ();
				}
				SummaryPage summaryPage = new GarbeBex.SummaryPage (isOutlookXP, news, postManager, this);
				return summaryPage.RenderForFolder (applicationObject, entryId, storeId, prefix);
			}
			catch (System.Exception e)
			{
                OnUnhandledException (this, new UnhandledExceptionEventArgs (e, false));
				string result = _S ("UnhandledException");
				if (ConfigInfo.DebugMode)
				{
					result = result + e.Message + "<br><br>" + e.StackTrace;
				}
				else
				{
					result += e.Message;
				}
				return result;
			}
		}

		public string RenderRelatedLinks(string entryId, string storeId)
		{
			try
			{
				// Related links need an NORLAZA account. Without a username, a message pointing to
				// the base URL is returned.
				if (ConfigInfo.NORLAZAUsername.Length == 0)
				{
					return this._S ("Connect_NotAuthorizedNORLAZA", this._S ("BaseURL"));
				}
				bool isOutlookXP = true;
				if (postManager != null)
				{
					isOutlookXP = postManager.IsOutlookXP ();
				}
				SummaryPage summaryPage = new GarbeBex.SummaryPage (isOutlookXP, news, postManager, this);
				return summaryPage.RenderRelatedLinks (applicationObject, entryId, storeId);
			}
			catch (System.Exception e)
			{
                OnUnhandledException (this, new UnhandledExceptionEventArgs (e, false));
				string result = _S ("UnhandledException");
				if (ConfigInfo.DebugMode)
				{
					result = result + e.Message + "<br><br>" + e.StackTrace;
				}
				else
				{
					result += e.Message;
				}
				return result;
			}
		}

		public void ShowFeedWizard ()
		{
			try
			{
				// issue #847.
				if (Licensing.IsLicensed)
				{
					GarbeBex.FeedWizard.FeedWizardForm feedWizard	= new GarbeBex.FeedWizard.FeedWizardForm ();
					DialogResult feedWizardResult					= feedWizard.ShowDialog ();
					if (feedWizardResult == DialogResult.OK)
					{
						AddWizardFeeds (feedWizard);
					}
				}
			}
			catch (System.Exception e)
			{
				MsgBox ("ErrorAddingFeeds", e.Message);
			}
		}

		/// <summary>
		/// The feed wizard's OK: removes its DeleteFeedUrls from the subscriptions, then subscribes
		/// to its FeedUrls and retrieves the new ones.
		/// </summary>
		internal void AddWizardFeeds (GarbeBex.FeedWizard.FeedWizardForm feedWizard)
		{
			bool saveRequired = false;

			// two things to do here:
			// 1)  Delete feedUrls that need to be removed.
			// 2)  Add new feedUrls to subscriptions, download them
			//     from instance, and download initial news.

			// remove feeds
			foreach (GarbeBex.FeedWizard.FeedUrlInfo feedUrl in feedWizard.DeleteFeedUrls)
			{
				// The subscription list is read fresh for each deleted URL. The match
				// ignores case, and only the first match is removed.
				Aggregator.Subscription[] subs = news.localSubscriptionList;
				foreach (Aggregator.Subscription sub in subs)
				{
					if (sub.url.ToLower () == feedUrl.Url.ToLower ())
					{
						news.Remove (sub, false);
						saveRequired = true;
						break;
					}
				}
			}

			// go through each new URL and add them to the list

			if (feedWizard.FeedUrls.Count > 0)
			{
				System.Collections.ArrayList newAdds = new System.Collections.ArrayList ();
				try
				{
					Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

					// One I have a good list, so the user gets this immediately, loop
					// through and discover the feeds.  When I get the subs, then
					// add them using a NewsProcessor to force the new ones to refresh.
					foreach(GarbeBex.FeedWizard.FeedUrlInfo info in feedWizard.FeedUrls)
					{
						// use the portal to authenticate.
						string url = info.Url;

						// URLs already subscribed are skipped without any message.
						if (!news.duplicateSubscriptionURL(url))
						{
							GarbeBex.Aggregator.Subscription.CredentialMode mode = (info.NORLAZA) ? GarbeBex.Aggregator.Subscription.CredentialMode.NORLAZA : GarbeBex.Aggregator.Subscription.CredentialMode.Custom;
							Aggregator.Subscription sub = GarbeBex.Aggregator.Subscription.Discover(url, mode, info.Username, info.Password, "");

							if (sub.status == Aggregator.Subscription.State.Succeeded)
							{
								if (ConfigInfo.DefaultFolderTypeAuto)
								{
									sub.AutoFolderName = true;
									sub.FolderName = "";
								}
								else
								{
									Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;
									try
									{
										if (!ConfigInfo.NewsFolderEntryID.Equals(ConfigInfo.DefaultFolderEntryID) && ConfigInfo.DefaultFolderEntryID != "")
										{
											folder = postManager.GetFolderFromEID(ConfigInfo.DefaultFolderEntryID, false);
										}
									}
									catch
									{
									}
									if (folder == null)
									{
										// this will make it dynamically adjust, it seems.
										sub.AutoFolderName = false;
										sub.FolderName = "";
									}
									else
									{
										sub.AutoFolderName = false;
										sub.FolderName = folder.Name;
										sub.LocalFolderEID = folder.EntryID;
										if (ConfigInfo.NORLAZASyncSubscriptions)
										{
											news.MoveSubscription(sub, folder.EntryID);
										}
									}
									if (folder != null)
									{
										NGUtils.ReleaseComObject (folder);
									}
								}
								
								// The false argument adds without an immediate save.
								// All adds and removals are written by the single
								// WriteToOPML below.
								news.Add (sub, false);
								saveRequired = true;
								newAdds.Add (sub);
							}
						}
					}
				}
				finally
				{
					Cursor.Current = Cursors.Default;
				}
				news.WriteToOPML (true, true);
				// The write above also covers the removals, so the flag is cleared to
				// avoid a second write.
				saveRequired = false;

				// do a retrieve in a separate thread on the new guys, to force authorization, etc. to download.
				if (newAdds.Count > 0)
				{
					// do a retrieve in a separate thread on the new guys.
					NewsProcessor np = new NewsProcessor (postManager, news);
					// Only feeds added in this run are retrieved, on a separate
					// thread, so their first items and any sign-in prompts show up
					// right away.
					np.StartSpecificRetrieve ((Aggregator.Subscription[]) newAdds.ToArray (typeof (Aggregator.Subscription)));
				}
			}

			// save changes if changes are made.
			if (saveRequired)
			{
				news.WriteToOPML (true, true);
			}
		}


		// PostEntryToWeblog() posts an item in the Inspector (A different form
		// of the Explorer object model) to the weblog.  Currently it finds the
		// item and starts posting it
		public void PostEntryToWeblog (string entryId, string storeId)
		{
			try
			{							
				// Do nothing if no posting plugin installed.
				if (ConfigInfo.PostingPlugInPath.Length == 0)
				{
					return; 
				}

				// create the posting class in the right place.
				PostToWeblog post = new PostToWeblog (postManager, this);
				
				// initialize the posting plugin
				if (!post.Init ())
				{
					MsgBox ("CannotInitPlugin");
					CheckPostingEnableState ();
					return;
				}
				
				object curNewsItemObject = null;
				Microsoft.Office.Interop.Outlook.NameSpace ns = applicationObject.GetNamespace("MAPI");
				if (ns != null) 
				{
					// The item is looked up by entry and store ID. The namespace is released right
					// after, and the item once posting is done.
					curNewsItemObject = ns.GetItemFromID(entryId, storeId);
					NGUtils.ReleaseComObject (ns);
					ns = null;
				}
				post.PostThisItem (curNewsItemObject);
				if (curNewsItemObject != null)
				{
					NGUtils.ReleaseComObject (curNewsItemObject);
					curNewsItemObject = null;
				}
			}
			catch (System.Exception e)
			{
				MsgBox (MessageBoxIcon.Error, "ExceptionMethodName", "PostEntryToWeblog", e.Message);
			}
		}

		// MarkPostRead() allows the web browser to mark a post read in Outlook
		public void MarkPostRead(string storeId, string entryId)
		{
			// Outlook is marked first, then the sync state for the same entry.
			postManager.MarkPostRead (storeId, entryId, true);
			news.MarkEntryIDRead (entryId, true);
		}

		// DeletePost() deletes an item from Outlook.
		public void DeletePost (string storeId, string entryId)
		{
			postManager.DeletePost (storeId, entryId);
			try
			{
				// An ArgumentException means the entry is on the sync ignore list. The Outlook
				// delete above still stands.
				news.MarkEntryIDDeleted (entryId, true);
			}
			catch (System.ArgumentException)
			{
				//ignore, item is in sync ignore list.
			}
		}

		// Implement Synchronization with the GUI.
		public void SyncReadStates ()
		{
			System.Collections.ArrayList syncInfo	= news.SynchronizePostStates();
			SyncForm.SyncItemStates (syncInfo);
		}

		public void GetNews()
		{
			try
			{
				// Without an initialized post manager, no retrieve is started and only an
				// information box is shown.
				if (!postManager.IsInitialized())
				{
					MsgBox(MessageBoxIcon.Information, "InstanceDisabled");
				}
				else
				{
					// With -1, the scheduler records the last check as now before the manual
					// retrieve starts.
					scheduler.UpdateLastChecked (-1);
					NewsProcessor np = new NewsProcessor (postManager, news);

					np.StartRetrieve (NewsProcessor.RetrieveMode.All);					
				}
			}
			catch (System.Exception e)
			{
				MsgBox (MessageBoxIcon.Error, "ExceptionMethodName", "OnGetNewsClick", e.Message);
			}
			finally
			{
			}
		}

		// give outside applications access to some internal objects.
		public MapiHelp.MapiHelper GetMapiHelp ()
		{
			return _mapiHelp;
		}

		// Displays the options dialog with the specified tab active.
		// Interim method to allow the toolbar button handler to show the toolbar.
		public void ShowOptions (int tab)
		{
			try
			{
				scheduler.Suspend ();
				NewsProcessor.CancelRetrieve ();
				GarbeBex.Options optionsDlg = new GarbeBex.Options (postManager, news, tab);
                optionsDlg.ShowDialog ();
                // The flag is read before Dispose, because the dialog cannot be read after that.
                bool runWelcomeWizard = optionsDlg.runWelcomeWizard;
                optionsDlg.Dispose ();
                if (runWelcomeWizard)
                {
                    RunWelcomeWizard (false);
                }
                else
                {
                    // check the new disable-ness
                    CheckPostingEnableState ();
                    scheduler.Update ();
                }
			}
			catch (System.Exception e)
			{
				MsgBox (MessageBoxIcon.Error, "ExceptionMethodName", "ShowOptions", e.Message);
			}
			finally
			{
				scheduler.Resume ();
			}
		}

		// Check to see if the user has already ran another instance of this
		// plugin will stop scheduling retrieves when the plugin is loaded.
		protected void CheckAlreadyRunningForUser ()
		{
			// acquire mutex
		    // When locking a mutex globally under windows 2000 / xp, we need to specify
            // that it applies to the global namespace or else the mutex only applies to 
            // the local terminal session.  Under windows 98, we have to leave out this
            // prefix or else it won't work.
			System.OperatingSystem os	= System.Environment.OSVersion;
			// Win32NT with a major version of 5 or more takes the "Global\\" prefix, so the mutex
			// spans terminal sessions.
			bool isWin2kOrXp			= (os.Platform == PlatformID.Win32NT) && !(os.Version.Major < 5);
			// This is true for every NT version. The else-if below therefore catches only NT with
			// a major version below 5, because 5 and up are taken by the first branch.
			bool isWinNT				= (os.Platform == PlatformID.Win32NT);
			string mutexName			= "";
			if (isWin2kOrXp)
			{
				mutexName = "Global\\GarbeBex__" + System.Environment.UserDomainName + "__" + System.Environment.UserName;
			}
			else if (isWinNT) // setting is NT(2), XP(3), 2003(4)
			{
				mutexName = "GarbeBex__" + System.Environment.UserDomainName + "__" + System.Environment.UserName;
			}
			else // win9x
			{
				// On the Win9x family the domain is left out and no namespace prefix is used.
				mutexName = "GarbeBex__" + System.Environment.UserName;
			}
			bool createdNew;
			// createdNew is false when another process has already created a mutex of this name.
			// The mutex is opened without being owned, so it serves only to detect that process.
			appMutex = new System.Threading.Mutex (false, mutexName, out createdNew);

			if (!createdNew)
			{
				// If the user answers Yes, this instance keeps running but InitScheduler skips
				// scheduler.Init, so it never retrieves on its own.
				if (MsgBox (MessageBoxButtons.YesNo, MessageBoxIcon.Question, "MultiInstance") == DialogResult.Yes)
				{
					autoRetrieveThisInstance = false;
				}
			}
		}

		// It is the first time if no news folder has been set up yet.
		private bool IsFirstTime()
		{
			// An empty news folder entry ID is what counts as a first run.
			if (ConfigInfo.NewsFolderEntryID.Length == 0)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Check if this installation of GarbeBex is already registered
		/// to handle all "feed://" URIs 
		/// </summary>
		/// <returns>True if registered (to thyself), 
		/// otherwise - not so much</returns>
		private bool IsRegisteredForFeedPrefix()
		{
			// by default, we're not registered, since we don't open up any keys
			bool registered = false;

			// Open the windows registry as current user
			Microsoft.Win32.RegistryKey applicationRegistry =
				Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes");
			// Open the location which defines the prefix
			Microsoft.Win32.RegistryKey feedRegistry =
				applicationRegistry.OpenSubKey(@"feed\shell\open\command");
			// if the entry exists
			if (feedRegistry != null)
			{
				// get the path for the application from the registry
				string location = feedRegistry.GetValue(null, "").ToString();
				// determine if it is for this install of GarbeBex
				// e.g. location == "Ourdir" 
				if( location.ToLower().Equals( NGUtils.GetAssemblyDir().ToLower() + @"ngfeedext.exe %1" ) )
				{
					// it does, we're done
					registered = true;
				} // otherwise, if the entries are equivalent after short path conversion
				else if (location.Length > 3)					
				{
					// Registry will return the short form of the path name, e.g. PROGRA~1...
					// Convert the long file name and location stripped of any parameters
					// to the short form for comparison.
					System.Text.StringBuilder buffer;
					string assemblyDir=NGUtils.GetAssemblyDir();
					buffer = new System.Text.StringBuilder(4096);
					// Buffers of 4096 characters are passed with their matching capacity. The
					// return value is not checked, so a failed call leaves the builder empty.
					GetShortPathName(assemblyDir + @"NGFeedExt.exe",buffer,4096);

					// only take the necessary length, strip 
					string dir = location.Substring( 0, location.Length - 3 );
					System.Text.StringBuilder buffer2;
					buffer2 = new System.Text.StringBuilder(4096);
					GetShortPathName(dir,buffer2,4096);

					// if the paths are equivalent, register = true
					if( buffer.ToString().ToLower().Equals( buffer2.ToString().ToLower() ) )
					{
						registered = true;
					}
				}
				// close the entry
				feedRegistry.Close();
			}
			// close any entries opened
			applicationRegistry.Close();

			return registered;
		}

		private void RemoveGarbeBexToolbar(Microsoft.Office.Interop.Outlook.Explorer explorer)
		{
			try
			{					
				Microsoft.Office.Core.CommandBars commandBars = explorer.CommandBars;
				// The toolbar is looked up by application name. If it is missing, the indexer
				// throws and the catch below ignores it.
				Microsoft.Office.Core.CommandBar garbeBexToolbar = commandBars[Connect.APP_NAME];
				garbeBexToolbar.Delete();
				NGUtils.ReleaseComObject (garbeBexToolbar);
			}
			catch (System.Exception)
			{
				// do nothing.  If the toolbar doesn't exist, we don't need to
				// report this error.
			}
		}

		//issue# 858
		/// <summary>
		/// overrides any current registrationso that EVERY feed request will be handled by NG.
		/// </summary>
		private void RegisterFeedPrefix()
		{
			// Open the windows registry as current user
			Microsoft.Win32.RegistryKey applicationRegistry =
				Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes");
			
			try
			{
				// The whole "feed" tree is deleted first, so no leftover values or verbs from
				// another handler survive under the new key. A failure here, such as the key not
				// existing, is only logged.
				applicationRegistry.DeleteSubKeyTree("feed");
			}
			catch (System.Exception ex)
			{
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.WARN, "Exception thrown attempting to delete 'feed' registry key.");
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.WARN, ex.Message);
			}

			// Open the location which defines the prefix
			Microsoft.Win32.RegistryKey feedRegistry = applicationRegistry.CreateSubKey("feed");
			// if the entry exists
			if (feedRegistry != null)
			{
				// The default value and an empty "URL Protocol" value together mark "feed" as a
				// URL scheme that the shell passes to the command below.
				feedRegistry.SetValue(null, "URL:Feed protocol");
				feedRegistry.SetValue("URL Protocol", "");
				Microsoft.Win32.RegistryKey defaultIconRegistry = feedRegistry.CreateSubKey("DefaultIcon");
				if (defaultIconRegistry != null)
				{
					defaultIconRegistry.SetValue(null, NGUtils.GetAssemblyDir() + @"NGFeedExt.exe");
					defaultIconRegistry.Close();
				}
				Microsoft.Win32.RegistryKey shellRegistry = feedRegistry.CreateSubKey("shell");
				if (shellRegistry != null)
				{
					Microsoft.Win32.RegistryKey openRegistry = shellRegistry.CreateSubKey("open");
					if (openRegistry != null)
					{
						Microsoft.Win32.RegistryKey commandRegistry = openRegistry.CreateSubKey("command");
						if (commandRegistry != null)
						{
							// The shell replaces %1 with the full feed link. This exact string is
							// what IsRegisteredForFeedPrefix compares against.
							commandRegistry.SetValue(null, NGUtils.GetAssemblyDir() + @"NGFeedExt.exe %1");
							commandRegistry.Close();
						}
						openRegistry.Close();
					}
					shellRegistry.Close();
				}
				// close the entry
				feedRegistry.Close();
			}
			// close any entries opened
			applicationRegistry.Close();
		}

		// Creates an email message to support
		public void CreateDiagEmail (System.Exception exc)
		{
             // create the message
            Microsoft.Office.Interop.Outlook.MailItem diagnostics = (Microsoft.Office.Interop.Outlook.MailItem) applicationObject.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);
			// set the recipients
		    diagnostics.Recipients.Add("support@feedreader.example");
			// set the subject
			diagnostics.Subject = "Support Request: ";
			// output diag info


			string body = "\n\n====================================";

			// threading state info
			try
			{
				// Basic process stats
				System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();

				// Thread Pool stats
				int workerThreads;
				int completionPortThreads;
				System.Threading.ThreadPool.GetAvailableThreads(out workerThreads, out completionPortThreads);

				// OS Version
				OSVERSIONINFOEX osInfo;
				osInfo = new OSVERSIONINFOEX();
				// dwOSVersionInfoSize must hold the marshaled struct size before the call, since
				// GetVersionEx uses it to tell which structure layout it was given.
				osInfo.dwOSVersionInfoSize = System.Runtime.InteropServices.Marshal.SizeOf(osInfo);
				GetVersionEx(ref osInfo); 

				// message store settings
				bool storeIsUnicode = _mapiHelp.IsMsgStoreUnicodeEnabled(ConfigInfo.NewsFolderStoreID);

				// build the disposition.
				if (exc != null)
				{
					body += "Exception Report: " + exc.ToString();
				}

				// This is appended after any exception report, so the exception text comes first
				// in the body.
				body += 
					_S ("DiagHeader") +
					"\n\nGarbeBex for Outlook diagnostic report:\n\n=====================================" +
					"\nGarbeBex Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version +
					"\nLicensed: " + Licensing.IsLicensed +
					"\nLast Activated: " + ConfigInfo.LastCheckDate +
					"\nOS Version: " + System.Environment.OSVersion + 
					"\nOS Revision: " + osInfo.szCSDVersion +
					"\n.NET Version: " + System.Environment.Version + 
					"\nOutlook Version: " + applicationObject.Version +
					"\nGarbeBex Resource Usage: ";

				//show some info on memory and thread usage
				try
				{
                    body += 
						"\n\tWorking Set: " +
						process.WorkingSet.ToString(System.Globalization.CultureInfo.CurrentUICulture)  +
						"\n\tMax Working Set: " + string.Format(System.Globalization.CultureInfo.CurrentUICulture, "{0}", process.MaxWorkingSet.ToString()) +
						"\n\tPrivate Memory Size: " + process.PrivateMemorySize.ToString(System.Globalization.CultureInfo.CurrentUICulture) +
						"\n\tTotal Processor Time: " + string.Format(System.Globalization.CultureInfo.CurrentUICulture, "{0}", process.TotalProcessorTime);
				}
				catch (System.Exception e)
				{
					body += (e.Message);
				}

				body += 
					"\n\tThread Pool Usage: " + workerThreads + ", " + completionPortThreads +
					// Configuration information
					"\nNG Configuration: " + 
					"\nInstall Dir: " + System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase +
					"\nLoaded From GAC: " + System.Reflection.Assembly.GetExecutingAssembly().GlobalAssemblyCache +
					"\nFull Name: " + System.Reflection.Assembly.GetExecutingAssembly().FullName +
					"\nApp Domain Name: " + System.AppDomain.CurrentDomain.SetupInformation.ApplicationName +
					"\nProxy Info: " +
					"\n\tBypass On Local: " + ConfigInfo.BypassProxyOnLocal + 
					"\n\tRefresh proxy on retrieve: " + ConfigInfo.RefreshProxyOnRetrieve + 
					"\n\tProxy Address: " + ConfigInfo.ProxyAddress + 
					"\n\tProxy Domain: " + ConfigInfo.ProxyDomain +
					"\n\tProxy Type: " + ConfigInfo.ProxyServerType + 
					"\n\tProxy Credentials: " +
					"\n\t\tUse Default: " + ConfigInfo.ProxyUseDefaultCredentials + 
					"\n\t\tProxy User: " + ((ConfigInfo.ProxyUser == null)?"not configured":"configured") +
					"\n\t\tProxy Password: " + ((ConfigInfo.ProxyPassword == null)?"not configured":"configured") +
					//keep this one on NG instead of on Outlook - it affects the rendering system
					"\nMessage Store Unicode Enabled: " + storeIsUnicode +
					"\nDefault Folder name: " + postManager.GetNewsFolderPath() +
					"\nFolder Type: " + ConfigInfo.DefaultFolderTypeAuto +
					"\nInterval: " + ConfigInfo.Interval +
					"\nNORLAZA Username: " + ConfigInfo.NORLAZAUsername + 
					"\nNORLAZA Machine ID: " + ConfigInfo.NORLAZASyncMachineID + 
					"\nRetrieve at startup: " + ConfigInfo.RetrieveAtStartup + 
					"\nRetrieve offline: " + ConfigInfo.RetrieveWhenOffline +
					"\nRegistered Addins: ";
		
				// COMAddIns is a 1-based COM collection, so the loop runs from 1 to Count
				// inclusive. The index is boxed because Item takes a ref object.
				for (int addinIndex = 1; addinIndex <= applicationObject.COMAddIns.Count; addinIndex++)
				{
					object addinIndexBox = addinIndex;
					body += ("\n\t" + applicationObject.COMAddIns.Item (ref addinIndexBox).Description);
				}

				// gather the assemblies
				body += "\nLoaded Assemblies: ";
				foreach (System.Reflection.Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
				{
					body += "\n\t" + a.FullName;
				}
			}
			catch (System.Exception e)
			{
				body += "\n\tException generating report: \n\t" + e.ToString();
			}


			diagnostics.Body = body;

			// add the subscription file, if possible
			try
			{
				diagnostics.Attachments.Add (news.GetSubscriptionFilePath (), Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue, 1, "GarbeBex Subscriptions");
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.INFO, "Exception attaching subscription file to support email", e);
			}

			// add the folder sync db, if possible
			try
			{
				diagnostics.Attachments.Add (Aggregator.SyncData.SYNC_STORE, Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue, 1, "GarbeBex Folder Synchronization Database");
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.INFO, "Exception attaching folder sync database to support email", e);
			}

			// add the post sync db, if possible
			try
			{
				diagnostics.Attachments.Add (Aggregator.SyncData.POST_SYNC_STORE, Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue, 1, "GarbeBex Post Synchronization Database");
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.INFO, "Exception attaching post sync database to support email", e);
			}

			// add the log, if possible
			try
			{
				diagnostics.Attachments.Add (GarbeBex.Util.Logger.LogFileName, Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue, 1, "GarbeBex Application Log");
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.INFO, "Exception attaching application log file to support email", e);
			}
			// display the message
			diagnostics.Display (null);
			diagnostics = null;
		}

		private void OnLicenseChanged ()
		{
			// update the global value before enumerating explorers
			Licensing.LicenseUpdated ();
			
			// notify all the Explorer objects of the change
			lock (explorersList)
			{
				foreach (GarbeBex.Outlook.ExplorerWrapper explorerWrapper in explorersList)
				{
					explorerWrapper.OnLicenseChanged ();
				}
			}
		}

		// gives outside programs access to this instance of the Addin.
		public object AddInInstance
		{
			get 
			{
				return addInInstance;
			}
		}

        /// <summary>Implements the OnUnhandledException event.  Called when the application throws an exception
        /// that goes uncaught.  Can be called during Garbage collection, so we have to be careful
        /// when calling out into VSTO components, especially calls that attempt to lock the Dispatcher
        /// thread, since this will be calling from a different thread with no relationship to this thread's contexts.
        /// </summary>
        private void OnUnhandledException (object sender, UnhandledExceptionEventArgs ea)
        {
            // Terminating exceptions are only logged, since no dialog can be shown safely at that
            // point.
            if (ea.IsTerminating == false)
            {
                Exception exc = (Exception) ea.ExceptionObject;
                // Only exceptions whose Source is "GarbeBex" offer a support mail. Those from
                // other components are just logged.
                if (exc.Source.Equals ("GarbeBex"))
                {
                    if (MsgBox (MessageBoxButtons.YesNo, MessageBoxIcon.Question, "ExceptionAskReport", ea.ExceptionObject.ToString()) == DialogResult.Yes)
                    {
                        CreateDiagEmail (ea.ExceptionObject as Exception);
                    }
                    else
                    {
                        GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.WARN, "Unhandled exception", ea.ExceptionObject);
                    }
                }
                else
                {
                    GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.WARN, "An unhandled exception was thrown by an outside plugin - {0} : {1}", exc.Source, exc);
                }       
            }
            else
            {
                GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.WARN,"Unhandled exception during shutdown", ea.ExceptionObject);
            }
        }

        /// <summary>
        /// Logs each failed assembly resolution and returns null, so the runtime goes on with its
        /// normal failure for that load.
        /// </summary>
        private System.Reflection.Assembly OnAssemblyResolveFailure (object sender, ResolveEventArgs ara)
        {
            GarbeBex.Util.Logger.Info ("Resolving assembly {0}", ara.Name);
            return null;
        }

        private void OnDomainUnload (object sender, EventArgs ignored)
        {
            GarbeBex.Util.Logger.Info ("GarbeBex AppDomain unloading");
        }

        public void ShowStatus(string statusTitle, string status)
        {
            dlgStatus.Show ();
        }
    }
}
