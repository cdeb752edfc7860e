/*
 * Drives the Options dialog through the Ui helper, which waits for a top-level form with a given
 * title and runs an action on it while the dialog is shown modally. The first test checks three
 * paths. Cancel and the welcome-wizard button save nothing. OK with a custom proxy but no address
 * shows a message and keeps the dialog open. A valid OK saves every setting, stores the password
 * encrypted and replaces WebRequest.DefaultWebProxy. The second test seeds older registry values
 * and checks that they appear in the dialog and are rewritten in the current form. Both tests
 * restore the shared static settings and the default proxy in finally.
 */
using System;
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace GarbeBex.Tests
{
	public class OptionsTests
	{
		internal static T Find<T>(Form form, string name) where T : Control
		{
			// Searches the child controls recursively by name and takes the first match. It throws
			// IndexOutOfRangeException when no control has that name.
			return (T)form.Controls.Find(name, true)[0];
		}

		// Shows the dialog modally, as the toolbar does, and works its controls once it is up.
		internal static DialogResult Run(Options dlg, Action<Options> user)
		{
			DialogResult result = DialogResult.None;
			Ui ui = new Ui();
			// The action must be registered before ShowDialog starts, because ShowDialog blocks
			// until the action closes the dialog.
			ui.Top("Options", f => user((Options)f));
			ui.Run(() => result = dlg.ShowDialog());
			return result;
		}

		static RegistryKey Settings()
		{
			// CreateSubKey opens the key with write access, creating it when missing. Callers
			// dispose it.
			return Registry.CurrentUser.CreateSubKey(ConfigInfo.KEY_NAME);
		}

		[Fact]
		public void OkSavesTheChangedSettingsAndPutsTheProxyInEffectCancelChangesNothing()
		{
			IWebProxy oldProxy = WebRequest.DefaultWebProxy;
			try
			{
				// Known starting values, so the Cancel checks below can tell a saved change apart
				// from no change.
				ConfigInfo.Interval = 60;
				ConfigInfo.ProxyServerType = ConfigInfo.ProxyType.DefaultProxy;
				ConfigInfo.ProxyAddress = "";
				ConfigInfo.PostingPlugInPath = "";
				ConfigInfo.NORLAZAUsername = "";
				ConfigInfo.NORLAZASyncSubscriptions = false;

				// One set of edits shared by the Cancel, wizard and OK runs.
				Action<Options> change = d =>
				{
					Find<NumericUpDown>(d, "numInterval").Value = 15;
					Find<RadioButton>(d, "radProxyCustom").Checked = true;
					Find<TextBox>(d, "txtProxyAddress").Text = "proxy.example:3128";
					Find<RadioButton>(d, "radProxySpecificLogin").Checked = true;
					Find<TextBox>(d, "txtProxyUser").Text = "alice";
					Find<TextBox>(d, "txtProxyPassword").Text = "pw 1";
					Find<TextBox>(d, "txtProxyDomain").Text = "CORP";
					Find<ComboBox>(d, "cboPlugIn").SelectedItem = "FolderWeblog.dll";
					Find<TextBox>(d, "txtUsername").Text = "bob";
					Find<TextBox>(d, "txtPassword").Text = "secret";
					Find<CheckBox>(d, "chkSyncSubscriptions").Checked = true;
				};

				// Cancel, and the welcome wizard button, leave every setting as it was
				using (Options dlg = new Options(null, null, 0))
					Assert.Equal(DialogResult.Cancel, Run(dlg, d => { change(d); Find<Button>(d, "btnCancel").PerformClick(); }));
				bool wizard;
				using (Options dlg = new Options(null, null, 5))
				{
					Assert.Equal(DialogResult.Cancel, Run(dlg, d => { change(d); Find<Button>(d, "btnWelcomeWizard").PerformClick(); }));
					// The flag is read inside the using block, before the dialog is disposed.
					wizard = dlg.runWelcomeWizard;
				}
				Assert.True(wizard);
				Assert.Equal(60, ConfigInfo.Interval);
				Assert.Equal(ConfigInfo.ProxyType.DefaultProxy, ConfigInfo.ProxyServerType);
				Assert.Equal("", ConfigInfo.PostingPlugInPath);
				Assert.Equal("", ConfigInfo.NORLAZAUsername);

				using (Options dlg = new Options(null, null, 3))
				{
					Ui ui = new Ui();
					ui.Top("Options", d =>
					{
						// With 3 as the third constructor argument, the dialog opens on the
						// connection tab.
						Assert.Equal("tabPageConnection", Find<TabControl>(d, "tabControl1").SelectedTab.Name);
						change((Options)d);
						// a custom proxy without an address: the message, and the dialog stays open with the input
						Find<TextBox>(d, "txtProxyAddress").Text = "";
						Ui.Click(d, "btnOk");
					});
					// The validation message is answered with OK. The dialog then comes up again
					// with the entered values kept, as the next step checks.
					ui.Message(text => Assert.Contains("address of the proxy server", text), DialogResult.OK);
					ui.Top("Options", d =>
					{
						Assert.Equal("alice", Find<TextBox>(d, "txtProxyUser").Text);
						Find<TextBox>(d, "txtProxyAddress").Text = "proxy.example:3128";
						Ui.Click(d, "btnOk");
					});
					DialogResult result = DialogResult.None;
					// This ShowDialog runs the three queued steps in order: edit and OK, the
					// message, then fix and OK.
					ui.Run(() => result = dlg.ShowDialog());
					Assert.Equal(DialogResult.OK, result);
					Assert.False(dlg.runWelcomeWizard);
				}
				Assert.Equal(15, ConfigInfo.Interval);
				Assert.Equal(ConfigInfo.ProxyType.CustomProxy, ConfigInfo.ProxyServerType);
				Assert.Equal("proxy.example:3128", ConfigInfo.ProxyAddress);
				Assert.False(ConfigInfo.ProxyUseDefaultCredentials);
				Assert.Equal("pw 1", ConfigInfo.ProxyPassword);
				Assert.Equal("FolderWeblog.dll", ConfigInfo.PostingPlugInPath);
				Assert.Equal("bob", ConfigInfo.NORLAZAUsername);
				Assert.Equal("secret", ConfigInfo.NORLAZAPassword);
				using (RegistryKey key = Settings())
					Assert.NotEqual("secret", key.GetValue("NORLAZAPasswordEnc"));
				Assert.True(ConfigInfo.NORLAZASyncSubscriptions);

				// later requests go through the proxy just saved, with its login
				WebProxy proxy = Assert.IsType<WebProxy>(WebRequest.DefaultWebProxy);
				Assert.Equal(new Uri("http://proxy.example:3128/"), proxy.Address);
				// GetCredential returns the NetworkCredential built from the saved user, password
				// and domain.
				NetworkCredential login = proxy.Credentials.GetCredential(proxy.Address, "Basic");
				Assert.Equal("alice", login.UserName);
				Assert.Equal("pw 1", login.Password);
				Assert.Equal("CORP", login.Domain);

				// the dialog shows what was saved
				using (Options dlg = new Options(null, null, 0))
					Run(dlg, d =>
					{
						// A decimal literal, since NumericUpDown.Value is a decimal.
						Assert.Equal(15m, Find<NumericUpDown>(d, "numInterval").Value);
						Assert.Equal("FolderWeblog.dll", Find<ComboBox>(d, "cboPlugIn").SelectedItem);
						Assert.True(Find<RadioButton>(d, "radProxySpecificLogin").Checked);
						Find<Button>(d, "btnCancel").PerformClick();
					});
			}
			finally
			{
				// the next tests start from the defaults again
				WebRequest.DefaultWebProxy = oldProxy;
				// ConfigInfo is static and persisted, so without this reset later tests would
				// start from these values.
				ConfigInfo.Interval = ConfigInfo.DEFAULT_POLL_INTERVAL;
				ConfigInfo.ProxyServerType = ConfigInfo.ProxyType.DefaultProxy;
				ConfigInfo.ProxyUseDefaultCredentials = true;
				ConfigInfo.ProxyUser = "";
				ConfigInfo.ProxyPassword = "";
				ConfigInfo.ProxyDomain = "";
				ConfigInfo.PostingPlugInPath = "";
				ConfigInfo.NORLAZAUsername = "";
				ConfigInfo.NORLAZAPassword = "";
				ConfigInfo.NORLAZASyncSubscriptions = false;
			}
		}

		[Fact]
		public void OldProxySettingsAreShownAndSavedInTheCurrentForm()
		{
			IWebProxy oldProxy = WebRequest.DefaultWebProxy;
			try
			{
				// settings from before the proxy type and the encrypted password existed
				using (RegistryKey key = Settings())
				{
					// A missing ProxyServerType plus UseDefaultProxy 0 stands for a custom proxy.
					// An empty encrypted password next to a clear one is the older password form.
					key.DeleteValue("ProxyServerType", false);
					key.SetValue("UseDefaultProxy", 0);
					key.SetValue("ProxyAddress", "proxy.example:8080");
					key.SetValue("ProxyUseDefaultCredentials", 0);
					key.SetValue("ProxyUser", "carol");
					key.SetValue("ProxyPasswordEnc", "");
					key.SetValue("ProxyPassword", "clear text");
				}
				using (Options dlg = new Options(null, null, 3))
					Assert.Equal(DialogResult.OK, Run(dlg, d =>
					{
						Assert.True(Find<RadioButton>(d, "radProxyCustom").Checked);
						Assert.True(Find<RadioButton>(d, "radProxySpecificLogin").Checked);
						Assert.Equal("clear text", Find<TextBox>(d, "txtProxyPassword").Text);
						Find<Button>(d, "btnOk").PerformClick();
					}));
				using (RegistryKey key = Settings())
				{
					// After OK, the type is written as 1 and the clear-text value is emptied,
					// while ConfigInfo still yields the same password.
					Assert.Equal(1, key.GetValue("ProxyServerType"));
					Assert.Equal("", key.GetValue("ProxyPassword"));
					Assert.NotEqual("clear text", key.GetValue("ProxyPasswordEnc"));
				}
				Assert.Equal("clear text", ConfigInfo.ProxyPassword);

				// an emptied password stays empty; the Windows login goes before any user name
				using (Options dlg = new Options(null, null, 3))
					Run(dlg, d =>
					{
						// An emptied password must stay empty and not fall back to an older stored
						// value.
						Find<TextBox>(d, "txtProxyPassword").Text = "";
						Find<Button>(d, "btnOk").PerformClick();
					});
				Assert.Equal("", ConfigInfo.ProxyPassword);
				using (Options dlg = new Options(null, null, 3))
					Run(dlg, d =>
					{
						// Choosing the Windows login clears the stored user, and the proxy's
						// credentials become CredentialCache.DefaultCredentials.
						Find<RadioButton>(d, "radProxyDefaultLogin").Checked = true;
						Find<Button>(d, "btnOk").PerformClick();
					});
				Assert.True(ConfigInfo.ProxyUseDefaultCredentials);
				Assert.Equal("", ConfigInfo.ProxyUser);
				Assert.Same(CredentialCache.DefaultCredentials, WebRequest.DefaultWebProxy.Credentials);
			}
			finally
			{
				WebRequest.DefaultWebProxy = oldProxy;
				ConfigInfo.ProxyServerType = ConfigInfo.ProxyType.DefaultProxy;
				ConfigInfo.ProxyUseDefaultCredentials = true;
				ConfigInfo.ProxyAddress = "";
			}
		}
	}
}
