using System;
using System.Windows.Forms;

namespace HydraFlash.Controls
{
    /// <summary>
    /// ToolStrip whose buttons take the first click while the window is inactive.
    /// </summary>
    public class ToolStripEx : ToolStrip
    {
        const int WM_MOUSEACTIVATE = 0x21;
        const int MA_ACTIVATEANDEAT = 2;
        const int MA_ACTIVATE = 1;

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            if (m.Msg == WM_MOUSEACTIVATE && m.Result == (IntPtr)MA_ACTIVATEANDEAT)
                m.Result = (IntPtr)MA_ACTIVATE;
        }
    }
}
