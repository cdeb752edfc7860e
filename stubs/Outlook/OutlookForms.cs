// Stand-in for Outlook: its two windows an add-in can open, the item window (Inspector) that
// Display() shows and the Select Folder dialog of PickFolder().
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Outlook
{
	internal sealed class InspectorForm : Form
	{
		private readonly StoreItem item;
		private readonly TextBox to = new TextBox();
		private readonly TextBox subject = new TextBox();
		private readonly TextBox body = new TextBox();
		private string shownBody;
		private bool quiet;

		internal InspectorForm(StoreItem item)
		{
			this.item = item;
			bool mail = item is MailItem;
			Text = (item.Subject.Length > 0 ? item.Subject : "Untitled") + (mail ? " - Message" : " - Post");
			Size = new Size(640, 480);

			ToolStrip bar = new ToolStrip();
			bar.Items.Add(mail ? "Send" : "Post", null, delegate { OnSendOrPost(); });
			bar.Items.Add("Save", null, delegate { ApplyEdits(); item.Save(); });
			bar.Items.Add("Delete", null, delegate { item.Delete(); });

			TableLayoutPanel head = new TableLayoutPanel();
			head.Dock = DockStyle.Top;
			head.ColumnCount = 2;
			head.AutoSize = true;
			head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			if (mail)
			{
				string names = "";
				foreach (RecipientImpl r in item.RecipientList.List)
				{
					names += (names.Length > 0 ? "; " : "") + r.Name;
				}
				to.Text = names;
				// Only a To line is shown. Outlook's message window also has Cc and Bcc lines.
				AddRow(head, "To:", to);
			}
			else if (!string.IsNullOrEmpty(item.SenderName))
			{
				AddRow(head, "From:", new Label { Text = item.SenderName, AutoSize = true });
			}
			subject.Text = item.Subject;
			AddRow(head, "Subject:", subject);
			string atts = "";
			foreach (AttachmentImpl a in item.AttachmentList.List)
			{
				atts += (atts.Length > 0 ? "; " : "") + a.DisplayName;
			}
			if (atts.Length > 0)
			{
				AddRow(head, "Attachments:", new Label { Text = atts, AutoSize = true });
			}

			body.Multiline = true;
			body.ScrollBars = ScrollBars.Both;
			body.Dock = DockStyle.Fill;
			shownBody = item.Body;
			body.Text = shownBody;

			Controls.Add(body);
			Controls.Add(head);
			Controls.Add(bar);
		}

		private static void AddRow(TableLayoutPanel t, string label, Control c)
		{
			c.Dock = DockStyle.Fill;
			t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
			t.Controls.Add(c);
		}

		// Copies what the user typed into the item; an untouched HTML body stays HTML.
		internal void ApplyEdits()
		{
			item.Subject = subject.Text;
			if (body.Text != shownBody)
			{
				item.Body = body.Text;
				shownBody = body.Text;
			}
			MailItemImpl mail = item as MailItemImpl;
			if (mail != null)
			{
				mail.RecipientList.List.Clear();
				foreach (string n in to.Text.Split(';'))
				{
					if (n.Trim().Length > 0)
					{
						mail.RecipientList.Add(n.Trim());
					}
				}
			}
		}

		private void OnSendOrPost()
		{
			ApplyEdits();
			try
			{
				PostItemImpl post = item as PostItemImpl;
				if (post != null)
				{
					post.Post();
				}
				else
				{
					((MailItemImpl)item).Send();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, "Outlook");
			}
		}

		internal void CloseQuietly()
		{
			quiet = true;
			Close();
		}

		// Closing the window raises the item's Close event, which may keep it open.
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			if (quiet || e.Cancel)
			{
				return;
			}
			// Edits that were not saved are dropped here without a prompt. Outlook asks whether to
			// save the changes before it closes an edited item.
			bool cancel = false;
			item.RaiseClose(ref cancel);
			e.Cancel = cancel;
			if (!cancel && item.inspector == this)
			{
				item.inspector = null;
			}
		}
	}

	internal sealed class FolderPickerForm : Form
	{
		private readonly TreeView tree = new TreeView();
		private readonly TextBox newName = new TextBox();
		internal MAPIFolder Picked;

		internal FolderPickerForm(OutlookStore store)
		{
			Text = "Select Folder";
			Size = new Size(360, 420);
			StartPosition = FormStartPosition.CenterParent;

			tree.Dock = DockStyle.Fill;
			tree.HideSelection = false;
			tree.Nodes.Add(Fill(new TreeNode(), store.Root));
			tree.ExpandAll();
			tree.SelectedNode = tree.Nodes[0];

			FlowLayoutPanel buttons = new FlowLayoutPanel();
			buttons.Dock = DockStyle.Bottom;
			buttons.AutoSize = true;
			newName.Width = 120;
			Button create = new Button { Text = "New Folder", AutoSize = true };
			create.Click += OnNewFolder;
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			buttons.Controls.Add(newName);
			buttons.Controls.Add(create);
			buttons.Controls.Add(ok);
			buttons.Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;

			Controls.Add(tree);
			Controls.Add(buttons);
		}

		private static TreeNode Fill(TreeNode node, StoreFolder f)
		{
			node.Text = f.Name;
			node.Tag = f;
			foreach (StoreFolder c in f.Children.ToArray())
			{
				node.Nodes.Add(Fill(new TreeNode(), c));
			}
			return node;
		}

		private void OnNewFolder(object sender, EventArgs e)
		{
			TreeNode parent = tree.SelectedNode;
			if (parent == null || newName.Text.Trim().Length == 0)
			{
				return;
			}
			try
			{
				StoreFolder f = ((StoreFolder)parent.Tag).AddChild(newName.Text.Trim(), ((StoreFolder)parent.Tag).itemType);
				TreeNode node = Fill(new TreeNode(), f);
				parent.Nodes.Add(node);
				tree.SelectedNode = node;
				newName.Text = "";
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, "Outlook");
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			if (DialogResult == DialogResult.OK)
			{
				Picked = tree.SelectedNode == null ? null : (MAPIFolder)tree.SelectedNode.Tag;
				e.Cancel = Picked == null;
			}
		}
	}
}
