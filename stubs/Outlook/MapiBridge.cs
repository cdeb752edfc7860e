// Stand-in for Outlook: the MAPI side of the store. MAPIOBJECT is a COM object over a MAPI message of the
// MAPI stand-in (stubs/native/mapistub.c, libmapistub.so) whose properties are the item's fields, read and
// written here by property tag; and the store is registered with the MAPI stand-in's session (its store
// entry ID, Deleted Items folder and Unicode support).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
	internal static class MapiBridge
	{
		const uint PT_LONG = 0x0003;
		const uint PT_STRING8 = 0x001E;
		const uint PT_UNICODE = 0x001F;
		const uint PT_SYSTIME = 0x0040;
		const uint PT_BINARY = 0x0102;

		const uint PROP_SUBJECT = 0x0037;
		const uint PROP_CLIENT_SUBMIT_TIME = 0x0039;
		const uint PROP_SENT_REPRESENTING_NAME = 0x0042;
		const uint PROP_SENT_REPRESENTING_EMAIL_ADDRESS = 0x0065;
		const uint PROP_CONVERSATION_TOPIC = 0x0070;
		const uint PROP_SENDER_NAME = 0x0C1A;
		const uint PROP_SENDER_EMAIL_ADDRESS = 0x0C1F;
		const uint PROP_MESSAGE_DELIVERY_TIME = 0x0E06;
		const uint PROP_MESSAGE_FLAGS = 0x0E07;
		const uint PROP_BODY = 0x1000;
		const uint PROP_HTML = 0x1013;
		const uint PROP_CREATION_TIME = 0x3007;
		const uint PROP_INTERNET_CPID = 0x3FDE;

		const int MSGFLAG_READ = 0x1;
		const uint STORE_ENTRYID_UNIQUE = 0x1, STORE_MODIFY_OK = 0x10, STORE_CREATE_OK = 0x20, STORE_HTML_OK = 0x10000, STORE_UNICODE_OK = 0x40000;

		const int S_OK = 0;
		const int E_FAIL = unchecked((int)0x80004005);
		const int MAPI_E_NOT_FOUND = unchecked((int)0x8004010F);
		const int MAPI_E_COMPUTED = unchecked((int)0x8004011A);
		const int MAPI_E_OBJECT_DELETED = unchecked((int)0x8004010A);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate int GetPropFn(long key, uint tag, IntPtr value, IntPtr lpBase);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate int SetPropFn(long key, IntPtr value);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate int SaveFn(long key);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void ReleaseFn(long key);

		[DllImport("mapistub")]
		static extern void GbMapiSetMessageCallbacks(GetPropFn get, SetPropFn set, SaveFn save, ReleaseFn release);
		[DllImport("mapistub")]
		static extern IntPtr GbMapiCreateMessage(long key);
		[DllImport("mapistub")]
		static extern int GbMapiRegisterStore(byte[] entryId, uint cbEntryId, [MarshalAs(UnmanagedType.LPWStr)] string displayName,
			byte[] wasteBasketId, uint cbWasteBasketId, uint supportMask, int isDefault);
		[DllImport("mapistub")]
		static extern int MAPIAllocateMore(uint cbSize, IntPtr lpObject, out IntPtr lppBuffer);

		// Kept here so that the native side's function pointers stay valid.
		static readonly GetPropFn getProp = GetProp;
		static readonly SetPropFn setProp = SetProp;
		static readonly SaveFn save = Save;
		static readonly ReleaseFn release = Release;

		static readonly Dictionary<long, StoreItem> messages = new Dictionary<long, StoreItem>();
		static long lastKey;
		static bool callbacksSet;

		// The MAPI message of an item (a new COM object on each call, as Outlook gives).
		internal static object GetMapiObject(object item)
		{
			StoreItem storeItem = item as StoreItem;
			if (storeItem == null)
			{
				return null;
			}
			long key;
			lock (messages)
			{
				if (!callbacksSet)
				{
					GbMapiSetMessageCallbacks(getProp, setProp, save, release);
					callbacksSet = true;
				}
				key = ++lastKey;
				messages[key] = storeItem;
			}
			RegisterStore(storeItem.Store);
			IntPtr message = GbMapiCreateMessage(key);
			try
			{
				return Marshal.GetObjectForIUnknown(message);
			}
			finally
			{
				Marshal.Release(message);
			}
		}

		// Makes the store known to MAPI sessions (again after a change of its Unicode support).
		internal static void RegisterStore(OutlookStore store)
		{
			byte[] storeId = FromHex(store.StoreID);
			byte[] wasteBasket = FromHex(store.DeletedItems.EntryID);
			uint mask = STORE_ENTRYID_UNIQUE | STORE_MODIFY_OK | STORE_CREATE_OK | STORE_HTML_OK;
			if (store.UnicodeEnabled)
			{
				mask |= STORE_UNICODE_OK;
			}
			GbMapiRegisterStore(storeId, (uint)storeId.Length, store.Root.Name, wasteBasket, (uint)wasteBasket.Length, mask, 1);
		}

		static byte[] FromHex(string hex)
		{
			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			}
			return bytes;
		}

		static StoreItem Find(long key)
		{
			lock (messages)
			{
				StoreItem item;
				return messages.TryGetValue(key, out item) ? item : null;
			}
		}

		// Reads the item's field for a property tag into the SPropValue (tag, pad, then the value union).
		static int GetProp(long key, uint tag, IntPtr value, IntPtr lpBase)
		{
			try
			{
				StoreItem item = Find(key);
				if (item == null)
				{
					return MAPI_E_OBJECT_DELETED;
				}
				uint type = tag & 0xFFFF;
				switch (tag >> 16)
				{
					case PROP_SUBJECT: return PutString(value, lpBase, type, item.Subject);
					case PROP_BODY: return PutString(value, lpBase, type, item.Body);
					// Both sender-name tags here, and both sender-address tags below, read one
					// shared field each in this stub, while Outlook keeps PR_SENDER_* and
					// PR_SENT_REPRESENTING_* as separate properties that can differ.
					case PROP_SENDER_NAME:
					case PROP_SENT_REPRESENTING_NAME: return PutString(value, lpBase, type, item.SenderName);
					case PROP_SENDER_EMAIL_ADDRESS:
					case PROP_SENT_REPRESENTING_EMAIL_ADDRESS: return PutString(value, lpBase, type, item.SenderEmailAddress);
					case PROP_CONVERSATION_TOPIC: return PutString(value, lpBase, type, item.ConversationTopic);
					case PROP_MESSAGE_DELIVERY_TIME: return PutTime(value, type, item.ReceivedTime);
					case PROP_CLIENT_SUBMIT_TIME: return PutTime(value, type, item.SentOn);
					case PROP_CREATION_TIME: return PutTime(value, type, item.CreationTime);
					// Only the read bit is ever set here; other message flags, such as unsent or
					// has-attachment, are always clear in this stub, while Outlook reports them
					// from the message.
					case PROP_MESSAGE_FLAGS: return PutLong(value, type, item.UnRead ? 0 : MSGFLAG_READ);
					// The code page is always UTF-8's (65001) in this stub, whatever the item
					// holds, while Outlook returns the value stored on the message.
					case PROP_INTERNET_CPID: return PutLong(value, type, Encoding.UTF8.CodePage);
					case PROP_HTML:
						if (item.htmlText == null)
						{
							return MAPI_E_NOT_FOUND;
						}
						if (type != PT_BINARY)
						{
							return PutString(value, lpBase, type, item.htmlText);
						}
						byte[] html = Encoding.UTF8.GetBytes(item.htmlText);
						Marshal.WriteInt32(value, 8, html.Length);
						Marshal.WriteIntPtr(value, 16, Allocate(html, lpBase));
						return S_OK;
					// Any tag not listed above gives MAPI_E_NOT_FOUND in this stub, while Outlook
					// answers for many more message properties.
					default: return MAPI_E_NOT_FOUND;
				}
			}
			catch (System.Exception)
			{
				return E_FAIL;
			}
		}

		static int PutString(IntPtr value, IntPtr lpBase, uint type, string s)
		{
			if (s == null || (type != PT_UNICODE && type != PT_STRING8))
			{
				return MAPI_E_NOT_FOUND;
			}
			byte[] bytes = type == PT_UNICODE ? Encoding.Unicode.GetBytes(s + "\0") : Encoding.UTF8.GetBytes(s + "\0");
			Marshal.WriteIntPtr(value, 8, Allocate(bytes, lpBase));
			return S_OK;
		}

		static int PutTime(IntPtr value, uint type, DateTime time)
		{
			if (type != PT_SYSTIME || time == OutlookStore.NoDate)
			{
				return MAPI_E_NOT_FOUND;
			}
			Marshal.WriteInt64(value, 8, time.ToFileTimeUtc());
			return S_OK;
		}

		static int PutLong(IntPtr value, uint type, int l)
		{
			if (type != PT_LONG)
			{
				return MAPI_E_NOT_FOUND;
			}
			Marshal.WriteInt32(value, 8, l);
			return S_OK;
		}

		static IntPtr Allocate(byte[] bytes, IntPtr lpBase)
		{
			IntPtr p;
			if (MAPIAllocateMore((uint)bytes.Length, lpBase, out p) != S_OK)
			{
				throw new OutOfMemoryException();
			}
			Marshal.Copy(bytes, 0, p, bytes.Length);
			return p;
		}

		// Writes a property into the item's field.
		static int SetProp(long key, IntPtr value)
		{
			try
			{
				StoreItem item = Find(key);
				if (item == null)
				{
					return MAPI_E_OBJECT_DELETED;
				}
				uint tag = (uint)Marshal.ReadInt32(value, 0);
				uint type = tag & 0xFFFF;
				string s = null;
				if (type == PT_UNICODE)
				{
					s = Marshal.PtrToStringUni(Marshal.ReadIntPtr(value, 8));
				}
				else if (type == PT_STRING8)
				{
					s = GetUtf8(Marshal.ReadIntPtr(value, 8));
				}
				DateTime time = type == PT_SYSTIME ? DateTime.FromFileTimeUtc(Marshal.ReadInt64(value, 8)).ToLocalTime() : DateTime.MinValue;
				bool isString = s != null, isTime = type == PT_SYSTIME;

				switch (tag >> 16)
				{
					case PROP_SUBJECT:
						if (!isString) break;
						item.Subject = s;
						return S_OK;
					case PROP_BODY:
						if (!isString) break;
						item.Body = s;
						return S_OK;
					// Writing either tag sets the one shared field, so reading the other tag
					// afterwards gives the new value too, unlike Outlook, where each is its own
					// property.
					case PROP_SENDER_NAME:
					case PROP_SENT_REPRESENTING_NAME:
						if (!isString) break;
						item.SenderName = s;
						return S_OK;
					case PROP_SENDER_EMAIL_ADDRESS:
					case PROP_SENT_REPRESENTING_EMAIL_ADDRESS:
						if (!isString) break;
						item.SenderEmailAddress = s;
						return S_OK;
					case PROP_CONVERSATION_TOPIC:
						if (!isString) break;
						item.ConversationTopic = s;
						return S_OK;
					case PROP_MESSAGE_DELIVERY_TIME:
						if (!isTime) break;
						item.ReceivedTime = time;
						return S_OK;
					case PROP_CLIENT_SUBMIT_TIME:
						if (!isTime) break;
						item.SentOn = time;
						return S_OK;
					case PROP_CREATION_TIME:
						if (!isTime) break;
						item.CreationTime = time;
						return S_OK;
					case PROP_MESSAGE_FLAGS:
						if (type != PT_LONG) break;
						item.UnRead = (Marshal.ReadInt32(value, 8) & MSGFLAG_READ) == 0;
						return S_OK;
					case PROP_HTML:
						if (type == PT_BINARY)
						{
							byte[] html = new byte[Marshal.ReadInt32(value, 8)];
							Marshal.Copy(Marshal.ReadIntPtr(value, 16), html, 0, html.Length);
							s = Encoding.UTF8.GetString(html);
						}
						if (s == null) break;
						item.HTMLBody = s;
						return S_OK;
					case PROP_INTERNET_CPID:
						return MAPI_E_COMPUTED;
				}
				return MAPI_E_NOT_FOUND;
			}
			catch (System.Exception)
			{
				return E_FAIL;
			}
		}

		static string GetUtf8(IntPtr p)
		{
			int n = 0;
			while (Marshal.ReadByte(p, n) != 0)
			{
				n++;
			}
			byte[] bytes = new byte[n];
			Marshal.Copy(p, bytes, 0, n);
			return Encoding.UTF8.GetString(bytes);
		}

		// SaveChanges: the item is written into its folder (a saved item is written out and shown again).
		static int Save(long key)
		{
			try
			{
				StoreItem item = Find(key);
				if (item == null || item.deleted)
				{
					return MAPI_E_OBJECT_DELETED;
				}
				item.Commit();
				return S_OK;
			}
			catch (System.Exception)
			{
				return E_FAIL;
			}
		}

		// The message's last reference is gone.
		static void Release(long key)
		{
			lock (messages)
			{
				messages.Remove(key);
			}
		}
	}
}
