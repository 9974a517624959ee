/*
 * Reads and writes the 122-byte checksummed calibration header, and fetches calibration data from
 * a local file or the web server. Local .efu and .hcf files and all web downloads are decrypted in
 * place before use. FormatCalibration then lays the raw data into an erased (0xFF) image of
 * Hardware.PositionSize bytes, with a layout chosen by the input length. It inspects marker bytes
 * to choose an ECU type and stamps a fresh header over the first 122 bytes. GetStandardFileNames
 * separately lists the calibration names published on the web server.
 */
using HydraFlash.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace HydraFlash
{
    /// <summary>
    /// Header layout: byte 0 holds the ECU type, byte 1 the switch type and bit 0 of byte 2 the
    /// source. Bytes 6–9 hold the chip ID, 10–13 the user ID and 14–21 the date as an OLE
    /// Automation double. Bytes 22–117 hold the ASCII file name and 118–121 a CRC-32 of bytes
    /// 0–117. Bytes 3–5 are left zero when written.
    /// </summary>
    struct CalibrationHeader
    {
        public const int BinarySize = 122;

        public byte ECUType;
        public byte SwitchType;
        public CalibrationSource Source;
        public int ChipID;
        public int UserID;
        public DateTime Date;
        public string FileName;
        bool crcValid;
        public bool IsBlank;
        public bool IsCRCValid { readonly get { return crcValid; } private set { crcValid = value; } }

        /// <summary>
        /// The loop runs from offset up to count, so count is an end index rather than a length,
        /// and the result is true only when every byte in that range is 0xFF.
        /// </summary>
        static bool CheckIsBlank(byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < count; i++)
            {
                if (buffer[i] != 0xFF)
                    return false;
            }
            return true;
        }

        public override string ToString()
        {
            if (IsBlank)
                return "Blank";
            else
                return string.Format("FileName: {0}", FileName);
        }

        /// <summary>
        /// Expects at least 122 bytes. When the stored checksum does not match, only IsBlank is set
        /// and every other field keeps its default, so a bad header is reported as blank rather
        /// than raising an error.
        /// </summary>
        public static CalibrationHeader FromBinary(byte[] data)
        {
            CalibrationHeader header = new CalibrationHeader();

            string crc32 = string.Empty;
            CRC32 hash = new CRC32();
            foreach (byte n in hash.ComputeHash(data, 0, 118))
            {
                crc32 += n.ToString("x2").ToLower();
            }
            // The digest bytes become a hex string read as one number, so digest 12 34 56 78 gives
            // 0x12345678; ToBinary derives its checksum the same way, so a header it wrote
            // compares equal here.
            uint compcrc32 = Convert.ToUInt32(crc32, 16);
            uint hdrcrc32 = BitConverter.ToUInt32(data, 118);
            if (compcrc32 == hdrcrc32)
            {
                header.ECUType = data[0];
                header.SwitchType = data[1];
                // Only bit 0 selects the source, so the other bits of byte 2 are ignored.
                header.Source = (CalibrationSource)(data[2] & 1);
                header.ChipID = BitConverter.ToInt32(data, 6);
                header.UserID = BitConverter.ToInt32(data, 10);
                try
                {
                    header.Date = DateTime.FromOADate(BitConverter.ToDouble(data, 14));
                }
                catch (Exception)
                {
                    // This is for backwards compatibility with older cal file headers that might have empty date-time
                    // from creating cal files in an HCF switch.
                    header.Date = DateTime.MinValue;
                }
                // The name field ends where the CRC begins, and trailing NUL padding is removed on
                // the next line.
                header.FileName = System.Text.Encoding.ASCII.GetString(data, 22, 96);
                if (!string.IsNullOrEmpty(header.FileName))
                    header.FileName = header.FileName.Replace("\0", "");
                // Encoding.ASCII decodes bytes above 0x7F as '?', so a name field starting with
                // such a byte, for example 0xFF, shows the placeholder name.
                if (header.FileName.Length > 0 && header.FileName[0] == '?')
                {
                    header.FileName = header.FileName.Replace("?", "");
                    header.FileName = "**Undefined**";
                }
            }
            else
            {
                header.IsBlank = true;
            }
            return header;
        }

        /// <summary>
        /// Fields go at the same offsets FromBinary reads, and the checksum is computed last so it
        /// covers all of them. A null FileName makes Encoding.GetBytes throw.
        /// </summary>
        public byte[] ToBinary()
        {
            byte[] data = new byte[BinarySize];
            string crc32 = string.Empty;
            data[0] = ECUType;
            data[1] = SwitchType;
            data[2] = (byte)Source;
            BitConverter.GetBytes(ChipID).CopyTo(data, 6);
            BitConverter.GetBytes(UserID).CopyTo(data, 10);
            BitConverter.GetBytes(Date.ToOADate()).CopyTo(data, 14);
            // The name field holds 96 bytes, up to the CRC at 118; a longer name is cut there.
            byte[] name = Encoding.ASCII.GetBytes(FileName);
            Array.Copy(name, 0, data, 22, Math.Min(name.Length, 96));
            CRC32 hash = new CRC32();
            foreach (byte n in hash.ComputeHash(data, 0, 118))
            {
                crc32 += n.ToString("x2").ToLower();
            }
            uint compcrc32 = Convert.ToUInt32(crc32, 16);
            // Written with BitConverter, matching the read at offset 118 in FromBinary.
            BitConverter.GetBytes(compcrc32).CopyTo(data, 118);
            return data;
        }
    }

    public struct CalibrationInfo : IComparable<CalibrationInfo>
    {
        public bool PATS;
        public bool Programmed;
        public CalibrationSource Source;
        public string Path;
        public string HexName;
        public string FileName;
        public int HP;
        public string Description;
        public DateTime Date;
        public int UserID;
        /// <summary>
        /// Web entries join with '/' to form a URL path; local files use a backslash.
        /// </summary>
        public string FullPath
        {
            get
            {
                if (Source == CalibrationSource.Web)
                    return string.Format("{0}/{1}", Path, FileName);
                else
                    return string.Format("{0}\\{1}", Path, FileName);
            }
        }
        public override string ToString()
        {
            return string.Format("{0}: {1} HP - {2}", HexName, HP, Description);
        }

        /// <summary>
        /// Sorts by HexName, then HP ascending, then Description; for equal names, 100 HP against
        /// 150 HP returns -50, placing the 100 HP entry first.
        /// </summary>
        public int CompareTo(CalibrationInfo other)
        {
            int i = string.Compare(HexName, other.HexName);
            if (i == 0)
            {
                if (HP == other.HP)
                    return string.Compare(Description, other.Description);
                else
                    return HP - other.HP;
            }
            else
                return i;
        }
    }

    static class Calibrations
    {
        static string standardCalibrationURL = "http://downloads.example/hydra/downloads/_cal256k/_all_files_v1.txt";

        /// <summary>
        /// These values are stored in header byte 0; ECMBAD marks an image whose type markers were
        /// not recognised.
        /// </summary>
        private enum EEC_Type
        {
            ECM56K = 0,
            ECM88K = 1,
            ECM112K = 2,
            ECM216K = 3,
            ECM216KPATS = 4,
            ECMBAD = 0x7F
        }
        /// <summary>
        /// Reads one name per line, trimmed, and stops at the first empty line or the end of the
        /// text, so names after a blank line are not returned.
        /// </summary>
        public static List<string> GetStandardFileNames()
        {
            List<string> resultList = new List<string>();
            string sr = WebServer.DownloadString(WebServer.GetURL(standardCalibrationURL));
            using (StringReader sReader = new StringReader(sr))
            {
                string fileName = sReader.ReadLine();
                while (!string.IsNullOrEmpty(fileName))
                {
                    string filenametrim = fileName.Trim();
                    resultList.Add(filenametrim);
                    fileName = sReader.ReadLine();
                }
            }

            return resultList;
        }

        /// <summary>
        /// An odd-length id gets a leading '0' before conversion. The converted string is encoded
        /// as UTF-16, and the first byte of each character is kept, giving one key byte per
        /// character. For example, 'A' gives 0x41.
        /// </summary>
        static byte[] GetKeyByUserID(string id)
        {
            Encoding encoding = Encoding.Unicode;
            int length;
            byte[] key = null;
            if (id.Length % 2 != 0)
                id = '0' + id;
            string stringId = Cryptography.ASCIIToHEX(id);
            byte[] bytes = encoding.GetBytes(stringId);
            length = encoding.GetCharCount(bytes);
            Array.Resize<byte>(ref key, length);
            for (int i = 0; i < length; i++)
            {
                key[i] = bytes[i * 2];
            }
            return key;
        }

        /// <summary>
        /// Overwrites bytes 0–121 of data, which must be at least that long.
        /// </summary>
        public static void InsertCalibrationHeader(CalibrationHeader header, byte[] data)
        {
            Buffer.BlockCopy(header.ToBinary(), 0, data, 0, CalibrationHeader.BinarySize);
        }

        /// <summary>
        /// ECU type, switch type and chip ID start at zero for FormatCalibration to set. The user
        /// ID falls back to 0 when no registered ID is present, and the date is the current local
        /// time.
        /// </summary>
        public static CalibrationHeader CreateCalibrationHeader(CalibrationInfo info)
        {
            CalibrationHeader header = new CalibrationHeader();
            header.ECUType = 0;
            header.SwitchType = 0;
            header.Source = info.Source;
            header.ChipID = 0;
            header.UserID = UserRegistration.Current.ID??0;
            header.Date = DateTime.Now;
            header.FileName = info.FileName;
            return header;
        }

        /// <summary>
        /// Performs the same overwrite of the first 122 bytes as InsertCalibrationHeader.
        /// </summary>
        public static void ReplaceCalibrationHeader(CalibrationHeader header, byte[] data)
        {
            Buffer.BlockCopy(header.ToBinary(), 0, data, 0, CalibrationHeader.BinarySize);
        }

        /// <summary>
        /// Buffer.BlockCopy throws when data is shorter than the header size.
        /// </summary>
        public static CalibrationHeader GetHeader(byte[] data)
        {
            byte[] headerData = new byte[CalibrationHeader.BinarySize];
            Buffer.BlockCopy(data, 0, headerData, 0, CalibrationHeader.BinarySize);
            return CalibrationHeader.FromBinary(headerData);
        }

        /// <summary>
        /// Each supported length also has a form 8 bytes longer, copied identically, so those
        /// trailing 8 bytes are dropped. For example, 90112 bytes is 0x8000 plus 0xE000: the first
        /// 0x8000 go to 0x12000 and the rest to 0x22000. Regions not written stay 0xFF.
        /// </summary>
        static byte[] FormatCalibration(byte[] data, CalibrationInfo info)
        {
            byte[] calibration = new byte[Hardware.PositionSize];
            int dataLength = 0;

            for (int i = 0; i < calibration.Length; i++)
            {
                calibration[i] = 0xFF;
            }

            dataLength = data.GetLength(0);
            if (dataLength == 32768 || dataLength == 32776)
            {
                Buffer.BlockCopy(data, 0, calibration, 0x2000, 0x8000);
            }
            else if (dataLength == 57344 || dataLength == 57352)
            {
                Buffer.BlockCopy(data, 0, calibration, 0x2000, 0xE000);
            }
            else if (dataLength == 90112 || dataLength == 90120)
            {
                Buffer.BlockCopy(data, 0, calibration, 0x12000, 0x8000);
                Buffer.BlockCopy(data, 0x8000, calibration, 0x22000, 0xE000);
            }
            else if (dataLength == 114688 || dataLength == 114696)
            {
                Buffer.BlockCopy(data, 0, calibration, 0x12000, 0xE000);
                Buffer.BlockCopy(data, 0xE000, calibration, 0x22000, 0xE000);
            }
            else if (dataLength == 221184 || dataLength == 221192)
            {
                Buffer.BlockCopy(data, 0, calibration, 0x2000, 0xE000);
                // Here the third source block goes to 0x32000 and the fourth to 0x22000, so source
                // order is not destination order.
                Buffer.BlockCopy(data, 0xE000, calibration, 0x12000, 0xC000);
                Buffer.BlockCopy(data, 0x1A000, calibration, 0x32000, 0xE000);
                Buffer.BlockCopy(data, 0x28000, calibration, 0x22000, 0xE000);
            }
            else if (dataLength == 229376 || dataLength == 229384)
            {
                // Blocks are placed in reverse order except the last: 0x22000, 0x12000, 0x2000,
                // then 0x32000.
                Buffer.BlockCopy(data, 0, calibration, 0x22000, 0xE000);
                Buffer.BlockCopy(data, 0xE000, calibration, 0x12000, 0xE000);
                Buffer.BlockCopy(data, 0x1C000, calibration, 0x2000, 0xE000);
                Buffer.BlockCopy(data, 0x2A000, calibration, 0x32000, 0xE000);
            }
            else if (dataLength == 262144 || dataLength == 262152)
            {
                // A full-size file is copied unchanged, which requires Hardware.PositionSize to be
                // at least 0x40000.
                Buffer.BlockCopy(data, 0, calibration, 0, 0x40000);
            }
            else
            {
                throw new Exception("Unsupported calibration file source");
            }

            // insert a calibration header
            CalibrationHeader header = CreateCalibrationHeader(info);

            // The smallest images are stamped as type 0 without inspecting their contents, and the
            // method returns early.
            switch (dataLength)
            {
                case 32768:
                case 32776:
                case 57344:
                case 57352:
                    header.ECUType = 0;
                    InsertCalibrationHeader(header, calibration);
                    return calibration;
            }

            // A 0xFE at 0x12001 together with data at 0x2001 selects the 216K types; otherwise the
            // 'C','o' / 'F','o' markers decide between 112K and 88K.
            if (calibration[0x12001] == 0xFE)
            {
                if (calibration[0x2001] != 0xFF)
                {

                    // The global PATS flag forces the PATS type; without it, 0xAA at 0x1200F
                    // selects it.
                    if (HydraFlash.Forms.globals.PATSStatus)
                    {
                        header.ECUType = (byte)EEC_Type.ECM216KPATS;
                    }
                    else
                    {
                        if (calibration[0x1200F] != 0xAA)
                        {
                            header.ECUType = (byte)EEC_Type.ECM216K;
                        }
                        else
                        {
                            header.ECUType = (byte)EEC_Type.ECM216KPATS;
                        }
                    }
                }
                else
                {
                    if (calibration[0x1FF63] == 'C' && calibration[0x1FF64] == 'o' && calibration[0x1FF6D] == 'F' && calibration[0x1FF6E] == 'o')
                    {
                        header.ECUType = (byte)EEC_Type.ECM112K;
                    }
                    else if (calibration[0x19F63] == 'C' && calibration[0x19F64] == 'o' && calibration[0x19F6D] == 'F' && calibration[0x19F6E] == 'o')
                    {
                        header.ECUType = (byte)EEC_Type.ECM88K;
                    }
                    else
                    {
                        // An image with no recognised markers is stamped ECMBAD, which
                        // GetCalibrationData rejects for local files.
                        header.ECUType = (byte)EEC_Type.ECMBAD;
                    }
                }
                InsertCalibrationHeader(header, calibration);
                return calibration;
            }
            else
            {
                if (calibration[0x1FF63] == 'C' && calibration[0x1FF64] == 'o' && calibration[0x1FF6D] == 'F' && calibration[0x1FF6E] == 'o')
                {
                    header.ECUType = (byte)EEC_Type.ECM112K;
                }
                else if (calibration[0x19F63] == 'C' && calibration[0x19F64] == 'o' && calibration[0x19F6D] == 'F' && calibration[0x19F6E] == 'o')
                {
                    header.ECUType = (byte)EEC_Type.ECM88K;
                }
                else
                {
                    header.ECUType = (byte)EEC_Type.ECMBAD;
                }
                InsertCalibrationHeader(header, calibration);
                return calibration;
            }
        }

        /// <summary>
        /// Local files are read and decrypted in place according to their extension; other
        /// extensions are used as read. Web files are always decrypted with the EFU key, and the
        /// ECMBAD check is applied only to local files.
        /// </summary>
        public static byte[] GetCalibrationData(CalibrationInfo info)
        {
            byte[] file = null;
            switch (info.Source)
            {
                case CalibrationSource.File:
                    if (File.Exists(info.FullPath))
                    {
                        file = File.ReadAllBytes(info.FullPath);
                        byte[] calibration = new byte[Hardware.PositionSize];

                        for (int i = 0; i < calibration.Length; i++)
                        {
                            calibration[i] = 0xFF;
                        }

                        if (Path.GetExtension(info.FileName).ToLower() == ".efu")
                        {
                            Cryptography.Decrypt(Key.EFU, file);
                        }

                        if (Path.GetExtension(info.FileName).ToLower() == ".hcf")
                        {
                            // The key is derived from the unit's chip serial, so the same .hcf
                            // file decrypts differently on units with different serials.
                            byte[] key = GetKeyByUserID(string.Format("4675636B{0}44502D54", HydraFlash.Forms.globals.ChipSerial));
                            Cryptography.Decrypt(key, file);
                        }
                        calibration = FormatCalibration(file, info);
                        // Byte 0 of the result is the ECU type written by the header stamp, so
                        // ECMBAD here means no marker was found after decryption.
                        if (calibration[0]!=(byte)EEC_Type.ECMBAD)
                            return calibration;
                        else
                            throw new Exception("Calibration encryption does not match the serial number of the Hydra");
                    }
                    else
                    {
                        throw new Exception(string.Format("The selected calibration file with name '{0}' was not found", info.FileName));
                    }
                case CalibrationSource.Web:
                    file = WebServer.DownloadData(WebServer.GetURL(info.FullPath));
                    if (file != null)
                    {
                        // EFU type uses a separate key than the user configuration file and should be applied regardless
                        Cryptography.Decrypt(Key.EFU, file);
                    }
                    return FormatCalibration(file, info);
                default:
                    throw new Exception("Unsupported calibration file source");
            }
        }
    }
}
