/*
 * Background worker whose DoWork step returns immediately, reporting no progress and setting no
 * result.
 */
using System.ComponentModel;

namespace HydraFlash
{
    public class VerifyWorker : BackgroundWorker
    {
        protected override void OnDoWork(DoWorkEventArgs e)
        {
        }
    }
}
