using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace GarbeBex.Tests
{
	/// <summary>
	/// Test-class fixture (IClassFixture&lt;NorlazaServer&gt;): starts the NORLAZA stand-in
	/// (stubs/Norlaza) on a free loopback port, points ConfigInfo.NORLAZABaseURL and NORLAZASyncURL
	/// at it, and on Dispose stops it and puts the settings back as they were.
	/// </summary>
	public class NorlazaServer : IDisposable
	{
		static readonly string[] Settings = { "NORLAZABaseURL", "NORLAZASyncURL" };

		public readonly string BaseUrl;
		private readonly Process process;
		private readonly object[] saved = new object[Settings.Length];
		private readonly StringBuilder output = new StringBuilder();

		public NorlazaServer() : this(0)
		{
		}

		/// <summary>
		/// On the given port, or on a free one for 0. The string table's BaseURL (the OPML directory
		/// list) names port 8931.
		/// </summary>
		protected NorlazaServer(int port)
		{
			if (port == 0)
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint) probe.LocalEndpoint).Port;
				probe.Stop();
			}
			BaseUrl = "http://127.0.0.1:" + port + "/";

			string exe = FindStandIn();
			ProcessStartInfo psi = Type.GetType("Mono.Runtime") != null
				? new ProcessStartInfo("mono", "\"" + exe + "\" " + port)
				: new ProcessStartInfo(exe, port.ToString());
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			ManualResetEvent listening = new ManualResetEvent(false);
			process = new Process();
			process.StartInfo = psi;
			// every request is logged on the console; reading it keeps the pipe from filling
			process.OutputDataReceived += (s, e) =>
			{
				if (e.Data == null)
					return;
				lock (output) output.AppendLine(e.Data);
				if (e.Data.StartsWith("NORLAZA stand-in listening"))
					listening.Set();
			};
			process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			if (!listening.WaitOne(30000))
			{
				Stop();
				throw new InvalidOperationException("The NORLAZA stand-in did not start: " + Output);
			}

			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigInfo.KEY_NAME))
			{
				for (int i = 0; i < Settings.Length; i++)
					saved[i] = key.GetValue(Settings[i]);
				key.SetValue("NORLAZABaseURL", BaseUrl);
				key.SetValue("NORLAZASyncURL", BaseUrl + "ngws/svc/Subscription.asmx");
			}
		}

		/// <summary>
		/// What the stand-in wrote so far (one line per request).
		/// </summary>
		public string Output
		{
			get { lock (output) return output.ToString(); }
		}

		// stubs/Norlaza/bin/<configuration>/net48/NorlazaStandIn.exe, the configuration of these tests
		private static string FindStandIn()
		{
			DirectoryInfo testDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
			string configuration = testDir.Parent.Name;
			for (DirectoryInfo d = testDir; d != null; d = d.Parent)
			{
				if (File.Exists(Path.Combine(d.FullName, "GarbeBex.slnx")))
					return Path.Combine(d.FullName, "stubs", "Norlaza", "bin", configuration, "net48", "NorlazaStandIn.exe");
			}
			throw new FileNotFoundException("GarbeBex.slnx not found above " + testDir.FullName);
		}

		private void Stop()
		{
			try
			{
				if (!process.HasExited)
				{
					process.Kill();
					process.WaitForExit(10000);
				}
			}
			catch (InvalidOperationException)
			{
			}
			process.Dispose();
		}

		public void Dispose()
		{
			Stop();
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigInfo.KEY_NAME))
			{
				for (int i = 0; i < Settings.Length; i++)
				{
					if (saved[i] == null)
						key.DeleteValue(Settings[i], false);
					else
						key.SetValue(Settings[i], saved[i]);
				}
			}
		}
	}
}
