// Stand-in: a simulated Hydra chip, reached through the Win32 stand-ins in Win32/ where there is no
// Windows HID stack and no chip. It speaks the message framing of Device.cs. Its state is one folder,
// named by HYDRA_CHIP_DIR (default: HydraChip in the temp folder), made with defaults when absent:
//   flash.bin     the 4 MiB NOR flash: 64 blocks of 64 KiB, 15 positions of 0x40000 from 0x40000
//   ecu.bin       the 256 KiB ECU image that ReadECU reads while the ignition is on
//   firmware.bin  the 256 KiB flash of the boot loader (16 sectors of 16 KiB), the firmware last written
//   serial.txt    the USB serial number, hex digits
//   ignition      present while the ignition is on
//   unplugged     present while the chip is pulled out
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace DRAVERIX.Hardware.Win32
{
    /// <summary>
    /// The simulated chip: answers each request as it arrives and, in normal mode, sends its
    /// status every StatusInterval.
    /// </summary>
    internal sealed class HydraChip
    {
        public const int ReportSize = 65;
        public const short VendorId = unchecked((short)0xC1B7);
        public const string Manufacturer = "DRAVERIX";
        public const string Product = "Hydra Chip";

        private const short NormalProductId = 0x1977;
        private const short BootProductId = 0x1983;
        private const int MaxMessageSize = 2048;
        private const int MemorySize = 0x400000;
        private const int BlockCount = 64;
        private const int BlockSize = MemorySize / BlockCount;
        private const int PositionSize = 0x40000;
        private const int PositionOffset = 0x40000;
        private const int PositionCount = 15;
        private const int EcuSize = 0x40000;
        private const int SectorSize = 0x4000;
        private const int SectorCount = 16;
        private const int ApplicationAddress = 0x4000;
        private const int StatusInterval = 300;
        // Version 1.0.0.0, stored revision first.
        private const int Version = 0x01000000;

        private static readonly object chips = new object();
        private static readonly ConditionalWeakTable<SafeFileHandle, HidFile> files = new ConditionalWeakTable<SafeFileHandle, HidFile>();
        private static HydraChip current;
        private static int handles = 0x100;
        private static int enumerations;

        private readonly string folder;
        private readonly byte[] flash;
        private readonly byte[] ecu;
        private readonly byte[] firmware;
        private readonly List<HidFile> readers = new List<HidFile>();
        private readonly Timer statusTimer;
        // Rx reports, messages, data bytes, overflows, then the same for Tx, as GetStatistics sends them.
        private readonly int[] stats = new int[8];
        private string path;
        private bool boot;
        private DateTime connected;
        private byte[] message;
        private int messageLen;
        private short messageRouting;
        private int messageCommand;
        private bool messageSystem;

        private HydraChip(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            flash = Load("flash.bin", Blank(MemorySize));
            byte[] image = Blank(EcuSize);
            image[0x3FF63] = (byte)'C';
            image[0x3FF6D] = (byte)'F';
            Encoding.ASCII.GetBytes("HCSIM001").CopyTo(image, 0x3FF06);
            ecu = Load("ecu.bin", image);
            firmware = Load("firmware.bin", Blank(SectorCount * SectorSize));
            if (!File.Exists(Combine("serial.txt")))
            {
                File.WriteAllText(Combine("serial.txt"), "A1B2C3D4E5F6");
            }
            statusTimer = new Timer(Tick, null, StatusInterval, StatusInterval);
        }

        /// <summary>
        /// Gets the chip of the state folder HYDRA_CHIP_DIR names now; another folder is another chip.
        /// </summary>
        public static HydraChip Current
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("HYDRA_CHIP_DIR");
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.GetTempPath(), "HydraChip");
                }
                lock (chips)
                {
                    if (current == null || current.folder != folder)
                    {
                        if (current != null)
                        {
                            current.statusTimer.Dispose();
                        }
                        current = new HydraChip(folder);
                    }
                    return current;
                }
            }
        }

        public short ProductId
        {
            get { return boot ? BootProductId : NormalProductId; }
        }

        public string Serial
        {
            get { return File.ReadAllText(Combine("serial.txt")).Trim(); }
        }

        public static HidFile Find(SafeFileHandle handle)
        {
            HidFile file;
            return files.TryGetValue(handle, out file) ? file : null;
        }

        /// <summary>
        /// Gets the current chip when the handle is open on its present path; otherwise null.
        /// </summary>
        public static HydraChip Attached(SafeFileHandle handle)
        {
            HidFile file = Find(handle);
            HydraChip chip = Current;
            lock (chip)
            {
                return file != null && file.Path == chip.path ? chip : null;
            }
        }

        /// <summary>
        /// Lists the chip's path while it is plugged in; plugging it in gives it a new path.
        /// </summary>
        public string[] Enumerate()
        {
            lock (this)
            {
                if (File.Exists(Combine("unplugged")))
                {
                    path = null;
                }
                else if (path == null)
                {
                    Attach(false);
                }
                return path == null ? new string[0] : new string[] { path };
            }
        }

        /// <summary>
        /// Opens the present path; the handle never owns a real file descriptor.
        /// </summary>
        public SafeFileHandle Open(string fileName, bool read)
        {
            lock (this)
            {
                if (fileName != path)
                {
                    return new SafeFileHandle(new IntPtr(-1), false);
                }
                // The handle value comes from a counter and is not a kernel handle. With
                // ownsHandle false, disposing it never calls CloseHandle as a CreateFile handle
                // would, but IsClosed still turns true. Send relies on that to drop closed
                // readers.
                SafeFileHandle handle = new SafeFileHandle(new IntPtr(Interlocked.Increment(ref handles)), false);
                HidFile file = new HidFile(handle, fileName);
                files.Add(handle, file);
                if (read)
                {
                    readers.Add(file);
                }
                return handle;
            }
        }

        /// <summary>
        /// Takes the reports written to a handle of the present path.
        /// </summary>
        public bool Receive(HidFile file, byte[] buffer, int count)
        {
            lock (this)
            {
                if (file.Path != path)
                {
                    return false;
                }
                for (int offset = 0; offset + ReportSize <= count; offset += ReportSize)
                {
                    Receive(buffer, offset);
                }
                return true;
            }
        }

        private void Attach(bool bootMode)
        {
            boot = bootMode;
            path = string.Format(@"\\?\hid#vid_c1b7&pid_{0:x4}#hydra#{1}", ProductId, Interlocked.Increment(ref enumerations));
            message = null;
            connected = DateTime.Now;
            Array.Clear(stats, 0, stats.Length);
        }

        private void Tick(object state)
        {
            lock (this)
            {
                if (File.Exists(Combine("unplugged")))
                {
                    path = null;
                }
                if (path != null && !boot)
                {
                    Send(0, (int)DRAVERIXCommand.GetStatus, false, new byte[] { (byte)(File.Exists(Combine("ignition")) ? 1 : 0) });
                }
            }
        }

        /// <summary>
        /// Puts the reports back together as Device.ProcessReport does and runs each message.
        /// </summary>
        private void Receive(byte[] buffer, int offset)
        {
            stats[0]++;
            short routing = BitConverter.ToInt16(buffer, offset + 1);
            int start;
            if (message != null && routing == messageRouting && buffer[offset + 3] != 0)
            {
                start = 5;
            }
            else
            {
                messageRouting = routing;
                messageSystem = (buffer[offset + 4] & 0x80) != 0;
                messageCommand = BitConverter.ToInt32(buffer, offset + 5);
                message = new byte[BitConverter.ToUInt16(buffer, offset + 9)];
                messageLen = 0;
                start = 11;
            }
            int len = Math.Min(message.Length - messageLen, ReportSize - start);
            Buffer.BlockCopy(buffer, offset + start, message, messageLen, len);
            messageLen += len;
            if (messageLen == message.Length)
            {
                byte[] data = message;
                message = null;
                Execute(messageRouting, messageCommand, messageSystem, data);
            }
        }

        private void Execute(short routing, int command, bool system, byte[] data)
        {
            stats[1]++;
            stats[2] += data.Length;
            byte[] reply = system ? SystemCommand(command) : boot ? BootCommand(command, data) : UserCommand(command, data);
            if (reply != null)
            {
                Send(routing, command, system, reply);
            }
            // RunBoot (32) and RunUser (33) restart the chip under the other product id.
            if (!system && command == (boot ? 33 : 32))
            {
                Attach(!boot);
            }
        }

        private byte[] SystemCommand(int command)
        {
            switch (command)
            {
                case 1: // GetSystemInfo
                    byte[] info = new byte[12];
                    info[0] = 12;
                    info[1] = 0x80;
                    BitConverter.GetBytes((short)MaxMessageSize).CopyTo(info, 4);
                    info[6] = 8;
                    info[7] = 8;
                    BitConverter.GetBytes(Version).CopyTo(info, 8);
                    return info;
                case 2: // GetHardwarePlatform
                    byte[] name = new byte[16];
                    Encoding.ASCII.GetBytes("HydraChip").CopyTo(name, 0);
                    return name;
                case 3: // GetStatistics
                    byte[] reply = new byte[40];
                    BitConverter.GetBytes(40).CopyTo(reply, 0);
                    BitConverter.GetBytes((int)DateTime.Now.Subtract(connected).TotalMilliseconds).CopyTo(reply, 4);
                    Buffer.BlockCopy(stats, 0, reply, 8, 32);
                    return reply;
                case 4: // ResetStatistics
                    Array.Clear(stats, 0, stats.Length);
                    connected = DateTime.Now;
                    return new byte[] { 0 };
            }
            return null;
        }

        private byte[] UserCommand(int command, byte[] data)
        {
            switch ((DRAVERIXCommand)command)
            {
                case DRAVERIXCommand.GetInformation:
                    byte[] reply = new byte[28];
                    Buffer.BlockCopy(new int[] { 0, Version, MemorySize, BlockCount, PositionSize, PositionOffset, PositionCount }, 0, reply, 0, 28);
                    return reply;
                case DRAVERIXCommand.Read:
                    return Read(flash, data);
                case DRAVERIXCommand.ReadECU:
                    return File.Exists(Combine("ignition")) ? Read(ecu, data) : new byte[] { 1 };
                case DRAVERIXCommand.Write:
                    int address = BitConverter.ToInt32(data, 0);
                    int len = BitConverter.ToInt32(data, 4);
                    if (address < 0 || address >= MemorySize)
                    {
                        return new byte[] { 2 };
                    }
                    if (len <= 0 || len != data.Length - 8 || len > MemorySize - address)
                    {
                        return new byte[] { 3 };
                    }
                    Program("flash.bin", flash, address, data, 8, len);
                    return new byte[] { 0 };
                case DRAVERIXCommand.Erase:
                    for (int i = 0; i < data[0]; i++)
                    {
                        short block = BitConverter.ToInt16(data, 1 + i * 2);
                        if (block < 0 || block >= BlockCount)
                        {
                            return new byte[] { 3 };
                        }
                        Erase("flash.bin", flash, block * BlockSize, BlockSize);
                    }
                    return new byte[] { 0 };
            }
            return null;
        }

        private byte[] BootCommand(int command, byte[] data)
        {
            int address = data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;
            switch (command)
            {
                case 33: // RunUser
                case 38: // ResetCipher
                    return new byte[] { 0 };
                case 34: // GetBootInfo: one size class of 16 KiB for all 16 sectors
                    byte[] info = new byte[24];
                    Buffer.BlockCopy(new int[] { ApplicationAddress, SectorCount, 1, 1, SectorSize, 0xFFFF }, 0, info, 0, 24);
                    return info;
                case 35: // ReadFlash
                    int len = BitConverter.ToInt32(data, 4);
                    if (address < 0 || len <= 0 || len > MaxMessageSize || len > firmware.Length - address)
                    {
                        return new byte[] { 2 };
                    }
                    byte[] read = new byte[len];
                    Buffer.BlockCopy(firmware, address, read, 0, len);
                    return read;
                case 36: // WriteFlash
                    if (address < 0 || data.Length - 4 > firmware.Length - address)
                    {
                        return new byte[] { 2 };
                    }
                    Program("firmware.bin", firmware, address, data, 4, data.Length - 4);
                    return new byte[] { 0 };
                case 37: // EraseFlash
                    int last = BitConverter.ToInt32(data, 4);
                    if (address < 0 || last >= SectorCount || address > last)
                    {
                        return new byte[] { 2 };
                    }
                    Erase("firmware.bin", firmware, address * SectorSize, (last - address + 1) * SectorSize);
                    return new byte[] { 0 };
            }
            return null;
        }

        /// <summary>
        /// Reads [int address][int len]: 0 and the bytes, or NAK 2 (address) or 3 (length).
        /// </summary>
        private static byte[] Read(byte[] memory, byte[] data)
        {
            int address = BitConverter.ToInt32(data, 0);
            int len = BitConverter.ToInt32(data, 4);
            if (address < 0 || address >= memory.Length)
            {
                return new byte[] { 2 };
            }
            if (len <= 0 || len >= MaxMessageSize || len > memory.Length - address)
            {
                return new byte[] { 3 };
            }
            byte[] reply = new byte[len + 1];
            Buffer.BlockCopy(memory, address, reply, 1, len);
            return reply;
        }

        /// <summary>
        /// Programs as NOR flash does: a write can only clear bits.
        /// </summary>
        private void Program(string name, byte[] memory, int address, byte[] data, int offset, int len)
        {
            for (int i = 0; i < len; i++)
            {
                memory[address + i] &= data[offset + i];
            }
            Save(name, memory, address, len);
        }

        /// <summary>
        /// Erasing sets the bytes to 0xFF.
        /// </summary>
        private void Erase(string name, byte[] memory, int address, int len)
        {
            for (int i = 0; i < len; i++)
            {
                memory[address + i] = 0xFF;
            }
            Save(name, memory, address, len);
        }

        private void Save(string name, byte[] memory, int address, int len)
        {
            using (FileStream stream = new FileStream(Combine(name), FileMode.Open, FileAccess.Write))
            {
                stream.Seek(address, SeekOrigin.Begin);
                stream.Write(memory, address, len);
            }
        }

        /// <summary>
        /// Frames a message as Device.Send does and queues its reports together to every reader of
        /// the present path.
        /// </summary>
        private void Send(short routing, int command, bool system, byte[] data)
        {
            List<byte[]> reports = new List<byte[]>();
            int offset = 0;
            do
            {
                byte[] report = new byte[ReportSize];
                BitConverter.GetBytes(routing).CopyTo(report, 1);
                int start = 5;
                if (reports.Count == 0)
                {
                    report[4] = system ? (byte)0x80 : (byte)0;
                    BitConverter.GetBytes(command).CopyTo(report, 5);
                    BitConverter.GetBytes((ushort)data.Length).CopyTo(report, 9);
                    start = 11;
                }
                else
                {
                    report[3] = (byte)reports.Count;
                }
                int len = Math.Min(data.Length - offset, ReportSize - start);
                Buffer.BlockCopy(data, offset, report, start, len);
                offset += len;
                reports.Add(report);
            }
            while (offset < data.Length);

            stats[4] += reports.Count;
            stats[5]++;
            stats[6] += data.Length;
            readers.RemoveAll(r => r.Handle.IsClosed);
            foreach (HidFile reader in readers)
            {
                if (reader.Path == path)
                {
                    reader.Push(reports);
                }
            }
        }

        private string Combine(string name)
        {
            return Path.Combine(folder, name);
        }

        private byte[] Load(string name, byte[] blank)
        {
            if (!File.Exists(Combine(name)))
            {
                File.WriteAllBytes(Combine(name), blank);
            }
            return File.ReadAllBytes(Combine(name));
        }

        private static byte[] Blank(int size)
        {
            byte[] blank = new byte[size];
            for (int i = 0; i < size; i++)
            {
                blank[i] = 0xFF;
            }
            return blank;
        }
    }
}
