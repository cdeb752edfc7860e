// Stand-in for RAI.HtmlTidy, the HTML Tidy component the add-in cleans weblog posts with: a thin
// wrapper handing on to HTML Tidy's library (Debian's libtidy, mapped in RAI.HtmlTidy.dll.config).
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RAI.HtmlTidy
{
	public enum OptionId
	{
		MakeClean,
		DropFontTags,
		XhtmlOut,
		DocType
	}

	public class Document
	{
		[DllImport("tidy")] static extern IntPtr tidyCreate();
		[DllImport("tidy")] static extern void tidyRelease(IntPtr tdoc);
		[DllImport("tidy")] static extern int tidySetCharEncoding(IntPtr tdoc, byte[] encnam);
		[DllImport("tidy")] static extern int tidyOptParseValue(IntPtr tdoc, byte[] optnam, byte[] val);
		[DllImport("tidy")] static extern int tidyParseString(IntPtr tdoc, byte[] content);
		[DllImport("tidy")] static extern int tidyCleanAndRepair(IntPtr tdoc);
		[DllImport("tidy")] static extern int tidySaveString(IntPtr tdoc, byte[] buffer, ref uint buflen);

		// The doctype values of the component's API, in its order.
		static readonly string[] docTypes = { "omit", "auto", "strict", "loose", "user" };

		IntPtr doc;

		public Document()
		{
			doc = tidyCreate();
			tidySetCharEncoding(doc, Z("utf8"));
			// messages would go to the console
			Set("quiet", "yes");
			Set("show-warnings", "no");
			Set("show-errors", "0");
			Set("show-info", "no");
		}

		~Document()
		{
			if (doc != IntPtr.Zero)
				tidyRelease(doc);
		}

		public void SetOption(OptionId id, bool value)
		{
			switch (id)
			{
				case OptionId.MakeClean:
					Set("clean", value ? "yes" : "no");
					break;
				case OptionId.DropFontTags:
					// libtidy 5 has no drop-font-tags: clean turns font tags into style rules
					if (value)
						Set("clean", "yes");
					break;
				case OptionId.XhtmlOut:
					Set("output-xhtml", value ? "yes" : "no");
					break;
				default:
					SetOption(id, value ? 1 : 0);
					break;
			}
		}

		public void SetOption(OptionId id, int value)
		{
			if (id == OptionId.DocType && value >= 0 && value < docTypes.Length)
				Set("doctype", docTypes[value]);
			else
				SetOption(id, value != 0);
		}

		public int ParseString(string html)
		{
			return tidyParseString(doc, Z(html));
		}

		public int SaveString(ref string html)
		{
			int rc = tidyCleanAndRepair(doc);
			if (rc < 0)
				return rc;
			uint len = 0;
			byte[] buf = new byte[1];
			rc = tidySaveString(doc, buf, ref len);
			// -ENOMEM: the buffer was too small, len is the size needed
			if (rc == -12)
			{
				buf = new byte[len + 1];
				rc = tidySaveString(doc, buf, ref len);
			}
			if (rc >= 0)
				html = Encoding.UTF8.GetString(buf, 0, (int)len);
			return rc;
		}

		void Set(string name, string value)
		{
			tidyOptParseValue(doc, Z(name), Z(value));
		}

		static byte[] Z(string s)
		{
			return Encoding.UTF8.GetBytes(s + "\0");
		}
	}
}
