namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Describe a single flash memory sector.
    /// </summary>
    public struct SectorDescriptor
    {
        /// <summary>
        /// Gets or sets the address offset of the sector in flash memory.
        /// </summary>
        public int Address
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the size in bytes of the sector.
        /// </summary>
        public int Size
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the sequential number of the sector.
        /// </summary>
        public int Number
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the end of the sector address range.
        /// </summary>
        public int EndAddress
        {
            // Last byte inside the sector, e.g. Address 0x4000 and Size 0x4000 give 0x7FFF. A Size
            // of 0 gives Address - 1.
            get
            {
                return Address + Size - 1;
            }
        }
    }
}
