using System.Windows.Forms;

namespace HydraFlash.Controls
{
    /// <summary>
    /// Panel shown while the connected Hydra Chip is in boot mode.
    /// </summary>
    public class ChipBootMode : UserControl
    {
        #region Designer variables

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelMessage;

        #endregion

        public ChipBootMode()
        {
            InitializeComponent();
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
            this.SuspendLayout();
            // 
            // labelMessage
            // 
            this.labelMessage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelMessage.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelMessage.ForeColor = System.Drawing.Color.White;
            this.labelMessage.Location = new System.Drawing.Point(0, 0);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new System.Drawing.Size(292, 55);
            this.labelMessage.TabIndex = 0;
            this.labelMessage.Text = "The Hydra Chip is in Boot Mode.\r\nPlease update the device firmware.";
            this.labelMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ChipBootMode
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelMessage);
            this.Name = "ChipBootMode";
            this.Size = new System.Drawing.Size(292, 55);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
