// Stand-in for Outlook: the program that plays Outlook's part for the add-in. It opens the store in the
// user's profile, loads the add-in (ProgId GarbeBex.Connect from GarbeBex.dll), connects it the way
// Outlook does at start-up (OnConnection, OnAddInsUpdate, OnStartupComplete), shows explorer windows,
// and when the last one closes calls OnBeginShutdown and OnDisconnection and saves the store.
//
// Usage: mono OutlookHost.exe [path/to/GarbeBex.dll | --no-addin]
//        Without an argument GarbeBex.dll beside OutlookHost.exe is loaded if it is there.
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;

namespace OutlookHost
{
	internal static class Program
	{
		internal const string ProgId = "GarbeBex.Connect";

		[STAThread]
		private static int Main(string[] args)
		{
			string addInPath = null;
			if (args.Length > 0)
			{
				if (args[0] != "--no-addin")
				{
					addInPath = Path.GetFullPath(args[0]);
				}
			}
			else
			{
				string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarbeBex.dll");
				if (File.Exists(beside))
				{
					addInPath = beside;
				}
			}

			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.Run(new Host(addInPath));
			return 0;
		}
	}

	internal sealed class Host : ApplicationContext
	{
		private readonly ApplicationClass app;
		private readonly string addInPath;
		private IDTExtensibility2 addIn;
		private bool connected;

		internal Host(string addInPath)
		{
			this.addInPath = addInPath;
			app = new ApplicationClass();
			app.ExplorerDisplayed += OnExplorerDisplayed;
			MAPIFolder inbox = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
			app.Explorers.Add(inbox, OlFolderDisplayMode.olFolderDisplayNormal).Display();
		}

		private void OnExplorerDisplayed(object sender, EventArgs e)
		{
			ExplorerForm form = new ExplorerForm(app, (ExplorerImpl)sender);
			form.FormClosed += OnFormClosed;
			if (!connected)
			{
				connected = true;
				form.Shown += delegate { ConnectAddIn(); };
			}
			form.Show();
		}

		// Outlook's start-up order for an add-in that loads at start-up.
		private void ConnectAddIn()
		{
			if (addInPath == null)
			{
				return;
			}
			try
			{
				Assembly asm = Assembly.LoadFrom(addInPath);
				Type type = asm.GetType(Program.ProgId, true);
				addIn = (IDTExtensibility2)Activator.CreateInstance(type);
				object[] title = asm.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
				string description = title.Length > 0 ? ((AssemblyTitleAttribute)title[0]).Title : Program.ProgId;
				COMAddInImpl entry = app.AddIns.Register(Program.ProgId, description);

				Array custom = new object[0];
				addIn.OnConnection(app, ext_ConnectMode.ext_cm_Startup, entry, ref custom);
				addIn.OnAddInsUpdate(ref custom);
				addIn.OnStartupComplete(ref custom);
			}
			catch (Exception ex)
			{
				// Outlook leaves an add-in that fails to load disconnected and goes on.
				addIn = null;
				Console.Error.WriteLine("Add-in " + addInPath + " could not be loaded: " + ex);
				MessageBox.Show("The add-in " + Program.ProgId + " could not be loaded:\n" + ex.Message, "Outlook");
			}
		}

		private void OnFormClosed(object sender, FormClosedEventArgs e)
		{
			if (app.Explorers.Count > 0)
			{
				return;
			}
			if (addIn != null)
			{
				Array custom = new object[0];
				try
				{
					addIn.OnBeginShutdown(ref custom);
					addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine("Add-in shutdown failed: " + ex);
				}
				addIn = null;
			}
			app.Quit();
			ExitThread();
		}
	}
}
