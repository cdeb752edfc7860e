using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GarbeBex.Util
{
	/// <summary>
	/// The add-in's log. Lines at or above the threshold (INFO, or DEBUG in debug mode) go to
	/// LogFileName in the user's data folder. Called from the UI thread and the retrieve threads.
	/// </summary>
	public class Logger
	{
		public enum Level
		{
			DEBUG,
			INFO,
			WARN,
			ERROR,
			FATAL
		}

		private static object logLock = new Object();
		private static Level threshold = Level.INFO;
		private static Regex placeholderRegex = new Regex(@"\{(\d+)");

		private Logger() {}

		public static string LogFileName
		{
			get { return NGUtils.GetUserAppDataPath() + "GarbeBex.log"; }
		}

		public static bool IsDebugEnabled
		{
			get { return threshold <= Level.DEBUG; }
		}

		public static void SetThreshold(Level level)
		{
			threshold = level;
		}

		public static void Debug(string format, params object[] args)
		{
			Log(Level.DEBUG, format, args);
		}

		public static void Info(string format, params object[] args)
		{
			Log(Level.INFO, format, args);
		}

		public static void Warn(string format, params object[] args)
		{
			Log(Level.WARN, format, args);
		}

		public static void Error(string format, params object[] args)
		{
			Log(Level.ERROR, format, args);
		}

		/// <summary>
		/// Messages are often text built from user or exception strings, so braces that are no
		/// placeholder never make it throw; arguments that no placeholder names (an exception
		/// passed beside the message) are appended.
		/// </summary>
		public static void Log(Level level, string format, params object[] args)
		{
			if (level < threshold)
				return;

			string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}",
				DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, FormatMessage(format, args));
			lock (logLock)
			{
				try
				{
					using (FileStream fs = new FileStream(LogFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
					using (StreamWriter writer = new StreamWriter(fs, Encoding.UTF8))
					{
						writer.WriteLine(line);
					}
				}
				catch (Exception)
				{
					// the log never stops the add-in
				}
			}
		}

		private static string FormatMessage(string format, object[] args)
		{
			if (format == null)
				format = "";
			if (args == null || args.Length == 0)
				return format;

			int used = 0;
			foreach (Match m in placeholderRegex.Matches(format))
				used = Math.Max(used, Int32.Parse(m.Groups[1].Value) + 1);

			StringBuilder message = new StringBuilder();
			try
			{
				message.Append(used > 0 ? String.Format(format, args) : format);
			}
			catch (FormatException)
			{
				message.Length = 0;
				message.Append(format);
				used = 0;
			}
			for (int i = used; i < args.Length; i++)
				message.Append(" ").Append(args[i]);
			return message.ToString();
		}
	}
}
