// Stand-in for Outlook: an explorer window (folder tree, item list of the selected folder, the selected
// item's text, and the command bars add-ins put on the explorer; a button click raises its Click).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;

namespace OutlookHost
{
	internal sealed class ExplorerForm : Form
	{
		private readonly ApplicationClass app;
		private readonly ExplorerImpl explorer;
		private readonly ToolStripPanel barPanel = new ToolStripPanel();
		private readonly TreeView tree = new TreeView();
		private readonly ListView list = new ListView();
		private readonly TextBox preview = new TextBox();
		private readonly Font boldFont;
		private readonly SplitContainer main = new SplitContainer();
		private readonly SplitContainer right = new SplitContainer();
		private string treeShape;
		private bool refreshPending;
		private bool barsPending;
		private bool closing;

		internal ExplorerForm(ApplicationClass app, ExplorerImpl explorer)
		{
			this.app = app;
			this.explorer = explorer;
			Size = new Size(900, 600);
			boldFont = new Font(Font, FontStyle.Bold);

			MenuStrip menu = new MenuStrip();
			ToolStripMenuItem file = new ToolStripMenuItem("&File");
			file.DropDownItems.Add("&New Window", null, delegate { app.Explorers.Add(explorer.Folder, OlFolderDisplayMode.olFolderDisplayNormal).Display(); });
			file.DropDownItems.Add("&Close", null, delegate { Close(); });
			ToolStripMenuItem folder = new ToolStripMenuItem("F&older");
			folder.DropDownItems.Add("&New Folder...", null, delegate { Try(NewFolder); });
			folder.DropDownItems.Add("&Rename", null, delegate { if (tree.SelectedNode != null) tree.SelectedNode.BeginEdit(); });
			folder.DropDownItems.Add("&Move Folder...", null, delegate { Try(MoveFolder); });
			folder.DropDownItems.Add("&Delete Folder", null, delegate { Try(delegate { explorer.Folder.Delete(); }); });
			ToolStripMenuItem item = new ToolStripMenuItem("&Item");
			item.DropDownItems.Add("&Open", null, delegate { Try(OpenItem); });
			item.DropDownItems.Add("Mark as &Unread", null, delegate { Try(delegate { foreach (StoreItem i in SelectedItems()) i.UnRead = true; }); });
			item.DropDownItems.Add("&Delete", null, delegate { Try(DeleteItems); });
			menu.Items.Add(file);
			menu.Items.Add(folder);
			menu.Items.Add(item);
			MainMenuStrip = menu;

			barPanel.Dock = DockStyle.Top;

			tree.Dock = DockStyle.Fill;
			tree.HideSelection = false;
			tree.LabelEdit = true;
			tree.AfterSelect += OnFolderSelected;
			tree.AfterLabelEdit += OnFolderRenamed;

			list.Dock = DockStyle.Fill;
			list.View = System.Windows.Forms.View.Details;
			list.FullRowSelect = true;
			list.HideSelection = false;
			list.Columns.Add("Subject", 300);
			list.Columns.Add("From", 140);
			list.Columns.Add("Received", 120);
			list.Columns.Add("Unread", 55);
			list.SelectedIndexChanged += OnItemSelected;
			list.DoubleClick += delegate { Try(OpenItem); };
			list.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Delete) Try(DeleteItems); };

			preview.Dock = DockStyle.Fill;
			preview.Multiline = true;
			preview.ReadOnly = true;
			preview.ScrollBars = ScrollBars.Both;
			preview.BackColor = SystemColors.Window;

			right.Dock = DockStyle.Fill;
			right.Orientation = Orientation.Horizontal;
			right.Panel1.Controls.Add(list);
			right.Panel2.Controls.Add(preview);

			main.Dock = DockStyle.Fill;
			main.Panel1.Controls.Add(tree);
			main.Panel2.Controls.Add(right);

			Controls.Add(main);
			Controls.Add(barPanel);
			Controls.Add(menu);

			app.Store.Changed += OnStoreChanged;
			explorer.Bars.Changed += OnBarsChanged;
			explorer.Closed += OnExplorerClosed;
			Activated += delegate { explorer.Activate(); };

			RefreshTree();
			RefreshList();
			RebuildBars();
			UpdateTitle();
		}

		private void UpdateTitle()
		{
			Text = explorer.Folder.Name + " - Outlook";
		}

		private void Try(Action action)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, "Outlook");
			}
		}

		// --- store changes (they may come from another thread) ---

		private void OnStoreChanged(object sender, EventArgs e)
		{
			if (!IsHandleCreated || refreshPending)
			{
				return;
			}
			refreshPending = true;
			BeginInvoke((Action)delegate
			{
				refreshPending = false;
				if (!IsDisposed)
				{
					RefreshTree();
					RefreshList();
				}
			});
		}

		private void OnBarsChanged(object sender, EventArgs e)
		{
			if (!IsHandleCreated)
			{
				return;
			}
			if (!InvokeRequired)
			{
				RebuildBars();
				return;
			}
			if (barsPending)
			{
				return;
			}
			barsPending = true;
			BeginInvoke((Action)delegate { barsPending = false; if (!IsDisposed) RebuildBars(); });
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			main.SplitterDistance = 220;
			right.SplitterDistance = 250;
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			RefreshTree();
			RefreshList();
			RebuildBars();
		}

		// --- folder tree ---

		private static void Shape(StringBuilder sb, StoreFolder f)
		{
			sb.Append(f.EntryID).Append('/').Append(f.Name).Append('(');
			foreach (StoreFolder c in f.Children.ToArray())
			{
				Shape(sb, c);
			}
			sb.Append(')');
		}

		private void RefreshTree()
		{
			StoreFolder current = explorer.Folder;
			if (app.Store.FindFolder(current.EntryID) == null)
			{
				// The folder was deleted for good: show the Inbox.
				explorer.SetCurrentFolder((StoreFolder)app.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox));
			}
			StringBuilder sb = new StringBuilder();
			lock (app.Store.Sync)
			{
				Shape(sb, app.Store.Root);
			}
			if (sb.ToString() == treeShape)
			{
				return;
			}
			treeShape = sb.ToString();
			tree.BeginUpdate();
			tree.Nodes.Clear();
			TreeNode selected = null;
			tree.Nodes.Add(Fill(app.Store.Root, ref selected));
			tree.ExpandAll();
			tree.SelectedNode = selected;
			tree.EndUpdate();
		}

		private TreeNode Fill(StoreFolder f, ref TreeNode selected)
		{
			TreeNode node = new TreeNode(f.Name);
			node.Tag = f;
			if (f == explorer.Folder)
			{
				selected = node;
			}
			foreach (StoreFolder c in f.Children.ToArray())
			{
				node.Nodes.Add(Fill(c, ref selected));
			}
			return node;
		}

		private void OnFolderSelected(object sender, TreeViewEventArgs e)
		{
			StoreFolder f = e.Node == null ? null : e.Node.Tag as StoreFolder;
			if (f == null || f == explorer.Folder)
			{
				return;
			}
			explorer.SetCurrentFolder(f);
			UpdateTitle();
			RefreshList();
		}

		private void OnFolderRenamed(object sender, NodeLabelEditEventArgs e)
		{
			if (e.Label == null)
			{
				return;
			}
			try
			{
				((StoreFolder)e.Node.Tag).Name = e.Label;
				UpdateTitle();
			}
			catch (Exception ex)
			{
				e.CancelEdit = true;
				MessageBox.Show(this, ex.Message, "Outlook");
			}
		}

		private void NewFolder()
		{
			string name = Prompt("New Folder", "Name:", "");
			if (name != null)
			{
				explorer.Folder.Folders.Add(name, Type.Missing);
			}
		}

		private void MoveFolder()
		{
			MAPIFolder dest = app.Session.PickFolder();
			if (dest != null)
			{
				explorer.Folder.MoveTo(dest);
			}
		}

		private string Prompt(string title, string label, string text)
		{
			using (Form f = new Form())
			{
				f.Text = title;
				f.Size = new Size(320, 120);
				f.FormBorderStyle = FormBorderStyle.FixedDialog;
				f.StartPosition = FormStartPosition.CenterParent;
				TextBox box = new TextBox { Text = text, Left = 60, Top = 10, Width = 230 };
				Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 130, Top = 45 };
				Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 215, Top = 45 };
				f.Controls.Add(new Label { Text = label, Left = 8, Top = 13, AutoSize = true });
				f.Controls.Add(box);
				f.Controls.Add(ok);
				f.Controls.Add(cancel);
				f.AcceptButton = ok;
				f.CancelButton = cancel;
				return f.ShowDialog(this) == DialogResult.OK && box.Text.Trim().Length > 0 ? box.Text.Trim() : null;
			}
		}

		// --- item list ---

		private void RefreshList()
		{
			HashSet<string> selectedIds = new HashSet<string>();
			foreach (StoreItem i in SelectedItems())
			{
				selectedIds.Add(i.EntryID);
			}
			List<StoreItem> items;
			lock (app.Store.Sync)
			{
				items = new List<StoreItem>(explorer.Folder.ItemList);
			}
			list.BeginUpdate();
			list.Items.Clear();
			foreach (StoreItem i in items)
			{
				ListViewItem row = new ListViewItem(i.Subject);
				row.SubItems.Add(i.SenderName ?? "");
				row.SubItems.Add(i.ReceivedTime == OutlookStore.NoDate ? "None" : i.ReceivedTime.ToString("g"));
				row.SubItems.Add(i.UnRead ? "Yes" : "");
				row.Tag = i;
				if (i.UnRead)
				{
					row.Font = boldFont;
				}
				list.Items.Add(row);
				if (selectedIds.Contains(i.EntryID))
				{
					row.Selected = true;
				}
			}
			list.EndUpdate();
			ShowPreview();
		}

		private List<StoreItem> SelectedItems()
		{
			List<StoreItem> result = new List<StoreItem>();
			foreach (ListViewItem row in list.SelectedItems)
			{
				result.Add((StoreItem)row.Tag);
			}
			return result;
		}

		// Selecting an item shows it and marks it read, as Outlook's reading pane does.
		private void OnItemSelected(object sender, EventArgs e)
		{
			List<StoreItem> selected = SelectedItems();
			explorer.SetSelection(selected);
			ShowPreview();
			if (selected.Count == 1 && selected[0].UnRead)
			{
				selected[0].UnRead = false;
			}
		}

		private void ShowPreview()
		{
			List<StoreItem> selected = SelectedItems();
			if (selected.Count != 1)
			{
				preview.Text = "";
				return;
			}
			StoreItem i = selected[0];
			StringBuilder sb = new StringBuilder();
			sb.Append("From: ").Append(i.SenderName);
			if (!string.IsNullOrEmpty(i.SenderEmailAddress))
			{
				sb.Append(" <").Append(i.SenderEmailAddress).Append('>');
			}
			sb.Append("\r\nSubject: ").Append(i.Subject);
			if (i.ReceivedTime != OutlookStore.NoDate)
			{
				sb.Append("\r\nReceived: ").Append(i.ReceivedTime.ToString("f"));
			}
			if (i.Categories.Length > 0)
			{
				sb.Append("\r\nCategories: ").Append(i.Categories);
			}
			if (i.AttachmentList.List.Count > 0)
			{
				sb.Append("\r\nAttachments:");
				foreach (Microsoft.Office.Interop.Outlook.Attachment a in i.AttachmentList.List)
				{
					sb.Append(' ').Append(a.DisplayName);
				}
			}
			// The preview shows only the plain Body as text, even for HTML items, while Outlook's
			// reading pane renders HTMLBody when the item has one.
			sb.Append("\r\n\r\n").Append(i.Body.Replace("\r\n", "\n").Replace("\n", "\r\n"));
			preview.Text = sb.ToString();
		}

		private void OpenItem()
		{
			foreach (StoreItem i in SelectedItems())
			{
				i.Display(false);
			}
		}

		private void DeleteItems()
		{
			foreach (StoreItem i in SelectedItems())
			{
				i.Delete();
			}
		}

		// --- command bars ---

		private void RebuildBars()
		{
			barPanel.SuspendLayout();
			barPanel.Controls.Clear();
			List<CommandBarImpl> bars = new List<CommandBarImpl>(explorer.Bars.List);
			bars.Sort(delegate(CommandBarImpl a, CommandBarImpl b) { return a.RowIndex != b.RowIndex ? a.RowIndex.CompareTo(b.RowIndex) : a.Left.CompareTo(b.Left); });
			for (int n = bars.Count - 1; n >= 0; n--)
			{
				CommandBarImpl bar = bars[n];
				if (!bar.Visible)
				{
					continue;
				}
				ToolStrip strip = new ToolStrip();
				strip.Text = bar.Name;
				strip.GripStyle = ToolStripGripStyle.Visible;
				foreach (CommandBarButtonImpl button in bar.ControlList.List)
				{
					if (!button.Visible)
					{
						continue;
					}
					if (button.BeginGroup && strip.Items.Count > 0)
					{
						strip.Items.Add(new ToolStripSeparator());
					}
					ToolStripButton b = new ToolStripButton(button.Caption);
					// Buttons here show only their caption, while Outlook's command bar buttons
					// can also show an icon from FaceId or Picture, depending on their Style.
					b.DisplayStyle = ToolStripItemDisplayStyle.Text;
					b.Enabled = button.Enabled;
					b.Checked = button.State == MsoButtonState.msoButtonDown;
					b.ToolTipText = button.TooltipText;
					CommandBarButtonImpl target = button;
					// A click runs the button's Execute through Try, so an exception from an
					// add-in's handler only brings up a message box and the window keeps running.
					b.Click += delegate { Try(target.Execute); };
					strip.Items.Add(b);
				}
				barPanel.Join(strip);
			}
			barPanel.ResumeLayout();
		}

		// --- closing ---

		private void OnExplorerClosed(object sender, EventArgs e)
		{
			if (!closing && !IsDisposed)
			{
				if (InvokeRequired)
				{
					BeginInvoke((Action)Close);
				}
				else
				{
					Close();
				}
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			closing = !e.Cancel;
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			app.Store.Changed -= OnStoreChanged;
			explorer.Bars.Changed -= OnBarsChanged;
			explorer.Close();
			base.OnFormClosed(e);
		}
	}
}
