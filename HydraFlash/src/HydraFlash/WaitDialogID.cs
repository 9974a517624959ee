#pragma warning disable 1591 // publik kommentarer

namespace HydraFlash
{
    /// ------------------------------------------------------------
    /// <summary>
    /// identifier beskriver vente opgaver
    /// </summary>
    /// ------------------------------------------------------------
    internal enum WaitDialogID
    {
        /// <summary>hentning af licenser</summary>
        RetrievingLicense = 0,
        /// <summary>modtagelse af kalibreringsheadere</summary>
        ReceivingCalHeaders,
        /// <summary>aktivering</summary>
        Activation,
        /// <summary>registrering</summary>
        Registration,
        /// <summary>validering af brugernavn og kode</summary>
        Validation,
    }
}
