/*
 * Exposes a user-agent string, built once by the static constructor from the version of the
 * assembly that contains this code.
 */
using System;
using System.Reflection;

namespace GarbeBex.Aggregator
{
	/// <summary>
	/// Summary description for VersionInfo.
	/// </summary>
	public class VersionInfo
	{
		static VersionInfo()
		{
			Version v = Assembly.GetExecutingAssembly().GetName().Version;
			UserAgent = String.Format("GarbeBex/{0}.{1}",v.Major,v.Minor);
		}

		public VersionInfo()
		{
		}

		public static string UserAgent;
	}

}
