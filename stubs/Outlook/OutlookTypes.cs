// Stand-in for Outlook: the Microsoft.Office.Interop.Outlook object model (interfaces, events and enums
// in the shape of the Outlook primary interop assembly, enum values as there), limited to the members
// the add-in uses. The classes behind them are in OutlookStore.cs and OutlookApplication.cs.
using System;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlItemType
	{
		olMailItem = 0,
		olPostItem = 6
	}

	public enum OlDefaultFolders
	{
		olFolderDeletedItems = 3,
		olFolderOutbox = 4,
		olFolderSentMail = 5,
		olFolderInbox = 6,
		olFolderDrafts = 16
	}

	public enum OlBodyFormat
	{
		olFormatUnspecified = 0,
		olFormatPlain = 1,
		olFormatHTML = 2
	}

	public enum OlUserPropertyType
	{
		olText = 1,
		olNumber = 3,
		olDateTime = 5
	}

	public enum OlAttachmentType
	{
		olByValue = 1
	}

	public enum OlInspectorClose
	{
		olSave = 0,
		olDiscard = 1,
		olPromptForSave = 2
	}

	public enum OlFolderDisplayMode
	{
		olFolderDisplayNormal = 0,
		olFolderDisplayFolderOnly = 1,
		olFolderDisplayNoNavigation = 2
	}

	public enum OlHorizontalAlignment
	{
		olHorizontalAlignmentLeft = 1,
		olHorizontalAlignmentCenter = 2,
		olHorizontalAlignmentRight = 3
	}

	public enum OlVerticalAlignment
	{
		olVerticalAlignmentTop = 0,
		olVerticalAlignmentMiddle = 1,
		olVerticalAlignmentBottom = 2
	}

	// Application

	public interface _Application
	{
		Explorer ActiveExplorer();
		Explorers Explorers { get; }
		NameSpace GetNamespace(string Type);
		NameSpace Session { get; }
		object CreateItem(OlItemType ItemType);
		string Version { get; }
		Microsoft.Office.Core.COMAddIns COMAddIns { get; }
	}

	/// <summary>
	/// Outlook's Application also inherits ApplicationEvents_11_Event, with events such as
	/// ItemSend, NewMail and Quit; in this stub it adds nothing to _Application, so no
	/// application-level events can be handled.
	/// </summary>
	public interface Application : _Application
	{
	}

	// Explorers and Explorer

	public delegate void ExplorersEvents_NewExplorerEventHandler(Explorer Explorer);

	public interface ExplorersEvents_Event
	{
		event ExplorersEvents_NewExplorerEventHandler NewExplorer;
	}

	public interface _Explorers
	{
		int Count { get; }
		Explorer Add(object Folder, OlFolderDisplayMode DisplayMode);
	}

	public interface Explorers : _Explorers, ExplorersEvents_Event
	{
	}

	public delegate void ExplorerEvents_10_CloseEventHandler();

	public interface ExplorerEvents_10_Event
	{
		event ExplorerEvents_10_CloseEventHandler Close;
	}

	public interface _Explorer
	{
		Microsoft.Office.Core.CommandBars CommandBars { get; }
		Selection Selection { get; }
		MAPIFolder CurrentFolder { get; }
		void Close();
		void Display();
	}

	public interface Explorer : _Explorer, ExplorerEvents_10_Event
	{
	}

	public interface Selection
	{
		int Count { get; }
		object this[object Index] { get; }
	}

	/// <summary>
	/// Inspector has no members in this stub, while Outlook's Inspector exposes the item it shows
	/// (CurrentItem), its command bars and its window methods such as Display and Close.
	/// </summary>
	public interface Inspector
	{
	}

	// NameSpace

	public interface _NameSpace
	{
		MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore);
		object GetItemFromID(string EntryIDItem, object EntryIDStore);
		MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
		MAPIFolder PickFolder();
		bool Offline { get; }
		Folders Folders { get; }
	}

	public interface NameSpace : _NameSpace
	{
	}

	// Folders

	public interface MAPIFolder
	{
		Application Application { get; }
		object Parent { get; }
		string Name { get; set; }
		string EntryID { get; }
		string StoreID { get; }
		string FolderPath { get; }
		OlItemType DefaultItemType { get; }
		Folders Folders { get; }
		Items Items { get; }
		Views Views { get; }
		string WebViewURL { get; set; }
		bool WebViewOn { get; set; }
		void MoveTo(MAPIFolder DestinationFolder);
		void Delete();
	}

	public delegate void FoldersEvents_FolderAddEventHandler(MAPIFolder Folder);
	public delegate void FoldersEvents_FolderChangeEventHandler(MAPIFolder Folder);
	public delegate void FoldersEvents_FolderRemoveEventHandler();

	public interface FoldersEvents_Event
	{
		event FoldersEvents_FolderAddEventHandler FolderAdd;
		event FoldersEvents_FolderChangeEventHandler FolderChange;
		event FoldersEvents_FolderRemoveEventHandler FolderRemove;
	}

	public interface _Folders
	{
		int Count { get; }
		MAPIFolder this[object Index] { get; }
		MAPIFolder Add(string Name, object Type);
		MAPIFolder GetFirst();
		MAPIFolder GetNext();
	}

	public interface Folders : _Folders, FoldersEvents_Event
	{
	}

	public interface Views
	{
		View this[object Index] { get; }
	}

	public interface View
	{
		object Apply();
	}

	// Items

	public delegate void ItemsEvents_ItemAddEventHandler(object Item);
	public delegate void ItemsEvents_ItemChangeEventHandler(object Item);
	public delegate void ItemsEvents_ItemRemoveEventHandler();

	public interface ItemsEvents_Event
	{
		event ItemsEvents_ItemAddEventHandler ItemAdd;
		event ItemsEvents_ItemChangeEventHandler ItemChange;
		event ItemsEvents_ItemRemoveEventHandler ItemRemove;
	}

	public interface _Items
	{
		int Count { get; }
		object this[object Index] { get; }
		object Add(object Type);
		object GetFirst();
		object GetNext();
	}

	public interface Items : _Items, ItemsEvents_Event
	{
	}

	public delegate void ItemEvents_10_CloseEventHandler(ref bool Cancel);
	public delegate void ItemEvents_10_SendEventHandler(ref bool Cancel);
	public delegate void ItemEvents_10_WriteEventHandler(ref bool Cancel);

	public interface ItemEvents_10_Event
	{
		event ItemEvents_10_CloseEventHandler Close;
		event ItemEvents_10_SendEventHandler Send;
		event ItemEvents_10_WriteEventHandler Write;
	}

	public interface _PostItem
	{
		Application Application { get; }
		object Parent { get; }
		string EntryID { get; }
		string Subject { get; set; }
		string Body { get; set; }
		string HTMLBody { get; set; }
		OlBodyFormat BodyFormat { get; set; }
		string Categories { get; set; }
		bool UnRead { get; set; }
		DateTime ReceivedTime { get; }
		DateTime CreationTime { get; }
		string SenderName { get; }
		string ConversationTopic { get; }
		UserProperties UserProperties { get; }
		Attachments Attachments { get; }
		object MAPIOBJECT { get; }
		void Post();
		void Save();
		void Delete();
		void Display(object Modal);
		void Close(OlInspectorClose SaveMode);
	}

	public interface PostItem : _PostItem, ItemEvents_10_Event
	{
	}

	public interface _MailItem
	{
		Application Application { get; }
		object Parent { get; }
		string EntryID { get; }
		string Subject { get; set; }
		string Body { get; set; }
		string HTMLBody { get; set; }
		OlBodyFormat BodyFormat { get; set; }
		string Categories { get; set; }
		bool UnRead { get; set; }
		DateTime ReceivedTime { get; }
		DateTime CreationTime { get; }
		string SenderName { get; }
		string ConversationTopic { get; }
		UserProperties UserProperties { get; }
		Attachments Attachments { get; }
		Recipients Recipients { get; }
		object MAPIOBJECT { get; }
		void Send();
		void Save();
		void Delete();
		void Display(object Modal);
		void Close(OlInspectorClose SaveMode);
	}

	public interface MailItem : _MailItem, ItemEvents_10_Event
	{
	}

	public interface UserProperties
	{
		int Count { get; }
		UserProperty this[object Index] { get; }
		UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields, object DisplayFormat);
	}

	public interface UserProperty
	{
		string Name { get; }
		OlUserPropertyType Type { get; }
		object Value { get; set; }
	}

	public interface Attachments
	{
		int Count { get; }
		Attachment this[object Index] { get; }
		Attachment Add(object Source, object Type, object Position, object DisplayName);
	}

	public interface Attachment
	{
		/// <summary>
		/// DisplayName is read-only in this stub, while Outlook's Attachment.DisplayName can also
		/// be set.
		/// </summary>
		string DisplayName { get; }
		string FileName { get; }
	}

	public interface Recipients
	{
		int Count { get; }
		Recipient Add(string Name);
	}

	public interface Recipient
	{
		string Name { get; }
	}
}
