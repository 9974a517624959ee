using System;
using System.Collections.Generic;
using System.Linq;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Contains boot information about embedded device flash memory.
    /// </summary>
    public struct BootInfo
    {
        /// <summary>
        /// Gets or sets the address of the user application base address.
        /// </summary>
        /// <remarks>
        /// The property value specifies the location of the user application base address in flash memory.
        /// The boot application should jump to this address in case the flash reading crc calculation is successful.
        /// If the value is 0 it means that no valid user application found.
        /// </remarks>
        public int ApplicationAddress
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a collection of flash sector descriptors.
        /// </summary>
        public SectorDescriptor[] Sectors
        {
            get;
            private set;
        }      
                
        /// <summary>
        /// Gets the sector number in which the specified address resides
        /// </summary>
        /// <param name="address">The address whose containing sector to retrieve</param>
        /// <returns>The containing sector number or -1 if the address is within no sector</returns>
        private int GetContainingSector(int address)
        {
            // Throws if Sectors is null, which is the case when no valid sector table was parsed.
            foreach (SectorDescriptor desc in Sectors)
            {
                // Bounds are inclusive. A zero-size sector has EndAddress below Address, so it
                // never matches.
                if (address >= desc.Address && address <= desc.EndAddress)
                {
                    return desc.Number;
                }
            }
            return -1;
        }

        /// <summary>
        /// Gets the sector numbers containing any part the specified address range.
        /// </summary>
        /// <param name="address">Address of the first byte.</param>
        /// <param name="len">The address range size in bytes.</param>
        /// <returns>
        /// A zero length array if the specified address and length do not contain complete sectors,
        /// Otherwise a list of containing sector ordinals.
        /// </returns>
        public int[] GetContainingSectors(int address, int len)
        {
            List<int> sectors = new List<int>();
            int firstSector = GetContainingSector(address);
            // A len of 0 puts the last byte before address, giving a range that ends before it
            // starts and so an empty result.
            int lastSector = GetContainingSector(address + len - 1);
            if (firstSector >= 0 && lastSector >= 0)
            {
                // Fills every number between the two ends, including sectors with no size in
                // between.
                for (int sector = firstSector; sector <= lastSector; sector++)
                {
                    sectors.Add(sector);
                }        
            }
            return sectors.ToArray();
        }

        /// <summary>
        /// Layout, little-endian: app address at 0, sector count at 4, size-class count at 8,
        /// bitmap column count at 12, then one size per class and the assignment bitmaps. A sector
        /// count of 0 or 200 and above leaves Sectors null.
        /// </summary>
        public static BootInfo FromBinary(byte[] data)
        {            
            BootInfo info = new BootInfo();
            info.ApplicationAddress = BitConverter.ToInt32(data, 0);
            int sectorCount = BitConverter.ToInt32(data, 4);
            if (sectorCount > 0 && sectorCount < 200) // Arbitrary size: should be enough for all flash sectors
            {
                info.Sectors = new SectorDescriptor[sectorCount];
                int sectorSizeCount = BitConverter.ToInt32(data, 8);
                int sectorAssignmentsCols = BitConverter.ToInt32(data, 12);
                if (sectorSizeCount < 0 || sectorAssignmentsCols < 0)
                {
                    throw new DeviceValidationException("Invalid boot information sector table size");
                }
                // With no bitmap columns only the size list is required, e.g. 3 classes need 16 +
                // 12 = 28 bytes.
                long requiredLength = 16L + 4L * sectorSizeCount;
                if (sectorSizeCount > 0 && sectorAssignmentsCols > 0)
                {
                    // Each class has a row of cols words, so the minimum is 16 + 4n + 4n * cols;
                    // e.g. 3 classes and 2 columns need 16 + 12 + 24 = 52 bytes.
                    requiredLength = 16L + 4L * sectorSizeCount + 4L * sectorSizeCount * sectorAssignmentsCols;
                }
                if (requiredLength > data.Length)
                {
                    throw new DeviceValidationException("Boot information data is shorter than its sector table");
                }
                int[] sectorSizes = new int[sectorSizeCount];
                for (int sectorSizeOrdinal = 0; sectorSizeOrdinal < sectorSizeCount; sectorSizeOrdinal++)
                {
                    sectorSizes[sectorSizeOrdinal] = BitConverter.ToInt32(data, 16 + sectorSizeOrdinal * 4);
                }

                int[,] sectorAssignments = new int[sectorSizeCount, sectorAssignmentsCols];
                for (int sectorSizeOrdinal = 0; sectorSizeOrdinal < sectorSizeCount; sectorSizeOrdinal++)
                {
                    for (int col = 0; col < sectorAssignmentsCols; col++)
                    {
                        // Each class's row of columns follows the previous class's row.
                        sectorAssignments[sectorSizeOrdinal, col] = BitConverter.ToInt32(data, 16 + (4 * sectorSizeCount) + (sectorSizeOrdinal * sectorAssignmentsCols * 4) + (col * 4));
                    }
                }

                // Sectors are laid out back to back from address 0; a sector with no size class
                // keeps Address and Size 0 and does not advance the running address.
                int addr = 0;
                for (int sectorOrdinal = 0; sectorOrdinal < sectorCount; sectorOrdinal++)
                {
                    info.Sectors[sectorOrdinal].Number = sectorOrdinal;
                    int size = GetSectorSize(sectorAssignments, sectorSizes, sectorOrdinal);
                    if (size > 0)
                    {
                        info.Sectors[sectorOrdinal].Address = addr;
                        info.Sectors[sectorOrdinal].Size = size;
                        addr += size;
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Each column holds 32 sector bits, e.g. sector 37 is bit 5 of column 1. The first size
        /// class with the bit set wins; 0 means no class claims the sector.
        /// </summary>
        private static int GetSectorSize(int[,] sectorAssignments, int[] sectorSizes, int sectorNumber)
        {
            int i = sectorNumber / 32;            
            if (sectorAssignments.GetLength(1) > i)
            {
                int k = sectorNumber % 32;
                // Go over size classes
                for (int j = 0; j < sectorAssignments.GetLength(0); j++)
                {
                    if ((sectorAssignments[j, i] & (1 << k)) != 0)
                    {
                        return sectorSizes[j];
                    }
                }
            }
            return 0;
        }
    }
}
