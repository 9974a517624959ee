#pragma warning disable 1591 // publik kommentarer


using HydraFlash.Security;


namespace HydraFlash.Security
{
    /// -----------------------------------------------------------------------------
    /// enum: Key
    /// <summary>udgør krypteringsnøgle</summary>
    /// -----------------------------------------------------------------------------
    public enum Key
    {
        /// <summary>effect nøgle</summary>
        EFU = 0,
        /// <summary>effect nøgle (alternativ)</summary>
        EFR
    }
}
