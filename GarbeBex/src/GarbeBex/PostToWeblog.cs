/*
 * Sends an Outlook item to a blog-posting plug-in that is loaded by reflection from a plugins
 * folder beside the executing assembly. Init must run first, because it sets the plug-in that
 * PostThisItem and Dispose use. PostThisItem either shows a PostingStatus dialog holding the
 * plug-in and an RSS 2.0 fragment built from the quoted item, or calls StartNewPost. On the dialog
 * route the HTML body passes through RemoveStylesheetLink, then AdjustQuoteLink when a feed name
 * is quoted, then ProcessDescription.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

using Syndication.Extensibility;
using OutlookInterop = Microsoft.Office.Interop.Outlook;

using Office = Microsoft.Office.Core;

namespace GarbeBex
{	
#pragma warning disable 618
    public partial class PostToWeblog : GlobalizedObject, IDisposable
#pragma warning restore 618
    {
        PostManager postManager;
        OutlookInterop.PostItem thePost;
        IBlogExtension plugIn;

        string saveFeedName = "";
        string savePostLink = "";
        string saveCustomData = "";

        // Global Constants and Variables

        private static ArrayList pendingList = new ArrayList();
        Connect _connect = null;
        MapiHelp.MapiHelper _mapiHelp = null;
        
        /// <summary>
        /// connect must not be null, because its MapiHelper is fetched here once and used for every
        /// later body read.
        /// </summary>
        public PostToWeblog(PostManager postManager, Connect connect)
        {
            this.postManager = postManager;

            _connect = connect;
            _mapiHelp = _connect.GetMapiHelp();
        }

        /// <summary>
        /// Returns false only when loading throws. A missing file also shows CantFindPlugin and
        /// clears the configured path. Any other exception, such as an unloadable assembly, fails
        /// without a message. LoadPlugin returns null when no path is set or no type qualifies, and
        /// Init still returns true in that case.
        /// </summary>
        public bool Init()
        {
            try
            {
                plugIn = LoadPlugin();
            }
            catch (FileNotFoundException)
            {
                MsgBox("CantFindPlugin");                
                ConfigInfo.PostingPlugInPath = "";
                return false;
            }
#pragma warning disable 168
            catch (Exception ex)
            {
                // probably invalid assembly -- no biggie
                return false;
#pragma warning restore 168
            }

            return true;
        }

        public void Dispose()
        {
            // I need to nuke the blog here, or else it will still be alive waiting to 
            // be garbage-collected when NG is exiting.  Waiting 'til the next time
            // NG is started causes it to crash
            IDisposable dis = plugIn as IDisposable;
            if (dis != null)
                dis.Dispose();
            plugIn = null;

            if (thePost != null)
                NGUtils.ReleaseComObject(thePost);
        }

        public void PostThisItem(object quoteItem)
        {
            bool hasGui = false;
            try
            {
                // HasEditingGUI is the first call into the plug-in. Any exception here, including
                // one raised because plugIn is null before Init or after Dispose, shows
                // PluginError and abandons the post.
                hasGui = plugIn.HasEditingGUI;
            }
#pragma warning disable 168
            catch (Exception ex)
            {
                MsgBox("PluginError", ex.Message);
                return;
#pragma warning restore 168
            }

            // The dialog route runs only when the user has not asked to always edit and the
            // plug-in has its own editor. Every other case goes to StartNewPost.
            if (! ConfigInfo.PostAlwaysEdit && hasGui == true)
            {
                string body = "";
                string subject = "";
                string categories = "";
                string feedName = "";
                string quoteFeedName = "";
                string postLink = "";
                string customData = "";

                // Only a PostItem supplies the feed name, link and custom data. A MailItem gives
                // the body, subject and categories. Any other object leaves every value empty.
                OutlookInterop.PostItem qp = quoteItem as OutlookInterop.PostItem;
                if (qp != null)
                {
                    body = _mapiHelp.GetHtmlBody(qp.MAPIOBJECT);
                    subject = qp.Subject;
                    categories = qp.Categories;
                    feedName = GetFeedNameFromPost(qp);
                    postLink = GetPostLinkFromPost(qp);
                    customData = GetCustomDataFromPost(qp);
                    // quoteFeedName stays empty unless QuoteWithFeedName is set, and that keeps
                    // AdjustQuoteLink from running.
                    if (ConfigInfo.QuoteWithFeedName)
                        quoteFeedName = feedName;
                }
                else
                {
                    OutlookInterop.MailItem qm = quoteItem as OutlookInterop.MailItem;
                    if (qm != null)
                    {
                        body = _mapiHelp.GetHtmlBody(qm.MAPIOBJECT);
                        subject = qm.Subject;
                        categories = qm.Categories;
                    }
                }

                // fixup body by remove any LINK tags at the beginning of the body and adding an anchor link to the
                // end of the body if a link exists and the quote-with-feed option is set.
                body = RemoveStylesheetLink(body);
                if (quoteFeedName.Length > 0)
                    body = AdjustQuoteLink(body, quoteFeedName, postLink);
                try
                {
                    PostingStatus postingStatus = new PostingStatus();
                    // processDescription is true, so the body is cleaned and cut down to its body
                    // content before it becomes the item description.
                    XmlDocument rss = GetRssFragment(subject, body,
                        categories,
                        feedName,
                        postLink,
                        customData,
                        true);
                    postingStatus.Rss = rss;
                    postingStatus.PlugIn = plugIn;
                    postingStatus.Edited = false;
                    postingStatus.ShowDialog();
                }
                catch (Exception ex)
                {
                    MsgBox("PluginError", ex.Message);
                }
                finally
                {
                    // This runs on success and on failure, so the plug-in and any held post are
                    // released after one dialog post. Posting again needs a fresh Init.
                    Dispose();
                }
            }
            else
            {
                StartNewPost(quoteItem);
            }
        }

        /// <summary>
        /// Returns the user property whose key comes from _S("FeedName"). It returns an empty
        /// string when the collection or the property is missing. The property and collection COM
        /// references are released right after the read. The cast requires the value to be a
        /// string.
        /// </summary>
        protected string GetFeedNameFromPost(OutlookInterop.PostItem pi)
        {
            string feedName = "";
            OutlookInterop.UserProperties userProps = pi.UserProperties;
            if (userProps != null)
            {
                OutlookInterop.UserProperty userProp = userProps[_S("FeedName")];
                if (userProp != null)
                {
                    feedName = (string)userProp.Value;
                    NGUtils.ReleaseComObject(userProp);
                    userProp = null;
                }
                NGUtils.ReleaseComObject(userProps);
                userProps = null;
            }

            return feedName;
        }

        /// <summary>
        /// The same lookup as GetFeedNameFromPost, for the PostLink property.
        /// </summary>
        protected string GetPostLinkFromPost(OutlookInterop.PostItem pi)
        {
            string link = "";
            OutlookInterop.UserProperties userProps = pi.UserProperties;
            if (userProps != null)
            {
                OutlookInterop.UserProperty userProp = userProps[_S("PostLink")];
                if (userProp != null)
                {
                    link = (string)userProp.Value;
                    NGUtils.ReleaseComObject(userProp);
                    userProp = null;
                }
                NGUtils.ReleaseComObject(userProps);
                userProps = null;
            }

            return link;
        }

        /// <summary>
        /// The same lookup again, but the PostCustomData key is used literally rather than through
        /// _S.
        /// </summary>
        protected string GetCustomDataFromPost(OutlookInterop.PostItem pi)
        {
            string customData = "";
            OutlookInterop.UserProperties userProps = pi.UserProperties;
            if (userProps != null)
            {
                OutlookInterop.UserProperty userProp = userProps["PostCustomData"];
                if (userProp != null)
                {
                    customData = (string)userProp.Value;
                    NGUtils.ReleaseComObject(userProp);
                    userProp = null;
                }
                NGUtils.ReleaseComObject(userProps);
                userProps = null;
            }

            return customData;
        }


        /// <summary>
        /// First deletes every ngpostlinks paragraph. Without Singleline the dot cannot cross a
        /// line break, so only paragraphs that close on the same line are removed. For example,
        /// "&lt;body&gt;x&lt;/body&gt;" with link "u" and feed "F" becomes
        /// "&lt;body&gt;x&lt;br&gt;[&lt;a class="ngquotelink"
        /// href="u"&gt;F&lt;/a&gt;]&lt;/body&gt;". With an empty link nothing is added.
        /// </summary>
        protected string AdjustQuoteLink( string body, string feedname, string link )
        {
            Regex regex = new Regex( "<p class=\"ngpostlinks\">.*?</p>" );
            string newBody = regex.Replace( body, "" );
            if ( link.Length > 0 )
            {
                // inside the body, where there is one: only that part reaches the plug-in
                int end = newBody.LastIndexOf( "</body>", StringComparison.OrdinalIgnoreCase );
                newBody = newBody.Insert( end < 0 ? newBody.Length : end, String.Format(
                    "<br>[<a class=\"ngquotelink\" href=\"{0}\">{1}</a>]",
                    link, feedname ) );
            }
            return newBody;
        }

        /// <summary>
        /// Without Multiline, ^ matches only at the start of the string. So only a &lt;link&gt; tag
        /// at the very beginning is removed, and later ones stay.
        /// </summary>
        protected string RemoveStylesheetLink(string body)
        {
            Regex regex = new Regex( "^<link[^>]*>" );
            return regex.Replace( body, "" );
        }

        /// <summary>
        /// Builds one channel whose title, link and description hold fixed placeholder text, plus
        /// one item carrying the post. feedName, postLink and customData must not be null, because
        /// their Length is read. InnerText stores the HTML body as escaped text, not as child
        /// elements.
        /// </summary>
        protected XmlDocument GetRssFragment(
            string subject, 
            string body,
            string categories,
            string feedName,
            string postLink,
            string customData,
            bool processDescription)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlNode rssElement = xmlDoc.CreateElement("rss");
            XmlAttribute attrib = xmlDoc.CreateAttribute("version");
            attrib.Value = "2.0";
            rssElement.Attributes.Append(attrib);
            xmlDoc.AppendChild(rssElement);
            XmlNode channelElement = xmlDoc.CreateElement("channel");
            rssElement.AppendChild(channelElement);
            XmlNode channelTitle = xmlDoc.CreateElement("title");
            channelTitle.InnerText = "channelTitle";
            channelElement.AppendChild(channelTitle);
            XmlNode channelLink = xmlDoc.CreateElement("link");
            channelLink.InnerText = "channelLink";
            channelElement.AppendChild(channelLink);
            XmlNode channelDescription = xmlDoc.CreateElement("description");
            channelDescription.InnerText = "channelDescription";
            channelElement.AppendChild(channelDescription);
            XmlNode itemElement = xmlDoc.CreateElement("item");
            channelElement.AppendChild(itemElement);

            XmlNode title = xmlDoc.CreateElement("title");
            title.InnerText = subject;
            itemElement.AppendChild(title);
            XmlNode xmlBody = xmlDoc.CreateElement("description");
            if ( processDescription )
                xmlBody.InnerText = ProcessDescription( body );
            else
                xmlBody.InnerText = body;

            itemElement.AppendChild(xmlBody);
            if (categories != null && categories.Length > 0)
            {
                // Each comma-separated part is trimmed and blank parts are dropped. For example,
                // "a, ,b" yields two category elements, a and b.
                string[] catArray = categories.Split(new char[] { ',' });
                foreach (string cat in catArray)
                {
                    string t = cat.Trim();
                    if (t.Length > 0)
                    {
                        XmlNode category = xmlDoc.CreateElement("category");
                        category.InnerText = t;
                        itemElement.AppendChild(category);
                    }
                }
            }

            // Either value alone is enough, so source can carry an empty url attribute or empty
            // text.
            if (feedName.Length > 0 || postLink.Length > 0 )
            {
                XmlNode source = xmlDoc.CreateElement("source");
                XmlAttribute link = xmlDoc.CreateAttribute("url"); 					
				link.Value = postLink;
                source.Attributes.Append(link);
				source.InnerText = feedName;
				itemElement.AppendChild(source);
			}

            if(customData.Length > 0)
            {
                XmlNode customElement = xmlDoc.CreateElement("ng", "customData", "http://garbebex.com/schema/extensions");
                customElement.InnerText = customData;
                itemElement.AppendChild(customElement);
            }

            return xmlDoc;
        }
        /// <summary>
        /// The configured relative path is appended to the plugins directory. The first type, in
        /// GetTypes order, that is assignable to IBlogExtension is created through its
        /// parameterless constructor. Exceptions from loading or creating propagate to Init.
        /// </summary>
        private IBlogExtension LoadPlugin()
        {
			string plugInPath = ConfigInfo.PostingPlugInPath;
			if (plugInPath.Length == 0)
				return null;

			string dir = GetPlugInDirectory();
            string assemblyPath = dir + plugInPath;

            System.Type interfaceType = typeof(IBlogExtension);

			Assembly assembly = Assembly.LoadFrom(assemblyPath);

			Type[] types = assembly.GetTypes();
            foreach (System.Type type in types)
            {
                if (interfaceType.IsAssignableFrom(type) )
                {
                    return (IBlogExtension)Activator.CreateInstance(type);
                }
            }

            return null;
        }

        /// <summary>
        /// For example, an executing assembly at C:\App\Addin.dll gives C:\App\plugins\. The check
        /// avoids doubling a backslash that is already present.
        /// </summary>
        private string GetPlugInDirectory ()
        {
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string dir = Path.GetDirectoryName(path);
            if (!dir.EndsWith("\\"))
            {
                dir = dir + "\\";
            }
            return dir + "plugins\\";
        }

        /// <summary>
        /// Steps run in a fixed order: keep only the body content, optionally strip font and span
        /// markup, optionally clean the HTML, then collapse the text onto one line. Empty input is
        /// returned at once.
        /// </summary>
        protected string ProcessDescription(string desc)
        {
            if (desc.Length == 0) return desc;
            // The greedy group runs from the first <body> tag to the last </body>. Input without a
            // body tag passes through whole.
            Regex regex = new Regex(@"<body[^>]*>(?<content>[\s\S]*)</body>", RegexOptions.Multiline | RegexOptions.IgnoreCase);

            Match m = regex.Match(desc);
            if (m.Success)
                desc = m.Groups["content"].Value;

            // make these removals optional
            if (ConfigInfo.PostRemoveFontTags)
            {
                // Each pass removes one face or size attribute per tag, quoted forms first, then
                // unquoted ones. For example, <font face="Arial" size=2> becomes <font  size=2>
                // after this pass and <font  > after the unquoted-size pass. The bare-font unwrap
                // below then removes that tag.
                regex = new Regex(@"(?<start><font[^>]*)(?<face>face=['""][^'""]*['""][^ >]*)(?<end>[ >])", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                desc = regex.Replace(desc, "${start}${end}");

                regex = new Regex(@"(?<start><font[^>]*)(?<face>face=[^ >]*)(?<end>[ >])", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                desc = regex.Replace(desc, "${start}${end}");

                regex = new Regex(@"(?<start><font[^>]*)(?<size>size=['""][^'""]*['""][^ >]*)(?<end>[ >])", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                desc = regex.Replace(desc, "${start}${end}");

                regex = new Regex(@"(?<start><font[^>]*)(?<size>size=[^ >]*)(?<end>[ >])", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                desc = regex.Replace(desc, "${start}${end}");

                // A declaration is removed only when it lies in the first declaration of the style
                // value, because the prefix cannot cross ; or a quote. For example,
                // style="font-size:10pt;color:red" becomes style=";color:red", while
                // style="color:red;font-size:10pt" is left as is.
                regex = new Regex(@"(?<start><[^>]*style=['""][^'"";]*)(?<size>font-size:[^'"";]*)(?<end>['"";][^>]*[ >])", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                desc = regex.Replace(desc, "${start}${end}");

                regex = new Regex(@"(?<start><[^>]*style=['""][^'"";]*)(?<size>font-face:[^'"";]*)(?<end>['"";][^>]*[ >])", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                desc = regex.Replace(desc, "${start}${end}");

                // Unwraps <font> tags that have no attributes and keeps their content. The DEPTH
                // balancing group counts nested open and close tags, so each match ends at the
                // partner </font>. Nested bare tags survive inside the kept content, so the loop
                // repeats until a pass changes nothing, for at most five passes.
                regex = new Regex(
                    @"<font\s*>
                          (?<middle> (?> <font (?<DEPTH>) | </font (?<-DEPTH>) | .? )*? )
                          (?(DEPTH)(?!)) </font>",
                    RegexOptions.Singleline | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
                string previous = "";
                string current = desc;
                int repConstraint=0;
                while ((previous != current) && (repConstraint<5))
                {
                    previous = current;
                    current = regex.Replace(previous, "${middle}");
                    repConstraint++;
                }
                desc = current;

                // The escaped space requires at least one space after the name. So <span > and
                // <span style=""> are unwrapped, but <span> is not.
                regex = new Regex(
                    @"<span\ +(style=(''|""""))?\s*>
                          (?<middle> (?> <span (?<DEPTH>) | </span (?<-DEPTH>) | .? )*? )
                          (?(DEPTH)(?!)) </span>",
                    RegexOptions.Singleline | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
                previous = "";
                current = desc;
                repConstraint = 0;
                while ((previous != current) && (repConstraint<5))
                {
                    previous = current;
                    current = regex.Replace(previous, "${middle}");
                    repConstraint++;
                }
                desc = current;
            }

            if (ConfigInfo.PostCleanHtml)
            {
                if (ConfigInfo.PostCleanRemovePrefixes)
                {
                    // Removes every opening or closing tag whose name has a prefix, such as <o:p>
                    // and </o:p>, and keeps the text between them. <a href="http:..."> stays,
                    // because the colon must follow the name directly.
                    regex = new Regex(@"<[\s]*/?\w*:[^>]*>");
                    desc = regex.Replace(desc, "");
                }

                if (ConfigInfo.PostCleanRemoveSpans)
                {
                    // Unwraps spans whose class value is nine digits, a hyphen and eight digits,
                    // with the same balanced, repeated unwrap as above.
                    regex = new Regex(
                        @"<span\s+class=['""]?[0-9]{9}-[0-9]{8}['""]?\s*>
                              (?<middle> (?> <span (?<DEPTH>) | </span (?<-DEPTH>) | .? )*? )
                              (?(DEPTH)(?!)) </span>",
                        RegexOptions.Singleline | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
                    string previous = "";
                    string current = desc;
                    int repConstraint = 0;
                    while ((previous != current) && (repConstraint < 5))
                    {
                        previous = current;
                        current = regex.Replace(previous, "${middle}");
                        repConstraint++;
                    }
                    desc = current;
                }

                if (ConfigInfo.PostCleanRemoveXmlns)
                {
                    // The prefix pass cannot remove these, because ? is not a word character.
                    regex = new Regex(@"< *\?xml:namespace[^>]*?>");
                    desc = regex.Replace(desc, "");
                }

                if (ConfigInfo.PostCleanUseTidy)
                {
                    // The text goes through the HtmlTidy wrapper with clean-up, font dropping and
                    // XHTML output switched on, and its output replaces desc.
                    RAI.HtmlTidy.Document doc = new RAI.HtmlTidy.Document( );
                    doc.SetOption(RAI.HtmlTidy.OptionId.MakeClean, true);
                    doc.SetOption(RAI.HtmlTidy.OptionId.DropFontTags, true);
                    doc.SetOption(RAI.HtmlTidy.OptionId.XhtmlOut, true);
                    doc.SetOption(RAI.HtmlTidy.OptionId.DocType, 0);
                    doc.ParseString(desc);
                    doc.SaveString(ref desc);
                }
            }

            // Collapses the text onto one line. Each pre block is kept whole with its line breaks,
            // and every other non-empty line, up to a pre block that begins on it, is joined with
            // a single space. For example, "a\r\n\r\nb" becomes "a b".
            regex = new Regex(@"(<pre\s*>(?> <pre (?<DEPTH>) | </pre (?<-DEPTH>) | .? )* (?(DEPTH)(?!))</pre\s*>) | ((?!<pre\s*>)[^\r\n])+", RegexOptions.Singleline | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            // A pre block is recognized only when it opens with <pre> plus optional whitespace. A
            // <pre class=...> block has its lines joined like any other text.
            MatchCollection matches = regex.Matches(desc);
            string joined = "";
            for (int i = 0; i < matches.Count; i++)
            {
                if (joined.Length > 0) joined += " ";
                joined += matches[i].Value;
            }
            desc = joined;
 
            return desc;
        }

        /// <summary>
        /// Shared teardown over the static pendingList. Each non-null entry has its post-item
        /// handler removed before Dispose releases its plug-in and post.
        /// </summary>
        public static void Cleanup() 
        {
            // We're cleaning up.
            foreach (PostToWeblog pending in pendingList) 
            {
                if (pending != null) 
                {
                    pending.RemovePostItemHandler();
                    pending.Dispose();
                }
            }
        }
    }
}
