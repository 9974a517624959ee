/*
 * Downloads an activation file for a code given as the worker argument, applies its settings to
 * the shared UserRegistration.Current, and then marks the code as used on the server. OnDoWork
 * hands the argument to Activate, which parses the text line by line. It saves the registration
 * locally only when a positive serial number results, and then uploads GetActivatedContent twice.
 * Every failure is rethrown wrapped in one outer exception, so the BackgroundWorker completion
 * sees a single error whose inner exception holds the cause.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.IO;

namespace HydraFlash
{
    /// <summary>
    /// The worker argument must be the activation code string; a non-string argument reaches
    /// Activate as null through the as cast.
    /// </summary>
    class ActivationWorker : BackgroundWorker
    {
        /// <summary>
        /// {0} is the activation code. The file at this address is both read and, after a
        /// successful activation, overwritten with the activated text.
        /// </summary>
        const string ActivationURL = "http://flash-server.example/hydra/downloads/_activation/{0}.txt";
        const string ActivationURL2 = "http://flash-server.example/hydra/downloads/_activation/{0}_{1}.txt";

        private void Activate(string code)
        {
            try
            {
                // The same URL is built again later for the upload, so the code's own file is
                // replaced in place.
                string url = WebServer.GetURL(string.Format(ActivationURL, code));
                // Download the activation file
                string text = WebServer.DownloadString(url);

                // Gives access to parsing the text
                using (StringReader reader = new StringReader(text))
                {
                    // Read the first line (first line looks like - Activated - 2009/06/05 at 13:18:13)
                    string line = reader.ReadLine();

                    // Ensure this code has not already been used, throw an exception if it has
                    if (!string.IsNullOrEmpty(line) && (line.Contains("Activated")))
                    {
                        // Checked only on the first line. A file already overwritten by
                        // GetActivatedContent starts with "Activated", so a reused code fails
                        // here.
                        throw new Exception("The software has already been activated");
                    }

                    // Go through the file in line by line and apply the settings to the user registration object
                    while (!string.IsNullOrEmpty(line))
                    {
                        // A line like "8 : C : 12" becomes ["8","C","12"] after trimming; text
                        // after a further colon lands in a fourth part and is ignored, so a value
                        // cannot contain ':'.
                        string[] lineParts = line.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);

                        for (int i = 0; i < lineParts.Length; i++)
                        {
                            lineParts[i] = lineParts[i].Trim();
                        }

                        // A line made only of colons gives zero parts and is skipped; record types
                        // other than 0 and 8 are ignored silently.
                        if (lineParts.Length > 0)
                        {
                            switch (lineParts[0])
                            {
                                case "0": // Header
                                    break;

                                case "8": // User Parameters
                                    // Entries with fewer than three parts, such as "8 : N" with no
                                    // value, are skipped and leave that setting unchanged.
                                    if (lineParts.Length >= 3)
                                    {
                                        switch (lineParts[1])
                                        {
                                            case "B": // Include BIN Files
                                                // Flags are true only for the exact text "1"; any
                                                // other value, including "true", sets false.
                                                UserRegistration.Current.Options.IncludeBIN = (lineParts[2] == "1");
                                                break;

                                            case "C": // Custom File Count
                                                // TryParse sets the out value to 0 on failure, so a
                                                // missing, non-numeric or out-of-range count (above
                                                // 32767) becomes 0.
                                                short customCount = 0;
                                                short.TryParse(lineParts[2], out customCount);
                                                UserRegistration.Current.Options.LocalCount = customCount;
                                                break;

                                            case "E": // Engineer Mode
                                                UserRegistration.Current.Options.Engineer = (lineParts[2] == "1");
                                                break;

                                            case "L": // Include Local
                                                UserRegistration.Current.Options.IncludeLocal = (lineParts[2] == "1");
                                                break;

                                            case "N": // Name
                                                UserRegistration.Current.Name = lineParts[2];
                                                break;

                                            case "P": // Programmer
                                                byte programmer = 0;
                                                // Parsed as hexadecimal without a prefix: "1A" gives
                                                // 26, while invalid text or a value above FF gives
                                                // 0.
                                                byte.TryParse(lineParts[2], System.Globalization.NumberStyles.HexNumber,  null, out  programmer);
                                                UserRegistration.Current.Options.Programmer = programmer;
                                                break;

                                            case "R": // Allow Read
                                                UserRegistration.Current.Options.AllowRead = (lineParts[2] == "1");
                                                break;

                                            case "S": // Serial Number
                                                int serialNumber = 0;
                                                // A non-numeric serial becomes 0, which leaves intID
                                                // at 0 below and skips saving and uploading.
                                                int.TryParse(lineParts[2], out serialNumber);
                                                UserRegistration.Current.ID = serialNumber;

                                                break;
                                        }
                                    }
                                    break;
                            }
                        }

                        // Read the next line
                        line = reader.ReadLine();
                    }

                    // If the file had no S entry, ID keeps whatever value it already had, so this
                    // check uses that earlier ID.
                    int intID = UserRegistration.Current.ID.GetValueOrDefault(0);

                    // The local save comes before the uploads; if an upload then fails, the
                    // registration is already stored but the code is still unmarked on the server.
                    if (intID > 0)
                    {
                        // Save registration information
                        UserRegistration.Current.Save();

                        // Built after Save so it carries the name and serial that were just
                        // applied.
                        string activatedContent = GetActivatedContent();

                        // Mark the code as used so someone cant use it to activate a different computer
                        WebServer.UploadString(WebServer.GetURL(string.Format(ActivationURL, code)), activatedContent);

                        // Create a file with the serial number in the name so we can easily reverse
                        // lookup the activation file on the server via the serial number
                        WebServer.UploadString(WebServer.GetURL(string.Format(ActivationURL2, code, intID)), activatedContent);
                    }
                }
            }
            catch (Exception e)
            {
                // This also wraps the "already activated" exception, so callers must look at
                // InnerException for the specific reason.
                throw new Exception("An error occured while activating the software", e);
            }
        }

        /// <summary>
        /// Retrieves the text of the activated file
        /// </summary>
        /// <returns>The text of the activated file</returns>
        private string GetActivatedContent()
        {
            // Three lines of text. The first begins with "Activated", the word Activate checks to
            // reject a reused code. H means the hour is not zero-padded, for example 9:05:07.
            StringBuilder sb = new StringBuilder();

            DateTime now = DateTime.Now;
            sb.AppendFormat("Activated - {0:yyyy/MM/dd} at {1:H:mm:ss}", now, now);
            sb.AppendLine();
            sb.AppendFormat("User Name - {0}", UserRegistration.Current.Name);
            sb.AppendLine();
            sb.AppendFormat("User ID - {0}", UserRegistration.Current.ID.GetValueOrDefault(0));
            sb.AppendLine();

            return sb.ToString();
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            // Runs on the worker thread; an exception from Activate ends the worker with an error
            // instead of returning a result.
            Activate(e.Argument as string);
        }
    }
}
