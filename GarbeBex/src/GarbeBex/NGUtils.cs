using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace GarbeBex
{
	/// <summary>
	/// Paths, stored passwords and COM release for the whole add-in.
	/// </summary>
	public class NGUtils
	{
		// Stored passwords travel with the subscription list to the online account and to the
		// user's other machines, so the key is the same everywhere and equal text gives equal
		// ciphertext.
		private static readonly byte[] passwordKey = new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes("GarbeBex stored password"));
		private static readonly byte[] passwordIV = new byte[16];

		private NGUtils() {}

		/// <summary>
		/// Releases an Outlook object; objects that are no COM object have nothing to release.
		/// </summary>
		public static void ReleaseComObject(object o)
		{
			if (o != null && Marshal.IsComObject(o))
				Marshal.ReleaseComObject(o);
		}

		/// <summary>
		/// The per-user data folder, created when missing; ends with a separator.
		/// </summary>
		public static string GetUserAppDataPath()
		{
			string path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RAI"), "GarbeBex");
			Directory.CreateDirectory(path);
			return path + Path.DirectorySeparatorChar;
		}

		/// <summary>
		/// The folder of GarbeBex.dll; ends with a separator.
		/// </summary>
		public static string GetAssemblyDir()
		{
			return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
		}

		/// <summary>
		/// The folder of the stylesheets that render a post's body; ends with a separator.
		/// </summary>
		public static string GetRenderStylesheetDir()
		{
			return GetAssemblyDir() + "stylesheets" + Path.DirectorySeparatorChar;
		}

		public static string EncryptString(string text)
		{
			if (text == null || text.Length == 0)
				return "";
			using (Rijndael cipher = Rijndael.Create())
			using (ICryptoTransform encryptor = cipher.CreateEncryptor(passwordKey, passwordIV))
			{
				byte[] plain = Encoding.UTF8.GetBytes(text);
				return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
			}
		}

		public static string DecryptString(string encrypted)
		{
			if (encrypted == null || encrypted.Length == 0)
				return "";
			using (Rijndael cipher = Rijndael.Create())
			using (ICryptoTransform decryptor = cipher.CreateDecryptor(passwordKey, passwordIV))
			{
				byte[] data = Convert.FromBase64String(encrypted);
				return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
			}
		}

		/// <summary>
		/// The value of an HTTP Authorization header for Basic authentication.
		/// </summary>
		public static string GetBasicAuthString(string user, string password)
		{
			return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
		}
	}
}
