namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Represents a block of memory within the memory image.
    /// </summary>
    internal class MemoryBlock
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryBlock"/> class.
        /// </summary>
        /// <param name="address">The memory address.</param>
        public MemoryBlock(int address)
        {
            // Address is fixed at construction; Data is set later and may be null.
            this.Address = address;
        }

        /// <summary>
        /// Gets the memory address.
        /// </summary>
        public int Address
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        public byte[] Data
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the length of the data.
        /// </summary>
        public int Length
        {
            get
            {
                if (this.Data == null)
                {
                    return 0;
                }
                else
                {
                    return this.Data.Length;
                }
            }
        }

        /// <summary>
        /// Gets the end address of the block.
        /// </summary>
        public int EndAddress
        {
            get
            {
                // With no data the end address equals the start address.
                return this.Address + this.Length;
            }
        }

        /// <summary>
        /// Returns a value indicating whether this block has no data.
        /// </summary>
        public bool Empty
        {
            get
            {
                return this.Length == 0;
            }
        }

        /// <summary>
        /// Clears all data from this block.
        /// </summary>
        public void Clear()
        {
            this.Data = null;
        }

        /// <summary>
        /// Fills the memory block with the specified data.
        /// </summary>
        /// <param name="length">The length.</param>
        /// <param name="value">The value.</param>
        public void Fill(int length, byte value)
        {
            // Replaces any existing Data with a new array of the given length.
            this.Data = new byte[length];
            for (var i = 0; i < length; i++)
            {
                this.Data[i] = value;
            }
        }

        /// <summary>
        /// Returns a value indicating whether this block contains a specified address.
        /// </summary>
        /// <param name="address">The memory address.</param>
        /// <returns><c>true</c> when the block contains the memory address; otherwise <c>false</c>.</returns>
        public bool Contains(int address)
        {
            // EndAddress is the first address after the block, so it is not contained, and an
            // empty block contains no address.
            return address >= this.Address && address < this.EndAddress;
        }
    }
}
