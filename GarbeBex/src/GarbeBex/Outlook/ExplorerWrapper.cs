/*
 * Builds the add-in's toolbar into one Outlook explorer and takes it down when that explorer
 * closes. The constructor hooks the explorer's Close event and then calls CreateToolbar.
 * CreateToolbar removes any bar of the same name, adds a new one at the saved place and fills it
 * through AddButton with buttons whose Click goes straight to Connect's handlers.
 * OnEnablePostChanged and OnLicenseChanged change buttons afterwards, so they rely on
 * CreateToolbar having run. OnExplorerClose saves the bar's place, detaches every handler,
 * releases the COM objects and then raises Closed.
 */
using System;
using System.Reflection;

using Microsoft.Office.Core;
using OutlookInterop = Microsoft.Office.Interop.Outlook;

namespace GarbeBex.Outlook
{
	/// <summary>
	/// One per explorer window: puts the GarbeBex command bar into it, with its buttons wired to
	/// Connect's handlers, and raises Closed when the explorer closes. The bar's place is kept in
	/// ConfigInfo's CB* settings from one explorer to the next.
	/// </summary>
	public class ExplorerWrapper : GlobalizedObject
	{
		/// <summary>
		/// Supplies the click handlers. The same instance is used to build the delegates that
		/// OnExplorerClose removes, since a removal only matches a delegate with the same target
		/// and method.
		/// </summary>
		private Connect						connect		= null;
		private OutlookInterop.Explorer		explorer	= null;
		private CommandBar					toolbar		= null;

		/// <summary>
		/// Each button is held in a field so its Click handler can be detached on close and its COM
		/// reference released. The fields also keep the button wrappers alive while the handlers
		/// are in use.
		/// </summary>
		private CommandBarButton btnGetNews			= null;
		private CommandBarButton btnPost			= null;
		private CommandBarButton btnPostQuote		= null;
		private CommandBarButton btnOptions			= null;
		private CommandBarButton btnSubscriptions	= null;
		private CommandBarButton btnStatus			= null;
		private CommandBarButton btnDebugMode		= null;
		private CommandBarButton btnWebsite			= null;
		private CommandBarButton btnHelp			= null;
		private CommandBarButton btnAbout			= null;
		private CommandBarButton btnWelcomeWizard	= null;
		private CommandBarButton btnDiag			= null;

		public event EventHandler Closed;

		public ExplorerWrapper (Connect c, OutlookInterop.Explorer e)
		{
			connect		= c;
			explorer	= e;

			((OutlookInterop.ExplorerEvents_10_Event) explorer).Close += new OutlookInterop.ExplorerEvents_10_CloseEventHandler (OnExplorerClose);

			// Runs in the constructor, after the Close handler is attached, so the public methods
			// below find the buttons set.
			CreateToolbar ();
		}

		private void CreateToolbar ()
		{
			// Released once the new bar is added; from then on the bar and its controls are
			// reached through toolbar.
			CommandBars commandBars = explorer.CommandBars;
			try
			{
				// A bar left over from an earlier start is replaced. The indexer throws when there
				// is none.
				CommandBar oldBar = commandBars[Connect.APP_NAME];
				oldBar.Delete ();
				NGUtils.ReleaseComObject (oldBar);
			}
			catch (System.Exception)
			{
			}

			// Add takes the position as an object. A negative CBPos means no saved place, so the
			// bar goes to the top.
			object position = MsoBarPosition.msoBarTop;
			if (ConfigInfo.CBPos >= 0)
			{
				position = (MsoBarPosition) ConfigInfo.CBPos;
			}
			// temporary: Office does not keep it, it is made anew for each explorer.
			toolbar = commandBars.Add (Connect.APP_NAME, position, Missing.Value, true);
			NGUtils.ReleaseComObject (commandBars);

			// Each saved value is applied only when it is zero or more, so a negative setting
			// keeps where Office puts the bar.
			if (ConfigInfo.CBRowIndex >= 0)
			{
				toolbar.RowIndex = ConfigInfo.CBRowIndex;
			}
			if (ConfigInfo.CBLeft >= 0)
			{
				toolbar.Left = ConfigInfo.CBLeft;
			}
			if (ConfigInfo.CBTop >= 0)
			{
				toolbar.Top = ConfigInfo.CBTop;
			}

			// Buttons appear in call order. A true second argument starts a new group before Post,
			// Options, Website and WelcomeWizard.
			btnGetNews			= AddButton ("GetNews", false, new _CommandBarButtonEvents_ClickEventHandler (connect.OnGetNewsClick));
			btnPost				= AddButton ("Post", true, new _CommandBarButtonEvents_ClickEventHandler (connect.OnPostToWeblogFromExplorer));
			btnPostQuote		= AddButton ("PostQuote", false, new _CommandBarButtonEvents_ClickEventHandler (connect.OnPostQuoteToWeblogFromExplorer));
			btnOptions			= AddButton ("Options", true, new _CommandBarButtonEvents_ClickEventHandler (connect.OnOptionsClick));
			btnSubscriptions	= AddButton ("Subscriptions", false, new _CommandBarButtonEvents_ClickEventHandler (connect.OnSubscriptionsClick));
			btnStatus			= AddButton ("Status", false, new _CommandBarButtonEvents_ClickEventHandler (connect.OnStatusClick));
			btnDebugMode		= AddButton ("DebugMode", false, new _CommandBarButtonEvents_ClickEventHandler (connect.OnToggleDebugMode));
			btnWebsite			= AddButton ("Website", true, new _CommandBarButtonEvents_ClickEventHandler (connect.OnNorlazaClick));
			btnHelp				= AddButton ("Help", false, new _CommandBarButtonEvents_ClickEventHandler (connect.OnHelpClick));
			btnAbout			= AddButton ("About", false, new _CommandBarButtonEvents_ClickEventHandler (connect.OnAboutClick));
			btnWelcomeWizard	= AddButton ("WelcomeWizard", true, new _CommandBarButtonEvents_ClickEventHandler (connect.OnWelcomeWizardClick));
			btnDiag				= AddButton ("Diag", false, new _CommandBarButtonEvents_ClickEventHandler (connect.OnDiagClick));

			// The debug toggle shows as pressed while debug mode is on.
			btnDebugMode.State = ConfigInfo.DebugMode ? MsoButtonState.msoButtonDown : MsoButtonState.msoButtonUp;
			// An empty plug-in path means there is no plug-in to post to, so both post buttons
			// start disabled.
			OnEnablePostChanged (ConfigInfo.PostingPlugInPath.Length > 0);
			OnLicenseChanged ();

			toolbar.Visible = ConfigInfo.CBVisible;
		}

		// Captions and tips are ExplorerWrapper_<name> and ExplorerWrapper_<name>Tip.
		private CommandBarButton AddButton (string name, bool beginGroup, _CommandBarButtonEvents_ClickEventHandler handler)
		{
			CommandBarButton button = (CommandBarButton) toolbar.Controls.Add (MsoControlType.msoControlButton, Missing.Value, Missing.Value, Missing.Value, true);
			button.Style		= MsoButtonStyle.msoButtonCaption;
			button.Caption		= _S (name);
			button.TooltipText	= _S (name + "Tip");
			// For example, the name Post gives the tag made of APP_NAME, a dot and Post.
			button.Tag			= Connect.APP_NAME + "." + name;
			button.BeginGroup	= beginGroup;
			// OnExplorerClose removes this with a new delegate for the same Connect method, which
			// matches the one added here.
			button.Click		+= handler;
			return button;
		}

		// The post buttons work only with a posting plug-in.
		public void OnEnablePostChanged (bool enabled)
		{
			btnPost.Enabled			= enabled;
			btnPostQuote.Enabled	= enabled;
		}

		// Without a valid licence the wizard button offers activation.
		public void OnLicenseChanged ()
		{
			// The licence state is read on each call, so calling this again after it changes
			// updates the caption and tip.
			if (Licensing.IsLicensed)
			{
				btnWelcomeWizard.Caption		= _S ("WelcomeWizard");
				btnWelcomeWizard.TooltipText	= _S ("WelcomeWizardTip");
			}
			else
			{
				btnWelcomeWizard.Caption		= _S ("Activate");
				btnWelcomeWizard.TooltipText	= _S ("ActivateTip");
			}
		}

		/// <summary>
		/// Saves the bar's place first, while toolbar is still usable. A failure there is only
		/// logged, so the handlers are still detached and the objects released.
		/// </summary>
		private void OnExplorerClose ()
		{
			try
			{
				// The next explorer's bar goes where the user left this one.
				ConfigInfo.CBPos		= (int) toolbar.Position;
				ConfigInfo.CBRowIndex	= toolbar.RowIndex;
				ConfigInfo.CBLeft		= toolbar.Left;
				ConfigInfo.CBTop		= toolbar.Top;
				ConfigInfo.CBVisible	= toolbar.Visible;
			}
			catch (System.Exception e)
			{
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.WARN, "Could not save the toolbar position", e);
			}

			((OutlookInterop.ExplorerEvents_10_Event) explorer).Close -= new OutlookInterop.ExplorerEvents_10_CloseEventHandler (OnExplorerClose);
			btnGetNews.Click		-= new _CommandBarButtonEvents_ClickEventHandler (connect.OnGetNewsClick);
			btnPost.Click			-= new _CommandBarButtonEvents_ClickEventHandler (connect.OnPostToWeblogFromExplorer);
			btnPostQuote.Click		-= new _CommandBarButtonEvents_ClickEventHandler (connect.OnPostQuoteToWeblogFromExplorer);
			btnOptions.Click		-= new _CommandBarButtonEvents_ClickEventHandler (connect.OnOptionsClick);
			btnSubscriptions.Click	-= new _CommandBarButtonEvents_ClickEventHandler (connect.OnSubscriptionsClick);
			btnStatus.Click			-= new _CommandBarButtonEvents_ClickEventHandler (connect.OnStatusClick);
			btnDebugMode.Click		-= new _CommandBarButtonEvents_ClickEventHandler (connect.OnToggleDebugMode);
			btnWebsite.Click		-= new _CommandBarButtonEvents_ClickEventHandler (connect.OnNorlazaClick);
			btnHelp.Click			-= new _CommandBarButtonEvents_ClickEventHandler (connect.OnHelpClick);
			btnAbout.Click			-= new _CommandBarButtonEvents_ClickEventHandler (connect.OnAboutClick);
			btnWelcomeWizard.Click	-= new _CommandBarButtonEvents_ClickEventHandler (connect.OnWelcomeWizardClick);
			btnDiag.Click			-= new _CommandBarButtonEvents_ClickEventHandler (connect.OnDiagClick);

			// The buttons are released only after their handlers are gone.
			foreach (CommandBarButton button in new CommandBarButton[] {btnGetNews, btnPost, btnPostQuote, btnOptions, btnSubscriptions, btnStatus, btnDebugMode, btnWebsite, btnHelp, btnAbout, btnWelcomeWizard, btnDiag})
			{
				NGUtils.ReleaseComObject (button);
			}
			NGUtils.ReleaseComObject (toolbar);
			toolbar = null;
			// The explorer itself is Outlook's and goes away with its window.
			explorer = null;

			// A local copy keeps the handler from turning null between the check and the call.
			EventHandler handler = Closed;
			if (handler != null)
			{
				handler (this, EventArgs.Empty);
			}
		}
	}
}
