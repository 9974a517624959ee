using System.Windows.Forms;

namespace HydraFlash.Controls
{
    /// <summary>
    /// Panel shown while no Hydra Chip is connected.
    /// </summary>
    public class NoHardware : UserControl
    {
        #region Designer variables

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelMessage;

        #endregion

        public NoHardware()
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
            this.labelMessage.Location = new System.Drawing.Point(0, 0);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new System.Drawing.Size(388, 55);
            this.labelMessage.TabIndex = 0;
            this.labelMessage.Text = "No Hydra Chip is connected.\r\nPlease connect the Hydra Chip to a USB port.";
            this.labelMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // NoHardware
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelMessage);
            this.Name = "NoHardware";
            this.Size = new System.Drawing.Size(388, 55);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
