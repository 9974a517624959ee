#pragma warning disable 1591 // publik kommentarer

using System.Web;

using HydraFlash.Security;

namespace HydraFlash.Controls
{
    /// ------------------------------------------------------------
    /// <summary>
    /// event handler for kalibreringsposition
    /// </summary>
    /// ------------------------------------------------------------
    public delegate void CalibrationPositionEventHandler(object sender, CalibrationPositionEventArgs e);
}
