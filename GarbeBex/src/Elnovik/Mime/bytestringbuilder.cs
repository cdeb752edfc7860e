using System;
using System.IO;

namespace Elnovik.Mime
{
	/// <summary>
	/// Collects bytes piece by piece into a ByteString.
	/// </summary>
	public class ByteStringBuilder 
	{
		public ByteStringBuilder() 
		{
			mBuffer = new MemoryStream();
		}

		public void Append(byte[] buf, int start, int count) 
		{
			mBuffer.Write(buf, start, count);
		}

		public ByteString ToByteString() 
		{
			return new ByteString(mBuffer.ToArray());
		}

		private MemoryStream mBuffer;
	}
}
