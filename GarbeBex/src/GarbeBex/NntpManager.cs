using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Web;
using System.Xml;
using GarbeBex.Syndication;
using Elnovik.Mime;
using Elnovik.Mime.Mail;

namespace GarbeBex
{
	/// <summary>
	/// Summary description for NNTP.
	/// </summary>
	public class NntpManager : GlobalizedObject
	{	

		public NntpManager()
		{
				
		}

		public static void Download(string url, string username, string password, bool downloadAttachments, ref int mostRecentId, out Stream responseStream)
		{			

			int maxItems = ConfigInfo.MaxNNTPMessages;
			
			// get the rest of the URL
			string restOfUrl = url.Remove(0,7);

			// extract the group name
			string[] chunks = restOfUrl.Split(new char[] {'/'}, 2);
			
			// create the NNTP object and open a connection
			NNTP nntp = new NNTP();
			nntp.Connect(chunks[0]);
			
			// the memory stream that stores the outgoing XML
			MemoryStream outStream = new MemoryStream();
			
			// write the outer structure
			XmlTextWriter writer = new XmlTextWriter(outStream, null);
			writer.WriteStartElement("rss");
			writer.WriteAttributeString("version","2.0");
			writer.WriteAttributeString("xmlns", "dc", null, "http://purl.org/dc/elements/1.1/");
			writer.WriteStartElement("channel");
			writer.WriteElementString("title", chunks[1]);
			writer.WriteElementString("link", "http://www.garbebex.example");
			writer.WriteElementString("description", chunks[1]);

			try
			{			

				// authenticate
				if (username.Length > 0 || password.Length > 0)
				{
					nntp.AuthenticateUser(username, password);
				}
				
				// the first and last items in the group
				int firstMsg, lastMsg;
				
				// select the group
				nntp.SelectGroup(chunks[1], out firstMsg, out lastMsg);
				
				// the first message to grab
				int first;
				
				// if we should limit the number of new messages
				if (maxItems >= 0)
				{

					// the first item we want
					first = lastMsg - maxItems;
					
					// verify that it's within the valid range
					if (first < firstMsg)
						first = firstMsg - 1;
				}
				// otherwise grab them all
				else
					first = firstMsg - 1;


				// final check to see if we've already downloaded these
				if (mostRecentId >= 0 && first < mostRecentId)
					first = mostRecentId;

				

				// loop through each post
				for (int i = lastMsg; i > first; i--)
				{
					string rawArticle = "";
					bool isHtml = false;
					byte[] bytes = null;
					
					try
					{
						// get the page text
						bytes = nntp.DownloadArticleBinary(i.ToString());

					}
					catch (Exception)
					{
						// not worth getting upset about a single message
						continue;
					}

					// remember the most recent item downloaded
					if (i > mostRecentId)
						mostRecentId = i;
						
					rawArticle = System.Text.Encoding.GetEncoding("iso-8859-1").GetString(bytes);
					
					// parse the header and body
					int endHeader = rawArticle.IndexOf("\r\n\r\n");
					
					string header = rawArticle.Substring(0, endHeader); 
					string body = rawArticle.Substring(endHeader + 4);
					
					string bodyString = "";
					ByteString byteData = new ByteString(bytes);
					
					Message mimeMessage = new Message();
					try
					{
						mimeMessage.Parse(byteData);
						bodyString = mimeMessage.MemoText.Value;
					}
					catch (Exception)
					{
						bodyString = body;
					}

					// process uuencoded attachments					
					Regex regex = new Regex("begin [0-9]+ .*?\nend", RegexOptions.Singleline);
					MatchCollection attachments = regex.Matches(bodyString, 0);
					foreach (Match attachment in attachments)
					{
						// decode it
						Uuencode decoder = new Uuencode();
                        decoder.AsciiChars = new ByteString(attachment.Value);
						decoder.Decode();
						
						// add it
						Attachment mimeAttachment = new Attachment();
						mimeAttachment.FileName = decoder.FileName.ToString();
						mimeAttachment.Content = decoder.Bytes;
						
						// add it to the mime attachment
						mimeMessage.AddAttachment(mimeAttachment);						
						
					}


					// its possible that all of the body text was in the attached documents.
					// in this case, use the full text as the body.
					if (bodyString.Trim().Length == 0 && mimeMessage.Attachments.Length == 0)
					{
						bodyString = body;
					}

					// strip out the attachments
					bodyString = regex.Replace(bodyString, "");	
				
					// encode to HTML
					bodyString = HttpUtility.HtmlEncode(bodyString);
					bodyString = bodyString.Replace("\r", "<br>");
					
					// extract the attachment
					foreach (Attachment attachment in mimeMessage.Attachments)
					{
						if (attachment.Type.Equals("text") && attachment.Subtype.Equals("html"))
						{
							bodyString = attachment.Content.ToString();
							isHtml=true;
							break;
						}
					}
						
					// get the author
					string author = "";
					
					regex = new Regex("From: (?<from>[^\r]*)", RegexOptions.IgnoreCase);
					Match m = regex.Match(header);
					if (m.Success)
					{
						author = m.Groups["from"].Value;
					}

					// get the subject
					string subject = "";
					regex = new Regex("Subject: (?<subject>[^\r]*)", RegexOptions.IgnoreCase);
					m = regex.Match(header);
					if (m.Success)
					{
						subject = m.Groups["subject"].Value;
					}

					// get the id
					string id = "";
					regex = new Regex("Message-ID: (?<id>[^\r]*)", RegexOptions.IgnoreCase);
					m = regex.Match(header);
					if (m.Success)
					{
						id = m.Groups["id"].Value;
					}

					// get the date
					DateTime date = new DateTime();
					regex = new Regex("Date: (?<date>.*)", RegexOptions.IgnoreCase);
					m = regex.Match(header);
					if (m.Success)
					{
						try
						{

							string dateString = m.Groups["date"].Value;
							regex = new Regex(@"\([^)]*\)");
							dateString = regex.Replace(dateString, "");
							dateString = dateString.Trim();


							if (dateString.EndsWith("Z") || dateString.EndsWith("GMT"))
							{
								date = DateTime.Parse(dateString);
							}
							else if (dateString.EndsWith("DT") || dateString.EndsWith("ST"))
							{
								
								// the offset from this time zone to GMT
								int offset = 0;
								
								// is this US pacific
								if (dateString.IndexOf("PST") >= 0)
								{
									dateString = dateString.Replace("PST", "GMT");
									offset = 8;
								}
								else if (dateString.IndexOf("PDT") >= 0)
								{
									dateString = dateString.Replace("PDT", "GMT");
									offset = 7;
								}
								else if (dateString.IndexOf("MST") >= 0)
								{
									dateString = dateString.Replace("MST", "GMT");
									offset = 7;
								}
								else if (dateString.IndexOf("MDT") >= 0)
								{
									dateString = dateString.Replace("MDT", "GMT");
									offset = 6;
								}
								else if (dateString.IndexOf("CST") >= 0)
								{
									dateString = dateString.Replace("CST", "GMT");
									offset = 6;
								}
								else if (dateString.IndexOf("CDT") >= 0)
								{
									dateString = dateString.Replace("CDT", "GMT");
									offset = 5;
								}
								else if (dateString.IndexOf("EST") >= 0)
								{
									dateString = dateString.Replace("EST", "GMT");
									offset = 5;
								}
								else if (dateString.IndexOf("EDT") >= 0)
								{
									dateString = dateString.Replace("EDT", "GMT");
									offset = 4;
								}

								date = DateTime.Parse(dateString, System.Globalization.CultureInfo.InvariantCulture);
								date = date.AddHours(offset);
							}
							else if (Char.IsDigit(dateString[0]))
							{
								dateString = dateString.Substring(0,dateString.Length - 2);
								string []formats = {
										 "d MMM yyyy HH:mm:ss zz",
										 "d MMM yyyy HH:mm zz"
									 };

								date = DateTime.ParseExact(dateString, formats, 
										System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
						
							}
							else
							{
								dateString = dateString.Substring(0,dateString.Length - 2);
							
								string []formats = {
												 "ddd, d MMM yyyy HH:mm:ss zz",
												 "ddd, d MMM yyyy HH:mm zz"
											 };

								date = DateTime.ParseExact(dateString, formats, 
									System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
							}	
						}
						catch (Exception)
						{
							date = DateTime.Now;
						}
					}

					// append attachments if were not downloading them with the post
					if (!downloadAttachments && mimeMessage.Attachments.Length > 0)
					{
						bodyString = bodyString + "<p><hr></p><p>" + _S(typeof(NntpManager), "ContainedAttachments") + "</p>";
					}

								
					// write out an item for this article
					writer.WriteStartElement("item");
					writer.WriteElementString("title", HttpUtility.HtmlEncode(subject));
					writer.WriteElementString("link", "nntp://" + chunks[0] + "/" + chunks[1] + "/" + id);
					writer.WriteStartElement("guid");
					writer.WriteAttributeString("isPermaLink", "false");
					writer.WriteString(HttpUtility.HtmlEncode(id));
					writer.WriteEndElement();
					writer.WriteElementString("description", bodyString);
					writer.WriteElementString("pubDate", date.ToUniversalTime().ToString("r"));
					writer.WriteElementString("creator", "http://purl.org/dc/elements/1.1/", author);
					writer.WriteElementString("transformPath", "http://garbebex.com/schema/extensions", 
						isHtml ? "usenet post (html).xslt" : "usenet post (plain).xslt" );

					
					// write out headers
					writer.WriteElementString("headers", "http://garbebex.com/schema/extensions", header);

					if (downloadAttachments)
					{
						int numAttach = 0;
					
						if ( mimeMessage.Attachments.Length > 0 )
						{
							foreach ( Attachment attachment in mimeMessage.Attachments )
							{
								if ( attachment.FileName.Length > 0 )
								{
									if (numAttach == 0)
									{
										writer.WriteStartElement("nga", "attachments", "http://garbebex.com/schema/attachments");
									}

									numAttach++;

									writer.WriteStartElement("attachment", "http://garbebex.com/schema/attachments");
										
									writer.WriteElementString("filename","http://garbebex.com/schema/attachments",attachment.FileName);
									writer.WriteElementString("base64data","http://garbebex.com/schema/attachments",Convert.ToBase64String(attachment.Content.Data));

									writer.WriteEndElement();
								}

							}

							if (numAttach > 0)
							{
								writer.WriteEndElement();
							}
						}
					}
					
					writer.WriteEndElement();
					
					
				}
			}
			catch (Exception)
			{
				outStream.Close();
					if (outStream != null)
						outStream.Dispose();

				throw;
			} 
			finally
			{
				nntp.Disconnect();
			}

			// write the end tags
			writer.WriteEndElement();
			writer.WriteEndElement();				
			

			// flush the result stream
			writer.Flush();
			
			outStream.Seek(0, SeekOrigin.Begin);
			
			responseStream = outStream;

		}


		private void ProcessItemAttachments(RssItemInfo item)
		{
			// process attachments
			string rawDescription = HttpUtility.HtmlDecode(item.Description);

			// for some reason, using ByteString_Rep._data here screws up the whole parser.
			// just use the byte[] version...
			Elnovik.Mime.ByteString byteData = new Elnovik.Mime.ByteString(rawDescription);

			Message mimeMessage = new Message();
			mimeMessage.Parse(byteData);

			item.Description = HttpUtility.HtmlEncode(mimeMessage.MemoText.Value);

			//Now get any attachments
			foreach (Attachment mimeAttachment in mimeMessage.Attachments)
			{
				RssItemAttachment attachment = new RssItemAttachment();
				attachment.Filename = mimeAttachment.FileName;
				attachment.DataBase64 = Convert.ToBase64String(mimeAttachment.Content.Data);
			}

		}

	}

}
