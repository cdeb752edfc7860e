using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarbeBex.WizardBase {
	/// <summary>
	/// WizardForm can be used as a basis for buildng wizards
	/// </summary>
	public class WizardForm : GlobalizedForm  {
		/// <summary>
		/// An empty string from OnWizardNext or OnWizardBack moves to the adjacent page.
		/// NoPageChange (null) misses that case label and goes to the lookup by page name.
		/// </summary>
		public const string NextPage = "";
		public const string NoPageChange = null;

		protected System.Windows.Forms.Button btnWizardBack;
		protected System.Windows.Forms.Button btnWizardNext;
		protected System.Windows.Forms.Button btnWizardCancel;
		protected System.Windows.Forms.Button btnWizardFinish;
		protected GroupBox separator;

		/// <summary>
		/// This array will hold all of the pages for this wizard
		/// </summary>
		private System.Collections.ArrayList pages=new System.Collections.ArrayList();

		/// <summary>
		/// The index in the pages array of the WizardPage currently selected, or -1
		/// </summary>
		private int selectedIndex=-1;

		/// <summary>
		/// The name of the wizard page that were on before this one
		/// </summary>
		private string prevPageName = "";

		public WizardForm() {
			InitializeComponent();
			// Finish sits exactly over Next. SetWizardButtons only ever shows one of the two, so
			// they never overlap visibly.
			btnWizardFinish.Location = btnWizardNext.Location;
		}

		private void InitializeComponent() {
			this.btnWizardBack = new System.Windows.Forms.Button();
			this.btnWizardNext = new System.Windows.Forms.Button();
			this.btnWizardCancel = new System.Windows.Forms.Button();
			this.btnWizardFinish = new System.Windows.Forms.Button();
			this.separator = new System.Windows.Forms.GroupBox();
			this.SuspendLayout();
			// 
			// btnWizardBack
			// 
			this.btnWizardBack.Location = new System.Drawing.Point(155, 327);
			this.btnWizardBack.Name = "btnWizardBack";
			this.btnWizardBack.Size = new System.Drawing.Size(108, 23);
			this.btnWizardBack.TabIndex = 8;
			this.btnWizardBack.Text = "[btnWizardBack]";
			this.btnWizardBack.Click += new System.EventHandler(this.OnClickBack);
			// 
			// btnWizardNext
			// 
			this.btnWizardNext.Location = new System.Drawing.Point(264, 327);
			this.btnWizardNext.Name = "btnWizardNext";
			this.btnWizardNext.Size = new System.Drawing.Size(113, 23);
			this.btnWizardNext.TabIndex = 9;
			this.btnWizardNext.Text = "[btnWizardNext]";
			this.btnWizardNext.Click += new System.EventHandler(this.OnClickNext);
			// 
			// btnWizardCancel
			// 
			this.btnWizardCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnWizardCancel.Location = new System.Drawing.Point(384, 327);
			this.btnWizardCancel.Name = "btnWizardCancel";
			this.btnWizardCancel.Size = new System.Drawing.Size(108, 23);
			this.btnWizardCancel.TabIndex = 11;
			this.btnWizardCancel.Text = "[btnWizardCancel]";
			this.btnWizardCancel.Click += new System.EventHandler(this.OnClickCancel);
			// 
			// btnWizardFinish
			// 
			this.btnWizardFinish.Location = new System.Drawing.Point(10, 327);
			this.btnWizardFinish.Name = "btnWizardFinish";
			this.btnWizardFinish.Size = new System.Drawing.Size(110, 23);
			this.btnWizardFinish.TabIndex = 10;
			this.btnWizardFinish.Text = "[btnWizardFinish]";
			this.btnWizardFinish.Visible = false;
			this.btnWizardFinish.Click += new System.EventHandler(this.OnClickFinish);
			// 
			// separator
			// 
			this.separator.Location = new System.Drawing.Point(0, 313);
			this.separator.Name = "separator";
			this.separator.Size = new System.Drawing.Size(499, 2);
			this.separator.TabIndex = 7;
			this.separator.TabStop = false;
			// 
			// WizardForm
			// 
			this.AcceptButton = this.btnWizardNext;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnWizardCancel;
			this.ClientSize = new System.Drawing.Size(497, 360);
			this.Controls.AddRange(new Control[] {
														 this.btnWizardBack,
														 this.btnWizardNext,
														 this.btnWizardCancel,
														 this.btnWizardFinish,
														 this.separator});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WizardForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Either page can veto the switch: the current page through OnKillActive, the new one
		/// through OnSetActive. selectedIndex and visibility change only after both agree.
		/// </summary>
		private void ActivatePage(int newIndex) {

			if ((newIndex<0)||(newIndex>=pages.Count))
				throw new ArgumentOutOfRangeException();

			WizardPage curPage=null;

			if (this.selectedIndex!=-1) {
				curPage=(WizardPage)pages[this.selectedIndex];
				if (!curPage.OnKillActive())
					return;		
				// This is recorded before the new page is asked, so it changes even if OnSetActive
				// then refuses.
				prevPageName = curPage.Name;
			}

			WizardPage newPage=(WizardPage)pages[newIndex];	
			if (!newPage.OnSetActive()) 
				return;
		
			//after the call to OnSetActive, make the new page active
			this.selectedIndex = newIndex;

			//move the current page away
			if (curPage!=null)
				curPage.Visible = false;

			//make this page active
			newPage.Visible = true;
			newPage.Focus();
		}															
		
		/// <summary>
		/// Delegate to handle the 'Back' button being clicked. Figures out where to go next based on
		/// OnWizardBack implementation
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnClickBack(object sender,EventArgs e) {
			if (selectedIndex!=-1) {
				// Back at the first page with NextPage does nothing. A name that matches no page
				// also leaves the wizard where it is.
				string weNextWantToGoTo = ((WizardPage)pages[selectedIndex]).OnWizardBack();
				switch ( weNextWantToGoTo ) {
					case NextPage:
						if ((selectedIndex-1)>=0)
							ActivatePage(selectedIndex-1);
						break;
					default:
						// Every page whose Name matches is activated in turn, so page names should
						// be unique.
						foreach ( WizardPage aPage in pages ) {
							if ( aPage.Name == weNextWantToGoTo )
								ActivatePage(pages.IndexOf(aPage));
						}
						break;
				}
			}
		}

		/// <summary>
		/// Delegate to handle the 'Cancel' button being clicked
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnClickCancel(object sender,EventArgs e) {
			// Setting None keeps the dialog open even though the button's own DialogResult is
			// Cancel.
			if (this.OnWizardCancel())
				this.DialogResult=DialogResult.Cancel;
			else
				this.DialogResult=DialogResult.None;
		}

		/// <summary>
		/// Delegate to handle the 'Finish' button being clicked
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnClickFinish(object sender,EventArgs e) {
			if (selectedIndex!=-1) {
				WizardPage  current = ((WizardPage)pages[selectedIndex]);
				// OnKillActive runs only when OnWizardFinish returns true. The dialog closes with
				// OK only if both agree.
				if (current.OnWizardFinish() && current.OnKillActive())
					this.DialogResult = DialogResult.OK;
			}
		}

		/// <summary>
		/// Delegate to handle the 'Next' button being clicked. Figures out where to go next based on
		/// OnWizardNext implementation.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void OnClickNext(object sender,EventArgs e) {
			if (selectedIndex!=-1) {
				var weNextWantToGoTo = ((WizardPage)pages[selectedIndex]).OnWizardNext();
				switch ( weNextWantToGoTo ) {
					case NextPage:
						if ( (selectedIndex+1) < pages.Count)
							ActivatePage(selectedIndex+1);
						break;
					default:
						foreach ( WizardPage aPage in pages ) {
							if ( aPage.Name == weNextWantToGoTo )
								ActivatePage(pages.IndexOf(aPage));
						}
						break;
				}
			}
		}

		/// <summary>
		/// Called when a controls is added to the form. We keep track of the pages here.
		/// </summary>
		/// <param name="e"></param>
		protected override void OnControlAdded(ControlEventArgs e) {
			base.OnControlAdded(e);
			
			// Pages are kept in the order they are added to Controls, and that order is the
			// Next/Back sequence. Each page fills the form width down to the separator at y=313.
			WizardPage page = e.Control as WizardPage;
			if (page!=null) {
				page.Visible = false;
				page.Location = new Point(0, 0);
				page.Size = new Size(Width, separator.Location.Y);
				pages.Add(page);
				// The first page is not shown yet: selectedIndex stays -1 until OnLoad activates
				// page 0, so no page is left then.
			}
		}


		/// <summary>
		/// Called when the form is loaded - does the page initilization
		/// </summary>
		/// <param name="e"></param>
		protected override void OnLoad(EventArgs e) {
			// The base call localizes all control text and raises Load before the first page is
			// activated.
			base.OnLoad(e);
			// With no pages, nothing is shown and every navigation button does nothing.
			if (pages.Count>0)
				this.ActivatePage(0);
		}

		/// <summary>
		/// Called when the user selects 'cancel' from the wizard, before Cancel
		/// is returned to the caller
		/// </summary>
		/// <returns></returns>
		protected virtual bool OnWizardCancel() {
			return true;
		}

		/// <summary>
		/// Call this to set the text of the 'finish' button
		/// </summary>
		/// <param name="text"></param>
		public void SetFinishText(string text) {
            this.btnWizardFinish.Text = text;
		}

		/// <summary>
		/// Call this to set the current page
		/// </summary>
		/// <param name="pageName"></param>
		public void ActivatePage(string pageName) {
			foreach ( WizardPage aPage in pages ) {
				if ( aPage.Name == pageName )
					ActivatePage(pages.IndexOf(aPage));
			}
		}

		/// <summary>
		/// Call this to set the state of all the wizard buttons. Note that buttons that are not
		/// enabled will appear grey
		/// </summary>
		/// <param name="flags"></param>
		public void SetWizardButtons(WizardButton flags) {
			// Example: Back|Finish enables Back, hides Next and shows an enabled Finish.
			// DisabledFinish alone shows Finish greyed out, with Next hidden and disabled.
			btnWizardBack.Enabled = (flags & WizardButton.Back) == WizardButton.Back;
			btnWizardNext.Enabled = (flags & WizardButton.Next) == WizardButton.Next;
			btnWizardNext.Visible = ((flags & WizardButton.Finish) ==0)
				&& ((flags & WizardButton.DisabledFinish) ==0);
			btnWizardFinish.Enabled = ((flags & WizardButton.DisabledFinish) == 0);
			btnWizardFinish.Visible = ((flags & WizardButton.Finish) == WizardButton.Finish)
				|| ((flags & WizardButton.DisabledFinish) == WizardButton.DisabledFinish);
			btnWizardCancel.Enabled = ((flags & WizardButton.DisabledCancel) == 0);
			// Enter triggers whichever of Finish or Next is currently shown.
			this.AcceptButton = btnWizardFinish.Visible ? btnWizardFinish : btnWizardNext;
		}

		/// <summary>
		/// Returns the name of the page left most recently, or "" before any page has been left.
		/// </summary>
		public string GetPreviousPageName() {
			return prevPageName;
		}
	}
}
