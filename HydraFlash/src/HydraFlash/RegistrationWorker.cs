/*
 * Sends the user's registration details to the server in the background and, once the upload
 * succeeds, records locally that they were submitted. The details are read from
 * UserRegistration.Current, joined with commas, encrypted and uploaded. The file name is made of
 * the serial number and the current time.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Windows.Forms;
using HydraFlash.Security;

namespace HydraFlash
{
    sealed class RegistrationWorker : BackgroundWorker
    {
        /// <summary>
        /// {0} is the serial number (0 if none) and {1} the upload time to the second, so repeated
        /// sends produce separate files.
        /// </summary>
        const string RegistrationURL = "http://flash-server.example/hydra/uploads/registrations/{0} - {1:yyyy_MM_dd-HH_mm_ss}.erf";

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            try
            {
                // Build up a string with the registration information
                StringBuilder data = new StringBuilder();
                // The order is name, address, city, state, zip code, two phones, email, "SN: "
                // serial and local count: ten fields, the last without a trailing comma. ASCII
                // encoding below turns any non-ASCII character into '?'.
                data.AppendFormat("{0},", UserRegistration.Current.Name);
                data.AppendFormat("{0},", UserRegistration.Current.Address);
                data.AppendFormat("{0},", UserRegistration.Current.City);
                data.AppendFormat("{0},", UserRegistration.Current.State);
                data.AppendFormat("{0},", UserRegistration.Current.ZipCode);
                data.AppendFormat("{0},", UserRegistration.Current.Phone1);
                data.AppendFormat("{0},", UserRegistration.Current.Phone2);
                data.AppendFormat("{0},", UserRegistration.Current.Email);
                data.AppendFormat("SN: {0},", UserRegistration.Current.ID.GetValueOrDefault(0));
                data.AppendFormat("{0}", UserRegistration.Current.Options.LocalCount);

                // Convert from chars to bytes
                byte[] buff = Encoding.ASCII.GetBytes(data.ToString());

                // Encrypt the data
                buff = Cryptography.Encrypt(Key.EFR, buff);

                DateTime now = DateTime.Now;

                // Send the registration information
                WebServer.UploadData(WebServer.GetURL(string.Format(RegistrationURL, 
                                     UserRegistration.Current.ID.GetValueOrDefault(0), now)), buff);

                // Shown only after UploadData returns without an exception.
                MessageBox.Show("Your registration information was successfully sent", 
                                "Registration Success", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Mark the registration as submitted and disable nagging
                UserRegistration.Current.Submitted = true;
                // Flags are changed and saved only after a successful upload; on failure they stay
                // as they were and the error is rethrown wrapped.
                UserRegistration.Current.ReminderCount = -1;
                UserRegistration.Current.Save();
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while sending your registration information", ex);
            }
        }
    }
}
