/*
 * Lets the user pick one calibration from a tree. DisplayCalibrations must be called before the
 * dialog is shown. It adds each container as a top node with its calibrations as tagged children.
 * Selecting a node enables OK only for a calibration and records that calibration in
 * SelectedCalibration, which the caller reads after the dialog closes.
 */
using System;
using System.Windows.Forms;

namespace HydraFlash.Forms
{
    internal class FormSelectCalibration : Form
    {
        #region Designer variables

        private System.Windows.Forms.TreeView treeViewCalibrations;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;

        #endregion

        public FormSelectCalibration()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The calibration chosen, kept on selection: Mono's TreeView has no SelectedNode once the
        /// closed dialog's handle is gone
        /// </summary>
        public CalibrationInfo SelectedCalibration { get; private set; }

        /// <summary>
        /// Lists the licence's containers and their calibrations. A null licence (offline) leaves
        /// nothing to choose.
        /// </summary>
        public void DisplayCalibrations(LicenseFile license)
        {
            // Clearing first means a second call with another licence replaces the tree instead of
            // adding to it.
            this.treeViewCalibrations.Nodes.Clear();
            if (license == null)
            {
                // This message node has no Tag, so selecting it keeps OK disabled.
                this.treeViewCalibrations.Nodes.Add("No library calibrations while working offline");
                return;
            }

            foreach (CalibrationFileInfoContainer container in license.Containers)
            {
                // Expanded-only containers need a chip with the expanded library.
                if (container.ExpandedOnly && !globals.ShowExpanded)
                {
                    continue;
                }

                // A container with no calibrations still shows, as a node with no children.
                TreeNode node = this.treeViewCalibrations.Nodes.Add(container.Description.Trim());
                foreach (CalibrationInfo calibration in container)
                {
                    // The Tag holds the object itself, so a selection gives back the calibration
                    // directly instead of matching it by its text.
                    node.Nodes.Add(calibration.ToString()).Tag = calibration;
                }
            }
        }

        private void treeViewCalibrations_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Only calibration nodes carry a Tag, so a container can't be chosen.
            this.buttonOK.Enabled = e.Node.Tag is CalibrationInfo;
            // Choosing a container later disables OK but does not clear the property, so it still
            // holds the last calibration chosen.
            if (this.buttonOK.Enabled)
            {
                this.SelectedCalibration = (CalibrationInfo)e.Node.Tag;
            }
        }

        #region Designer generated code

        private void InitializeComponent()
        {
            this.treeViewCalibrations = new System.Windows.Forms.TreeView();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // treeViewCalibrations
            // 
            this.treeViewCalibrations.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.treeViewCalibrations.HideSelection = false;
            this.treeViewCalibrations.Location = new System.Drawing.Point(12, 12);
            this.treeViewCalibrations.Name = "treeViewCalibrations";
            this.treeViewCalibrations.Size = new System.Drawing.Size(460, 347);
            this.treeViewCalibrations.TabIndex = 0;
            this.treeViewCalibrations.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewCalibrations_AfterSelect);
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Enabled = false;
            this.buttonOK.Location = new System.Drawing.Point(316, 365);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "OK";
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(397, 365);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            // 
            // FormSelectCalibration
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(484, 400);
            this.Controls.Add(this.treeViewCalibrations);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormSelectCalibration";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Select Calibration";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
