/*
 * Builds a list of code pairs from the standard calibration file names when the form loads, then
 * looks up what the user types against either half of each pair and lists the other half. The load
 * handler fills pairs once, and every TextChanged event searches that list. If loading throws, the
 * text box is disabled and the reason goes to the status label.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace HydraFlash.Forms
{
    internal class FormConversions : Form
    {
        #region Class variables

        // Box code and hex code of each paired hex name in the standard list, e.g. AY428 and KND.
        private List<string[]> pairs = new List<string[]>();

        #endregion
        #region Designer variables

        private System.Windows.Forms.Label labelCode;
        private System.Windows.Forms.TextBox textBoxCode;
        private System.Windows.Forms.ListBox listBoxResults;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.Button buttonClose;

        #endregion

        public FormConversions()
        {
            InitializeComponent();
        }

        private void FormConversions_Load(object sender, EventArgs e)
        {
            try
            {
                foreach (string fileName in Calibrations.GetStandardFileNames())
                {
                    // Splitting on '_' gives one part or three or more for names without exactly
                    // one underscore, and those are skipped, so every stored pair has exactly the
                    // two entries the lookup indexes as [0] and [1].
                    string[] codes = CalibrationFileNameParser.GetHexName(fileName).Split('_');
                    if (codes.Length == 2)
                    {
                        this.pairs.Add(codes);
                    }
                }
                this.labelStatus.Text = "Enter a box code or a hex code.";
            }
            catch (Exception ex)
            {
                // One exception stops the loop, so pairs already added stay in the list, but they
                // can't be searched because input is disabled.
                this.textBoxCode.Enabled = false;
                this.labelStatus.Text = "The calibration list could not be loaded: " + ex.Message;
            }
        }

        private void textBoxCode_TextChanged(object sender, EventArgs e)
        {
            // Trimming lets an entry with stray spaces still match, and the comparisons below
            // ignore case.
            string code = this.textBoxCode.Text.Trim();

            // Results are rebuilt from scratch on every change, so nothing from the previous entry
            // survives.
            this.listBoxResults.Items.Clear();
            foreach (string[] pair in this.pairs)
            {
                string text = null;
                // An entry equal to the box half shows the hex half, and an entry equal to the hex
                // half shows the box half, so a pair whose two halves are equal only ever shows as
                // HEX.
                if (string.Equals(pair[0], code, StringComparison.OrdinalIgnoreCase))
                {
                    text = "HEX: " + pair[1];
                }
                else if (string.Equals(pair[1], code, StringComparison.OrdinalIgnoreCase))
                {
                    text = "Box: " + pair[0];
                }

                // Several file names can give the same pair, so the Contains check lists each
                // result once.
                if (text != null && !this.listBoxResults.Items.Contains(text))
                {
                    this.listBoxResults.Items.Add(text);
                }
            }
        }

        #region Designer generated code

        private void InitializeComponent()
        {
            this.labelCode = new System.Windows.Forms.Label();
            this.textBoxCode = new System.Windows.Forms.TextBox();
            this.listBoxResults = new System.Windows.Forms.ListBox();
            this.labelStatus = new System.Windows.Forms.Label();
            this.buttonClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelCode
            // 
            this.labelCode.AutoSize = true;
            this.labelCode.Location = new System.Drawing.Point(12, 15);
            this.labelCode.Name = "labelCode";
            this.labelCode.Size = new System.Drawing.Size(80, 13);
            this.labelCode.TabIndex = 0;
            this.labelCode.Text = "Box/HEX Code:";
            // 
            // textBoxCode
            // 
            this.textBoxCode.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.textBoxCode.Location = new System.Drawing.Point(98, 12);
            this.textBoxCode.Name = "textBoxCode";
            this.textBoxCode.Size = new System.Drawing.Size(154, 21);
            this.textBoxCode.TabIndex = 1;
            this.textBoxCode.TextChanged += new System.EventHandler(this.textBoxCode_TextChanged);
            // 
            // listBoxResults
            // 
            this.listBoxResults.Location = new System.Drawing.Point(12, 39);
            this.listBoxResults.Name = "listBoxResults";
            this.listBoxResults.Size = new System.Drawing.Size(240, 134);
            this.listBoxResults.TabIndex = 2;
            // 
            // labelStatus
            // 
            this.labelStatus.Location = new System.Drawing.Point(12, 178);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(240, 30);
            this.labelStatus.TabIndex = 3;
            // 
            // buttonClose
            // 
            this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonClose.Location = new System.Drawing.Point(177, 212);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(75, 23);
            this.buttonClose.TabIndex = 4;
            this.buttonClose.Text = "Close";
            // 
            // FormConversions
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonClose;
            this.ClientSize = new System.Drawing.Size(264, 247);
            this.Controls.Add(this.labelCode);
            this.Controls.Add(this.textBoxCode);
            this.Controls.Add(this.listBoxResults);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.buttonClose);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormConversions";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Box/HEX Conversion";
            this.Load += new System.EventHandler(this.FormConversions_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
