using System;
using System.Collections;
using System.Net;
using System.Xml;

using GarbeBex.FolderService;
using GarbeBex.PostService;
using GarbeBex.SubscriptionService;
using GarbeBex.Util;

namespace GarbeBex.Aggregator
{
	/// <summary>
	/// Keeps the online account (NORLAZA) in step with the local subscriptions, folders and post
	/// states. While ConfigInfo.NORLAZASyncSubscriptions is off the change notifications do
	/// nothing; the calls that ask the account for something still go to it. Failures of the
	/// services are thrown to the caller.
	/// </summary>
	public class SyncManager
	{
		/// <summary>
		/// Sent as X-NGAPIToken with every feed request.
		/// </summary>
		public static string PRODUCT_TOKEN = "GarbeBex/" + typeof(SyncManager).Assembly.GetName().Version.ToString();

		public enum ManualSyncMode
		{
			ReplaceOnlineWithLocal,
			ReplaceLocalWithOnline,
			Merge
		}

		private string machineName = "";

		public SyncManager()
		{
		}

		public string MachineName
		{
			get { return machineName; }
			set { machineName = (value == null) ? "" : value; }
		}

		#region Subscriptions

		public void SubscriptionAdded(Subscription s, bool flushCache)
		{
			if (!IsSyncedSubscription(s))
				return;
			s.Id = GetFolderService().AddSubscription(GetSubInfo(s));
		}

		public void SubscriptionDeleted(Subscription s, bool flushCache)
		{
			if (!IsSyncedSubscription(s) || s.Id <= 0)
				return;
			GetFolderService().DeleteSubscriptions(new int[] {s.Id});
		}

		public void SubscriptionEdited(Subscription s, bool flushCache)
		{
			if (!IsSyncedSubscription(s))
				return;
			if (s.Id <= 0)
				SubscriptionAdded(s, flushCache);
			else
				GetFolderService().UpdateSubscription(GetSubInfo(s));
		}

		/// <summary>
		/// One service call for the whole list.
		/// </summary>
		public void DeleteSubscriptions(ArrayList subs)
		{
			ArrayList ids = new ArrayList();
			foreach (Subscription s in subs)
			{
				if (IsSyncedSubscription(s) && s.Id > 0)
					ids.Add(s.Id);
			}
			if (ids.Count > 0)
				GetFolderService().DeleteSubscriptions((int[])ids.ToArray(typeof(int)));
		}

		public void SubscriptionMoved(Subscription s, int parentFolderId)
		{
			if (IsSyncedSubscription(s) && s.Id > 0)
				GetFolderService().MoveSubscription(s.Id, parentFolderId);
		}

		public void SubscriptionRenamed(Subscription s)
		{
			if (IsSyncedSubscription(s) && s.Id > 0)
				GetFolderService().RenameSubscription(s.Id, s.title);
		}

		#endregion

		#region Folders

		public void FolderMoved(int folderId, int parentId)
		{
			if (ConfigInfo.NORLAZASyncSubscriptions)
				GetFolderService().MoveFolder(folderId, parentId);
		}

		public void FolderRenamed(int folderId, string name)
		{
			if (ConfigInfo.NORLAZASyncSubscriptions)
				GetFolderService().RenameFolder(folderId, name);
		}

		public void FolderDeleted(int folderId)
		{
			if (ConfigInfo.NORLAZASyncSubscriptions)
				GetFolderService().DeleteFolder(folderId);
		}

		/// <summary>
		/// The online id of the folder of that name under parentId; -1 while sync is off.
		/// </summary>
		public int GetOrCreateFolder(string name, int parentId)
		{
			if (!ConfigInfo.NORLAZASyncSubscriptions)
				return -1;
			return GetFolderService().GetOrCreateFolder(name, parentId);
		}

		/// <summary>
		/// The account's folder tree (an element MYF with nested outlines); null while sync is off.
		/// </summary>
		public XmlNode GetOnlineFolders()
		{
			if (!ConfigInfo.NORLAZASyncSubscriptions)
				return null;
			return GetFolderService().GetFolders();
		}

		#endregion

		#region Synchronization

		/// <summary>
		/// Reads what changed online since syncToken into the manager; the outline the account
		/// returns carries the new token. Returns whether the read went through.
		/// </summary>
		public bool DoReadSync(SubscriptionManager mgr, string syncToken)
		{
			if (!ConfigInfo.NORLAZASyncSubscriptions)
				return false;
			XmlElement opml = GetSubscriptionService().GetSubscriptions(machineName, syncToken == null ? "" : syncToken);
			if (opml == null)
				return false;
			ApplyOutline(mgr, opml);
			return true;
		}

		/// <summary>
		/// Sends this machine's read, deleted and unread posts; returns the states the other
		/// machines set. Nothing is sent while sync is off.
		/// </summary>
		public PostState[] SetItemsState(string[] readItems, string[] deletedItems, string[] unreadItems)
		{
			if (!ConfigInfo.NORLAZASyncSubscriptions)
				return new PostState[0];
			PostSvc svc = new PostSvc();
			Prepare(svc);
			PostState[] states = svc.SetItemsState(machineName, readItems, deletedItems, unreadItems);
			return (states == null) ? new PostState[0] : states;
		}

		public void ManualSync(ManualSyncMode mode, SubscriptionManager mgr)
		{
			SubscriptionSvc svc = GetSubscriptionService();
			XmlElement opml = null;
			switch (mode)
			{
				case ManualSyncMode.ReplaceOnlineWithLocal:
					opml = svc.ReplaceSubscriptions(machineName, mgr.CreatePublicOPML().DocumentElement);
					break;
				case ManualSyncMode.ReplaceLocalWithOnline:
					opml = svc.GetSubscriptions(machineName, "");
					mgr.ClearSubscriptionList();
					break;
				case ManualSyncMode.Merge:
					opml = svc.MergeSubscriptions(machineName, mgr.CreatePublicOPML().DocumentElement);
					break;
			}
			if (opml != null)
				ApplyOutline(mgr, opml);
		}

		/// <summary>
		/// Merges the public outline with the account's and returns the merged outline as a
		/// document (/opml/body).
		/// </summary>
		public XmlNode MergeSubscriptions(XmlDocument publicOpml)
		{
			XmlElement merged = GetSubscriptionService().MergeSubscriptions(machineName, publicOpml.DocumentElement);
			return ToDocument(merged);
		}

		/// <summary>
		/// The account's whole outline (body/outline below the returned element), read without
		/// touching the manager.
		/// </summary>
		public XmlElement TestOnlineSubscription(SubscriptionManager mgr)
		{
			return GetSubscriptionService().GetSubscriptions(machineName, "");
		}

		public void CreateMachine(string machine)
		{
			GetSubscriptionService().CreateMachine(machine);
		}

		public string[] GetSyncMachines()
		{
			string[] machines = GetSubscriptionService().GetSyncMachines();
			return (machines == null) ? new string[0] : machines;
		}

		#endregion

		#region Helpers

		private static bool IsSyncedSubscription(Subscription s)
		{
			return ConfigInfo.NORLAZASyncSubscriptions && !s.IsPrivate;
		}

		/// <summary>
		/// An outline with a body replaces the manager's public subscriptions (private ones stay);
		/// one without a body only brings the new token.
		/// </summary>
		private static void ApplyOutline(SubscriptionManager mgr, XmlElement opml)
		{
			XmlDocument doc = ToDocument(opml);
			if (doc.DocumentElement.SelectSingleNode("body") != null)
			{
				mgr.ReadFromOPML(doc);
			}
			else
			{
				mgr.GlobalSyncToken = doc.DocumentElement.GetAttribute("token", Subscription.NG_OPML_URL);
			}
			Logger.Log(Logger.Level.INFO, "SyncManager: outline read, token {0}", mgr.GlobalSyncToken);
		}

		private static XmlDocument ToDocument(XmlElement element)
		{
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.ImportNode(element, true));
			return doc;
		}

		private static SyncSubInfo GetSubInfo(Subscription s)
		{
			SyncSubInfo info = new SyncSubInfo();
			info.FeedID = s.Id;
			info.FeedName = s.title;
			info.XmlUrl = s.url;
			info.HtmlUrl = s.link;
			info.Description = s.description;
			info.FolderName = s.FolderName;
			info.FolderID = s.FolderId;
			info.IsPrivate = s.IsPrivate;
			info.Username = s.UserName;
			info.PasswordEnc = NGUtils.EncryptString(s.Password);
			info.AllMachines = true;
			info.SubscribedToFeed = true;
			return info;
		}

		private static FolderSvc GetFolderService()
		{
			FolderSvc svc = new FolderSvc();
			Prepare(svc);
			return svc;
		}

		private static SubscriptionSvc GetSubscriptionService()
		{
			SubscriptionSvc svc = new SubscriptionSvc();
			Prepare(svc);
			return svc;
		}

		private static void Prepare(System.Web.Services.Protocols.SoapHttpClientProtocol svc)
		{
			svc.Credentials = new NetworkCredential(ConfigInfo.NORLAZAUsername, ConfigInfo.NORLAZAPassword);
			svc.PreAuthenticate = true;
		}

		#endregion
	}
}
