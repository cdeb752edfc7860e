/*
 * Tests three small parts of the add-in's support code: the logger's level threshold,
 * stored-password encryption, and HttpCacheManager's decoding of compressed response bodies. The
 * logger test changes a process-wide threshold and puts INFO back in a finally block, so later
 * tests see the default level.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using GarbeBex.Util;
using Xunit;

namespace GarbeBex.Tests
{
	public class BaseTests
	{
		[Fact]
		public void LoggerWritesOnlyAtOrAboveItsThreshold()
		{
			// A fresh GUID marker tells this run's lines apart from anything earlier runs or other
			// tests left in the shared log file.
			string marker = Guid.NewGuid().ToString();
			try
			{
				Logger.SetThreshold(Logger.Level.INFO);
				Assert.False(Logger.IsDebugEnabled);
				Logger.Debug("hidden {0}", marker);
				// braces that are no placeholder and an exception beside the message never throw
				Logger.Log(Logger.Level.WARN, "shown {x} " + marker, new InvalidOperationException("boom"));
				Logger.SetThreshold(Logger.Level.DEBUG);
				Logger.Debug("debug {0}", marker);
			}
			finally
			{
				Logger.SetThreshold(Logger.Level.INFO);
			}
			string log;
			// FileShare.ReadWrite lets the log be read while the logger may still hold it open for
			// writing.
			using (StreamReader reader = new StreamReader(new FileStream(Logger.LogFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				log = reader.ReadToEnd();
			Assert.DoesNotContain("hidden " + marker, log);
			// The expected text shows the exception written right after the message, with its type
			// name and message, and the braces kept as written.
			Assert.Contains("shown {x} " + marker + " System.InvalidOperationException: boom", log);
			Assert.Contains("debug " + marker, log);
		}

		[Fact]
		public void StoredPasswordsRoundTripEncrypted()
		{
			ConfigInfo.ProxyPassword = "s3cret & more";
			Assert.Equal("s3cret & more", ConfigInfo.ProxyPassword);
			string stored = NGUtils.EncryptString("s3cret & more");
			Assert.NotEqual("s3cret & more", stored);
			// the same text gives the same stored value on every machine
			Assert.Equal(stored, NGUtils.EncryptString("s3cret & more"));
			ConfigInfo.ProxyPassword = "";
			Assert.Equal("", ConfigInfo.ProxyPassword);
		}

		[Theory]
		[InlineData("gzip")]
		[InlineData("deflate")]
		public void HttpCacheDecodesCompressedResponses(string encoding)
		{
			byte[] plain = Encoding.UTF8.GetBytes("<rss version='2.0'><channel><title>Zipped</title></channel></rss>");
			using (LocalHttpServer server = new LocalHttpServer())
			{
				server.On("/feed", (req, res) =>
				{
					MemoryStream packed = new MemoryStream();
					// leaveOpen true keeps packed usable after the compressor is disposed, and
					// disposing it first flushes the last compressed block, so ToArray gets a
					// complete body.
					using (Stream z = encoding == "gzip" ? (Stream) new GZipStream(packed, CompressionMode.Compress, true) : new DeflateStream(packed, CompressionMode.Compress, true))
						z.Write(plain, 0, plain.Length);
					res.AddHeader("Content-Encoding", encoding);
					byte[] body = packed.ToArray();
					res.OutputStream.Write(body, 0, body.Length);
				});
				string newUrl, redirectingServer;
				Stream stream;
				// The factory only creates a plain WebRequest for the address; a false result
				// means a body came back, and the stream must hold the decoded text.
				bool notModified = HttpCacheManager.Download((u, c, z) => WebRequest.Create(u), server.BaseUrl + "feed", null, false, true, out newUrl, out redirectingServer, out stream);
				Assert.False(notModified);
				Assert.Equal(Encoding.UTF8.GetString(plain), new StreamReader(stream).ReadToEnd());
			}
		}
	}
}
