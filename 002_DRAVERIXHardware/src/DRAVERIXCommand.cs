namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Command codes of the programmer's user application. They are sent without the system flag
    /// and sit below the boot command range.
    /// </summary>
    internal enum DRAVERIXCommand
    {
        GetInformation = 1,
        GetStatus = 2,
        Read = 3,
        ReadECU = 4,
        Write = 5,
        Erase = 6,
    }
}
