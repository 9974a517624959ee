using System;
using System.Linq;
using Xunit;

namespace HydraFlash.Tests.App
{
    /// <summary>
    /// How Calibrations.FormatCalibration places each calibration file size in a position image.
    /// </summary>
    public sealed class CalibrationRuleTests
    {
        /// <param name="copies">(file offset, image address, length) of each piece</param>
        [Theory]
        [InlineData(32768, 0, 0, 0x2000, 0x8000)]
        [InlineData(57344, 0, 0, 0x2000, 0xE000)]
        [InlineData(90112, 1, 0, 0x12000, 0x8000, 0x8000, 0x22000, 0xE000)]
        [InlineData(114688, 2, 0, 0x12000, 0xE000, 0xE000, 0x22000, 0xE000)]
        [InlineData(221184, 3, 0, 0x2000, 0xE000, 0xE000, 0x12000, 0xC000, 0x1A000, 0x32000, 0xE000, 0x28000, 0x22000, 0xE000)]
        [InlineData(229376, 3, 0, 0x22000, 0xE000, 0xE000, 0x12000, 0xE000, 0x1C000, 0x2000, 0xE000, 0x2A000, 0x32000, 0xE000)]
        [InlineData(262144, 3, 0, 0, 0x40000)]
        [InlineData(100000, -1)]
        public void EachFileSizeIsPlacedWithItsECUType(int size, int ecuType, params int[] copies)
        {
            byte[] data = MainWindow.Pattern(size, size);
            // Where the size reaches them: the markers of an 88K (0x19F63) and a 112K (0x1FF63)
            // image, and those of a 216K one (0x2001 set, 0xFE at 0x12001, no 0xAA at 0x1200F).
            foreach (var mark in new[] { (0x19F63, "Co########Fo"), (0x1FF63, "Co########Fo"), (0x2001, "\0"), (0x12001, "\xFE"), (0x1200F, "\0") })
            {
                for (int i = 0; i < copies.Length; i += 3)
                {
                    for (int j = 0; j < mark.Item2.Length; j++)
                    {
                        int address = mark.Item1 + j;
                        if (address >= copies[i + 1] && address < copies[i + 1] + copies[i + 2])
                        {
                            data[copies[i] + address - copies[i + 1]] = (byte)mark.Item2[j];
                        }
                    }
                }
            }
            byte[] expected = Enumerable.Repeat((byte)0xFF, 0x40000).ToArray();
            for (int i = 0; i < copies.Length; i += 3)
            {
                Buffer.BlockCopy(data, copies[i], expected, copies[i + 1], copies[i + 2]);
            }

            // Encrypted files carry 8 bytes of padding more.
            foreach (byte[] file in new[] { data, data.Concat(new byte[8]).ToArray() })
            {
                if (ecuType < 0)
                {
                    Assert.Equal("Unsupported calibration file source", Assert.Throws<Exception>(() => MainWindow.Format(file, "x.bin")).Message);
                    continue;
                }
                byte[] image = MainWindow.Format(file, "x.bin");
                CalibrationHeader header = Calibrations.GetHeader(image);
                Assert.Equal(("x.bin", ecuType), (header.FileName, (int)header.ECUType));
                Assert.Equal(expected.Skip(CalibrationHeader.BinarySize), image.Skip(CalibrationHeader.BinarySize));
            }
        }
    }
}
