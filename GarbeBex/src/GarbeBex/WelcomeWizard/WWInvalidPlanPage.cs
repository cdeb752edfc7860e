/*
 * Asks the user to choose one of three sync modes (merge, replace local or replace online) and
 * stores the choice in the wizard's shared InternalData when Next is pressed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GarbeBex.Aggregator;
using GarbeBex.SyncWizard;
using GarbeBex.Util;
using GarbeBex.WizardBase;

namespace GarbeBex.WelcomeWizard
{
    public class WWInvalidPlanPage : WelcomeWizardIntPage
    {
        private System.Windows.Forms.RadioButton radMerge;
        private System.Windows.Forms.RadioButton radReplaceLocal;
        private System.Windows.Forms.RadioButton radReplaceOnline;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.ComponentModel.IContainer components = null;

        public WWInvalidPlanPage()
        {
            InitializeComponent();
        }
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.radMerge = new System.Windows.Forms.RadioButton();
            this.radReplaceLocal = new System.Windows.Forms.RadioButton();
            this.radReplaceOnline = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // titleLabel
            // 
            this.titleLabel.Text = "[titleLabel]";
            // 
            // subtitleLabel
            // 
            this.subtitleLabel.Text = "[subtitleLabel]";
            // 
            // radMerge
            // 
            this.radMerge.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.radMerge.Location = new System.Drawing.Point(48, 216);
            this.radMerge.Name = "radMerge";
            this.radMerge.Size = new System.Drawing.Size(408, 24);
            this.radMerge.TabIndex = 7;
            this.radMerge.Text = "[radMerge]";
            // 
            // radReplaceLocal
            // 
            this.radReplaceLocal.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.radReplaceLocal.Location = new System.Drawing.Point(48, 144);
            this.radReplaceLocal.Name = "radReplaceLocal";
            this.radReplaceLocal.Size = new System.Drawing.Size(416, 24);
            this.radReplaceLocal.TabIndex = 6;
            this.radReplaceLocal.Text = "[radReplaceLocal]";
            // 
            // radReplaceOnline
            // 
            this.radReplaceOnline.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.radReplaceOnline.Location = new System.Drawing.Point(48, 72);
            this.radReplaceOnline.Name = "radReplaceOnline";
            this.radReplaceOnline.Size = new System.Drawing.Size(328, 24);
            this.radReplaceOnline.TabIndex = 5;
            this.radReplaceOnline.Text = "[radReplaceOnline]";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(72, 104);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(400, 32);
            this.label1.TabIndex = 11;
            this.label1.Text = "[label1]";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(72, 176);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(400, 32);
            this.label2.TabIndex = 12;
            this.label2.Text = "[label2]";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(72, 248);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(400, 32);
            this.label3.TabIndex = 13;
            this.label3.Text = "[label3]";
            // 
            // WWInvalidPlanPage
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.label3,
            this.label2,
            this.label1,
            this.radMerge,
            this.radReplaceLocal,
            this.radReplaceOnline,
            this.headerPicture,
            this.subtitleLabel,
            this.titleLabel,
            this.headerSeparator,
            this.headerPanel});
            this.Name = "WWFileLocPage";
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Casts the owning wizard on every access. If the page is not hosted by a
        /// WelcomeWizardForm, the cast yields null and the property access throws a
        /// NullReferenceException.
        /// </summary>
        private WelcomeWizardInternalData InternalData
        {
            get { return (Wizard as WelcomeWizardForm).InternalData; }
        }

        protected internal override string OnWizardNext()
        {
            // The checks run in the order merge, replace-local, replace-online. No button checked
            // means the user has not chosen yet.
            if (radMerge.Checked)
                InternalData.Mode = SyncWizardMode.Merge;
            else if (radReplaceLocal.Checked)
                InternalData.Mode = SyncWizardMode.ReplaceLocal;
            else if (radReplaceOnline.Checked)
                InternalData.Mode = SyncWizardMode.ReplaceOnline;
            else
            {
                // Mode stays unchanged and null is returned, so no mode is recorded without a
                // selection.
                MsgBox(MessageBoxIcon.Error, "SelectSomething");
                return null;
            }

            Logger.Info("WWInvalidPlanPage: User Selected Mode {0}", InternalData.Mode);
            return "";
        }

    }
}
