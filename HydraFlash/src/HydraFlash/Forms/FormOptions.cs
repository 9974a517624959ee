/*
 * Edits the saved server address setting. The constructor loads it into the box, and OK trims and
 * saves it. Cancel changes nothing.
 */
using System;
using System.Windows.Forms;

namespace HydraFlash.Forms
{
    internal class FormOptions : Form
    {
        #region Designer variables

        private System.Windows.Forms.Label labelAlternateIP;
        private System.Windows.Forms.TextBox textBoxAlternateIP;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;

        #endregion

        public FormOptions()
        {
            InitializeComponent();

            this.textBoxAlternateIP.Text = Properties.Settings.Default.AlternateIP;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // 0.0.0.0 means the server addresses built into the program.
            Properties.Settings.Default.AlternateIP = this.textBoxAlternateIP.Text.Trim();
            // Save persists the user setting so it still holds after the program exits, not just
            // for this run.
            Properties.Settings.Default.Save();
        }

        #region Designer generated code

        private void InitializeComponent()
        {
            this.labelAlternateIP = new System.Windows.Forms.Label();
            this.textBoxAlternateIP = new System.Windows.Forms.TextBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelAlternateIP
            // 
            this.labelAlternateIP.AutoSize = true;
            this.labelAlternateIP.Location = new System.Drawing.Point(12, 15);
            this.labelAlternateIP.Name = "labelAlternateIP";
            this.labelAlternateIP.Size = new System.Drawing.Size(84, 13);
            this.labelAlternateIP.TabIndex = 0;
            this.labelAlternateIP.Text = "Server address:";
            // 
            // textBoxAlternateIP
            // 
            this.textBoxAlternateIP.Location = new System.Drawing.Point(108, 12);
            this.textBoxAlternateIP.Name = "textBoxAlternateIP";
            this.textBoxAlternateIP.Size = new System.Drawing.Size(224, 21);
            this.textBoxAlternateIP.TabIndex = 1;
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(176, 45);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(257, 45);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Cancel";
            // 
            // FormOptions
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(344, 80);
            this.Controls.Add(this.labelAlternateIP);
            this.Controls.Add(this.textBoxAlternateIP);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormOptions";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Options";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
