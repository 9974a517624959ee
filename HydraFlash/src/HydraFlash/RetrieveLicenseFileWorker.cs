/*
 * Fetches the user licence for the serial number passed as a boxed int argument and returns it as
 * the result.
 */
using System.ComponentModel;

namespace HydraFlash
{
    class RetrieveLicenseFileWorker : BackgroundWorker
    {
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            e.Result = WebServer.GetUserLicense((int)e.Argument);
        }
    }
}
