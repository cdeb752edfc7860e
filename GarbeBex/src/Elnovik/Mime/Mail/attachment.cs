using Elnovik.Mime;

namespace Elnovik.Mime.Mail
{
	/// <summary>
	/// A part of a message kept apart from the memo text: a file, or the body in
	/// another format (text/html). FileName is empty when the part names no file.
	/// </summary>
	public class Attachment 
	{
		public Attachment() 
		{
			mFileName	= "";
			mContent	= new ByteString(new byte[0]);
			mType		= "application";
			mSubtype	= "octet-stream";
		}

		public string FileName {
			get {
				return mFileName;
			}
			set {
				mFileName = value;
			}
		}

		/// <summary>
		/// The decoded content; for a text part, ToString() decodes it with the part's charset.
		/// </summary>
		public ByteString Content {
			get {
				return mContent;
			}
			set {
				mContent = value;
			}
		}

		/// <summary>
		/// Media type in lower case, e.g. "text".
		/// </summary>
		public string Type {
			get {
				return mType;
			}
			internal set {
				mType = value;
			}
		}

		/// <summary>
		/// Media subtype in lower case, e.g. "html".
		/// </summary>
		public string Subtype {
			get {
				return mSubtype;
			}
			internal set {
				mSubtype = value;
			}
		}

		private string		mFileName;
		private ByteString	mContent;
		private string		mType;
		private string		mSubtype;
	}
}
