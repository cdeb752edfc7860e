using System;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

namespace GarbeBex
{
	/// <summary>
	/// This class provides a globalized base for an object. It simplifies
	/// accessing strings, MessageBoxes, controls, and more, both in a controlled
	/// and a non-controlled environment. Also, it provides MsgBox, which will
	/// bring up a MessageBox with your strings, and gives you the proper default
	/// behavior for your types. (For example, no icon gives you an exclamation icon
	/// on warning types...) NOTE: To use this class, you MUST use the special
	/// signatures available in all the classes in the ComponentSource sample.
	/// (They are basically used to hook a resx file into the object, so you can
	/// access the strings)
	/// </summary>
	/// 
	[ComVisible(true)]
	public class GlobalizedObject
	{
		// Local class member variables
		private GlobalizeHelper helper;

		/// <summary>
		/// The default constructor and only constructor for the GlobalizedObject base class
		/// </summary>
		public GlobalizedObject() : base() 
		{
			// Create the helper...
			helper = new GlobalizeHelper(this.GetType());
		}

		// Helper properties
		/// <summary>
		/// Access to the list of alternate resource class names
		/// </summary>
		public StringCollection AlternateResourceClassNames 
		{
			// The helper was built from this.GetType(), so a derived class reads its own resources
			// rather than those of GlobalizedObject.
			get { return helper.AlternateResourceClassNames; }
		}

		/// <summary>
		/// Access to the current resource class name
		/// </summary>
		public string ResourceClassName
		{
			get { return helper.ResourceClassName; }
		}

		// MsgBox stuff...

		// Simple way to display a messagebox
		/// <summary>
		/// The simplest way of calling MsgBox. Just pass in a string and it will
		/// look it up, format it, then call MessageBox.Show for you. If the
		/// string is not found, it will assume the string passed in is literal.
		/// </summary>
		/// <param name="stringName">The string resource name or literal text to display</param>
		public DialogResult MsgBox(string stringName) 
		{
			// Every overload passes null as the first helper argument and the same literal
			// "GarbeBex" after the string name, so changing that text means editing each overload.
			return helper.MsgBox(null, stringName, "GarbeBex");
		}

		/// <summary>
		/// The simplest way of calling MsgBox. Just pass in a string and it will
		/// look it up, format it, then call MessageBox.Show for you. If the
		/// string is not found, it will assume the string passed in is literal.
		/// </summary>
		/// <param name="stringName">The string resource name or literal text to display</param>
		/// <param name="args">And arguments used by the string when formatting it</param>
		public DialogResult MsgBox(string stringName, params object[] args)
		{
			// A call with only a string name binds to the overload above, not this one. With one
			// or more extra values it binds here.
			return helper.MsgBox(null, stringName, "GarbeBex", args);
		}

		/// <summary>
		/// The simplest way of calling MsgBox. Just pass in a string and an image type and it will
		/// look it up, format it, then call MessageBox.Show for you. If the
		/// string is not found, it will assume the string passed in is literal. The image
		/// is provided to make the message more appropriate the the event, if desired.
		/// </summary>
		/// <param name="icon">An image for the dialog box</param>
		/// <param name="stringName">The string resource name or literal text to display</param>
		public DialogResult MsgBox(MessageBoxIcon icon, string stringName)
		{
			// The icon comes before the string name. An icon placed after it would instead bind to
			// the params overload of MsgBox(string, ...) and be passed as a format argument.
			return helper.MsgBox(null, icon, stringName, "GarbeBex");
		}

		/// <summary>
		/// The simplest way of calling MsgBox. Just pass in a string and an image type and it will
		/// look it up, format it, then call MessageBox.Show for you. If the
		/// string is not found, it will assume the string passed in is literal. The image
		/// is provided to make the message more appropriate the the event, if desired.
		/// </summary>
		/// <param name="icon">An image for the dialog box</param>
		/// <param name="stringName">The string resource name or literal text to display</param>
		/// <param name="args">And arguments used by the string when formatting it</param>
		public DialogResult MsgBox(MessageBoxIcon icon, string stringName, params object[] args)
		{
			return helper.MsgBox(null, icon, stringName, "GarbeBex", args);
		}

		/// <summary>
		/// The simplest way of calling MsgBox. Just pass in a string, a set of buttons, and the 
		/// an image type and it will look it up, format it, then call MessageBox.Show for you.
		/// If the string is not found, it will assume the string passed in is literal. The image
		/// is provided to make the message more appropriate the the event, if desired.
		/// </summary>
		/// <param name="buttons">One or more buttons for the dialog</param>
		/// <param name="icon">An image for the dialog box</param>
		/// <param name="stringName">The string resource name or literal text to display</param>
		public DialogResult MsgBox(MessageBoxButtons buttons, MessageBoxIcon icon, string stringName)
		{
			// Buttons come first, then the icon. Swapping them matches no overload and fails to
			// compile rather than silently rebinding.
			return helper.MsgBox(null, buttons, icon, stringName, "GarbeBex");
		}

		/// <summary>
		/// The simplest way of calling MsgBox. Just pass in a string, a set of buttons, and the 
		/// an image type and it will look it up, format it, then call MessageBox.Show for you.
		/// If the string is not found, it will assume the string passed in is literal. The image
		/// is provided to make the message more appropriate the the event, if desired.
		/// </summary>
		/// <param name="buttons">One or more buttons for the dialog</param>
		/// <param name="icon">An image for the dialog box</param>
		/// <param name="stringName">The string resource name or literal text to display</param>
		/// <param name="args">And arguments used by the string when formatting it</param>
		public DialogResult MsgBox(MessageBoxButtons buttons, MessageBoxIcon icon, string stringName, params object[] args)
		{
			return helper.MsgBox(null, buttons, icon, stringName, "GarbeBex", args);
		}

		// Unformatted string gets...
		/// <summary>
		/// Retrieve an unformatted string from the resx file. Returns "<StringName Not Found>" if the string could not be found
		/// </summary>
		/// <param name="stringName">The name of the string to look for</param>
		/// <returns>The unformatted string retrieved from the resource file</returns>
		public string _S(string stringName) 
		{
			return helper._S(stringName);
		}
        
		/// <summary>
		/// Retrieve a formatted string from the resx file. Returns "<StringName Not Found>", ignoring the replacement parameters, 
		/// if the string could not be found
		/// </summary>
		/// <param name="stringName">The name of the string to look for</param>
		/// <param name="args">And arguments used by the string when formatting it</param>
		/// <returns>The formatted string retrieved from the resource file</returns>
		public string _S(string stringName, params object[] args)
		{
			// Passing a single null for args hands the helper a null array rather than an array
			// holding null. Wrap it as new object[] { null } to format with a null value.
			return helper._S(stringName, args);
		}

		// Allow use without instance....
		/// <summary>
		/// Retrieve an unformatted string from a resx file with no reference to an object instance
		/// </summary>
		/// <param name="objectType">The type of the objects whose resources should be fetched</param>
		/// <param name="stringName">The name of the string to look for</param>
		/// <returns>The unformatted string retrieved from the resource file</returns>
		public static string _S(Type objectType, string stringName) 
		{
			// Builds a new helper on every call, while the instance overloads reuse the one
			// created in the constructor, so repeated lookups here repeat that construction.
			return new GlobalizeHelper(objectType)._S(stringName);
		}

		/// <summary>
		/// Retrieve a formatted string from a resx file with no reference to an object instance
		/// </summary>
		/// <param name="objectType">The type of the objects whose resources should be fetched</param>
		/// <param name="stringName">The name of the string to look for</param>
		/// <param name="args">And arguments used by the string when formatting it</param>
		/// <returns>The unformatted string retrieved from the resource file</returns>
		public static string _S(Type objectType, string stringName, params object[] args)
		{
			// As with the instance form, one null argument arrives as a null args array.
			return new GlobalizeHelper(objectType)._S(stringName, args);
		}
	}
}
