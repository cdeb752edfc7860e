using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GarbeBex.WelcomeWizard;
using ApplicationClass = Microsoft.Office.Interop.Outlook.ApplicationClass;
using MAPIFolder = Microsoft.Office.Interop.Outlook.MAPIFolder;
using Xunit;

namespace GarbeBex.Tests
{
	public class WelcomeWizardTests : IClassFixture<NorlazaServer>
	{
		private readonly NorlazaServer norlaza;

		public WelcomeWizardTests(NorlazaServer norlaza)
		{
			this.norlaza = norlaza;
			ConfigInfo.NewsFolderStoreID = "";
			ConfigInfo.NewsFolderEntryID = "";
		}

		[Fact]
		public void FirstStartSetsUpTheNewsFolderWhileActivationIsRefused()
		{
			string folderName = "News " + Guid.NewGuid().ToString("N").Substring(0, 8);
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "<activation><svrdate>2024-05-01</svrdate><expdate>2099-12-31</expdate><dsig>" + Convert.ToBase64String(new byte[40]) + "</dsig></activation>");
			ApplicationClass app = new ApplicationClass();
			string passwordRefusal = null, serviceRefusal = null, fileRefusal = null;

			DialogResult result = RunWizard(app, w => PickNewFolder(w, folderName).Concat(new Step[]
			{
				new Step(() => Find(w, "lblFolder").Text == folderName, () => Click(w, "btnWizardNext")),
				new Step(() => Find(w, "WWNorlazaPage").Visible, () =>
				{
					Find(w, "txtUsername").Text = "tester";
					Find(w, "txtPassword").Text = "wrong";
					Click(w, "btnWizardNext");
				}),
				new Step(() => Find(w, "WWManualActivatePage").Visible, () =>
				{
					passwordRefusal = Find(Find(w, "WWManualActivatePage"), "label4").Text;
					Click(w, "btnWizardBack");
				}),
				new Step(() => Find(w, "WWNorlazaPage").Visible, () =>
				{
					Find(w, "txtPassword").Text = "test-pass";
					Click(w, "btnWizardNext");
				}),
				new Step(() => Find(w, "WWManualActivatePage").Visible, () =>
				{
					serviceRefusal = Find(Find(w, "WWManualActivatePage"), "label4").Text;
					Click(w, "btnBrowse");
				}),
				// the file dialog
				new Step(() => OpenForm("Open") != null, () =>
				{
					Control[] controls = OpenForm("Open").Controls.Cast<Control>().ToArray();
					controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
					controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
				}),
				new Step(() => Find(Find(w, "WWManualActivatePage"), "label4").Text != serviceRefusal, () =>
				{
					fileRefusal = Find(Find(w, "WWManualActivatePage"), "label4").Text;
					Click(w, "btnWizardBack");
				}),
				new Step(() => Find(w, "WWNorlazaPage").Visible, () =>
				{
					((RadioButton) Find(w, "radNoAccount")).Checked = true;
					Click(w, "btnWizardNext");
				}),
				new Step(() => Find(w, "WWWorkingPage").Visible, () => Click(w, "btnWizardFinish")),
			}).ToArray());

			Assert.Equal(DialogResult.OK, result);
			// the stand-in's reasons are shown, and the file's answer does not verify
			Assert.Equal("The NORLAZA service refused the sign-in: 401 Unauthorized", passwordRefusal);
			Assert.Contains("No licence for machine '" + Environment.MachineName + "': account 'tester'", serviceRefusal);
			Assert.Contains("Activation.asmx", norlaza.Output);
			Assert.Equal("The activation file holds no valid licence for this computer and NORLAZA account.", fileRefusal);
			Assert.False(Licensing.IsLicensed);
			// the news folder is in the store with the news page as its home page
			MAPIFolder folder = app.GetNamespace("MAPI").GetFolderFromID(ConfigInfo.NewsFolderEntryID, ConfigInfo.NewsFolderStoreID);
			Assert.Equal(folderName, folder.Name);
			Assert.EndsWith("NewsPage.htm", folder.WebViewURL);
			Assert.True(folder.WebViewOn);
			Assert.False(ConfigInfo.NORLAZASyncSubscriptions);
			File.Delete(file);
		}

		[Fact]
		public void CancelStoresNoNewsFolder()
		{
			ApplicationClass app = new ApplicationClass();
			DialogResult result = RunWizard(app, w => PickNewFolder(w, "Cancelled " + Guid.NewGuid().ToString("N").Substring(0, 8)).Concat(new Step[]
			{
				new Step(() => Find(w, "lblFolder").Text.Length > 0, () => Click(w, "btnWizardNext")),
				new Step(() => Find(w, "WWNorlazaPage").Visible, () => Click(w, "btnWizardCancel")),
			}).ToArray());
			Assert.Equal(DialogResult.Cancel, result);
			// the add-in stays unstarted: it has no news folder
			Assert.False(PostManager.IsNewsFolderSet());
		}

		private class Step
		{
			public Func<bool> Ready;
			public Action Act;
			public Step(Func<bool> ready, Action act) { Ready = ready; Act = act; }
		}

		// Outlook's Select Folder dialog: a new folder under the store's root
		private static Step[] PickNewFolder(Form w, string name)
		{
			return new Step[]
			{
				new Step(() => Find(w, "WWFolderPage").Visible, () => Click(w, "btnFolder")),
				new Step(() => OpenForm("Select Folder") != null, () =>
				{
					Control[] controls = All(OpenForm("Select Folder")).ToArray();
					controls.OfType<TextBox>().First().Text = name;
					controls.OfType<Button>().First(b => b.Text == "New Folder").PerformClick();
					controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
				}),
			};
		}

		private static IEnumerable<Control> All(Control root)
		{
			foreach (Control c in root.Controls)
			{
				yield return c;
				foreach (Control k in All(c))
					yield return k;
			}
		}

		private static Form OpenForm(string text)
		{
			return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == text);
		}

		private static Control Find(Control root, string name)
		{
			return name == root.Name ? root : root.Controls.Find(name, true).First();
		}

		private static void Click(Control root, string name)
		{
			((Button) Find(root, name)).PerformClick();
		}

		// Shows the wizard on its own UI thread and plays the steps in turn as each becomes
		// ready. An action runs after the timer's tick has returned, so a modal dialog it opens
		// leaves the next steps running.
		private static DialogResult RunWizard(Microsoft.Office.Interop.Outlook.Application app, Func<Form, Step[]> script)
		{
			DialogResult result = DialogResult.None;
			System.Exception error = null;
			int done = 0;
			Thread ui = new Thread(() =>
			{
				try
				{
					using (WelcomeWizardForm wizard = new WelcomeWizardForm(app, null))
					{
						Step[] steps = script(wizard);
						System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
						timer.Interval = 100;
						bool busy = false;
						DateTime end = DateTime.Now.AddSeconds(90);
						timer.Tick += delegate
						{
							if (busy || done == steps.Length)
								return;
							if (DateTime.Now > end)
							{
								timer.Stop();
								error = new TimeoutException("step " + done + " not ready; open: " +
									string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Text)));
								foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToArray())
									f.Close();
								return;
							}
							if (!steps[done].Ready())
								return;
							busy = true;
							Action act = steps[done].Act;
							wizard.BeginInvoke((MethodInvoker) delegate
							{
								done++;
								busy = false;
								act();
							});
						};
						timer.Start();
						result = wizard.ShowDialog();
						timer.Stop();
					}
				}
				catch (System.Exception e)
				{
					error = e;
				}
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			ui.Join();
			if (error != null)
				throw new InvalidOperationException("wizard failed at step " + done, error);
			return result;
		}
	}
}
