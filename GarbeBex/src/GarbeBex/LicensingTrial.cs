using System;
using System.Globalization;

using GarbeBex.Util;

namespace GarbeBex
{
	/// <summary>
	/// The trial half of Licensing: reading the trial's end from the stored expiry information.
	/// </summary>
	public partial class Licensing
	{
		/// <summary>
		/// The stored expiry information (ExpInfo20) holds the trial's last day as an invariant
		/// date, encrypted like the other stored secrets (NGUtils.EncryptString). False when it is
		/// missing or cannot be read; expTime is then left as it was.
		/// </summary>
		private static bool GetTrialExpDate(string expInfo, ref DateTime expTime)
		{
			if (expInfo == null || expInfo.Length == 0)
				return false;

			try
			{
				string date = NGUtils.DecryptString(expInfo);
				expTime = DateTime.Parse(date, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None);
				return true;
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.Level.WARN, "Unreadable trial expiry information", ex);
				return false;
			}
		}
	}
}
