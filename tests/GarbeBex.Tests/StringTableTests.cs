using System;
using System.IO;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using GarbeBex.Syndication;
using Xunit;

namespace GarbeBex.Tests
{
	/// <summary>
	/// The string table (GarbeBex.resources.dll beside GarbeBex.dll) as the add-in's globalized
	/// objects and forms read it, and a post body rendered through the default stylesheet.
	/// </summary>
	public class StringTableTests
	{
		// Keys are looked up under the runtime type's simple name, so these read the entries of
		// the add-in's classes of the same names.
		class NewsProcessor : GlobalizedObject {}

		class Subscriptions : GlobalizedForm
		{
			public Button btnClose = new Button();
			public Button btnOk = new Button();

			public Subscriptions()
			{
				Text = "[Title]";
				btnClose.Name = "btnClose";
				btnClose.Text = "[btnClose]";
				btnOk.Name = "btnOk";
				btnOk.Text = "[btnOk]";
				Controls.Add(btnClose);
				Controls.Add(btnOk);
			}

			public void Localize()
			{
				OnLoad(EventArgs.Empty);
			}
		}

		class EditSubscription : GlobalizedForm
		{
			public Button btnChooseFolder = new Button();

			public EditSubscription()
			{
				AlternateResourceClassNames.Add("AddSubscription");
				btnChooseFolder.Name = "btnChooseFolder";
				btnChooseFolder.Text = "[btnChooseFolder]";
				Controls.Add(btnChooseFolder);
			}

			public void Localize()
			{
				OnLoad(EventArgs.Empty);
			}
		}

		[Fact]
		public void MessageComesFromTheStringTable()
		{
			NewsProcessor processor = new NewsProcessor();
			Assert.Equal("3 new posts", processor._S("NewPostsMany", 3));
			// no NewsProcessor_ entry: the _Generic one is used
			Assert.Equal("Feed 7", processor._S("UnknownFeedTitle", 7));
			Assert.Equal("An error occurred in Retrieve:\n\nboom", processor._S("ExceptionMethodName", "Retrieve", "boom"));
			Assert.Null(processor._S("NoSuchKey"));
			Assert.Equal("", processor._S("NoSuchKey", 1));
			Assert.EndsWith("/", GlobalizedObject._S(typeof(NewsProcessor), "BaseURL"));
		}

		[Fact]
		public void CaptionsComeFromTheStringTable()
		{
			using (Subscriptions form = new Subscriptions())
			{
				form.Localize();
				Assert.Equal("Subscriptions", form.Text);
				Assert.Equal("Close", form.btnClose.Text);
				Assert.Equal("OK", form.btnOk.Text);
			}
			using (EditSubscription form = new EditSubscription())
			{
				form.Localize();
				Assert.Equal("Edit Subscription", form.Text);
				// no EditSubscription entry: the alternate class AddSubscription has it
				Assert.Equal("Choose Folder...", form.btnChooseFolder.Text);
			}
		}

		[Fact]
		public void PostBodyRendersThroughTheDefaultStylesheet()
		{
			XmlDocument feed = new XmlDocument();
			feed.LoadXml("<item><title>Tom &amp; Jerry</title><link>http://example.org/p/1</link></item>");
			RssItemInfo info = new RssItemInfo(feed.DocumentElement, "Tom & Jerry", "id-1", "http://example.org/p/1",
				"<p>Hello <b>world</b></p>", "http://example.org/p/1#comments", "", "ann@example.org", "", "", "", "", false);
			XmlNode itemNode = info.GetItemNode(new XmlDocument());

			// as NewsProcessor.GetDescriptionFromXslTransform: the item alone in a document, with
			// its encoded link, through the stylesheet; then the description and the install path
			// take the place of their markers
			string dir = Path.GetDirectoryName(typeof(GlobalizedObject).Assembly.Location) + Path.DirectorySeparatorChar;
			XmlDocument xd = new XmlDocument();
			XmlNode theItem = xd.ImportNode(itemNode, true);
			xd.AppendChild(theItem);
			XmlNode encodedLink = xd.CreateElement("encodedlink");
			encodedLink.InnerText = HttpUtility.UrlEncode("http://example.org/p/1");
			theItem.AppendChild(encodedLink);
			XslTransform xt = new XslTransform();
			xt.Load(Path.Combine(Path.Combine(dir, "stylesheets"), "default.xslt"));
			StringWriter sw = new StringWriter();
			xt.Transform(theItem, null, sw);
			string html = sw.ToString().Replace("$ng:description$", theItem.SelectSingleNode("description").InnerText)
				.Replace("$ng:installpath$", dir);

			Assert.Contains("<a href=\"http://example.org/p/1\">Tom &amp; Jerry</a>", html);
			Assert.Contains("<a href=\"http://example.org/p/1#comments\">Comments</a>", html);
			Assert.Contains("<div class=\"ngbody\"><p>Hello <b>world</b></p></div>", html);
			Assert.Contains("href=\"" + dir + "ngstyles.css\"", html);
			Assert.True(File.Exists(dir + "ngstyles.css"));
		}
	}
}
