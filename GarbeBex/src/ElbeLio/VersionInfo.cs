/*
 * Builds UserAgent once as GarbeBex/major.minor from the executing assembly's version.
 */
using System;
using System.Reflection;
namespace ElbeLio {

	public class VersionInfo {
		public static string UserAgent;
		static VersionInfo() {
			Version v = Assembly.GetExecutingAssembly().GetName().Version;
			UserAgent = String.Format("GarbeBex/{0}.{1}", v.Major, v.Minor);
		}
	}
}
