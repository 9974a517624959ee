namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Command codes of the programmer's user application. They sit above the boot command range,
    /// so replies, which listeners match by command code alone, never pair with a system or boot
    /// command.
    /// </summary>
    internal enum DRAVERIXCommand
    {
        GetInformation = 224,
        GetStatus = 225,
        Read = 226,
        ReadECU = 227,
        Write = 228,
        Erase = 229,
    }
}
