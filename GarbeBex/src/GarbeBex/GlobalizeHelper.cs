/*
 * Fetches localized text for one class through StringResourceTable and shows message boxes with
 * it. Control text keys are the class name, "." and the control name, while other strings use "_"
 * and the string name; each key is tried under the class name, then each alternate name in order,
 * then "_Generic". Every MsgBox overload logs the message with its string name and title before
 * showing it.
 */
using System;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Resources;


namespace GarbeBex
{
	public class GlobalizeHelper
	{
		private Type classType;
		/// <summary>
		/// Callers fill this through the getter, since there is no setter; when it is empty, only
		/// the class name and "_Generic" are tried.
		/// </summary>
		private StringCollection alternateResourceClassNames = new StringCollection();

		public GlobalizeHelper(Type classType)
		{
			this.classType = classType;
		}

		public StringCollection AlternateResourceClassNames { get { return this.alternateResourceClassNames; } }

		/// <summary>
		/// Type.Name has no namespace, so typeof(GarbeBex.FeedWizard.FWWelcomePage) gives keys
		/// starting with "FWWelcomePage".
		/// </summary>
		public string ResourceClassName { get { return this.classType.Name; } }

		public string _C(string controlName)
		{
			return this._C(controlName, this.ResourceClassName);
		}

		/// <summary>
		/// For control "label1" and class "FWWelcomePage" the keys tried are
		/// "FWWelcomePage.label1", each alternate plus ".label1", then "_Generic.label1"; null
		/// comes back if none is found or the resources failed to load.
		/// </summary>
		public string _C(string controlName, string className )
		{
			return StringResourceTable.Get(className, this.AlternateResourceClassNames, "." + controlName);
		}

		public DialogResult MsgBox(IWin32Window owner, string stringName, string title)
		{
			string str = this._S(stringName);
			GarbeBex.Util.Logger.Log(
				GarbeBex.Util.Logger.Level.INFO,
				"User Message ('{0}', '{1}'): " + str,
				stringName,
				title);
			return MessageBox.Show(owner, str, title);
		}

		public DialogResult MsgBox(IWin32Window owner, string stringName, string title, params object[] args)
		{
			string str = this._S(stringName, args);
			GarbeBex.Util.Logger.Log(
				GarbeBex.Util.Logger.Level.INFO,
				"User Message ('{0}', '{1}'): " + str,
				stringName,
				title);
			return MessageBox.Show(owner, str, title);
		}

		public DialogResult MsgBox(IWin32Window owner, MessageBoxIcon icon, string stringName, string title)
		{
			string str = this._S(stringName);
			GarbeBex.Util.Logger.Log(
				GarbeBex.Util.Logger.Level.INFO,
				"User Message ('{0}', '{1}'): " + str,
				stringName,
				title);
			return MessageBox.Show(owner, str, title, MessageBoxButtons.OK, icon);
		}

		public DialogResult MsgBox(IWin32Window owner, MessageBoxIcon icon, string stringName, string title, params object[] args)
		{
			string str = this._S(stringName, args);
			GarbeBex.Util.Logger.Level level = GarbeBex.Util.Logger.Level.INFO;
			// Only this overload picks the log level from the icon; the others always log at INFO,
			// whatever icon they show.
			if (icon == MessageBoxIcon.Error)
				level = GarbeBex.Util.Logger.Level.FATAL;
			else if (icon == MessageBoxIcon.Hand || icon == MessageBoxIcon.Stop)
				level = GarbeBex.Util.Logger.Level.ERROR;
			else if (icon == MessageBoxIcon.Warning || icon == MessageBoxIcon.Exclamation)
				level = GarbeBex.Util.Logger.Level.WARN;

			GarbeBex.Util.Logger.Log(
				level,
				"User Message ('{0}', '{1}'): " + str,
				stringName,
				title);
			return MessageBox.Show(owner, str, title, MessageBoxButtons.OK, icon);
		}

		public DialogResult MsgBox(IWin32Window owner, MessageBoxButtons buttons, MessageBoxIcon icon, string stringName, string title)
		{
			string str = this._S(stringName);
			GarbeBex.Util.Logger.Log(
				GarbeBex.Util.Logger.Level.INFO,
				"User Message ('{0}', '{1}'): " + str,
				stringName,
				title);
			return MessageBox.Show(owner, str, title, buttons, icon);
		}

		public DialogResult MsgBox(IWin32Window owner, MessageBoxButtons buttons, MessageBoxIcon icon, string stringName, string title, params object[] args)
		{
			string str = this._S(stringName, args);
			GarbeBex.Util.Logger.Log(
				GarbeBex.Util.Logger.Level.INFO,
				"User Message ('{0}', '{1}'): " + str,
				stringName,
				title);
			return MessageBox.Show(owner, str, title, buttons, icon);
		}

		public string _S(string stringName)
		{
			return StringResourceTable.Get(this.ResourceClassName, this.AlternateResourceClassNames, "_" + stringName);
		}

		public string _S(string stringName, params object[] args)
		{
			// Unlike the one-argument _S, a missing string yields "" rather than null, so the
			// MsgBox overloads that take args show empty text; a format of "{0} of {1}" with args
			// 2 and 5 gives "2 of 5".
			string stringFormat = this._S(stringName);
			if (stringFormat != null)
				return string.Format(stringFormat, args);
			return "";
		}
	}
}
