using System;
using System.Drawing;
using System.Windows.Forms;

namespace HydraFlash.Controls
{
    /// <summary>
    /// One position of the CalibrationList: its number, its calibration, whether the chip holds it
    /// or it waits to be programmed or erased, and the buttons that act on it.
    /// </summary>
    public class CalibrationInfoView : UserControl
    {
        #region Class variables

        private int position;
        private CalibrationInfo? calibrationInfo;
        private bool allowRead = true;
        private bool allowBrowse = true;

        #endregion
        #region Designer variables

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelPosition;
        private System.Windows.Forms.Label labelName;
        private System.Windows.Forms.Label labelDescription;
        private System.Windows.Forms.Label labelState;
        private System.Windows.Forms.Panel panelButtons;
        private System.Windows.Forms.Button buttonEdit;
        private System.Windows.Forms.Button buttonBrowse;
        private System.Windows.Forms.Button buttonClear;
        private System.Windows.Forms.Button buttonProgram;
        private System.Windows.Forms.Button buttonUndo;
        private System.Windows.Forms.Button buttonSave;

        #endregion

        public event EventHandler EditClicked;
        public event EventHandler BrowseClicked;
        public event EventHandler ClearClicked;
        public event EventHandler ProgramClicked;
        public event EventHandler UndoClicked;
        public event EventHandler SaveClicked;
        public event DragEventHandler CalibrationDropped;

        public CalibrationInfoView()
        {
            InitializeComponent();
            RefreshView();
        }

        /// <summary>
        /// Zero-based position on the chip; shown one-based.
        /// </summary>
        public int Position
        {
            get { return position; }
            set
            {
                position = value;
                labelPosition.Text = (value + 1).ToString();
                RefreshView();
            }
        }

        /// <summary>
        /// Calibration shown in the position; null when the position is empty.
        /// </summary>
        public CalibrationInfo? CalibrationInfo
        {
            get { return calibrationInfo; }
            set
            {
                calibrationInfo = value;
                RefreshView();
            }
        }

        public bool AllowRead
        {
            get { return allowRead; }
            set
            {
                allowRead = value;
                RefreshView();
            }
        }

        public bool AllowBrowse
        {
            get { return allowBrowse; }
            set
            {
                allowBrowse = value;
                RefreshView();
            }
        }

        private void RefreshView()
        {
            bool erasing = Hardware.RequiresErasing(position, calibrationInfo);
            bool programming = Hardware.RequiresProgramming(position, calibrationInfo);
            bool held = calibrationInfo != null && !programming;

            string description = string.Empty;
            if (calibrationInfo != null)
            {
                CalibrationInfo info = calibrationInfo.Value;
                if (!string.IsNullOrEmpty(info.HexName))
                    description = info.ToString();
                else if (info.Source == CalibrationSource.File && !string.IsNullOrEmpty(info.Path))
                    description = info.FullPath;
                if (info.Programmed)
                    description += string.Format("   Date: {0:d}   User ID: {1}   PATS: {2}", info.Date, info.UserID, info.PATS ? "Yes" : "No");
            }
            labelName.Text = calibrationInfo == null ? "Empty" : calibrationInfo.Value.FileName;
            labelDescription.Text = description.Trim();

            if (erasing)
            {
                labelState.Text = "Waiting to be erased";
                labelState.ForeColor = Color.DarkOrange;
            }
            else if (programming)
            {
                labelState.Text = "Waiting to be programmed";
                labelState.ForeColor = Color.DarkOrange;
            }
            else if (held)
            {
                labelState.Text = "Programmed in the Hydra Chip";
                labelState.ForeColor = Color.Green;
            }
            else
                labelState.Text = string.Empty;

            buttonBrowse.Visible = allowBrowse;
            buttonSave.Visible = allowRead;
            buttonClear.Enabled = calibrationInfo != null;
            buttonSave.Enabled = held;
            buttonProgram.Enabled = erasing || programming;
            buttonUndo.Enabled = erasing || programming;
        }

        private void buttonEdit_Click(object sender, EventArgs e)
        {
            if (EditClicked != null)
                EditClicked(this, EventArgs.Empty);
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            if (BrowseClicked != null)
                BrowseClicked(this, EventArgs.Empty);
        }

        private void buttonClear_Click(object sender, EventArgs e)
        {
            if (ClearClicked != null)
                ClearClicked(this, EventArgs.Empty);
        }

        private void buttonProgram_Click(object sender, EventArgs e)
        {
            if (ProgramClicked != null)
                ProgramClicked(this, EventArgs.Empty);
        }

        private void buttonUndo_Click(object sender, EventArgs e)
        {
            if (UndoClicked != null)
                UndoClicked(this, EventArgs.Empty);
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            if (SaveClicked != null)
                SaveClicked(this, EventArgs.Empty);
        }

        private void CalibrationInfoView_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void CalibrationInfoView_DragDrop(object sender, DragEventArgs e)
        {
            if (CalibrationDropped != null && e.Data.GetDataPresent(DataFormats.FileDrop))
                CalibrationDropped(this, e);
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
            this.labelPosition = new System.Windows.Forms.Label();
            this.labelName = new System.Windows.Forms.Label();
            this.labelDescription = new System.Windows.Forms.Label();
            this.labelState = new System.Windows.Forms.Label();
            this.panelButtons = new System.Windows.Forms.Panel();
            this.buttonEdit = new System.Windows.Forms.Button();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.buttonClear = new System.Windows.Forms.Button();
            this.buttonProgram = new System.Windows.Forms.Button();
            this.buttonUndo = new System.Windows.Forms.Button();
            this.buttonSave = new System.Windows.Forms.Button();
            this.panelButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelPosition
            // 
            this.labelPosition.Dock = System.Windows.Forms.DockStyle.Left;
            this.labelPosition.Font = new System.Drawing.Font("Tahoma", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelPosition.Location = new System.Drawing.Point(3, 3);
            this.labelPosition.Name = "labelPosition";
            this.labelPosition.Size = new System.Drawing.Size(40, 62);
            this.labelPosition.TabIndex = 0;
            this.labelPosition.Text = "1";
            this.labelPosition.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // labelName
            // 
            this.labelName.AutoEllipsis = true;
            this.labelName.Dock = System.Windows.Forms.DockStyle.Top;
            this.labelName.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelName.Location = new System.Drawing.Point(43, 3);
            this.labelName.Name = "labelName";
            this.labelName.Size = new System.Drawing.Size(412, 22);
            this.labelName.TabIndex = 1;
            this.labelName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelDescription
            // 
            this.labelDescription.AutoEllipsis = true;
            this.labelDescription.Dock = System.Windows.Forms.DockStyle.Top;
            this.labelDescription.Location = new System.Drawing.Point(43, 25);
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new System.Drawing.Size(412, 20);
            this.labelDescription.TabIndex = 2;
            this.labelDescription.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelState
            // 
            this.labelState.AutoEllipsis = true;
            this.labelState.Dock = System.Windows.Forms.DockStyle.Top;
            this.labelState.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelState.Location = new System.Drawing.Point(43, 45);
            this.labelState.Name = "labelState";
            this.labelState.Size = new System.Drawing.Size(412, 20);
            this.labelState.TabIndex = 3;
            this.labelState.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // panelButtons
            // 
            this.panelButtons.Controls.Add(this.buttonEdit);
            this.panelButtons.Controls.Add(this.buttonBrowse);
            this.panelButtons.Controls.Add(this.buttonClear);
            this.panelButtons.Controls.Add(this.buttonProgram);
            this.panelButtons.Controls.Add(this.buttonUndo);
            this.panelButtons.Controls.Add(this.buttonSave);
            this.panelButtons.Dock = System.Windows.Forms.DockStyle.Right;
            this.panelButtons.Location = new System.Drawing.Point(455, 3);
            this.panelButtons.Name = "panelButtons";
            this.panelButtons.Size = new System.Drawing.Size(198, 62);
            this.panelButtons.TabIndex = 4;
            // 
            // buttonEdit
            // 
            this.buttonEdit.Location = new System.Drawing.Point(0, 3);
            this.buttonEdit.Name = "buttonEdit";
            this.buttonEdit.Size = new System.Drawing.Size(62, 25);
            this.buttonEdit.TabIndex = 0;
            this.buttonEdit.Text = "Edit";
            this.buttonEdit.Click += new System.EventHandler(this.buttonEdit_Click);
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Location = new System.Drawing.Point(66, 3);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new System.Drawing.Size(62, 25);
            this.buttonBrowse.TabIndex = 1;
            this.buttonBrowse.Text = "Browse";
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // buttonClear
            // 
            this.buttonClear.Location = new System.Drawing.Point(132, 3);
            this.buttonClear.Name = "buttonClear";
            this.buttonClear.Size = new System.Drawing.Size(62, 25);
            this.buttonClear.TabIndex = 2;
            this.buttonClear.Text = "Clear";
            this.buttonClear.Click += new System.EventHandler(this.buttonClear_Click);
            // 
            // buttonProgram
            // 
            this.buttonProgram.Location = new System.Drawing.Point(0, 34);
            this.buttonProgram.Name = "buttonProgram";
            this.buttonProgram.Size = new System.Drawing.Size(62, 25);
            this.buttonProgram.TabIndex = 3;
            this.buttonProgram.Text = "Program";
            this.buttonProgram.Click += new System.EventHandler(this.buttonProgram_Click);
            // 
            // buttonUndo
            // 
            this.buttonUndo.Location = new System.Drawing.Point(66, 34);
            this.buttonUndo.Name = "buttonUndo";
            this.buttonUndo.Size = new System.Drawing.Size(62, 25);
            this.buttonUndo.TabIndex = 4;
            this.buttonUndo.Text = "Undo";
            this.buttonUndo.Click += new System.EventHandler(this.buttonUndo_Click);
            // 
            // buttonSave
            // 
            this.buttonSave.Location = new System.Drawing.Point(132, 34);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(62, 25);
            this.buttonSave.TabIndex = 5;
            this.buttonSave.Text = "Save";
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // CalibrationInfoView
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.labelState);
            this.Controls.Add(this.labelDescription);
            this.Controls.Add(this.labelName);
            this.Controls.Add(this.panelButtons);
            this.Controls.Add(this.labelPosition);
            this.Name = "CalibrationInfoView";
            this.Padding = new System.Windows.Forms.Padding(3);
            this.Size = new System.Drawing.Size(656, 68);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.CalibrationInfoView_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.CalibrationInfoView_DragEnter);
            this.panelButtons.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
