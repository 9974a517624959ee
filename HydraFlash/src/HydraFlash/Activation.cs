/*
 * Runs software activation on a background worker: the code passed as the worker argument is put
 * into an activation download address. The address uses the default host, or the configured
 * alternate IP when that setting is not 0.0.0.0. A failed download is rethrown with a message, so
 * the worker reports it as its error result.
 */
using HydraFlash.Security;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace HydraFlash
{
    class Activation : BackgroundWorker
    {
        const string ActivationURL = "http://downloads.example/hydra/downloads/_activation/{0}.txt";
        public const string ActivationIP = "http://{0}/hydra/downloads/_activation/{1}.txt";

        void Activate(string code)
        {
            try
            {
                if (Properties.Settings.Default.AlternateIP == "0.0.0.0")
                {
                    string data = WebServer.DownloadString(string.Format(ActivationURL, code));
                }
                else
                {
                    string data = WebServer.DownloadString(string.Format(ActivationIP, Properties.Settings.Default.AlternateIP, code));
                }
            }
            catch (Exception ex)
            {
                // Wrapping keeps the download exception as the inner exception, so the underlying
                // network cause is still available.
                throw new Exception("An error occured while activating the software", ex);
            }
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            Activate(e.Argument as string);
        }
    }
}
