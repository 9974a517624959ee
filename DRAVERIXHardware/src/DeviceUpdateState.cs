namespace DRAVERIX.Hardware
{
    /// <summary>
    /// The stages of a firmware update, in the order they run.
    /// </summary>
    public enum DeviceUpdateState
    {
        EnteringBootMode,
        ResettingCipher,
        Erasing,
        Writing,
        RunningApplication,
    }
}
