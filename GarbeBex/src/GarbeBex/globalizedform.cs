using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Specialized;
using GarbeBex.Util;

namespace GarbeBex
{
	/// <summary>
	/// A smart form which has a number of calls to translate and get child controls
    /// and get localized texts.
	/// </summary>
	public class GlobalizedForm : Form
	{
        /// <summary>
        /// Constructor.
        /// </summary>
		public GlobalizedForm()
		{
			// The helper is keyed on the runtime type, so a derived form gets its own resource
			// class by default.
			helper = new GlobalizeHelper(this.GetType());
		}

        /// <summary>
        /// Gets or sets the Title of this GlobalizedForm
        /// </summary>
        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
                // A null title is stored but leaves the caption unchanged.
                if (title != null)
                {
                    Text = title;
                }
            }
        }

        private string title;

		private GlobalizeHelper helper;

		#region Globalization methods and properties
        /// <summary>
        /// This gets the string collection of other resource files to examine as
        /// the first step of the Get localized string methods.
        /// </summary>
		public StringCollection AlternateResourceClassNames
		{
			get
			{
				return helper.AlternateResourceClassNames;
			}
		}

        /// <summary>
        /// This gets the default class name for the GlobalizedForm's ResourceManager.
        /// </summary>
		public string ResourceClassName
        {
            get { return helper.ResourceClassName; }
        }

        /// <summary>
        /// Gets the localized text for a specific control in this form by name, using the default resource class.
        /// </summary>
        /// <param name="controlName">The name of the control</param>
        /// <returns>The localized text for the control, or null</returns>
        public string _C(string controlName)
        {
            return helper._C(controlName);
        }

        /// <summary>
        /// Gets the localized text for a specific control in this form by name, using a particular class name of the resource manager.
        /// </summary>
        /// <param name="controlName">The name of the control</param>
        /// <param name="className">The resource class name to use</param>
        /// <returns>The localized text for the control, or null.</returns>
        public string _C(string controlName, string className)
        {
            return helper._C(controlName, className);
        }

        /// <summary>
        /// Gets a localized string by name.
        /// </summary>
        /// <param name="stringName">The name of the resource</param>
        /// <returns>The localized string</returns>
        public string _S(string stringName)
        {
            return helper._S(stringName);
        }

        /// <summary>
        /// Gets a formatted localized string by name.
        /// </summary>
        /// <param name="stringName">The name of the resource, without formatting</param>
        /// <param name="args">The format arguments</param>
        /// <returns>The formatted localized string</returns>
        public string _S(string stringName, params object[] args)
        {
            return helper._S(stringName, args);
        }

        /// <summary>
        /// Gets a localized string for a specific control, by name, using the default class name for the resource manager.
        /// </summary>
        /// <param name="ctrl">The control to localize</param>
        public void GlobalizeControl(Control ctrl)
        {
            GlobalizeControl(ctrl, ctrl.Name);
        }

        /// <summary>
        /// Gets a localized string for a specific control using an alternate name for the control, using the default class name for the resource manager.
        /// </summary>
        /// <param name="ctrl">The control to localize</param>
        /// <param name="controlName">The alternate control name for the * _C property </param>
        public void GlobalizeControl(Control ctrl, string controlName)
        {
            GlobalizeControl(ctrl, controlName, ResourceClassName);
        }
        
        /// <summary>
        /// Gets a localized string for a specfiic control using an alternate name and class name.
        /// </summary>
        /// <param name="ctrl">The control to localize</param>
        /// <param name="controlName">The name to use for getting the text from the resource manager</param>
        /// <param name="className">The class name of the resource manager to get text from</param>
        public void GlobalizeControl(Control ctrl, string controlName, string className)
        {
            string newText = _C(controlName, className);
            // A null lookup means no translation, and the designer text is kept.
            if (newText != null)
            {
                ctrl.Text = newText;
            }
        }

        /// <summary>
        /// Uses reflection to get the Name property of the given object and gets a localized string for it.
        /// </summary>
        /// <param name="obj">The object whose text to localize</param>
        public void GlobalizeControl(object obj)
        {
            // Used for non-control objects; any object without a Name property, or with a null
            // name, is silently skipped.
            try
            { 
                GlobalizeControl(obj, obj.GetType().GetProperty("Name").GetValue(obj, null).ToString());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gets the localized text for an object using the object's type for a class name.
        /// </summary>
        /// <param name="obj">The object whose text to localize</param>
        /// <param name="controlName">The alternate name to use to for the * _C property</param>
        public void GlobalizeControl(object obj, string controlName)
        {
            GlobalizeControl(obj, controlName, ResourceClassName);
        }

        
    
        /// <summary>
        /// Gets the localized text for an object using the object's type for a class name.
        /// </summary>
        /// <param name="obj">The object whose text to localize</param>
        /// <param name="controlName">The alternate name to use to for the * _C property</param>
        /// <param name="className">The alternate class name to use for getting the text.</param>
        public void GlobalizeControl(object obj, string controlName, string className)
        {
            // Lookup and reflection errors are swallowed, so a missing Text property never stops
            // globalization.
            try
            {
                string newText = _C(controlName, className);
                if (newText != null)
                {
                    obj.GetType().GetProperty("Text").SetValue(obj, newText, null);
                }
            }
            catch (Exception)
            {
            }
        }
		
        /// <summary>
        /// Reports an exception.
        /// </summary>
        /// <remarks>
        /// <p>This logs an exception message built from the exception's source.</p>
        /// <p>If GarbeBex is in debug mode the report will also display a message box.</p>
        /// </remarks>
        /// <param name="ex">The exception to report</param>
        public void ReportErrorIfDebug(Exception ex)
        {
            // The message is built from the "Exception" resource formatted with the exception's
            // source, not its message.
            string message = _S("Exception", ex.Source);
            Logger.Log(GarbeBex.Util.Logger.Level.ERROR, message, ex);

            // Logging always happens; the message box appears only in debug mode.
            if (ConfigInfo.DebugMode == true)
            {
                MessageBox.Show(this, message, "GarbeBex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows a localized message box.
        /// </summary>
        /// <param name="stringName">The name of the resource to display</param>
        /// <returns>DialogResult</returns>
        public DialogResult MsgBox(string stringName)
		{
			// The form's current caption is used as the message box title.
			return helper.MsgBox(this, stringName, Text);
		}

        /// <summary>
        /// Shows a formatted localized message box.
        /// </summary>
        /// <param name="stringName">The name of the resource to display, without formatting</param>
        /// <param name="args">The format arguments</param>
        /// <returns>DialogResult</returns>
        public DialogResult MsgBox(string stringName, params object[] args)
		{
			return helper.MsgBox(this, stringName, Text, args);
		}

        /// <summary>
        /// Shows a localized message box.
        /// </summary>
        /// <param name="icon">The icon type to display</param>
        /// <param name="stringName">The name of the resource to display</param>
        /// <returns>DialogResult</returns>
		public DialogResult MsgBox(MessageBoxIcon icon, string stringName)
		{
			return helper.MsgBox(this, icon, stringName, Text);
		}

        /// <summary>
        /// Shows a formatted localized message box.
        /// </summary>
        /// <param name="icon">The icon type to display</param>
        /// <param name="stringName">The name of the resource to display, without formatting</param>
        /// <param name="args">The format arguments</param>
        /// <returns>DialogResult</returns>
		public DialogResult MsgBox(MessageBoxIcon icon, string stringName, params object[] args)
		{
			return helper.MsgBox(this, icon, stringName, Text, args);
		}

        /// <summary>
        /// Shows a localized message box.
        /// </summary>
        /// <param name="buttons">The choice of buttons to display</param>
        /// <param name="icon">The icon type to display</param>
        /// <param name="stringName">The name of the resource to display</param>
        /// <returns>DialogResult</returns>
		public DialogResult MsgBox(MessageBoxButtons buttons, MessageBoxIcon icon, string stringName)
		{
			return helper.MsgBox(this, buttons, icon, stringName, Text);
		}

        /// <summary>
        /// Shows a formatted localized message box.
        /// </summary>
        /// <param name="buttons">The choice of buttons to display</param>
        /// <param name="icon">The icon type to display</param>
        /// <param name="stringName">The name of the resource to display, without formatting</param>
        /// <param name="args">The format arguments</param>
        /// <returns>DialogResult</returns>
		public DialogResult MsgBox(MessageBoxButtons buttons,MessageBoxIcon icon, string stringName, params object[] args)
		{
			return helper.MsgBox(this, buttons, icon, stringName, Text, args);
		}

        /// <summary>
        /// Enumerates form controls, replacing text where necessary.
        /// </summary>
        /// <param name="e">EventArgs</param>
        protected override void OnLoad(EventArgs e)
        {
            // The "_Title" resource replaces the caption at load, so a title set earlier is
            // overwritten when a translation exists.
            title = _C("_Title");
            if (title != null)
            {
                Text = title;
            }
            // Captions are replaced before the base OnLoad so Load handlers see translated text.
            ReplaceControlText(Controls);
            base.OnLoad(e);
        }

        /// <summary>
        /// Sets the control text from the globalization facility, recursively
        /// down the control graph.
        /// </summary>
        /// <param name="controls">The collection of controls to replace text for.</param>
        private void ReplaceControlText(System.Collections.ICollection controls)
        {
            // Every control is globalized, then its children, so nested containers are covered at
            // any depth.
            foreach (System.Windows.Forms.Control c in controls)
            {
                GlobalizeControl(c);
                ReplaceControlText(c.Controls);
            }
        }
		#endregion
	}
}
