/*
 * Keeps the single window in a static field: Show creates and places it, the Set methods change
 * its title, warning, message and bar, and Hide re-enables the owner, closes the window and clears
 * the field. Every setter does nothing while no window exists, so calls before Show or after Hide
 * are silently dropped.
 */
using System.Drawing;
using System.Windows.Forms;

namespace HydraFlash.Forms
{
    /// <summary>
    /// Progress window of the programming and reading operations; its owner is disabled while it is
    /// shown. Only one is shown at a time; its static methods act on it from the UI thread.
    /// </summary>
    internal class StatusDialog : Form
    {
        #region Class variables

        /// <summary>
        /// Null until Show and again after Hide; the static methods find the window only through
        /// this field.
        /// </summary>
        private static StatusDialog dialog;

        #endregion
        #region Designer variables

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelWarning;
        private System.Windows.Forms.Label labelMessage;
        private System.Windows.Forms.ProgressBar progressBar1;

        #endregion

        private StatusDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the window centred on its owner, without waiting for it.
        /// </summary>
        public static void Show(Form owner)
        {
            // A second Show while a window is open does nothing, even with another owner. A window
            // closed some other way is disposed, so the next Show replaces it.
            if (dialog == null || dialog.IsDisposed)
            {
                dialog = new StatusDialog();
                // StartPosition is Manual, so this Location is used. Example: owner Left 100,
                // Width 800 and a dialog Width 400 give x = 100 + (800 - 400) / 2 = 300. The
                // integer division rounds odd differences down.
                dialog.Location = new Point(owner.Left + (owner.Width - dialog.Width) / 2, owner.Top + (owner.Height - dialog.Height) / 2);
                ((Form)dialog).Show(owner);
                // The owner takes no input while the operation runs.
                owner.Enabled = false;
            }
        }

        public static void SetTitle(string title)
        {
            if (dialog != null)
                dialog.Text = title;
        }

        public static void SetWarning(string warning)
        {
            if (dialog != null)
                dialog.labelWarning.Text = warning;
        }

        public static void SetMessage(string message)
        {
            if (dialog != null)
                dialog.labelMessage.Text = message;
        }

        /// <summary>
        /// Minimum and Maximum keep their defaults of 0 and 100. A percent outside 0..100 makes the
        /// ProgressBar.Value setter throw ArgumentOutOfRangeException.
        /// </summary>
        public static void SetPercentProgress(int percent)
        {
            if (dialog != null)
                dialog.progressBar1.Value = percent;
        }

        public static new void Hide()
        {
            if (dialog != null)
            {
                // Owner is the form given to Show. It is re-enabled before Close so it can take
                // activation back as the dialog goes; a disabled owner cannot.
                dialog.Owner.Enabled = true;
                dialog.Close();
                // Clearing the field makes later setters no-ops and lets the next Show build a new
                // window.
                dialog = null;
            }
        }

        #region Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.labelWarning = new System.Windows.Forms.Label();
            this.labelMessage = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // labelWarning
            // 
            this.labelWarning.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelWarning.ForeColor = System.Drawing.Color.DarkRed;
            this.labelWarning.Location = new System.Drawing.Point(12, 9);
            this.labelWarning.Name = "labelWarning";
            this.labelWarning.Size = new System.Drawing.Size(376, 30);
            this.labelWarning.TabIndex = 0;
            // 
            // labelMessage
            // 
            this.labelMessage.Location = new System.Drawing.Point(12, 45);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new System.Drawing.Size(376, 16);
            this.labelMessage.TabIndex = 1;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 68);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(376, 23);
            this.progressBar1.TabIndex = 2;
            // 
            // StatusDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 103);
            this.ControlBox = false;
            this.Controls.Add(this.labelWarning);
            this.Controls.Add(this.labelMessage);
            this.Controls.Add(this.progressBar1);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "StatusDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.ResumeLayout(false);

        }

        #endregion
    }
}
