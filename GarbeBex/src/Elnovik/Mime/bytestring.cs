using System;
using System.Text;

namespace Elnovik.Mime
{
	/// <summary>
	/// An immutable run of bytes. Text goes in and out one byte per character (ISO-8859-1),
	/// unless the parser gave the bytes the charset of their MIME part.
	/// </summary>
	public class ByteString 
	{
		internal static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

		public ByteString(byte[] data) : this(data, null)
		{
		}

		public ByteString(string text) : this(Latin1.GetBytes(text), null)
		{
		}

		internal ByteString(byte[] data, Encoding encoding) 
		{
			mData		= data;
			mEncoding	= encoding;
		}

		public byte[] Data {
			get {
				return mData;
			}
		}

		public byte[] ToByteArray() 
		{
			return (byte[]) mData.Clone();
		}

		public override string ToString() 
		{
			return (mEncoding != null ? mEncoding : Latin1).GetString(mData);
		}

		private byte[]		mData;
		private Encoding	mEncoding;
	}
}
