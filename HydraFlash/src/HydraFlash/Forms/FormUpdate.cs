/*
 * Writes a firmware file to the device and reports progress as it goes. The Update button reads
 * the chosen file, locks the dialog and starts Hardware.UpdateAsync. The progress event then
 * updates the label and bar, and the completed event unlocks the dialog. Handlers are attached to
 * Hardware's events in the constructor and detached when the form closes. The updating flag links
 * these steps: while it is set, closing is refused.
 */
using System;
using System.IO;
using System.Windows.Forms;

using DRAVERIX.Hardware;

namespace HydraFlash.Forms
{
    internal class FormUpdate : Form
    {
        #region Class variables

        // Indexed by DeviceUpdateState.
        private static readonly string[] stateText = { "Entering boot mode", "Resetting cipher", "Erasing", "Writing", "Running application" };

        /// <summary>
        /// Set when an update starts and cleared only by the completed handler, and FormClosing
        /// reads it.
        /// </summary>
        private bool updating;

        #endregion
        #region Designer variables

        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button buttonUpdate;
        private System.Windows.Forms.Button buttonClose;

        #endregion

        public FormUpdate()
        {
            InitializeComponent();

            // Attached before any update can start, so no progress or completion event is missed.
            Hardware.UpdateProgress += new DeviceUpdateProgressChangedEventHandler(Hardware_UpdateProgress);
            Hardware.UpdateCompleted += new DeviceOperationCompletedEventHandler(Hardware_UpdateCompleted);
        }

        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Open Firmware File...";
                dialog.Filter = "Firmware Files (*.bin)|*.bin|All Files|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The file is read before any state changes, so if reading fails the dialog is
                    // left as it was.
                    byte[] data = File.ReadAllBytes(dialog.FileName);

                    this.updating = true;
                    this.buttonUpdate.Enabled = false;
                    this.buttonClose.Enabled = false;
                    this.labelStatus.Text = "Warning! Do not disconnect the Hydra Chip during the update.";
                    // This call returns before the write finishes, and the outcome arrives only
                    // through the two handlers below.
                    Hardware.UpdateAsync(data);
                }
            }
        }

        private void Hardware_UpdateProgress(object sender, DeviceUpdateProgressChangedEventArgs e)
        {
            // The state is cast to int to index stateText, so the enum order must match its five
            // entries. For example, index 3 at 40 gives "Writing...   (40% Complete)".
            // ProgressPercent also sets the bar, whose range is the default 0 to 100.
            this.labelStatus.Text = string.Format("{0}...   ({1}% Complete)", stateText[(int)e.State], e.ProgressPercent);
            this.progressBar1.Value = e.ProgressPercent;
        }

        private void Hardware_UpdateCompleted(object sender, DeviceOperationCompletedEventArgs e)
        {
            this.updating = false;
            this.buttonClose.Enabled = true;
            if (e.Success)
            {
                this.labelStatus.Text = "The firmware was updated successfully.";
            }
            else
            {
                // Only a failure turns Update back on for a retry. After a success it stays
                // disabled.
                this.buttonUpdate.Enabled = true;
                this.labelStatus.Text = "The firmware update failed.\r\n\r\nDetails: " + e.Exception.Message;
            }
        }

        private void FormUpdate_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The dialog stays open until the update has completed.
            e.Cancel = this.updating;
        }

        private void FormUpdate_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Removing a new delegate for the same method detaches the one added in the
            // constructor. Without this, a closed form would go on receiving update events.
            Hardware.UpdateProgress -= new DeviceUpdateProgressChangedEventHandler(Hardware_UpdateProgress);
            Hardware.UpdateCompleted -= new DeviceOperationCompletedEventHandler(Hardware_UpdateCompleted);
        }

        #region Designer generated code

        private void InitializeComponent()
        {
            this.labelStatus = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.buttonUpdate = new System.Windows.Forms.Button();
            this.buttonClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelStatus
            // 
            this.labelStatus.Location = new System.Drawing.Point(12, 12);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(360, 56);
            this.labelStatus.TabIndex = 0;
            this.labelStatus.Text = "Select the firmware file to write to the Hydra Chip.";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 71);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(360, 23);
            this.progressBar1.TabIndex = 1;
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.Location = new System.Drawing.Point(216, 104);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(75, 23);
            this.buttonUpdate.TabIndex = 2;
            this.buttonUpdate.Text = "Update...";
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            // 
            // buttonClose
            // 
            this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonClose.Location = new System.Drawing.Point(297, 104);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(75, 23);
            this.buttonClose.TabIndex = 3;
            this.buttonClose.Text = "Close";
            // 
            // FormUpdate
            // 
            this.AcceptButton = this.buttonUpdate;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonClose;
            this.ClientSize = new System.Drawing.Size(384, 139);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.buttonUpdate);
            this.Controls.Add(this.buttonClose);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormUpdate";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Update Device Firmware";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormUpdate_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormUpdate_FormClosed);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
