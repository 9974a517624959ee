using System.Windows.Forms;

namespace HydraFlash.Controls
{
    /// <summary>
    /// Double-buffered panel, so the scrolled calibration list does not flicker.
    /// </summary>
    public class PanelEx : Panel
    {
        public PanelEx()
        {
            DoubleBuffered = true;
        }
    }
}
