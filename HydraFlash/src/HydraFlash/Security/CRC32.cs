namespace HydraFlash.Security
{
    /// <summary>CRC-32 of the calibration headers (Crc32.NET)</summary>
    class CRC32 : Force.Crc32.Crc32Algorithm
    {
    }
}
