using System;
using System.Windows.Forms;

namespace HydraFlash.Controls
{
    /// <summary>
    /// Panel shown while the software is not activated; its button raises Activate.
    /// </summary>
    public class NotActivated : UserControl
    {
        #region Designer variables

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelMessage;
        private System.Windows.Forms.Button buttonActivate;

        #endregion

        public event EventHandler Activate;

        public NotActivated()
        {
            InitializeComponent();
        }

        private void buttonActivate_Click(object sender, EventArgs e)
        {
            if (Activate != null)
                Activate(this, EventArgs.Empty);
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
            this.labelMessage = new System.Windows.Forms.Label();
            this.buttonActivate = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelMessage
            // 
            this.labelMessage.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.labelMessage.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelMessage.Location = new System.Drawing.Point(3, 6);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new System.Drawing.Size(322, 40);
            this.labelMessage.TabIndex = 0;
            this.labelMessage.Text = "This software has not been activated.\r\nActivate it to program calibrations.";
            this.labelMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // buttonActivate
            // 
            this.buttonActivate.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.buttonActivate.Location = new System.Drawing.Point(104, 55);
            this.buttonActivate.Name = "buttonActivate";
            this.buttonActivate.Size = new System.Drawing.Size(120, 27);
            this.buttonActivate.TabIndex = 1;
            this.buttonActivate.Text = "Activate Software";
            this.buttonActivate.Click += new System.EventHandler(this.buttonActivate_Click);
            // 
            // NotActivated
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelMessage);
            this.Controls.Add(this.buttonActivate);
            this.Name = "NotActivated";
            this.Size = new System.Drawing.Size(328, 91);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
