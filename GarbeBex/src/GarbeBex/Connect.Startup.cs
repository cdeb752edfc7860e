using System;

using Extensibility;
using System.Windows.Forms;

namespace GarbeBex
{
	/// <summary>
	/// The add-in's start and end: OnConnection and HandleShutdown. The rest of the class is in
	/// Connect.cs.
	/// </summary>
	public partial class Connect
	{
		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
		{
			GarbeBex.Util.Logger.SetThreshold(ConfigInfo.DebugMode ? GarbeBex.Util.Logger.Level.DEBUG : GarbeBex.Util.Logger.Level.INFO);
			GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.INFO, "OnConnection() called");

			try
			{
				applicationObject	= (Microsoft.Office.Interop.Outlook.Application) application;
				addInInstance		= addInInst;

				AppDomain.CurrentDomain.UnhandledException	+= new UnhandledExceptionEventHandler (OnUnhandledException);
				AppDomain.CurrentDomain.AssemblyResolve		+= new ResolveEventHandler (OnAssemblyResolveFailure);
				AppDomain.CurrentDomain.DomainUnload		+= new EventHandler (OnDomainUnload);

				// The MAPI helper comes before the post manager, which takes it from GetMapiHelp().
				_mapiHelp = new MapiHelp.MapiHelper ();
				if (!_mapiHelp.Init ())
				{
					GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.WARN, "MAPI could not be initialized");
				}
				postManager = new PostManager (applicationObject, this);

				// OnConnection runs on Outlook's UI thread, so the form that carries the retrieve
				// threads' calls over to it is made here.
				SyncForm = new Form1 (postManager);

				exps = applicationObject.Explorers;
				exps.NewExplorer += new Microsoft.Office.Interop.Outlook.ExplorersEvents_NewExplorerEventHandler (OnNewExplorer);

				CheckAlreadyRunningForUser ();

				try
				{
					if (ConfigInfo.AlwaysCheckFeedPrefix && !IsRegisteredForFeedPrefix ())
					{
						RegisterFeedPrefix ();
					}
				}
				catch (System.Exception e)
				{
					GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.WARN, "Could not register for the feed: prefix", e);
				}

				// The wizard sets up the news folder on the first run, and activates while the
				// licence is not valid. Canceling it on start sets wizardCanceled, which keeps
				// OnStartupComplete from starting GarbeBex.
				if (IsFirstTime () || !Licensing.IsLicensed)
				{
					RunWelcomeWizard (true);
				}

				// The news page reaches the add-in through COMAddIns.Item("GarbeBex.Connect").Object.
				Microsoft.Office.Core.COMAddIn comAddIn = addInInst as Microsoft.Office.Core.COMAddIn;
				if (comAddIn != null)
				{
					comAddIn.Object = this;
				}

				_initialized = true;

				// Loaded after Outlook's start (from the COM Add-Ins dialog): no start-up
				// notification will follow.
				if (connectMode != Extensibility.ext_ConnectMode.ext_cm_Startup)
				{
					OnStartupComplete (ref custom);
				}
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.ERROR, "Exception in OnConnection()", e);
				MsgBox ("InitError", e.Message);
			}
		}

		// HandleShutdown() runs when the last explorer has closed. Outlook does not unload an
		// add-in that still holds its objects, so OnDisconnection's clean-up is done here, with the
		// sync data saved, and Outlook's references are let go.
		private void HandleShutdown ()
		{
			if (inShutdown)
			{
				return;
			}
			inShutdown = true;
			GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.INFO, "HandleShutdown() called");

			try
			{
				if (guiScheduler != null)
				{
					guiScheduler.Dispose ();
					guiScheduler = null;
				}

				if (exps != null)
				{
					exps.NewExplorer -= new Microsoft.Office.Interop.Outlook.ExplorersEvents_NewExplorerEventHandler (OnNewExplorer);
					NGUtils.ReleaseComObject (exps);
					exps = null;
				}

				System.Array custom = new object[0];
				OnDisconnection (Extensibility.ext_DisconnectMode.ext_dm_HostShutdown, ref custom);

				AppDomain.CurrentDomain.UnhandledException	-= new UnhandledExceptionEventHandler (OnUnhandledException);
				AppDomain.CurrentDomain.AssemblyResolve		-= new ResolveEventHandler (OnAssemblyResolveFailure);

				if (applicationObject != null)
				{
					NGUtils.ReleaseComObject (applicationObject);
					applicationObject = null;
				}
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Error("HandleShutdown caught exception", e);
			}
		}

		// The scheduler GUIScheduler.Init attaches to.
		internal Scheduler CurrentScheduler
		{
			get { return scheduler; }
		}
	}
}
