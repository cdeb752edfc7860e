using System;
using System.Text;
using System.Net.Sockets;
using System.IO;
using GarbeBex;
using GarbeBex.Aggregator;
using GarbeBex.Util;
using Elnovik.Mime;

namespace GarbeBex
{
	/// <summary>
	/// A helper class to retrieve messages from an NNTP server
	/// </summary>
	public class NNTP : GlobalizedObject
	{
		private int timeout;
		private TcpClient connection;
		private string currentGroup;
		private int firstMessage;
		private int lastMessage;
		private int estimatedMessageCount;
        private bool connected =false;
        private volatile bool abortDownloadGroups = false;

		/// <summary>
		/// Reset the values pertinent to the currently selected group
		/// </summary>
		protected void ResetGroup()
		{
			firstMessage = -1;
			lastMessage = -1;
			estimatedMessageCount = -1;
			currentGroup = "";
		}

		/// <summary>
		/// Default Constructor
		/// </summary>
		public NNTP()
		{
            timeout = 30000;
			ResetGroup();
		}

        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

		// Delegate prototype for group progress notifications
		public delegate void GroupProgress(int numGroups);

		/// <summary>
		/// Connect to an NNTP server
		/// </summary>
		/// <param name="address">The server's IP address</param>
		public void Connect(string address)
		{
			Connect(address, 119);
		}

		/// <summary>
		/// Connect to an NNTP server
		/// </summary>
		/// <param name="address">The server's IP address</param>
		/// <param name="port">The port number to connect on</param>
		public void Connect(string address, int port)
		{
			// Connect to the NNTP server
			connection = new TcpClient(address, port);
            connection.ReceiveTimeout = timeout;
			NetworkStream stream = connection.GetStream();
			StreamReader reader = new StreamReader(stream);

			// Receive opening response line...
			string welcomeMessage = reader.ReadLine();
			if (welcomeMessage.StartsWith("2") == false)
				throw new ApplicationException(_S("UnexpectedResponse") + welcomeMessage);

            connected = true;
		}

        /// <summary>
        /// Disconnect from an NNTP server
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // Disconnect
                NetworkStream stream = connection.GetStream();
                StreamWriter writer = new StreamWriter(stream);

                // Send QUIT command...
                writer.WriteLine("QUIT");
                writer.Flush();
            
                connection.Close();
                connection.Dispose();
                connection = null;
            }
            catch (Exception)
            {
                // Ignore it...catch/connection.close() protects us from resource leak...
                try
                {
                    connection.Close();
                }
                catch (Exception  )
                {
                    // Not much we can do
                }
            }
            connected = false;
        }

		/// <summary>
		/// Authenticate the current user on the NNTP server
		/// </summary>
		/// <param name="username">The user's username</param>
		/// <param name="password">The user's password</param>
		public void AuthenticateUser(string username, string password)
		{
			// General NNTP setup
			NetworkStream networkStream = connection.GetStream();
			StreamReader streamReader = new StreamReader(networkStream);
			StreamWriter streamWriter = new StreamWriter(networkStream);
			streamWriter.AutoFlush = true;

			// Send USER command...
			streamWriter.WriteLine("AUTHINFO USER " + username);
			string response = streamReader.ReadLine();

			// Test result of USER command...
			if (response.StartsWith("381"))
			{
				// Username ok, send password
				streamWriter.WriteLine("AUTHINFO PASS " + password);
				response = streamReader.ReadLine();
				if (response.StartsWith("281"))
				{
					// All is well...
					return;
				}
				else
				{
					// Invalid username/password maybe? Throw error...
					throw new ApplicationException(_S("CantAuthenticate", response));
				}
			}
			else
			{
				// Invalid username?? Oops...
				throw new ApplicationException(_S("CantAuthenticate", response));

			}
		}

		/// <summary>
		/// Select an NNTP group to use in retrieving messages
		/// </summary>
		/// <param name="group">The name of the group to select</param>
		/// <param name="firstMessage">The number of the first message available</param>
		/// <param name="lastMessage">The number of the last message available</param>
		/// <returns>An estimated count of the number of messages in the group</returns>
		public int SelectGroup(string group, out int firstMessage, out int lastMessage) 
		{
			SelectGroup(group);
			firstMessage = this.firstMessage;
			lastMessage = this.lastMessage;
			return estimatedMessageCount;
		} 

		/// <summary>
		/// Select an NNTP group to use in retrieving messages
		/// </summary>
		/// <param name="group">The name of the group to select</param>
		public void SelectGroup(string group)
		{
			// General NNTP setup
			NetworkStream networkStream = connection.GetStream();
			StreamReader streamReader = new StreamReader(networkStream);
			StreamWriter streamWriter = new StreamWriter(networkStream);
			streamWriter.AutoFlush = true;

			// Send GROUP command...
			streamWriter.WriteLine("GROUP " + group);
			string response = streamReader.ReadLine();

			// Test result of GROUP command...
			if (response.StartsWith("211"))
			{

				try
				{
					// Group selected correctly
					// Read response
					string[] responseArray = response.Split(' ');

					// Retrieve vars
					estimatedMessageCount = Convert.ToInt32(responseArray[1]);
					firstMessage = Convert.ToInt32(responseArray[2]);
					lastMessage = Convert.ToInt32(responseArray[3]);
					currentGroup = group;
				}
				catch (OverflowException ovExcep)
				{
					// Oops. Strange.
					throw new ApplicationException(string.Format("Error retrieving group information; response: {0}", response), ovExcep);
				}
			}
			else
			{
				// Oops...
				ResetGroup();
				if (response.StartsWith("411"))
				{
					// Group name not found...
					throw new ApplicationException("No such group found on NNTP server");
				}
				else
				{
					// Something else...
					throw new ApplicationException("Unexpected response from NNTP server. Expected: 211, Received: " + response);
				}
			}
		}

		/// <summary>
		/// Obtain a list of all available NNTP groups on the server
		/// </summary>
		/// <returns></returns>
		public System.Collections.ArrayList GetNewsgroups(GroupProgress progress)
		{
            abortDownloadGroups = false;
			// General NNTP setup
	 
			System.Collections.ArrayList groupList = new System.Collections.ArrayList();

			NetworkStream networkStream = connection.GetStream();
			StreamReader streamReader = new StreamReader(networkStream);
			StreamWriter streamWriter = new StreamWriter(networkStream);
			streamWriter.AutoFlush = true;

			// Send LIST command...
			streamWriter.WriteLine("LIST");
			string line = streamReader.ReadLine();

			int totalFound = 0;
			if (line.StartsWith("215"))
			{
				// Success, read lines until "." alone appears

				// Read group names...
				bool keepReading = true;
				while (keepReading)
				{
                    if (abortDownloadGroups == true)
                        return null;

					line = streamReader.ReadLine();
					if (line.Trim().Length != 0)
					{
						if (line.StartsWith(".") && line.Trim().Length == 1)
						{
							// Group is a single dot, alone, marking end of response
							keepReading = false;
						}
						else
						{
							// Not a dot, must be a group name
							totalFound++;
							string group = line.Substring(0, line.IndexOf(' '));
							groupList.Add(group);

							// Progress notification...
							if (totalFound % 100 == 0 && progress != null)
								progress(totalFound);

						}
					}
				}

				return groupList;
			}
			else
			{
				// Something else...
				throw new ApplicationException("Unexpected response from NNTP server. Expected 215, received: " + line);
			}
		}

		/// <summary>
		/// Retrieve the specified article.
		/// </summary>
		/// <param name="articleID">The article's identifier as returned by GetArticleList</param>
		/// <returns>A string with the message content</returns>
		public string DownloadArticle(string articleID)
		{
			return RetrieveMessage("ARTICLE " + articleID, "220");
		}
		
		/// <summary>
		/// Retrieve the specified article.
		/// </summary>
		/// <param name="articleID">The article's identifier as returned by GetArticleList</param>
		/// <returns>A byte array of the message content</returns>
		public byte[] DownloadArticleBinary(string articleID)
		{
			return RetrieveMessageBinary("ARTICLE " + articleID, "220");
		}

		/// <summary>
		/// Helper method to retrieve a message
		/// </summary>
		/// <param name="retrieveCommand">The NNTP retrieval command to send</param>
		/// <param name="expectedResponse">The NNTP expected response</param>
		/// <returns>A string with the article content</returns>
		protected string RetrieveMessage(string retrieveCommand, string expectedResponse)
		{
			if (currentGroup.Length == 0)
				throw new ApplicationException("No group has been selected!");

			// General NNTP setup
			NetworkStream networkStream = connection.GetStream();
            StreamReader streamReader = new StreamReader(networkStream, System.Text.Encoding.GetEncoding("iso-8859-1"));
			StreamWriter streamWriter = new StreamWriter(networkStream);
			streamWriter.AutoFlush = true;

			// Send retrieval command...
			streamWriter.WriteLine(retrieveCommand);
			string response = streamReader.ReadLine();

			if (response.StartsWith(expectedResponse))
			{
				// Perform retrieval...


				// Local method variables
				bool finished = false;
				int totalLines = 0;
				StringBuilder body = new StringBuilder();

				do
				{
					// Read a line...
					string line = streamReader.ReadLine();

					if (line == ".")
						finished = true;
					else
					{
						// Check for double period...

						if (line.StartsWith(".."))
							line = line.Remove(0,1);	// Remove 1 period at position 1...
						
						totalLines++;
						
						// Basically for debugging purposes...
						body.Append(line);
						body.Append("\r\n");
					}
				} while (finished != true);

				// Done, return article
				return body.ToString();
			}
			else	// Got unexpected response from command...
			{
				throw new ApplicationException("Unexpected response: " + response);
			}
		}


		private String GetTextLineFromBuf(byte[] buf, ref int pos, int len, out int lineStart, out int lineEnd)
		{
			lineStart = pos;
            lineEnd = -1;
			
			byte c = 0;
			bool eol = false;
			int i = 0;
			for (i = pos; i < len; ++i)
			{
				c = buf[i];
				if (c == 0x0D)
				{
					if (i + 1 < len)
					{
						if (buf[i + 1] == 0x0A)
						{
							eol = true;
							break;
						}
					}
				}
			}

			if (eol)
			{
                string s = System.Text.Encoding.GetEncoding("iso-8859-1").GetString(buf, pos, i - pos);
                lineEnd = i + 1;
			    pos = i + 2;
			    return s;
			}

			return null;
		}

		protected String ReadLineFromStream(Stream s, ref byte[] buf, ref int bufPos, int len, ref int parsePos, out int lineStart, out int lineEnd)
		{
			lineStart = lineEnd = -1;

			for (;;)
			{
				if (parsePos > 0)
				{
					Array.Copy(buf, parsePos, buf, 0, bufPos - parsePos);
					bufPos = bufPos - parsePos;
					parsePos = 0;
				}

				String str = GetTextLineFromBuf(buf, ref parsePos, bufPos, out lineStart, out lineEnd);
				if (str != null) return str;

				// a line longer than the buffer: the buffer grows to hold it
				if (bufPos == len)
				{
					len *= 2;
					Array.Resize(ref buf, len);
				}

				int read = s.Read(buf, bufPos, len - bufPos);
				if (read <= 0) return null;
				bufPos += read;
			}
		}

		/// <summary>
		/// Helper method to retrieve a message
		/// </summary>
		/// <param name="retrieveCommand">The NNTP retrieval command to send</param>
		/// <param name="expectedResponse">The NNTP expected response</param>
		/// <returns>A byte array with the article content</returns>
		protected byte[] RetrieveMessageBinary(string retrieveCommand, string expectedResponse)
		{
			if (currentGroup.Length == 0)
				throw new ApplicationException("No group has been selected!");

			// General NNTP setup
			NetworkStream networkStream = connection.GetStream();
			StreamWriter streamWriter = new StreamWriter(networkStream);
			streamWriter.AutoFlush = true;

			// Send retrieval command...
			streamWriter.WriteLine(retrieveCommand);

		    ByteStringBuilder body = new ByteStringBuilder();
		    const int BUFSIZE = 4192;
		    byte[] buf = new byte[BUFSIZE];

		    int bufPos = 0;
		    int parsePos = 0;
			int responseStart;
            int responseEnd;

			String response = ReadLineFromStream(networkStream, ref buf, ref bufPos, buf.Length, ref parsePos, out responseStart, out responseEnd);

			if (response.StartsWith(expectedResponse))
			{
				// Perform retrieval...
				// Local method variables
				bool finished = false;

				do
				{
					// Read a line...
				    int lineStart;
				    int lineEnd;
				    string line = ReadLineFromStream(networkStream, ref buf, ref bufPos, buf.Length, ref parsePos, out lineStart, out lineEnd);

					if (line == ".")
					{
						finished = true;
					}
					else
					{
						// Check for double period...

						if (line.StartsWith(".."))
						{
							body.Append(buf, lineStart + 1, lineEnd - lineStart);	// Remove 1 period at position 1...
						}
						else
						{
							body.Append(buf, lineStart, lineEnd - lineStart + 1);
						}
					}
				} while (!finished);

				return body.ToByteString().ToByteArray();
			}
			else	// Got unexpected response from command...
			{
				throw new ApplicationException("Unexpected response: " + response);
			}
		}
        public void AbortDownloadGroups()
        {
            abortDownloadGroups = true;
        }
        ~NNTP()
        {
           if(connected == true)
           {
                Disconnect();
           }
        }
    }
}
