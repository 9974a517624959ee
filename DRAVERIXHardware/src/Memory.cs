using System.Linq;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Represents the memory image of the ECU.
    /// </summary>
    internal class Memory
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Memory"/> class.
        /// </summary>
        /// <param name="blockCount">The block count.</param>
        /// <param name="blockSize">The block size.</param>
        public Memory(int blockCount, int blockSize)
        {
            // Blocks sit back to back: with blockSize 0x1000, block i starts at i * 0x1000.
            this.Blocks = new MemoryBlock[blockCount];

            var blockAddress = 0;

            for (var i = 0; i < blockCount; i++)
            {
                this.Blocks[i] = new MemoryBlock(blockAddress);
                blockAddress += blockSize;
            }

            this.BlockSize = blockSize;
        }

        /// <summary>
        /// Gets size of block.
        /// </summary>
        public int BlockSize
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets block count.
        /// </summary>
        public int BlockCount
        {
            get
            {
                return this.Blocks.Length;
            }
        }
        
        /// <summary>
        /// Gets blocks of memory image.
        /// </summary>
        public MemoryBlock[] Blocks
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns the block which cotains the specified address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>Block of specified address.</returns>
        public MemoryBlock GetBlock(int address)
        {
            // Returns null when no block matches.
            return this.Blocks.FirstOrDefault(s => s.Contains(address));
        }

        /// <summary>
        /// Clears memory blocks.
        /// </summary>
        public void Clear()
        {
            foreach (var block in this.Blocks)
            {
                block.Data = null;
            }
        }

        /// <summary>
        /// Returns the memory blocks containing a given address and lenth.
        /// </summary>
        /// <param name="address">The start address.</param>
        /// <param name="len">The number of bytes.</param>
        /// <returns>The blocks covering the address range.</returns>
        public MemoryBlock[] GetContainingBlocks(int address, int len)
        {
            // Compute first block and last block.
            var firstBlock = address / BlockSize;
            // Index range of covered blocks; for example address 0x0FFF, len 2 and BlockSize
            // 0x1000 give blocks 0 to 1.
            var lastBlock = (address + len - 1) / BlockSize;

            // Skip and Take clip to the array, so a range past the end returns fewer blocks rather
            // than throwing.
            var blocksToRead = Blocks.Skip(firstBlock).Take(lastBlock - firstBlock + 1);

            return blocksToRead.ToArray();
        }
    }
}
