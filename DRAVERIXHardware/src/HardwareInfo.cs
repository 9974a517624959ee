/*
 * Holds the hardware description a device reports and derives memory layout figures from it.
 * FromBinary parses a fixed 28-byte block into the properties. Block size, block numbers and
 * position addresses are then computed from those values. The ComponentModel attributes describe
 * the properties for consumers such as a property grid.
 */
using System;
using System.ComponentModel;

namespace DRAVERIX.Hardware
{
    public sealed class HardwareInfo
    {
        /// <summary>
        /// Exact length FromBinary expects: seven 32-bit fields, the second of which holds four
        /// version bytes.
        /// </summary>
        public const int BinarySize = 28;

        public HardwareInfo()
        {

        }

        [DisplayName("Compatibility")]
        [Category("Hardware")]
        [Description("The compatibility version for the hardware.")]
        [ReadOnly(true)]
        public int Compatibility { get; set; }
        [DisplayName("Firmware Version")]
        [Category("Hardware")]
        [Description("The version of firmware in the hardware device.")]
        [ReadOnly(true)]
        public Version FirmwareVersion { get; set; }

        [DisplayName("Block Count")]
        [Category("Memory")]
        [Description("The total number of blocks for the memory of the hardware.")]
        [ReadOnly(true)]
        public int BlockCount { get; set; }
        [DisplayName("Size")]
        [Category("Memory")]
        [Description("The size in bytes for the memory of the hardware.")]
        [ReadOnly(true)]
        public int MemorySize { get; set; }
        [DisplayName("Position Size")]
        [Category("Memory")]
        [Description("The size in bytes of each position within the memory of the hardware.")]
        [ReadOnly(true)]
        public int PositionSize { get; set; }
        [DisplayName("Position Offset")]
        [Category("Memory")]
        [Description("The starting address for the programmable positions within the memory of the hardware.")]
        [ReadOnly(true)]
        public int PositionOffset { get; set; }
        [DisplayName("Position Count")]
        [Category("Memory")]
        [Description("The number of programmable positions within the memory of the hardware.")]
        [ReadOnly(true)]
        public int PositionCount { get; set; }

        [Browsable(false)]
        public string MemorySizeText
        {
            get
            {
                return GetSizeText(MemorySize);
            }
        }

        [Browsable(false)]
        public string PositionSizeText
        {
            get
            {
                return GetSizeText(PositionSize);
            }
        }

        [DisplayName("Block Size")]
        [Category("Memory")]
        [Description("The size in bytes for each block within the memory of the hardware.")]
        public int BlockSize
        {
            get
            {
                // Integer division, with 0 when BlockCount is 0. Example: MemorySize 1048576 and
                // BlockCount 16 give 65536; any remainder is dropped.
                return (BlockCount > 0 ? MemorySize / BlockCount : 0);
            }
        }

        /// <summary>
        /// Reads host-order fields at fixed offsets. Compatibility is at 0, and version bytes 4 to
        /// 7 are taken in reverse, so byte 7 is the major part. Memory size, block count, position
        /// size, position offset and position count follow at 8, 12, 16, 20 and 24. Data shorter
        /// than 28 bytes throws.
        /// </summary>
        public static HardwareInfo FromBinary(byte[] data)
        {
            var result = new HardwareInfo();
            result.Compatibility = BitConverter.ToInt32(data, 0);
            result.FirmwareVersion = new Version(data[7],data[6],data[5],data[4]);
            result.MemorySize = BitConverter.ToInt32(data, 8);
            result.BlockCount = BitConverter.ToInt32(data, 12);
            result.PositionSize = BitConverter.ToInt32(data, 16);
            result.PositionOffset = BitConverter.ToInt32(data, 20);
            result.PositionCount = BitConverter.ToInt32(data, 24);
            return result;
        }

        public int GetPositionAddress(int positionNumber)
        {
            // Example: offset 4096, size 8192 and position 2 give 4096 + 16384 = 20480.
            return (PositionOffset + (positionNumber * PositionSize));
        }

        string GetSizeText(int size)
        {
            // Uses 1024-based units with two decimals: 1023 gives "1023 Bytes", 1536 gives "1.50
            // KB", 3145728 gives "3.00 MB".
            if (size < 1024)
            {
                return string.Format("{0} Bytes", size);
            }
            else if (size < 1048576)
            {
                return string.Format("{0:0.00} KB", size / 1024.0);
            }
            else
            {
                return string.Format("{0:0.00} MB", size / 1048576.0);
            }
        }

        public int GetBlockNumber(int address)
        {
            // Returns the block that holds the address, or 0 when BlockSize is 0.
            return (BlockSize > 0 ? address / BlockSize : 0);
        }

        /// <summary>
        /// Lists PositionSize / BlockSize consecutive block numbers, starting at the block of the
        /// position's address. Example: offset 0, position size 131072, block size 65536 and
        /// position 2 give address 262144 and blocks 4 and 5. A zero block size yields an empty
        /// array.
        /// </summary>
        public short[] GetBlocks(int position)
        {
            var blocks = new System.Collections.Generic.List<short>();
            int address = GetPositionAddress(position);

            var blockSize = BlockSize;
            if (blockSize > 0)
            {
                int blockCount = PositionSize / blockSize;

                // add the blocks starting at the block for the address of this position
                short blockNumber = (short)GetBlockNumber(address);
                for(int i = 0; i < blockCount; i++)
                {
                    blocks.Add(blockNumber++);
                }
            }

            return blocks.ToArray();
        }
    }
}
