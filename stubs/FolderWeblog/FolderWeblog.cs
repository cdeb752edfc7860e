// Stand-in for a weblog posting plug-in (an IBlogExtension with its own editor): instead of a weblog
// server it writes each post it is given into a folder, one RSS file per post, so posting can be
// seen. The folder is its own setting (HKCU\Software\FolderWeblog, PostFolder), by default
// ~/.config/FolderWeblog/posts.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Win32;
using Syndication.Extensibility;

namespace FolderWeblog
{
	public class FolderWeblogPlugIn : IBlogExtension
	{
		const string KEY = @"Software\FolderWeblog";

		public string DisplayName { get { return "Folder Weblog"; } }

		public bool HasConfiguration { get { return true; } }

		public bool HasEditingGUI { get { return true; } }

		public static string PostFolder
		{
			get
			{
				using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KEY))
				{
					string f = k == null ? null : k.GetValue("PostFolder") as string;
					if (!string.IsNullOrEmpty(f))
						return f;
				}
				return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FolderWeblog"), "posts");
			}
			set
			{
				using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KEY))
					k.SetValue("PostFolder", value);
			}
		}

		public void Configure(IWin32Window parent)
		{
			using (FolderBrowserDialog dlg = new FolderBrowserDialog())
			{
				dlg.Description = "Folder the posts are written to";
				dlg.SelectedPath = PostFolder;
				if (dlg.ShowDialog(parent) == DialogResult.OK)
					PostFolder = dlg.SelectedPath;
			}
		}

		// An item not yet edited opens the editor first; Cancel there posts nothing.
		public void BlogItem(IXPathNavigable rssFragment, bool edited)
		{
			XmlDocument rss = new XmlDocument();
			rss.LoadXml(rssFragment.CreateNavigator().OuterXml);
			XmlElement item = rss.SelectSingleNode("/rss/channel/item") as XmlElement;
			if (item == null)
				throw new ArgumentException("The RSS fragment has no item.");

			if (!edited)
			{
				using (EditorForm editor = new EditorForm(item))
				{
					if (editor.ShowDialog() != DialogResult.OK)
						return;
				}
			}

			string folder = PostFolder;
			Directory.CreateDirectory(folder);
			string name = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
			string file = Path.Combine(folder, name + ".xml");
			for (int n = 2; File.Exists(file); n++)
				file = Path.Combine(folder, name + "-" + n + ".xml");
			rss.Save(file);
		}

		internal static string Text(XmlElement item, string name)
		{
			XmlNode n = item.SelectSingleNode(name);
			return n == null ? "" : n.InnerText;
		}

		internal static void SetText(XmlElement item, string name, string value)
		{
			XmlNode n = item.SelectSingleNode(name);
			if (n == null)
			{
				n = item.OwnerDocument.CreateElement(name);
				item.AppendChild(n);
			}
			n.InnerText = value;
		}
	}

	// The plug-in's editor: title, source link and body of the post.
	class EditorForm : Form
	{
		readonly XmlElement item;
		readonly TextBox title = new TextBox();
		readonly TextBox link = new TextBox();
		readonly TextBox body = new TextBox();

		public EditorForm(XmlElement item)
		{
			this.item = item;
			Name = "FolderWeblogEditor";
			Text = "Folder Weblog - New Post";
			Size = new Size(560, 420);
			StartPosition = FormStartPosition.CenterScreen;

			title.Name = "title";
			title.Text = FolderWeblogPlugIn.Text(item, "title");
			link.Name = "link";
			XmlElement source = item.SelectSingleNode("source") as XmlElement;
			link.Text = source == null ? "" : source.GetAttribute("url");
			body.Name = "body";
			body.Multiline = true;
			body.ScrollBars = ScrollBars.Both;
			body.Dock = DockStyle.Fill;
			body.Text = FolderWeblogPlugIn.Text(item, "description");

			TableLayoutPanel head = new TableLayoutPanel();
			head.Dock = DockStyle.Top;
			head.ColumnCount = 2;
			head.AutoSize = true;
			head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			AddRow(head, "Title:", title);
			AddRow(head, "Link:", link);

			FlowLayoutPanel buttons = new FlowLayoutPanel();
			buttons.Dock = DockStyle.Bottom;
			buttons.FlowDirection = FlowDirection.RightToLeft;
			buttons.AutoSize = true;
			Button cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel };
			Button post = new Button { Name = "post", Text = "Post" };
			post.Click += delegate { Apply(); DialogResult = DialogResult.OK; };
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(post);
			CancelButton = cancel;

			Controls.Add(body);
			Controls.Add(head);
			Controls.Add(buttons);
		}

		static void AddRow(TableLayoutPanel t, string label, Control c)
		{
			c.Dock = DockStyle.Fill;
			t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
			t.Controls.Add(c);
		}

		void Apply()
		{
			FolderWeblogPlugIn.SetText(item, "title", title.Text);
			FolderWeblogPlugIn.SetText(item, "description", body.Text);
			XmlElement source = item.SelectSingleNode("source") as XmlElement;
			if (source == null && link.Text.Length > 0)
			{
				source = item.OwnerDocument.CreateElement("source");
				item.AppendChild(source);
			}
			if (source != null)
				source.SetAttribute("url", link.Text);
		}
	}
}
