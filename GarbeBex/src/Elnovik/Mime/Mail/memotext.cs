namespace Elnovik.Mime.Mail
{
	/// <summary>
	/// The plain text of a message.
	/// </summary>
	public class MemoText 
	{
		internal MemoText(string value) 
		{
			mValue = value;
		}

		public string Value {
			get {
				return mValue;
			}
		}

		private string mValue;
	}
}
