using System;
using System.Runtime.InteropServices;

namespace GarbeBex
{
	/// <summary>
	/// What outside callers reach of the add-in: the news page (NewsPage.htm, NewsPg2K.htm, through
	/// COMAddIns.Item("GarbeBex.Connect").Object), the portal applet, NGFeedExt.exe and addref.htm.
	/// Connect implements it; OnConnection publishes the Connect object as the COM add-in's Object.
	/// </summary>
	[ComVisible(true), Guid("5C0C2B7E-8E8B-4E43-9A0F-2F4A3D1B6C11"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IGarbeBex
	{
		string AddSubscription2(string feedUrl, bool defaultCredentials, bool NORLAZACredentials, string user, string password, string domain, ref int statusCode);
		string AddSubscription(string url);
		string RenderSummary(string entryId, string storeId, ref string summary, ref string stylesheetName);
		string RenderSummaryForFolder(string entryId, string storeId, string prefix);
		string RenderRelatedLinks(string entryId, string storeId);
		void ShowFeedWizard();
		void ShowOptions(int tab);
		void ShowStatus(string statusTitle, string status);
		void GetNews();
		void PostEntryToWeblog(string entryId, string storeId);
		void MarkPostRead(string storeId, string entryId);
		void DeletePost(string storeId, string entryId);
		void SyncReadStates();
		void CreateDiagEmail(Exception exc);
		void RunWelcomeWizard(bool onStartup);
		MapiHelp.MapiHelper GetMapiHelp();
		object AddInInstance { get; }
	}
}
