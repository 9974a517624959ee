using System.CodeDom;
using System.Runtime.CompilerServices;

#pragma warning disable 1591 // publik kommentarer

using System.IO;
using System.Security.Policy;

using DRAVERIX.Hardware;

using HydraFlash.Controls;
using HydraFlash.Security;


namespace HydraFlash
{
    /// ------------------------------------------------------------
    /// <summary>
    /// enum CalibrationSource
    /// </summary>
    /// <remarks>
    /// beskriver hvorfra kalibreringen kommer
    /// </remarks>
    /// ------------------------------------------------------------
    public enum CalibrationSource
    {
        /// <summary>fra fil </summary>
        File = 0,
        /// <summary>fra internettet </summary>
        Web 
    };
}
