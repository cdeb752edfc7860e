// Stand-in for the published weblog plug-in interface Syndication.Extensibility.IBlogExtension, which
// news readers hand items to and weblog clients implement. Only the members the add-in uses and a
// plug-in must implement.
using System;
using System.Windows.Forms;
using System.Xml.XPath;

namespace Syndication.Extensibility
{
	public interface IBlogExtension
	{
		// The plug-in's name, for menus and messages.
		string DisplayName { get; }

		// True when Configure shows a settings dialog.
		bool HasConfiguration { get; }

		// True when BlogItem shows the plug-in's own editor for an item not yet edited.
		bool HasEditingGUI { get; }

		void Configure(IWin32Window parent);

		// Posts the item of an RSS 2.0 fragment (rss/channel/item); edited is true when the user has
		// already edited it, so the plug-in posts it as it is.
		void BlogItem(IXPathNavigable rssFragment, bool edited);
	}
}
