/*
 * Parses hand-built articles with Message and checks what it exposes: MemoText, and the
 * Attachments array with type, subtype, file name and decoded content. It also checks the Uuencode
 * decoder, fed with text that the parser leaves in the memo. Parse joins the given lines with CRLF
 * and ends with a CRLF, so each test lists its article line by line.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Elnovik.Mime;
using Elnovik.Mime.Mail;
using Xunit;

namespace GarbeBex.Tests
{
	// The decoding rules NntpManager.Download rests on: it parses the whole article, takes
	// MemoText as the plain body, the text/html attachment as the HTML body, and feeds each
	// "begin ... end" block of the memo text to Uuencode.
	public class MimeTests
	{
		static Message Parse(params string[] lines)
		{
			Message message = new Message();
			// ASCII bytes, so every test line must be plain ASCII; non-ASCII text reaches the
			// parser only in encoded form.
			message.Parse(new ByteString(Encoding.ASCII.GetBytes(string.Join("\r\n", lines) + "\r\n")));
			return message;
		}

		[Fact]
		public void MultipartWithBase64Attachment()
		{
			// The boundary parameter is folded onto a tab-indented line, which tests header
			// unfolding. The preamble and epilogue lie outside every part and must not appear.
			Message m = Parse(
				"Subject: x", "MIME-Version: 1.0", "Content-Type: multipart/mixed;", "\tboundary=\"b1\"", "",
				"preamble", "--b1", "Content-Type: text/plain", "", "The file is attached.",
				"--b1", "Content-Type: application/octet-stream; name=\"data.bin\"", "Content-Transfer-Encoding: base64",
				"Content-Disposition: attachment; filename=\"data.bin\"", "", "AAEC//5H", "YXJi", "--b1--", "epilogue");

			Assert.Equal("The file is attached.", m.MemoText.Value);
			// The text/plain part becomes MemoText, so the base64 part is the single attachment,
			// and its two encoded lines decode as one stream.
			Attachment a = Assert.Single(m.Attachments);
			Assert.Equal("data.bin", a.FileName);
			Assert.Equal("application", a.Type);
			Assert.Equal("octet-stream", a.Subtype);
			Assert.Equal(new byte[] { 0, 1, 2, 0xFF, 0xFE, (byte) 'G', (byte) 'a', (byte) 'r', (byte) 'b' }, a.Content.Data);
		}

		[Fact]
		public void NestedAlternativeDecodesQuotedPrintableAndCharsets()
		{
			Message m = Parse(
				"Content-Type: multipart/mixed; boundary=outer", "",
				"--outer", "Content-Type: multipart/alternative; boundary=\"inner\"", "",
				"--inner", "Content-Type: text/plain; charset=utf-8", "Content-Transfer-Encoding: quoted-printable", "",
				"Gr=C3=BC=C3=9Fe, a soft=", " break.", "Second line.",
				"--inner", "Content-Type: text/html; charset=\"utf-8\"", "Content-Transfer-Encoding: base64", "",
				"PHA+R3LDvMOfZTwvcD4=",
				"--inner--",
				"--outer", "Content-Type: text/plain; name=\"=?iso-8859-1?Q?gr=FC=DFe?= =?utf-8?B?LnR4dA==?=\"", "", "notes",
				"--outer--");

			// The trailing = is a soft break, so those two lines join without a CRLF and the space
			// opening the next line stays; the hard line break stays as CRLF.
			Assert.Equal("Gr\u00fc\u00dfe, a soft break.\r\nSecond line.", m.MemoText.Value);
			Assert.Equal(2, m.Attachments.Length);
			// The HTML alternative is the first attachment; it has no name parameter, so its
			// FileName is empty.
			Attachment html = m.Attachments[0];
			Assert.Equal("text", html.Type);
			Assert.Equal("html", html.Subtype);
			Assert.Equal("", html.FileName);
			Assert.Equal("<p>Gr\u00fc\u00dfe</p>", html.Content.ToString());
			// Two adjacent encoded words in different charsets are decoded and joined, with the
			// blank between them dropped, as RFC 2047 requires.
			Assert.Equal("gr\u00fc\u00dfe.txt", m.Attachments[1].FileName);
		}

		[Fact]
		public void PlainArticleKeepsUuencodedBlockForUuencode()
		{
			Message m = Parse(
				"From: someone", "Subject: file", "", "Here comes a file.", "",
				"begin 644 hello.txt", "G2&5L;&\\@9G)O;2!T:&4@1V%R8F5\"97@@=75E;F-O9&4@=&5S=\"X*", "`", "end", "Bye.");

			// Without MIME headers nothing becomes an attachment, and the uuencoded block stays in
			// the memo text.
			Assert.Empty(m.Attachments);
			// Singleline lets . cross line ends, and the lazy .*? stops at the first line that
			// starts with end.
			Match block = new Regex("begin [0-9]+ .*?\nend", RegexOptions.Singleline).Match(m.MemoText.Value);
			Assert.True(block.Success);
			Assert.StartsWith("Here comes a file.\r\n", m.MemoText.Value);

			Uuencode decoder = new Uuencode();
			decoder.AsciiChars = new ByteString(block.Value);
			decoder.Decode();
			// The file name comes from the begin line; the mode is not checked.
			Assert.Equal("hello.txt", decoder.FileName.ToString());
			Assert.Equal("Hello from the GarbeBex uuencode test.\n", Encoding.ASCII.GetString(decoder.Bytes.Data));
		}

		[Fact]
		public void UuencodeToleratesCutTrailingBlanks()
		{
			// "Hi!!" encodes to "$2&DA(0" and two padding blanks, which transports often cut
			Uuencode decoder = new Uuencode();
			decoder.AsciiChars = new ByteString("begin 600 hi.txt\r\n$2&DA(0\r\n`\r\nend");
			decoder.Decode();
			Assert.Equal("Hi!!", Encoding.ASCII.GetString(decoder.Bytes.Data));
		}
	}
}
