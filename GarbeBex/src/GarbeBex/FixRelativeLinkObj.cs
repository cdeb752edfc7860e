using System;
using System.Text.RegularExpressions;

namespace GarbeBex
{
	/// <summary>
	/// Makes the relative links of an item's HTML absolute (href, src, background, action),
	/// resolved against the item's base URI. One object serves one call at a time.
	/// </summary>
	public class FixRelativeLinkObj
	{
		private static readonly Regex linkRe = new Regex(
			"(?<start>\\s(?:href|src|background|action)\\s*=\\s*)(?:\"(?<dq>[^\"]*)\"|'(?<sq>[^']*)'|(?<nq>[^\\s>\"']+))",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);

		private Uri baseUri = null;

		public FixRelativeLinkObj()
		{
		}

		public string FixLinks(string baseUri, string html)
		{
			if (html == null || html.Length == 0)
				return html;
			try
			{
				this.baseUri = new Uri(baseUri);
			}
			catch (Exception)
			{
				// without an absolute base there is nothing to resolve against
				return html;
			}
			return linkRe.Replace(html, new MatchEvaluator(FixLink));
		}

		private string FixLink(Match match)
		{
			string quote;
			Group link;
			if (match.Groups["dq"].Success)
			{
				quote = "\"";
				link = match.Groups["dq"];
			}
			else if (match.Groups["sq"].Success)
			{
				quote = "'";
				link = match.Groups["sq"];
			}
			else
			{
				quote = "";
				link = match.Groups["nq"];
			}

			string value = link.Value.Trim();
			// absolute links, in-page anchors and script/mail links stay as they are
			if (value.Length == 0 || value.StartsWith("#") || Regex.IsMatch(value, "^[a-zA-Z][a-zA-Z0-9+.-]*:"))
				return match.Value;

			try
			{
				string absolute = new Uri(baseUri, value).ToString();
				return match.Groups["start"].Value + quote + absolute + quote;
			}
			catch (Exception)
			{
				return match.Value;
			}
		}
	}
}
