namespace DRAVERIX.Hardware
{
    /// <summary>
    /// The application a device is running: its user application, or the boot loader that updates
    /// it.
    /// </summary>
    public enum DeviceMode
    {
        Normal,
        Boot,
    }
}
