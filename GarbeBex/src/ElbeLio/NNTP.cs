using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Net.Sockets;

namespace ElbeLio
{
	/// <summary>
	/// Client for one NNTP connection; a group must be selected before any article can be
	/// retrieved.
	/// </summary>
	public class NNTP
	{
		int timeout = 0;
		public int Timeout
		{
			get { return timeout; }
			set { timeout = value; }
		}

		TcpClient connection;

		bool connected = false;

		public NNTP()
		{
			// ReceiveTimeout is set when Connect runs, so a change to Timeout after that has no
			// effect on the current socket.
			this.timeout = 30000;
			ResetGroup();
		}

		//Connects to the server at port 119
		public void Connect( string address )
		{
			Connect( address, 119 );
		}
		//Connects to a server on a specific port
		public void Connect( string address, int port )
		{
			connection = new TcpClient( address, port );
			connection.ReceiveTimeout = timeout;
			NetworkStream ns = connection.GetStream();
			StreamReader sr = new StreamReader( ns );

			//Check initial server response
			string response = sr.ReadLine();

			// Any 2xx greeting is accepted, so a server that refuses posting still connects.
			if( ! response.StartsWith( "2" ) )
			{
				connection.Close();
				throw new ApplicationException( "Unexpected NNTP server response: " + response );
			}

			connected = true;
		}

		//Closes the connection to the NNTP Server
		public void Disconnect()
		{
			try
			{
				NetworkStream ns = connection.GetStream();
				StreamWriter sw = new StreamWriter( ns );

				//Give the QUIT command and flush the buffer
				sw.WriteLine( "QUIT" );
				sw.Flush();

				// The QUIT is written but its reply is never read before the socket closes.
				connection.Close();
				if( connection != null )
					connection.Dispose();
				connection = null;
			}
			catch( Exception )
			{
				try
				{
					connection.Close();
				}
				catch( Exception ) { }
			}
			// The flag is cleared even if closing failed, so the finalizer never calls Disconnect
			// twice.
			connected = false;
		}

		//Authenticates the user using the AUTHINFO USER/PASS method as documented in RFC 2980
		public void AuthenticateUser( string username, string password )
		{
			NetworkStream ns = connection.GetStream();
			StreamReader sr = new StreamReader( ns );
			StreamWriter sw = new StreamWriter( ns );
			sw.AutoFlush = true;

			//send the username
			sw.WriteLine( "AUTHINFO USER " + username );

			//check response
			string response = sr.ReadLine();
			// 381 asks for the password; any other reply, including a direct 281, is treated as a
			// failure.
			if( response.StartsWith( "381" ) )
			{
				//send the password
				sw.WriteLine( "AUTHINFO PASS " + password );

				//check response
				response = sr.ReadLine();
				if( response.StartsWith( "281" ) )
					return;

				else
					throw new ApplicationException( "Unable to authenticate user: " + response );
			}
			else
				throw new ApplicationException( "Unable to authenticate user: " + response );
		}

		//Reset the current group action attributes
		protected void ResetGroup()
		{
			// -1 and an empty group name mean no group is selected, which makes RetrieveMessage
			// throw.
			firstMessage = -1;
			lastMessage = -1;
			estimatedMessageCount = -1;
			currentGroup = "";
		}

		string currentGroup;
		int firstMessage;
		int lastMessage;
		int estimatedMessageCount;
		//Selects a group on the server and gets information about it (first and last messages and an estimated total messages)
		public int SelectGroup( string group, out int firstMessage, out int lastMessage )
		{
			SelectGroup( group );
			firstMessage = this.firstMessage;
			lastMessage = this.lastMessage;
			return estimatedMessageCount;
		}
		/// <summary>
		/// Sends GROUP and records the count, first and last numbers from a reply like "211 1234
		/// 3000 4233 name".
		/// </summary>
		public void SelectGroup( string group )
		{
			NetworkStream ns = connection.GetStream();
			StreamReader sr = new StreamReader( ns );
			StreamWriter sw = new StreamWriter( ns );
			sw.AutoFlush = true;

			//send the group command
			sw.WriteLine( "GROUP " + group );

			//check response
			string response = sr.ReadLine();
			if( response.StartsWith( "211" ) )
			{
				//response was good, now split it up into pieces delimited by spaces
				//from those pieces, get the number of messages, the first message and the last message
				string[] pieces;
				try
				{
					pieces = response.Split( new char[] { ' ' } );
					// A missing field raises IndexOutOfRangeException and a non-number raises
					// FormatException; neither is wrapped.
					estimatedMessageCount = Convert.ToInt32( pieces[1] );
					firstMessage = Convert.ToInt32( pieces[2] );
					lastMessage = Convert.ToInt32( pieces[3] );
					currentGroup = group;
				}
				catch( System.OverflowException e )
				{
					throw new ApplicationException( String.Format( "Error retrieving group information; response: {0}", response ), e );
				}
			}
			else
			{
				//something was bad, forget the current group
				ResetGroup();
				if( response.StartsWith( "411" ) )
					throw new ApplicationException( "No such group found on NNTP server" );
				else
					throw new ApplicationException( "Unexpected response from NNTP server. Expected: 211, Received: " + response );
			}
		}

		volatile bool abortDownloadGroups = false;

		public delegate void GroupProgress( int numGroups );

		/// <summary>
		/// Returns the group names from LIST, or null if AbortDownloadGroups was called from
		/// another thread during the read.
		/// </summary>
		public ArrayList GetNewsgroups( GroupProgress progress )
		{
			abortDownloadGroups = false;

			ArrayList groups = new ArrayList();

			NetworkStream ns = connection.GetStream();
			StreamReader sr = new StreamReader( ns );
			StreamWriter sw = new StreamWriter( ns );
			sw.AutoFlush = true;

			//send the command
			sw.WriteLine( "LIST" );

			//check response
			string response = sr.ReadLine();

			int numGroups = 0;

			if( response.StartsWith( "215" ) )
			{
				//List returns a list of groups, each line being the name of the group followed by the group
				//information as a space delimited list
				bool fin = false;
				while( ! fin )
				{
					// The abort flag is only checked between lines, so a blocked read is not
					// interrupted.
					if( abortDownloadGroups )
						return null;

					response = sr.ReadLine();
					if( response.Trim().Length == 0 )
					{
						//skip the empty stuff
						continue;
					}
					// A lone "." ends the list, even if it has surrounding whitespace.
					if( response.StartsWith( "." ) && response.Trim().Length == 1 )
					{
						//finished
						fin = true;
					}
					else
					{
						//read the group name
						numGroups++;
						// Throws if a line holds no space, because IndexOf then returns -1.
						string name = response.Substring( 0, response.IndexOf( ' ' ) );
						groups.Add( name );

						// With 250 groups the callback runs at 100 and 200 only, never with the
						// final count.
						if( ( numGroups % 100 ) == 0 && progress != null ) //call the callback every 100 groups...
						{
							progress( numGroups );
						}
					}
				}
				return groups;
			}
			else
			{
				throw new ApplicationException( "Unexpected response from NNTP server. Expected 215, received: " + response );
			}
		}

		//Downloads an article from the current group and returns information to the client
		public string DownloadArticle( string articleID )
		{
			return RetrieveMessage( "ARTICLE " + articleID, "220" );
		}
		public byte[] DownloadArticleBinary( string articleID )
		{
			return RetrieveMessageBinary( "ARTICLE " + articleID, "220" );
		}

		//Performs the actual work of retrieving messages from the current group
		protected string RetrieveMessage( string retrieveCommand, string expectedResponse )
		{
			if( currentGroup.Length == 0 )
				throw new ApplicationException( "No group has been selected!" );

			NetworkStream ns = connection.GetStream();
			// ISO-8859-1 maps each byte to one char, so 8-bit article bytes reach the caller
			// unchanged.
			StreamReader sr = new StreamReader( ns, Encoding.GetEncoding( "iso-8859-1" ) );
			StreamWriter sw = new StreamWriter( ns );
			sw.AutoFlush = true;

			//send the retrieve command
			sw.WriteLine( retrieveCommand );

			string response = sr.ReadLine();
			if( response.StartsWith( expectedResponse ) )
			{
				//message finished?
				bool finished = false;

				//keep track of the number of lines downloaded
				int numLinesDownloaded = 0;
				StringBuilder sb = new StringBuilder();

				do
				{
					//read a line
					string line = sr.ReadLine();

					// The terminator is the line ".", and a line that starts with ".." loses its
					// first dot, as dot-stuffing requires.
					if( line == "." )
						finished = true;
					else
					{
						if( line.StartsWith( ".." ) )
							line = line.Remove( 0, 1 );

						//Read a line of the message
						numLinesDownloaded++;
						sb.Append( line );
						sb.Append( "\r\n" );
					}
				} while( ! finished );

				return sb.ToString();
			}
			else
				throw new ApplicationException( "Unexpected response: " + response );
		}

		/// <summary>
		/// Finds the next CRLF from pos up to len and returns the text before it; lineEnd is the LF
		/// index and pos moves past it. Returns null if no full line is buffered.
		/// </summary>
		string GetTextLineFromBuf( byte[] buf, ref int pos, int len, out int lineStart, out int lineEnd )
		{
			lineStart = pos;
			lineEnd = -1;

			byte c;
			bool foundCRLF = false;
			int i = 0;
			for( i = pos; i < len; i++ )
			{
				c = buf[ i ];
				if( c == 13 ) //CR
				{
					// A CR at the last buffered byte is not taken as an end of line until more
					// bytes arrive.
					if( i + 1 < len )
					{
						if( buf[ i + 1 ] == 10 ) //LF
						{
							foundCRLF = true;
							break;
						}
					}
				}
			}
			if( foundCRLF ) //found end of line?
			{
				string ret = Encoding.GetEncoding( "iso-8859-1" ).GetString( buf, pos, i - pos );
				lineEnd = i + 1;
				pos = i + 2;
				return ret;
			}
			return null;
		}

		/// <summary>
		/// buf[0..bufPos) holds unread bytes and parsePos marks where the last line ended. Consumed
		/// bytes are moved to the front before each read, so returned line offsets are valid only
		/// until the next call.
		/// </summary>
		protected string ReadLineFromStream( Stream s, ref byte[] buf, ref int bufPos, int len, ref int parsePos, out int lineStart, out int lineEnd )
		{
			lineStart = -1;
			lineEnd = -1;

			while( true )
			{
				//do we have to move the remaining data?
				if( parsePos > 0 )
				{
					Array.Copy( buf, parsePos, buf, 0, bufPos - parsePos );
					bufPos = bufPos - parsePos;
					parsePos = 0;
				}

				//try to get a line
				string line = this.GetTextLineFromBuf( buf, ref parsePos, bufPos, out lineStart, out lineEnd );

				if( line != null )
				{
					//got one!
					return line;
				}

				// a line longer than the buffer: the buffer grows to hold it
				if( bufPos == len )
				{
					len *= 2;
					Array.Resize( ref buf, len );
				}

				int bytesRead = s.Read( buf, bufPos, len - bufPos );
				if( bytesRead <= 0 ) //eof?
				{
					return null;
				}
				bufPos = bufPos + bytesRead;
			}
		}

		/// <summary>
		/// Returns the raw article bytes with CRLFs kept, so that binary or 8-bit content survives
		/// MIME parsing.
		/// </summary>
		protected byte[] RetrieveMessageBinary( string retrieveCommand, string expectedResponse )
		{
			if( currentGroup.Length == 0 )
				throw new ApplicationException( "No group has been selected!" );

			NetworkStream ns = connection.GetStream();
			StreamWriter sw = new StreamWriter( ns );
			sw.AutoFlush = true;

			//send the retrieve command
			sw.WriteLine( retrieveCommand );

			//Message builder
			Elnovik.Mime.ByteStringBuilder mbuilder = new Elnovik.Mime.ByteStringBuilder();

			//parsin objects
			byte[] buf = new byte [ 4192 ];
			int bufPos = 0;
			int parsePos = 0;

			int bufEnd;
			int bufStart;

			// The same buffer and positions carry over into the loop, because bytes after the
			// status line may already be buffered.
			string response = this.ReadLineFromStream( ns, ref buf, ref bufPos, buf.Length, ref parsePos, out bufStart, out bufEnd );

			if( response.StartsWith( expectedResponse ) )
			{
				//message finished?
				bool finished = false;

				StringBuilder sb = new StringBuilder();

				do
				{
					int lineStart, lineEnd;
					//read a line
					string line = this.ReadLineFromStream( ns, ref buf, ref bufPos, buf.Length, ref parsePos, out lineStart, out lineEnd );

					if( line == "." )
						finished = true;
					else
					{
						if( line.StartsWith( ".." ) )
						{
							// Skipping the first dot shortens the span by one, so the slice still
							// ends on the LF: lineEnd - (lineStart + 1) + 1.
							mbuilder.Append( buf, lineStart + 1, lineEnd - lineStart );
						}
						else
						{
							// lineEnd is the LF index, so +1 keeps the CRLF on each line.
							mbuilder.Append( buf, lineStart, lineEnd - lineStart + 1 );
						}
					}
				} while( ! finished );

				return mbuilder.ToByteString().ToByteArray();
			}
			else
				throw new ApplicationException( "Unexpected response: " + response );
		}

		public void AbortDownloadGroups()
		{
			abortDownloadGroups = true;
		}

		/// <summary>
		/// The finalizer still closes the socket when the caller never disconnected.
		/// </summary>
		~NNTP()
		{
			if( connected )
				Disconnect();
		}
	}
}
