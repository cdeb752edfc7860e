using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Resources;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;
using System.Collections.Specialized;

namespace GarbeBex
{
	/// <summary>
	/// Strings come from "&lt;assembly name&gt;.resources.dll" next to the executing assembly,
	/// under the base name GarbeBex.Strings.
	/// </summary>
	public class StringResourceTable
	{
		[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
		private static extern uint GetLongPathNameW(string lpszShortPath, [Out] StringBuilder lpszLongPath, uint cchBuffer);

		private static object initLock = new Object(); 
		private static bool initialized = false;
		private static ResourceManager resourceManager = null;
		/// <summary>
		/// Runs once per type. Any failure leaves resourceManager null, so Get then returns null
		/// for every key instead of throwing.
		/// </summary>
		static StringResourceTable()
		{
			string dllFilePath = "";
			try
			{
				lock (initLock) 
				{ 
					if (initialized == false) 
					{	
						initialized = true;
						StringBuilder tempStringBuilder = new StringBuilder(256);
						uint tempStringBuilderCapacity = (uint) tempStringBuilder.Capacity;
						// Location may be a short 8.3 path, so it is expanded before the resources
						// file name is built from it. The buffer holds 256 characters, and grows to
						// the size the call asks for; if the call fails, Location is used as it is.
						uint longPathLength = GetLongPathNameW(Assembly.GetExecutingAssembly().Location, tempStringBuilder, tempStringBuilderCapacity);
						if (longPathLength > tempStringBuilderCapacity)
						{
							tempStringBuilder.Capacity = (int) longPathLength;
							longPathLength = GetLongPathNameW(Assembly.GetExecutingAssembly().Location, tempStringBuilder, longPathLength);
						}
						if (longPathLength == 0)
							tempStringBuilder.Append(Assembly.GetExecutingAssembly().Location);
						GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.DEBUG, "Loading resources for {0}", tempStringBuilder);
						string dllDirectory = Path.GetDirectoryName(tempStringBuilder.ToString());
						string dllFileNameWithoutExtension = Path.GetFileNameWithoutExtension(tempStringBuilder.ToString());
						dllFilePath = Path.Combine(dllDirectory, dllFileNameWithoutExtension + ".resources.dll");
						resourceManager = new ResourceManager("GarbeBex.Strings", Assembly.LoadFrom(dllFilePath));
					} 
				} 
			}
			catch (Exception ex)
			{
				resourceManager = null;
				GarbeBex.Util.Logger.Log(GarbeBex.Util.Logger.Level.ERROR, "Unable to load language resources from '{0}'", ex, dllFilePath);
			}
		}

		/// <summary>
		/// Lookup order is className + stringName, then each alternate name in order, then
		/// "_Generic" + stringName.
		/// </summary>
		public static string Get(string className, StringCollection altClassNames, string stringName) 
		{
			if (resourceManager == null)
				return null;

			string retString = resourceManager.GetString(className + stringName);
			if (retString == null)
			{
				foreach (string altClassName in altClassNames)
				{
					retString = resourceManager.GetString(altClassName + stringName);
					if (retString != null)
						break;
				}
			}

			if (retString == null)
				retString = resourceManager.GetString("_Generic" + stringName);

			// Stored two-character escapes become real line breaks: "A\nB" written literally in
			// the resources displays as two lines.
			if (retString != null)
				return retString.Replace("\\r", "\r").Replace("\\n", "\n");

			return null;

		}

	}
}
