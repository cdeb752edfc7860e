using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using GarbeBex.WizardBase;
using Xunit;

namespace GarbeBex.Tests
{
	/// <summary>
	/// Plays a user at the windows: each step waits until its window is the one on top (and its
	/// condition holds) and then acts; message boxes are checked and answered. A step that waits
	/// more than a minute, or fails, closes every modal window so the loops end, and the test
	/// fails with the reason.
	/// </summary>
	internal class Ui
	{
		private readonly Queue<KeyValuePair<string, Func<bool>>> steps = new Queue<KeyValuePair<string, Func<bool>>>();
		private Exception error;
		private DateTime stepStart;

		public void Top(string formType, Action<Form> act)
		{
			Top(formType, f => true, act);
		}

		public void Top(string formType, Func<Form, bool> ready, Action<Form> act)
		{
			steps.Enqueue(new KeyValuePair<string, Func<bool>>(formType, () =>
			{
				Form top = TopForm();
				if (top == null || top.GetType().Name != formType || !ready(top))
					return false;
				act(top);
				return true;
			}));
		}

		// A wizard on top with the named page showing; the page is handed to the action.
		public void Page(string formType, string page, Action<Form, Control> act)
		{
			Top(formType, f => CurrentPage(f) != null && CurrentPage(f).Name == page, f => act(f, CurrentPage(f)));
		}

		private static Control CurrentPage(Form wizard)
		{
			Control current = null;
			foreach (Control c in wizard.Controls)
			{
				if (c is WizardPage && c.Visible)
					current = c;
			}
			return current;
		}

		public void Message(Action<string> check, DialogResult answer)
		{
			steps.Enqueue(new KeyValuePair<string, Func<bool>>("message box", () =>
			{
				Form top = TopForm();
				if (top == null || top.GetType().Name != "MessageBoxForm")
					return false;
				check(MessageText(top));
				top.DialogResult = answer;
				top.Close();
				return true;
			}));
		}

		public void Until(Func<bool> condition)
		{
			steps.Enqueue(new KeyValuePair<string, Func<bool>>("condition", condition));
		}

		private static string MessageText(Form box)
		{
			return (string) box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
		}

		private static string Describe(Form top)
		{
			if (top == null)
				return "nothing";
			if (top.GetType().Name == "MessageBoxForm")
				return "message \"" + MessageText(top) + "\"";
			return top.GetType().Name;
		}

		// The last modal window shown, else the last window shown: windows such as the status
		// window that are open beside a dialog do not count.
		private static Form TopForm()
		{
			Form top = null;
			foreach (Form f in Application.OpenForms)
			{
				if (f.Visible && (f.Modal || top == null || !top.Modal))
					top = f;
			}
			return top;
		}

		// Runs the action (which opens the first window) with the steps played beside it, and
		// waits until every step is done.
		public void Run(Action open)
		{
			error = null;
			stepStart = DateTime.Now;
			Timer timer = new Timer();
			timer.Interval = 100;
			bool busy = false;
			timer.Tick += delegate
			{
				if (busy || steps.Count == 0)
					return;
				busy = true;
				try
				{
					if (steps.Peek().Value())
					{
						steps.Dequeue();
						stepStart = DateTime.Now;
					}
					else if ((DateTime.Now - stepStart).TotalSeconds > 60)
					{
						throw new TimeoutException("waited a minute for " + steps.Peek().Key + "; on top: " + Describe(TopForm()));
					}
				}
				catch (Exception ex)
				{
					error = ex;
					steps.Clear();
					List<Form> forms = new List<Form>();
					foreach (Form f in Application.OpenForms)
						forms.Add(f);
					forms.Reverse();
					foreach (Form f in forms)
					{
						if (f.Modal)
							f.Close();
					}
				}
				finally
				{
					busy = false;
				}
			};
			timer.Start();
			try
			{
				open();
				while (steps.Count > 0 && error == null)
				{
					Application.DoEvents();
					System.Threading.Thread.Sleep(20);
				}
			}
			catch (Exception ex)
			{
				if (error == null)
					throw;
				throw new Exception("UI step failed: " + error.Message + " (then: " + ex.Message + ")", error);
			}
			finally
			{
				timer.Stop();
				timer.Dispose();
			}
			if (error != null)
				throw new Exception("UI step failed: " + error, error);
			Assert.Empty(steps);
		}

		// A field of the window or control (its controls are fields), from its class or a base class.
		public static T Get<T>(Control control, string field) where T : class
		{
			for (Type t = control.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo fi = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
				if (fi != null)
					return (T) fi.GetValue(control);
			}
			throw new InvalidOperationException(control.GetType().Name + " has no " + field);
		}

		// Clicks after the current step returns, as a dialog the click opens runs its own loop.
		public static void Click(Control control, string button)
		{
			Button b = Get<Button>(control, button);
			control.BeginInvoke((Action) delegate { b.PerformClick(); });
		}

		// The Outlook stand-in's Select Folder dialog: a new folder under the given one (null: the
		// top of the store), picked.
		public static void PickNewFolder(Form picker, string parentName, string name)
		{
			TreeView tree = Get<TreeView>(picker, "tree");
			tree.SelectedNode = parentName == null ? tree.Nodes[0] : FindNode(tree.Nodes, parentName);
			Get<TextBox>(picker, "newName").Text = name;
			Button create = ButtonText(picker, "New Folder");
			create.PerformClick();
			Assert.Equal(name, tree.SelectedNode.Text);
			picker.BeginInvoke((Action) delegate { ButtonText(picker, "OK").PerformClick(); });
		}

		public static TreeNode FindNode(TreeNodeCollection nodes, string text)
		{
			foreach (TreeNode n in nodes)
			{
				if (n.Text == text)
					return n;
				TreeNode below = FindNode(n.Nodes, text);
				if (below != null)
					return below;
			}
			return null;
		}

		public static Button ButtonText(Control parent, string text)
		{
			foreach (Control c in parent.Controls)
			{
				if (c is Button && c.Text == text)
					return (Button) c;
				Button below = ButtonText(c, text);
				if (below != null)
					return below;
			}
			return null;
		}
	}
}
