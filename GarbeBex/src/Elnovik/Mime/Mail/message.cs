using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Elnovik.Mime;

namespace Elnovik.Mime.Mail
{
	/// <summary>
	/// A MIME message (RFC 2045-2047). Parse walks the parts, nested multiparts included:
	/// text/plain parts that are neither marked as attachment nor named make up the memo
	/// text (decoded with their charset, line ends kept); every other part, text/html too,
	/// becomes an attachment with its type, subtype and file name.
	/// </summary>
	public class Message 
	{
		public Message() 
		{
			mMemoText		= new MemoText("");
			mAttachments	= new List<Attachment>();
		}

		public MemoText MemoText {
			get {
				return mMemoText;
			}
		}

		public Attachment[] Attachments {
			get {
				return mAttachments.ToArray();
			}
		}

		public void AddAttachment(Attachment attachment) 
		{
			mAttachments.Add(attachment);
		}

		public void Parse(ByteString message) 
		{
			StringBuilder memo = new StringBuilder();
			mAttachments.Clear();
			ParsePart(ByteString.Latin1.GetString(message.Data), memo);
			mMemoText = new MemoText(memo.ToString());
		}

		// the part is held one character per byte (ISO-8859-1)
		private void ParsePart(string part, StringBuilder memo) 
		{
			int bodyStart;
			Dictionary<string, string> fields = ParseHeader(part, out bodyStart);
			string body = part.Substring(bodyStart);

			string mediaType;
			Dictionary<string, string> typeParams = ParseParameters(Field(fields, "content-type"), out mediaType);
			string type = "text", subtype = "plain";
			int slash = mediaType.IndexOf('/');
			if (slash > 0) 
			{
				type	= mediaType.Substring(0, slash).Trim();
				subtype	= mediaType.Substring(slash + 1).Trim();
			}

			string boundary;
			if (type == "multipart" && typeParams.TryGetValue("boundary", out boundary) && boundary.Length > 0) 
			{
				foreach (string child in SplitMultipart(body, boundary))
					ParsePart(child, memo);
				return;
			}

			byte[] data = DecodeTransfer(Field(fields, "content-transfer-encoding"), body);

			string disposition;
			Dictionary<string, string> dispParams = ParseParameters(Field(fields, "content-disposition"), out disposition);
			string fileName = FileNameParameter(dispParams, "filename");
			if (fileName.Length == 0)
				fileName = FileNameParameter(typeParams, "name");

			string charsetName;
			typeParams.TryGetValue("charset", out charsetName);
			Encoding charset = type == "text" ? GetCharset(charsetName) : null;

			if (type == "text" && subtype == "plain" && disposition != "attachment" && fileName.Length == 0) 
			{
				memo.Append(charset.GetString(data));
				return;
			}

			Attachment attachment = new Attachment();
			attachment.Type		= type;
			attachment.Subtype	= subtype;
			attachment.FileName	= fileName;
			attachment.Content	= new ByteString(data, charset);
			mAttachments.Add(attachment);
		}

		private static readonly Regex HeaderLine = new Regex(@"^[!-9;-~]+:");

		/// <summary>
		/// Reads the header fields (unfolded; lower-case names; first occurrence wins) up to the
		/// first empty line. A part whose first line is no header field has no header.
		/// </summary>
		private static Dictionary<string, string> ParseHeader(string part, out int bodyStart) 
		{
			Dictionary<string, string> fields = new Dictionary<string, string>();
			bodyStart = 0;
			if (!HeaderLine.IsMatch(part) && !part.StartsWith("\n") && !part.StartsWith("\r\n"))
				return fields;

			List<string> lines = new List<string>();
			int pos = 0;
			bodyStart = part.Length;
			while (pos < part.Length) 
			{
				int eol = part.IndexOf('\n', pos);
				int next = eol < 0 ? part.Length : eol + 1;
				string line = part.Substring(pos, (eol < 0 ? part.Length : eol) - pos).TrimEnd('\r');
				pos = next;
				if (line.Length == 0) 
				{
					bodyStart = next;
					break;
				}
				if ((line[0] == ' ' || line[0] == '\t') && lines.Count > 0)
					lines[lines.Count - 1] += line;
				else
					lines.Add(line);
			}

			foreach (string line in lines) 
			{
				int colon = line.IndexOf(':');
				if (colon <= 0)
					continue;
				string name = line.Substring(0, colon).Trim().ToLowerInvariant();
				if (!fields.ContainsKey(name))
					fields[name] = line.Substring(colon + 1).Trim();
			}
			return fields;
		}

		private static string Field(Dictionary<string, string> fields, string name) 
		{
			string value;
			return fields.TryGetValue(name, out value) ? value : "";
		}

		/// <summary>
		/// Splits "value; name=token; name="quoted"" into the lower-case value and the parameters.
		/// </summary>
		private static Dictionary<string, string> ParseParameters(string field, out string value) 
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			int semi = field.IndexOf(';');
			value = (semi < 0 ? field : field.Substring(0, semi)).Trim().ToLowerInvariant();

			while (semi >= 0) 
			{
				int eq = field.IndexOf('=', semi + 1);
				if (eq < 0)
					break;
				string name = field.Substring(semi + 1, eq - semi - 1).Trim();
				int i = eq + 1;
				while (i < field.Length && (field[i] == ' ' || field[i] == '\t'))
					i++;

				string paramValue;
				if (i < field.Length && field[i] == '"') 
				{
					StringBuilder quoted = new StringBuilder();
					for (i++; i < field.Length && field[i] != '"'; i++) 
					{
						if (field[i] == '\\' && i + 1 < field.Length)
							i++;
						quoted.Append(field[i]);
					}
					paramValue = quoted.ToString();
					semi = i < field.Length ? field.IndexOf(';', i) : -1;
				}
				else 
				{
					semi = field.IndexOf(';', i);
					paramValue = (semi < 0 ? field.Substring(i) : field.Substring(i, semi - i)).Trim();
				}

				if (name.Length > 0 && !parameters.ContainsKey(name))
					parameters[name] = paramValue;
			}
			return parameters;
		}

		/// <summary>
		/// The file name from NAME*=charset'lang'%xx (RFC 2231) or NAME (with RFC 2047 encoded words).
		/// </summary>
		private static string FileNameParameter(Dictionary<string, string> parameters, string name) 
		{
			string value;
			if (parameters.TryGetValue(name + "*", out value)) 
			{
				string[] pieces = value.Split(new char[] {'\''}, 3);
				if (pieces.Length == 3) 
				{
					MemoryStream bytes = new MemoryStream();
					string text = pieces[2];
					for (int i = 0; i < text.Length; i++) 
					{
						int hex;
						if (text[i] == '%' && i + 2 < text.Length && Int32.TryParse(text.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex)) 
						{
							bytes.WriteByte((byte) hex);
							i += 2;
						}
						else
							bytes.WriteByte((byte) text[i]);
					}
					return GetCharset(pieces[0]).GetString(bytes.ToArray());
				}
				return value;
			}
			if (parameters.TryGetValue(name, out value))
				return DecodeWords(value);
			return "";
		}

		private static readonly Regex EncodedWord = new Regex(@"=\?([^?]+)\?([BbQq])\?([^?]*)\?=");
		private static readonly Regex BetweenWords = new Regex(@"(\?=)\s+(?==\?)");

		/// <summary>
		/// Decodes RFC 2047 encoded words (=?charset?B|Q?text?=); the blanks between two of them go.
		/// </summary>
		private static string DecodeWords(string text) 
		{
			text = BetweenWords.Replace(text, "$1");
			return EncodedWord.Replace(text, delegate(Match m) 
			{
				try 
				{
					byte[] bytes;
					if (m.Groups[2].Value.ToUpperInvariant() == "B")
						bytes = DecodeBase64(m.Groups[3].Value);
					else
						bytes = DecodeQuotedPrintable(ByteString.Latin1.GetBytes(m.Groups[3].Value.Replace('_', ' ')));
					return GetCharset(m.Groups[1].Value).GetString(bytes);
				}
				catch (FormatException) 
				{
					return m.Value;
				}
			});
		}

		/// <summary>
		/// The body parts between "--boundary" lines up to "--boundary--"; the line end before
		/// a boundary line belongs to the boundary. Preamble and epilogue are dropped.
		/// </summary>
		private static List<string> SplitMultipart(string body, string boundary) 
		{
			List<string> parts = new List<string>();
			string delimiter = "--" + boundary;
			int partStart = -1;
			int pos = 0;
			while (pos < body.Length) 
			{
				int eol = body.IndexOf('\n', pos);
				int next = eol < 0 ? body.Length : eol + 1;
				if (String.CompareOrdinal(body, pos, delimiter, 0, delimiter.Length) == 0) 
				{
					string rest = body.Substring(pos + delimiter.Length, (eol < 0 ? body.Length : eol) - pos - delimiter.Length).TrimEnd('\r', ' ', '\t');
					if (rest.Length == 0 || rest == "--") 
					{
						if (partStart >= 0) 
						{
							int end = pos;
							if (end > partStart && body[end - 1] == '\n')
								end--;
							if (end > partStart && body[end - 1] == '\r')
								end--;
							parts.Add(body.Substring(partStart, end - partStart));
						}
						if (rest == "--")
							return parts;
						partStart = next;
					}
				}
				pos = next;
			}
			// no closing boundary: the last part runs to the end
			if (partStart >= 0 && partStart < body.Length)
				parts.Add(body.Substring(partStart));
			return parts;
		}

		private static byte[] DecodeTransfer(string encoding, string body) 
		{
			encoding = encoding.Trim().ToLowerInvariant();
			if (encoding == "base64")
				return DecodeBase64(body);
			byte[] bytes = ByteString.Latin1.GetBytes(body);
			if (encoding == "quoted-printable")
				return DecodeQuotedPrintable(bytes);
			return bytes;
		}

		// characters outside the alphabet are skipped; decoding stops at the padding
		private static byte[] DecodeBase64(string text) 
		{
			StringBuilder clean = new StringBuilder(text.Length);
			foreach (char c in text) 
			{
				if (c == '=')
					break;
				if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '+' || c == '/')
					clean.Append(c);
			}
			if (clean.Length % 4 == 1)
				clean.Length--;
			if (clean.Length % 4 != 0)
				clean.Append('=', 4 - clean.Length % 4);
			return Convert.FromBase64String(clean.ToString());
		}

		private static byte[] DecodeQuotedPrintable(byte[] data) 
		{
			MemoryStream output = new MemoryStream(data.Length);
			for (int i = 0; i < data.Length; i++) 
			{
				if (data[i] == '=') 
				{
					int high = HexValue(data, i + 1), low = HexValue(data, i + 2);
					if (high >= 0 && low >= 0) 
					{
						output.WriteByte((byte) (high * 16 + low));
						i += 2;
						continue;
					}
					// soft line break: "=", perhaps blanks, then the line end
					int j = i + 1;
					while (j < data.Length && (data[j] == ' ' || data[j] == '\t'))
						j++;
					if (j < data.Length && data[j] == '\r' && j + 1 < data.Length && data[j + 1] == '\n')
						j++;
					if (j >= data.Length || data[j] == '\n') 
					{
						i = j;
						continue;
					}
				}
				output.WriteByte(data[i]);
			}
			return output.ToArray();
		}

		private static int HexValue(byte[] data, int index) 
		{
			if (index >= data.Length)
				return -1;
			char c = (char) data[index];
			if (c >= '0' && c <= '9')
				return c - '0';
			if (c >= 'A' && c <= 'F')
				return c - 'A' + 10;
			if (c >= 'a' && c <= 'f')
				return c - 'a' + 10;
			return -1;
		}

		/// <summary>
		/// The encoding for a charset name; ISO-8859-1 when none is given, for us-ascii (8-bit bytes
		/// in such parts are common) and for names this runtime does not know.
		/// </summary>
		private static Encoding GetCharset(string name) 
		{
			if (name == null)
				return ByteString.Latin1;
			name = name.Trim().ToLowerInvariant();
			int star = name.IndexOf('*');
			if (star >= 0)
				name = name.Substring(0, star);
			if (name.Length == 0 || name == "us-ascii" || name == "ascii")
				return ByteString.Latin1;
			try 
			{
				return Encoding.GetEncoding(name);
			}
			catch (ArgumentException) 
			{
				return ByteString.Latin1;
			}
			catch (NotSupportedException) 
			{
				return ByteString.Latin1;
			}
		}

		private MemoText			mMemoText;
		private List<Attachment>	mAttachments;
	}
}
