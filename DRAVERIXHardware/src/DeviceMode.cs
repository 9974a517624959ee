namespace DRAVERIX.Hardware
{
    /// <summary>
    /// The application a device is running: its user application, or the boot loader that updates
    /// it. Updater is the program's name for a device in boot mode.
    /// </summary>
    public enum DeviceMode
    {
        Normal,
        Boot,
        Updater = Boot,
    }
}
