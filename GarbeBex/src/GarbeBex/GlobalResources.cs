/*
 * A user control that replaces its own Text and every child control's Text with resource strings
 * when it loads. It does this through a GlobalizeHelper made for the concrete type. Each lookup
 * passes a control name and a class name to _C, and the class name defaults to ResourceClassName.
 * A null result leaves the designed text in place. The object overloads set Text by reflection and
 * turn any failure into a debug message. MsgBox and _S forward to the helper, and message boxes
 * take the parent form's title as their caption.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace GarbeBex
{
	/// <summary>
	/// GlobalizedUserControl is an abstract class that provides for easier localization of 
	/// User Controls.
	/// GlobalizedUserControl is smart about looking for a set of resources among all the ancenstors
	/// of the class
	/// </summary>
	public class GlobalizedUserControl : System.Windows.Forms.UserControl
	{
		GlobalizeHelper helper;
		
		public GlobalizedUserControl()
		{
			// GetType() returns the derived class, so lookups are keyed by the actual subclass.
			helper = new GlobalizeHelper(GetType());
		}

		public StringCollection AlternateResourceClassNames
		{
			get
			{
				return helper.AlternateResourceClassNames;
			}
		}

		public string ResourceClassName
		{
			get
			{
				return helper.ResourceClassName;
			}
		}

		public string _C(string controlName)
		{
			return helper._C(controlName);
		}
		public string _C(string controlName, string className)
		{
			return helper._C(controlName, className);
		}

		public void GlobalizeControl(Control ctrl)
		{
			GlobalizeControl(ctrl, ctrl.Name);
		}

		public void GlobalizeControl(Control ctrl, string controlName)
		{
			GlobalizeControl(ctrl, controlName, ResourceClassName);
		}

		public void GlobalizeControl(Control ctrl, string controlName, string className)
		{
			string text = _C(controlName, className);
			if (text != null)
			{
				ctrl.Text = text;
			}
		}

		public void GlobalizeControl(object obj)
		{
			try
			{
				// An object with no Name property, or a null Name, throws here. The failure is
				// only logged, and its text stays unchanged.
				GlobalizeControl(obj, obj.GetType().GetProperty("Name").GetValue(obj, null).ToString());
			}
			catch (Exception ex)
			{
                System.Diagnostics.Debug.WriteLine("Global resource could not be found: " + ex.Message );
            }
		}

		public void GlobalizeControl(object obj, string controlName)
		{
			GlobalizeControl(obj, controlName, ResourceClassName);
		}

		public void GlobalizeControl(object obj, string controlName, string className)
		{
			try
			{
				string text = _C(controlName, className);
				if (text != null)
				{
					// An object without a settable string Text property throws here. The catch
					// below only writes the failure to the debug output.
					obj.GetType().GetProperty("Text").SetValue(obj, text, null);
				}
			}
			catch (Exception ex)
			{
                System.Diagnostics.Debug.WriteLine("Global resource could not be found: " + ex.Message );
            }
		}

		public DialogResult MsgBox(string stringName)
		{
			// ParentForm is null until the control sits on a form, so MsgBox throws before then.
			return helper.MsgBox(this, stringName, ParentForm.Text);
		}
		public DialogResult MsgBox(string stringName, params object[] args)
		{
			return helper.MsgBox(this, stringName, ParentForm.Text, args);
		}
		public DialogResult MsgBox(MessageBoxIcon icon, string stringName)
		{
			return helper.MsgBox(this, icon, stringName, ParentForm.Text);
		}
		public DialogResult MsgBox(MessageBoxIcon icon, string stringName, params object[] args)
		{
			return helper.MsgBox(this, icon, stringName, ParentForm.Text, args);
		}
		public DialogResult MsgBox(MessageBoxButtons buttons, MessageBoxIcon icon, string stringName)
		{
			return helper.MsgBox(this, buttons, icon, stringName, ParentForm.Text);
		}
		public DialogResult MsgBox(MessageBoxButtons buttons, MessageBoxIcon icon, string stringName, params object[] args)
		{
			return helper.MsgBox(this, buttons, icon, stringName, ParentForm.Text, args);
		}

		/// <summary>
		/// Make sure we localize any resources we find.  Recursively goes through all controls
		/// in the form and calls GlobalizeControl for any controls we find.
		/// </summary>
		/// <param name="e">Base event arguments.</param>
		protected override void OnLoad(EventArgs e)
		{
			// A "_Title" entry, when one is found, replaces the control's own Text.
			string formTitle = _C("_Title");
			if (formTitle != null)
				this.Text = formTitle;

			// This runs before base.OnLoad, so Load handlers already see the localized texts.
			ReplaceControlText(this.Controls); 

			base.OnLoad(e);
		}

		private void ReplaceControlText(ICollection controls)
		{
			// Localizes each control before its children (depth-first), using the Control overload
			// keyed by the control's Name.
			foreach(Control ctrl in controls)
			{
				GlobalizeControl(ctrl);
				ReplaceControlText(ctrl.Controls);
			}
		}

		public string _S(string stringName)
		{
			return helper._S(stringName);
		}

		public string _S(string stringName, params object[] args)
		{
			return helper._S(stringName, args);
		}
	}
}
