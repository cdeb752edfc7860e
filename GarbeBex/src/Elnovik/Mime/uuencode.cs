using System;
using System.IO;

namespace Elnovik.Mime
{
	/// <summary>
	/// Decodes one uuencoded block: a "begin &lt;mode&gt; &lt;name&gt;" line, data lines, "end".
	/// Text before the begin line and after the end line is ignored.
	/// </summary>
	public class Uuencode 
	{
		public Uuencode() 
		{
			mAsciiChars	= new ByteString(new byte[0]);
			mFileName	= new ByteString(new byte[0]);
			mBytes		= new ByteString(new byte[0]);
		}

		/// <summary>
		/// The encoded text to decode.
		/// </summary>
		public ByteString AsciiChars {
			get {
				return mAsciiChars;
			}
			set {
				mAsciiChars = value;
			}
		}

		/// <summary>
		/// The name on the begin line; empty when there is no begin line.
		/// </summary>
		public ByteString FileName {
			get {
				return mFileName;
			}
		}

		/// <summary>
		/// The decoded content.
		/// </summary>
		public ByteString Bytes {
			get {
				return mBytes;
			}
		}

		public void Decode() 
		{
			string[] lines = mAsciiChars.ToString().Split('\n');
			MemoryStream output = new MemoryStream();
			string name = "";
			bool inBlock = false;

			foreach (string rawLine in lines) 
			{
				string line = rawLine.TrimEnd('\r');
				if (!inBlock) 
				{
					string[] words = line.Trim().Split(new char[] {' '}, 3);
					if (words.Length == 3 && words[0] == "begin" && IsNumber(words[1]) && words[2].Trim().Length > 0) 
					{
						name = words[2].Trim();
						inBlock = true;
					}
					continue;
				}

				if (line.TrimEnd() == "end" || line.Length == 0)
					break;

				int count = (line[0] - 32) & 63;
				if (count == 0)
					break;

				int written = 0;
				for (int i = 1; written < count; i += 4) 
				{
					int c0 = Sextet(line, i), c1 = Sextet(line, i + 1), c2 = Sextet(line, i + 2), c3 = Sextet(line, i + 3);
					int[] three = { (c0 << 2) | (c1 >> 4), ((c1 & 0x0F) << 4) | (c2 >> 2), ((c2 & 0x03) << 6) | c3 };
					for (int k = 0; k < 3 && written < count; k++, written++)
						output.WriteByte((byte) three[k]);
				}
			}

			mFileName	= new ByteString(name);
			mBytes		= new ByteString(output.ToArray());
		}

		// a character past the end of a line (trailing blanks cut in transit) counts as 0
		private static int Sextet(string line, int index) 
		{
			return index < line.Length ? (line[index] - 32) & 63 : 0;
		}

		private static bool IsNumber(string s) 
		{
			if (s.Length == 0)
				return false;
			foreach (char c in s) 
			{
				if (c < '0' || c > '9')
					return false;
			}
			return true;
		}

		private ByteString mAsciiChars;
		private ByteString mFileName;
		private ByteString mBytes;
	}
}
