/*
 * Runs one loaded extension through a retrieval pass: BeginRetrieve, then PreProcessItem and
 * PostProcessItem for each message id, then EndRetrieve. Whatever the extension returns from
 * preprocessing an item is stored under its message id and handed back to it at postprocessing.
 * After Dispose every call does nothing. Folder event data is defined alongside.
 */
using System;
using System.Collections;
using System.Xml;
using System.Windows.Forms;
using PluginLoader;

namespace GarbeBex
{
	internal class ExtensionInstance
	{
		private Hashtable	refObjects = new Hashtable();
		private NGExtension.IGarbeBexExtension	extension = null;

		public ExtensionInstance(ExtensionInfo extInfo)
		{
			extension = extInfo.CreateInstance();
		}

		public void Dispose()
		{
			// The extension need not implement IDisposable; only then is Dispose forwarded.
			IDisposable disposable = extension as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
			extension = null;
		}

		public void BeginRetrieve()
		{
			if (extension != null)
			{
				extension.BeginRetrieve();
			}
		}

		public void PreProcessItem(int msgId, NGExtension.PostInfo postInfo, XmlNode originalItem, out bool createPost)
		{
			// Set before the null check so the out value is always assigned; the extension may
			// clear it through ref.
			createPost = true;
			if (extension != null)
			{
				object refObject = extension.PreProcessItem(postInfo, originalItem, ref createPost);
				AddRefObject(msgId, refObject);
			}
		}

		public void PostProcessItem(int msgId, object postItem, object appObj)
		{
			if (extension != null)
			{
				object refObject = GetRefObject(msgId);
				extension.PostProcessItem(refObject, postItem, appObj);
			}
		}

		public void EndRetrieve()
		{
			if (extension != null)
			{
				extension.EndRetrieve();
			}
		}

		private void AddRefObject(int msgId, object refObject)
		{
			// Hashtable.Add throws ArgumentException when a message id is preprocessed twice, and
			// entries are never removed.
			refObjects.Add(msgId, refObject);
		}

		private object GetRefObject(int msgId)
		{
			// An unknown id yields null, so postprocessing without preprocessing passes null to
			// the extension.
			return refObjects[msgId];
		}
	}

	public class FolderEventArgs : EventArgs
	{
		public string	FolderEID;
		public string	ParentEID;
		public string	OldParentEID;
		public string	FolderName;
		public string	OldFolderName;

	}
}
