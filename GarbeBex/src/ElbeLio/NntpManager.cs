/*
 * Turns a newsgroup into an RSS 2.0 document held in memory. Download parses a server/group URL,
 * connects over NNTP, selects the group and fetches articles newest first, skipping any at or
 * below the caller's last seen id. Each article's raw bytes are decoded, parsed as MIME, stripped
 * of uuencoded blocks and HTML-encoded, then written as an item with subject, author, Message-ID,
 * parsed date, raw headers and, on request, base64 attachments. The caller's id is raised as
 * articles arrive, and the finished stream is rewound and handed back to the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Text;
using System.Web;

using Elnovik.Mime;
using Elnovik.Mime.Mail;
using LORLEVEL.HtmlTidy;

namespace ElbeLio
{
	public class NntpManager
	{
		public NntpManager()
		{
		}

		/// <summary>
		/// mostRecentId is read to skip articles already held (a negative value means none) and
		/// written through the ref with the highest id fetched. Because it is a ref, the caller
		/// sees each update immediately, even if a later step throws.
		/// </summary>
		public static void Download( string url, string username, string password, bool downloadAttachments, ref int mostRecentId, out Stream responseStream )
		{
			int maxMessages = GarbeBex.ConfigInfo.MaxNNTPMessages;

			string restOfUrl = url.Remove( 0, 7 );
			//NNTP urls do not obey the standard convention, they look like this:
			//  nntp://news.example/dotnet.languages.csharp

			//split on '/'
			//  first portion is server name
			//  second portion is the newsgroup name
			string[] server_group = restOfUrl.Split( new char[] { '/' }, 2 );
			string server = server_group[ 0 ];
			string group = server_group[ 1 ];

			// Connect uses port 119 and throws unless the greeting starts with "2". It runs before
			// the try, so a failed connect never reaches Disconnect.
			NNTP nntp = new NNTP();
			nntp.Connect( server );

			MemoryStream ms = new MemoryStream();
			// A null encoding makes the writer emit UTF-8.
			XmlTextWriter tw = new XmlTextWriter( ms, null );

			tw.WriteStartElement( "rss" );
			tw.WriteAttributeString( "version", "2.0" );
			tw.WriteAttributeString( "xmlns", "dc", null, "http://purl.org/dc/elements/1.1/" );
			tw.WriteStartElement( "channel" );
			tw.WriteElementString( "title", group );
			tw.WriteElementString( "link", "http://www.garbebex.com" );
			tw.WriteElementString( "description", group );

			try
			{
				// Authentication is attempted only when either credential is non-empty.
				if( username.Length > 0 || password.Length > 0 )
					nntp.AuthenticateUser( username, password );

				int firstMsgId, lastMsgId;
				nntp.SelectGroup( group, out firstMsgId, out lastMsgId );

				int startId;
				// Example: maxMessages 50, group 1000..1200 gives startId 1150, so 1200 down to
				// 1151 is fetched. With first 1180, 1150 falls below it, so startId becomes 1179
				// and the loop stops at 1180. A negative limit takes the whole group.
				if( maxMessages >= 0 )
				{
					startId = lastMsgId - maxMessages;
					if( startId < firstMsgId )
						startId = firstMsgId - 1;
				}
				else
				{
					startId = firstMsgId - 1;
				}

				//don't download messages we've already got
				if( mostRecentId >= 0 )
				{
					// Example: startId 1150 with mostRecentId 1190 raises startId to 1190, so only
					// 1200..1191 are tried.
					if( startId < mostRecentId )
						startId = mostRecentId;
				}

				// The loop runs newest first and excludes startId itself, since that article is
				// already held, one past the limit or before the group's first article.
				for( int i = lastMsgId; i > startId; i-- )
				{
					bool htmlBody = false;

					byte[] retrieved = null;
					try
					{
						// A failed download skips the article without raising mostRecentId for it.
						retrieved = nntp.DownloadArticleBinary( i.ToString() );
					}
					catch( Exception )
					{
						//something failed... retrieval error? oh well, skip this one
						continue;
					}

					//remember the id of the message we're adding
					if( i > mostRecentId )
						mostRecentId = i;

					// ISO-8859-1 maps every byte to exactly one char, so no byte is lost and
					// string offsets match byte offsets.
					string rawArticle = Encoding.GetEncoding( "iso-8859-1" ).GetString( retrieved );

					//look for the end of the headers
					int headerEnd = rawArticle.IndexOf( "\r\n\r\n" );
					// The headers run up to the first blank line; tempbody is everything after the
					// four-char separator and serves as the fallback body.
					string headers = rawArticle.Substring( 0, headerEnd );
					string tempbody = rawArticle.Substring( headerEnd + 4 );

					string body = "";
					ByteString bytes = new ByteString( retrieved );
					Message msg = new Message();
					try
					{
						// If MIME parsing throws, the raw text after the headers becomes the body.
						msg.Parse( bytes );
						body = msg.MemoText.Value;
					}
					catch( Exception )
					{
						body = tempbody;
					}

					//preprocess the attachments - strip 'em from the body
					Regex uuencodedRegex = new Regex( @"begin [0-9]+ .*?\nend", RegexOptions.Singleline );
					// Each block from "begin <digits> " to the next "end" (matched lazily across
					// lines) is decoded into an attachment on msg; the blocks are removed from the
					// body further down.
					MatchCollection matches = uuencodedRegex.Matches( body );
					foreach( Match m in matches )
					{
						string filename = m.Groups[ "filename" ].Value;
						Uuencode uu = new Uuencode();
						uu.AsciiChars = new ByteString( m.Value );
						uu.Decode();
						Attachment att = new Attachment();
						att.FileName = uu.FileName.ToString();
						att.Content = uu.Bytes;
						msg.AddAttachment( att );
					}
					// An empty parsed body with no attachments at all falls back to the raw text.
					if( body.Trim().Length == 0 && msg.Attachments.Length==0 )
					{
						body = tempbody;
					}
					//strip out the non-plain-text
					body = uuencodedRegex.Replace( body, "" );

					// After encoding, each CR becomes "<br>"; in CRLF text the LF remains after
					// it.
					body = HttpUtility.HtmlEncode( body );
					body = body.Replace( "\r", "<br>" );

					// The first text/html attachment replaces the whole body with its sanitized
					// markup and switches transformPath to the HTML stylesheet.
					foreach( Elnovik.Mime.Mail.Attachment a in msg.Attachments )
					{
						if( a.Type.Equals( "text" ) && a.Subtype.Equals( "html" ) )
						{
							body = StringUtils.SanitizeMarkup( a.Content.ToString() );
							htmlBody = true;
							break;
						}
					}

					string from = "";
					// The header lookups are case-insensitive and capture to the end of the line.
					// A header that is missing leaves an empty string.
					Regex regex = new Regex( @"From: (?<from>.*)", RegexOptions.IgnoreCase );
					Match match = regex.Match( headers );
					if( match.Success )
					{
						from = match.Groups[ "from" ].Value;
					}

					string subjectHdr = "";
					regex = new Regex( @"Subject: (?<subject>.*)", RegexOptions.IgnoreCase );
					match = regex.Match( headers );
					if( match.Success )
					{
						subjectHdr = match.Groups[ "subject" ].Value;
					}

					string guid = "";
					regex = new Regex( @"Message-ID: (?<id>.*)", RegexOptions.IgnoreCase );
					match = regex.Match( headers );
					if( match.Success )
					{
						guid = match.Groups[ "id" ].Value;
					}

					// With no Date header the value stays DateTime's default, year 1.
					DateTime date = new DateTime();
					regex = new Regex( @"Date: (?<date>.*)", RegexOptions.IgnoreCase );
					match = regex.Match( headers );
					if( match.Success )
					{
						try
						{
							string strDate = match.Groups[ "date" ].Value;

							//strip parenthesized comments
							regex = new Regex( @"\([^)]*\)" );
							// Example: "Tue, 15 Apr 2003 10:00:00 -0700 (PDT)" loses its comment.
							// It then ends in neither GMT nor ST/DT and starts with a letter, so
							// it takes the last branch.
							strDate = regex.Replace( strDate, "" );
							strDate = strDate.Trim();
							
							//dates are handled in four ways:
							//1) dates ending in 'Z' or 'GMT'
							//2) dates ending in 'ST' or 'DT'
							//3) dates starting with the day number - 'd Mon yyyy'
							//4) all others - 'Ddd, d Mon yyyy'

							if( strDate.EndsWith( "Z" ) || strDate.EndsWith( "GMT" ) )
							{
								//these can be parsed directly
								date = DateTime.Parse( strDate );
							}
							else if( strDate.EndsWith( "DT" ) || strDate.EndsWith( "ST" ) )
							{
								//we need to convert American timezones to GMT before parsing
								int changeTimeBy = 0;
								// Example: "Fri, 21 Nov 1997 09:55:06 PST" is parsed as 09:55:06
								// GMT and then shifted 8 hours to 17:55:06. A string ending in an
								// unlisted zone keeps offset 0, and its parse may fail.
								if( strDate.IndexOf( "PST" ) >= 0 )
								{
									strDate = strDate.Replace( "PST", "GMT" );
									changeTimeBy = +8;
								}
								else if( strDate.IndexOf( "PDT" ) >= 0 )
								{
									strDate = strDate.Replace( "PDT", "GMT" );
									changeTimeBy = +7;
								}
								else if( strDate.IndexOf( "MST" ) >= 0 )
								{
									strDate = strDate.Replace( "MST", "GMT" );
									changeTimeBy = +7;
								}
								else if( strDate.IndexOf( "MDT" ) >= 0 )
								{
									strDate = strDate.Replace( "MDT", "GMT" );
									changeTimeBy = +6;
								}
								else if( strDate.IndexOf( "CST" ) >= 0 )
								{
									strDate = strDate.Replace( "CST", "GMT" );
									changeTimeBy = +6;
								}
								else if( strDate.IndexOf( "CDT" ) >= 0 )
								{
									strDate = strDate.Replace( "CDT", "GMT" );
									changeTimeBy = +5;
								}
								else if( strDate.IndexOf( "EST" ) >= 0 )
								{
									strDate = strDate.Replace( "EST", "GMT" );
									changeTimeBy = +5;
								}
								else if( strDate.IndexOf( "EDT" ) >= 0 )
								{
									strDate = strDate.Replace( "EDT", "GMT" );
									changeTimeBy = +4;
								}
								date = DateTime.Parse( strDate, System.Globalization.CultureInfo.InvariantCulture );
                        
								//shift the time by the timezone offset
								date = date.AddHours( changeTimeBy );
							}
							else if( char.IsDigit( strDate[ 0 ] ) )
							{
								//Format is like '24 Apr 2003 05:51:54', with or without seconds
								strDate = strDate.Substring( 0, strDate.Length - 2 ); //remove last letters (Timezone)
								// Example: "24 Apr 2003 05:51:54 +0000" is cut to "... +00", which
								// the "zz" hour-offset pattern accepts.
								string[] formats = new string[] { @"d MMM yyyy HH:mm:ss zz", @"d MMM yyyy HH:mm zz" };
								date = DateTime.ParseExact( strDate, formats, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None );
							}
							else
							{
								//Format is like 'Fri, 21 Nov 1997 09:55:06'
								strDate = strDate.Substring( 0, strDate.Length - 2 ); //remove last letters (Timezone)
								// Example: "Tue, 15 Apr 2003 10:00:00 -0700" is cut to "... -07"
								// and parsed with the weekday pattern.
								string[] formats = new string[] { @"ddd, d MMM yyyy HH:mm:ss zz", @"ddd, d MMM yyyy HH:mm zz" };
								date = DateTime.ParseExact( strDate, formats, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None );
							}
						}
						catch( Exception )
						{
							// An unparsable date gets the current time.
							date = DateTime.Now;
						}
					}

					//if no attachments were downloaded, then add a message to the body
					if( ! downloadAttachments && msg.Attachments.Length > 0 )
					{
						// The count includes both MIME and uuencoded attachments.
						body += "<p><hr></p><p>This post contained attachments.  By default, GarbeBex will not download attachments, but can be configured to do so.  If you wish to automatically download attachments for this newsgroup, go to GarbeBex/Subscriptions, select this group and click Edit, and change the Options.</p>";
					}

					tw.WriteStartElement( "item" );
					tw.WriteElementString( "title", HttpUtility.HtmlEncode( subjectHdr ) );
					// The link is built from the server, the group and the Message-ID, so it is
					// empty-ended when no Message-ID was found.
					tw.WriteElementString( "link", "nntp://" + server + "/" + group + "/" + guid );
					tw.WriteStartElement( "guid" );
					tw.WriteAttributeString( "isPermaLink", "false" );
					tw.WriteString( HttpUtility.HtmlEncode( guid ) );
					tw.WriteEndElement();
					tw.WriteElementString( "description", body );
					// "r" is the RFC 1123 form, written after conversion to UTC.
					tw.WriteElementString( "pubDate", date.ToUniversalTime().ToString( "r" ) );
					tw.WriteElementString( "creator", "http://purl.org/dc/elements/1.1/", from );
					tw.WriteElementString( "transformPath", "http://garbebex.com/schema/extensions", htmlBody ? "usenet post (html).xslt" : "usenet post (plain).xslt" );
					tw.WriteElementString( "headers", "http://garbebex.com/schema/extensions", headers );

					if( downloadAttachments )
					{
						int actualAttachments = 0;

						if( msg.Attachments.Length > 0 )
						{
							foreach( Attachment att in msg.Attachments )
							{
								// Only attachments with a file name are written. The wrapper
								// element opens with the first of them and is closed only if one
								// was written.
								if( att.FileName.Length > 0 )
								{
									if( actualAttachments == 0 )
										tw.WriteStartElement( "nga", "attachments", "http://garbebex.com/schema/attachments" );

									actualAttachments++;
									tw.WriteStartElement( "attachment", "http://garbebex.com/schema/attachments" );
									tw.WriteElementString( "filename", "http://garbebex.com/schema/attachments", att.FileName );
									tw.WriteElementString( "base64data", "http://garbebex.com/schema/attachments", System.Convert.ToBase64String( att.Content.Data ) );
									tw.WriteEndElement();
								}
							}
							if( actualAttachments > 0 )
								tw.WriteEndElement();
						}
					}

					tw.WriteEndElement();
				}

			}
			catch( Exception )
			{
				// On any failure the stream is disposed and the exception rethrown; the finally
				// block disconnects on both paths.
				ms.Close();
				if( ms != null )
					ms.Dispose();

				throw;
			}
			finally
			{
				nntp.Disconnect();
			}

			// These close channel and rss. Flushing moves the buffered XML into ms, and rewinding
			// lets the caller read from the start.
			tw.WriteEndElement();
			tw.WriteEndElement();
			tw.Flush();

            ms.Seek(0, SeekOrigin.Begin);

            responseStream = ms;
		}

		/// <summary>
		/// Decodes the item's HTML-encoded description, parses it as MIME and replaces the
		/// description with the encoded memo text, then builds an RssItemAttachment for each parsed
		/// attachment.
		/// </summary>
		private void ProcessItemAttachments( RssItemInfo item )
		{
			string body = HttpUtility.HtmlDecode( item.Description );

			ByteString str = new ByteString( body );

			Message msg = new Message();
			msg.Parse( str );

			item.Description = HttpUtility.HtmlEncode( msg.MemoText.Value );

			foreach( Attachment a in msg.Attachments )
			{
				RssItemAttachment rssatt = new RssItemAttachment();

				rssatt.Filename = a.FileName;
				rssatt.DataBase64 = System.Convert.ToBase64String( a.Content.Data );
			}
		}

	}

}
