using System;
using System.Collections;
using System.Xml.Xsl;

namespace GarbeBex
{
	/// <summary>
	/// The compiled render stylesheets, one per path, shared by the retrieve threads. A path
	/// that does not load throws, so the caller can fall back to the default stylesheet.
	/// </summary>
	public class TransformCache
	{
		private static Hashtable transforms = new Hashtable();

		private TransformCache() {}

		public static XslTransform GetTransform(string path)
		{
			lock (transforms)
			{
				XslTransform transform = (XslTransform)transforms[path];
				if (transform == null)
				{
					transform = new XslTransform();
					transform.Load(path);
					transforms[path] = transform;
				}
				return transform;
			}
		}
	}
}
