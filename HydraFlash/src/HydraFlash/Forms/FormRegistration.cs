/*
 * Shows the shared UserRegistration.Current object for editing. The constructor copies each field
 * into its box, and OK copies all eight back exactly as typed, with no trimming or checks. Cancel
 * leaves Current as it was. The form only changes the object in memory and stores nothing itself.
 */
using System;
using System.Windows.Forms;

namespace HydraFlash.Forms
{
    internal class FormRegistration : Form
    {
        #region Designer variables

        private System.Windows.Forms.Label labelName;
        private System.Windows.Forms.TextBox textBoxName;
        private System.Windows.Forms.Label labelAddress;
        private System.Windows.Forms.TextBox textBoxAddress;
        private System.Windows.Forms.Label labelCity;
        private System.Windows.Forms.TextBox textBoxCity;
        private System.Windows.Forms.Label labelState;
        private System.Windows.Forms.TextBox textBoxState;
        private System.Windows.Forms.Label labelZipCode;
        private System.Windows.Forms.TextBox textBoxZipCode;
        private System.Windows.Forms.Label labelPhone1;
        private System.Windows.Forms.TextBox textBoxPhone1;
        private System.Windows.Forms.Label labelPhone2;
        private System.Windows.Forms.TextBox textBoxPhone2;
        private System.Windows.Forms.Label labelEmail;
        private System.Windows.Forms.TextBox textBoxEmail;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;

        #endregion

        public FormRegistration()
        {
            InitializeComponent();

            // Current is read once, here, so changes made to it after the form is built are not
            // shown.
            this.textBoxName.Text = UserRegistration.Current.Name;
            this.textBoxAddress.Text = UserRegistration.Current.Address;
            this.textBoxCity.Text = UserRegistration.Current.City;
            this.textBoxState.Text = UserRegistration.Current.State;
            this.textBoxZipCode.Text = UserRegistration.Current.ZipCode;
            this.textBoxPhone1.Text = UserRegistration.Current.Phone1;
            this.textBoxPhone2.Text = UserRegistration.Current.Phone2;
            this.textBoxEmail.Text = UserRegistration.Current.Email;
        }

        /// <summary>
        /// Every field is overwritten, even ones left untouched, and an emptied box writes an empty
        /// string.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            // RegistrationWorker sends these fields and saves the registration once it is sent.
            UserRegistration.Current.Name = this.textBoxName.Text;
            UserRegistration.Current.Address = this.textBoxAddress.Text;
            UserRegistration.Current.City = this.textBoxCity.Text;
            UserRegistration.Current.State = this.textBoxState.Text;
            UserRegistration.Current.ZipCode = this.textBoxZipCode.Text;
            UserRegistration.Current.Phone1 = this.textBoxPhone1.Text;
            UserRegistration.Current.Phone2 = this.textBoxPhone2.Text;
            UserRegistration.Current.Email = this.textBoxEmail.Text;
        }

        #region Designer generated code

        /// <summary>
        /// Rows are spaced 27 pixels apart, and tab indices follow the same order from top to
        /// bottom. Because buttonOK is the AcceptButton, pressing Enter in any box runs its Click
        /// handler, which copies the fields before the dialog returns OK.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelName = new System.Windows.Forms.Label();
            this.textBoxName = new System.Windows.Forms.TextBox();
            this.labelAddress = new System.Windows.Forms.Label();
            this.textBoxAddress = new System.Windows.Forms.TextBox();
            this.labelCity = new System.Windows.Forms.Label();
            this.textBoxCity = new System.Windows.Forms.TextBox();
            this.labelState = new System.Windows.Forms.Label();
            this.textBoxState = new System.Windows.Forms.TextBox();
            this.labelZipCode = new System.Windows.Forms.Label();
            this.textBoxZipCode = new System.Windows.Forms.TextBox();
            this.labelPhone1 = new System.Windows.Forms.Label();
            this.textBoxPhone1 = new System.Windows.Forms.TextBox();
            this.labelPhone2 = new System.Windows.Forms.Label();
            this.textBoxPhone2 = new System.Windows.Forms.TextBox();
            this.labelEmail = new System.Windows.Forms.Label();
            this.textBoxEmail = new System.Windows.Forms.TextBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelName
            // 
            this.labelName.AutoSize = true;
            this.labelName.Location = new System.Drawing.Point(12, 15);
            this.labelName.Name = "labelName";
            this.labelName.Size = new System.Drawing.Size(60, 13);
            this.labelName.TabIndex = 0;
            this.labelName.Text = "Name:";
            // 
            // textBoxName
            // 
            this.textBoxName.Location = new System.Drawing.Point(84, 12);
            this.textBoxName.Name = "textBoxName";
            this.textBoxName.Size = new System.Drawing.Size(248, 21);
            this.textBoxName.TabIndex = 1;
            // 
            // labelAddress
            // 
            this.labelAddress.AutoSize = true;
            this.labelAddress.Location = new System.Drawing.Point(12, 42);
            this.labelAddress.Name = "labelAddress";
            this.labelAddress.Size = new System.Drawing.Size(60, 13);
            this.labelAddress.TabIndex = 2;
            this.labelAddress.Text = "Address:";
            // 
            // textBoxAddress
            // 
            this.textBoxAddress.Location = new System.Drawing.Point(84, 39);
            this.textBoxAddress.Name = "textBoxAddress";
            this.textBoxAddress.Size = new System.Drawing.Size(248, 21);
            this.textBoxAddress.TabIndex = 3;
            // 
            // labelCity
            // 
            this.labelCity.AutoSize = true;
            this.labelCity.Location = new System.Drawing.Point(12, 69);
            this.labelCity.Name = "labelCity";
            this.labelCity.Size = new System.Drawing.Size(60, 13);
            this.labelCity.TabIndex = 4;
            this.labelCity.Text = "City:";
            // 
            // textBoxCity
            // 
            this.textBoxCity.Location = new System.Drawing.Point(84, 66);
            this.textBoxCity.Name = "textBoxCity";
            this.textBoxCity.Size = new System.Drawing.Size(248, 21);
            this.textBoxCity.TabIndex = 5;
            // 
            // labelState
            // 
            this.labelState.AutoSize = true;
            this.labelState.Location = new System.Drawing.Point(12, 96);
            this.labelState.Name = "labelState";
            this.labelState.Size = new System.Drawing.Size(60, 13);
            this.labelState.TabIndex = 6;
            this.labelState.Text = "State:";
            // 
            // textBoxState
            // 
            this.textBoxState.Location = new System.Drawing.Point(84, 93);
            this.textBoxState.Name = "textBoxState";
            this.textBoxState.Size = new System.Drawing.Size(248, 21);
            this.textBoxState.TabIndex = 7;
            // 
            // labelZipCode
            // 
            this.labelZipCode.AutoSize = true;
            this.labelZipCode.Location = new System.Drawing.Point(12, 123);
            this.labelZipCode.Name = "labelZipCode";
            this.labelZipCode.Size = new System.Drawing.Size(60, 13);
            this.labelZipCode.TabIndex = 8;
            this.labelZipCode.Text = "Zip Code:";
            // 
            // textBoxZipCode
            // 
            this.textBoxZipCode.Location = new System.Drawing.Point(84, 120);
            this.textBoxZipCode.Name = "textBoxZipCode";
            this.textBoxZipCode.Size = new System.Drawing.Size(248, 21);
            this.textBoxZipCode.TabIndex = 9;
            // 
            // labelPhone1
            // 
            this.labelPhone1.AutoSize = true;
            this.labelPhone1.Location = new System.Drawing.Point(12, 150);
            this.labelPhone1.Name = "labelPhone1";
            this.labelPhone1.Size = new System.Drawing.Size(60, 13);
            this.labelPhone1.TabIndex = 10;
            this.labelPhone1.Text = "Phone 1:";
            // 
            // textBoxPhone1
            // 
            this.textBoxPhone1.Location = new System.Drawing.Point(84, 147);
            this.textBoxPhone1.Name = "textBoxPhone1";
            this.textBoxPhone1.Size = new System.Drawing.Size(248, 21);
            this.textBoxPhone1.TabIndex = 11;
            // 
            // labelPhone2
            // 
            this.labelPhone2.AutoSize = true;
            this.labelPhone2.Location = new System.Drawing.Point(12, 177);
            this.labelPhone2.Name = "labelPhone2";
            this.labelPhone2.Size = new System.Drawing.Size(60, 13);
            this.labelPhone2.TabIndex = 12;
            this.labelPhone2.Text = "Phone 2:";
            // 
            // textBoxPhone2
            // 
            this.textBoxPhone2.Location = new System.Drawing.Point(84, 174);
            this.textBoxPhone2.Name = "textBoxPhone2";
            this.textBoxPhone2.Size = new System.Drawing.Size(248, 21);
            this.textBoxPhone2.TabIndex = 13;
            // 
            // labelEmail
            // 
            this.labelEmail.AutoSize = true;
            this.labelEmail.Location = new System.Drawing.Point(12, 204);
            this.labelEmail.Name = "labelEmail";
            this.labelEmail.Size = new System.Drawing.Size(60, 13);
            this.labelEmail.TabIndex = 14;
            this.labelEmail.Text = "Email:";
            // 
            // textBoxEmail
            // 
            this.textBoxEmail.Location = new System.Drawing.Point(84, 201);
            this.textBoxEmail.Name = "textBoxEmail";
            this.textBoxEmail.Size = new System.Drawing.Size(248, 21);
            this.textBoxEmail.TabIndex = 15;
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(176, 234);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 16;
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(257, 234);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 17;
            this.buttonCancel.Text = "Cancel";
            // 
            // FormRegistration
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(344, 269);
            this.Controls.Add(this.labelName);
            this.Controls.Add(this.textBoxName);
            this.Controls.Add(this.labelAddress);
            this.Controls.Add(this.textBoxAddress);
            this.Controls.Add(this.labelCity);
            this.Controls.Add(this.textBoxCity);
            this.Controls.Add(this.labelState);
            this.Controls.Add(this.textBoxState);
            this.Controls.Add(this.labelZipCode);
            this.Controls.Add(this.textBoxZipCode);
            this.Controls.Add(this.labelPhone1);
            this.Controls.Add(this.textBoxPhone1);
            this.Controls.Add(this.labelPhone2);
            this.Controls.Add(this.textBoxPhone2);
            this.Controls.Add(this.labelEmail);
            this.Controls.Add(this.textBoxEmail);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormRegistration";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Registration";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
