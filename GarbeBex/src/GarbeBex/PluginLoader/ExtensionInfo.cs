/*
 * Keeps an extension's configuration and, on each CreateInstance call, loads the configured
 * assembly from its path and creates the named type as a GarbeBex extension.
 */
using System;
using System.Reflection;
using GarbeBex;

namespace PluginLoader
{
	/// <summary>
	/// A registered extension, created from its assembly on demand.
	/// </summary>
	public class ExtensionInfo
	{
		private ExtensionConfig config;

		public ExtensionInfo(ExtensionConfig config)
		{
			this.config = config;
		}

		public ExtensionConfig Config { get { return config; } }

		public NGExtension.IGarbeBexExtension CreateInstance()
		{
			Assembly assembly = Assembly.LoadFrom(config.AssemblyLocation);
			// The type name must match exactly in letter case; an unknown name returns null, and a
			// type not implementing the interface throws on the cast.
			return (NGExtension.IGarbeBexExtension) assembly.CreateInstance(config.TypeName, false);
		}
	}
}
