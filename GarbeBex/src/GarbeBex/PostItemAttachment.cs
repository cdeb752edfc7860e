using System;

namespace GarbeBex
{
	/// <summary>
	/// One file to attach to a post: the full path of the downloaded temporary file and the name
	/// the attachment is shown under.
	/// </summary>
	public class PostItemAttachment
	{
		public string Filename;
		public string DisplayName;

		public PostItemAttachment(string filename, string displayName)
		{
			Filename = filename;
			DisplayName = displayName;
		}
	}
}
