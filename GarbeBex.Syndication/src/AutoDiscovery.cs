namespace GarbeBex.Syndication
{
	using System;
	using System.IO;
	using System.Collections.Specialized;
	using System.Text.RegularExpressions;
	
	public class AutoDiscovery
	{
		public static StringCollection FindPotentialRSSFeeds(string doc, string url)
		{
			return(FindPotentialRSSFeeds(doc, url, true));
		}

		/// <summary>
		/// Finds the feed links declared in an HTML page; optionally adds best guess candidates when none are found.
		/// </summary>
		public static StringCollection FindPotentialRSSFeeds(string doc, string url, bool includeBestGuessFeeds)
		{
			StringCollection feedUrls = new StringCollection();
            
			// The pattern stops at the first '>', so a comment that contains '>' is only partly
			// removed.
			Regex CommentRegex = new Regex(@"<!--[^>]*>", RegexOptions.Singleline);
			string cleanedDoc = CommentRegex.Replace(doc, "");

			Regex linkRegex = new Regex(@"<\s*link\s[^>]*>", RegexOptions.Singleline|RegexOptions.IgnoreCase);
			MatchCollection linkmatches = linkRegex.Matches(cleanedDoc);

			for (int i=0; i < linkmatches.Count; i++) 
			{
				// Only double-quoted type and href values are recognised; single-quoted or
				// unquoted attributes are not matched.
				Regex xmlTypeRegex = new Regex(@"type=""text/xml""", RegexOptions.Singleline|RegexOptions.IgnoreCase);
				Regex rssTypeRegex = new Regex(@"type=""application/rss\+xml""", RegexOptions.Singleline|RegexOptions.IgnoreCase);
				Regex atomTypeRegex = new Regex(@"type=""application/atom\+xml""", RegexOptions.Singleline|RegexOptions.IgnoreCase);
				if (xmlTypeRegex.Match(linkmatches[i].Value).Success || rssTypeRegex.Match(linkmatches[i].Value).Success || atomTypeRegex.Match(linkmatches[i].Value).Success)
				{
					Regex hrefRegex = new Regex("href=\"([^\"]*)\"", RegexOptions.Singleline|RegexOptions.IgnoreCase);
					Match m = hrefRegex.Match(linkmatches[i].Value);
					if (m.Success) 
					{
                        string foundUrl = m.Groups[1].ToString(); 
						Uri foundUri = null;
                        try
                        {
                            // A relative href, root-relative ones included, is resolved against
                            // the page URL; an absolute href stays as it is. An invalid page URL
                            // throws UriFormatException, which this handler catches.
                            foundUri = new Uri(new Uri(url), foundUrl);
                        }
                        catch (UriFormatException)
                        {
                            foundUri = null;
                        }
                        if (foundUri != null)
                            feedUrls.Add(foundUri.AbsoluteUri);
					}
				}
			}
			
			// if we didn't find any try a couple of best guess candidates and return those
			if (feedUrls.Count == 0) 
			{
				if (includeBestGuessFeeds) 
				{
					Uri pageUri = new Uri(url);
					string urlNoFileName = new Uri(pageUri, "./").AbsoluteUri;
					feedUrls.Add(urlNoFileName + "rss.xml");
					feedUrls.Add(urlNoFileName + "index.xml");
					feedUrls.Add(urlNoFileName + "index.rdf");
					feedUrls.Add(urlNoFileName + "index.rss");
					feedUrls.Add(urlNoFileName + "atom.xml");
				}
			}
			
			return(feedUrls);
		}
	}
}
