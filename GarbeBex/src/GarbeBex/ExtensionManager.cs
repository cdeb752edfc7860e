using System;
using System.Collections;
using System.Threading;
using System.Xml;
using GarbeBex.Util;
using PluginLoader;

namespace GarbeBex
{
	/// <summary>
	/// One extension as registered under the add-in's Extensions settings: the assembly it is
	/// loaded from and the type to create.
	/// </summary>
	public class ExtensionConfig
	{
		private string assemblyLocation;
		private string typeName;

		public ExtensionConfig(string assemblyLocation, string typeName)
		{
			this.assemblyLocation = assemblyLocation;
			this.typeName = typeName;
		}

		public string AssemblyLocation { get { return assemblyLocation; } }

		public string TypeName { get { return typeName; } }
	}

	/// <summary>
	/// Hands each retrieved item to every registered extension. The registered extensions are
	/// read once per process; each manager holds its own instance of each of them.
	/// </summary>
	public class ExtensionManager : IDisposable
	{
		private static object loadLock = new Object();
		private static ArrayList extensionInfos = null;
		private static int lastMessageId = 0;

		private ArrayList instances = new ArrayList();

		public static bool ExtensionsLoaded()
		{
			lock (loadLock)
			{
				if (extensionInfos == null)
				{
					extensionInfos = new ArrayList();
					ExtensionConfig[] configs = ConfigInfo.Extensions;
					if (configs != null)
					{
						foreach (ExtensionConfig config in configs)
						{
							if (config != null)
								extensionInfos.Add(new ExtensionInfo(config));
						}
					}
				}
				return extensionInfos.Count > 0;
			}
		}

		public ExtensionManager()
		{
			ExtensionsLoaded();
			foreach (ExtensionInfo info in extensionInfos)
			{
				try
				{
					instances.Add(new ExtensionInstance(info));
				}
				catch (Exception e)
				{
					Logger.Log(Logger.Level.ERROR, "Unable to load the extension {0} from '{1}'", info.Config.TypeName, info.Config.AssemblyLocation, e);
				}
			}
		}

		public void BeginRetrieve()
		{
			foreach (ExtensionInstance instance in instances)
				instance.BeginRetrieve();
		}

		public void EndRetrieve()
		{
			foreach (ExtensionInstance instance in instances)
				instance.EndRetrieve();
		}

		/// <summary>
		/// Returns the message id that PostProcessItem takes for this item; the item becomes a post
		/// only when no extension says otherwise.
		/// </summary>
		public int PreProcessItem(NGExtension.PostInfo postInfo, XmlNode originalItem, out bool createItem)
		{
			int msgId = Interlocked.Increment(ref lastMessageId);
			createItem = true;
			foreach (ExtensionInstance instance in instances)
			{
				bool createPost;
				instance.PreProcessItem(msgId, postInfo, originalItem, out createPost);
				createItem = createItem && createPost;
			}
			return msgId;
		}

		public void PostProcessItem(int msgId, object postItem, object appObj)
		{
			foreach (ExtensionInstance instance in instances)
				instance.PostProcessItem(msgId, postItem, appObj);
		}

		public void Dispose()
		{
			foreach (ExtensionInstance instance in instances)
				instance.Dispose();
			instances.Clear();
		}
	}
}
