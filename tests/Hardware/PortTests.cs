/*
 * Exercises DRAVERIXPort, Device, UsbMessageListener and BootInfo against a chip whose whole state
 * the test drives through files in a temporary folder named by HYDRA_CHIP_DIR. The presence of the
 * "unplugged" and "ignition" files stands for the plug and the key, while flash.bin, ecu.bin,
 * firmware.bin and serial.txt hold its memories and serial. Each test writes any chip files it
 * needs, then opens the port through Open or Plug. Every connection change the port raises is
 * queued in one shared collection, so Next hands them back in the order they were reported.
 * Dispose closes the port before the folder is removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DRAVERIX.Hardware;
using Xunit;

namespace HydraFlash.Tests.Hardware
{
    /// <summary>
    /// The library's jobs through a DRAVERIXPort and the stand-in chip, each test on a state
    /// folder of its own (the tests run one at a time).
    /// </summary>
    public sealed class PortTests : IDisposable
    {
        /// <summary>
        /// Shared timeout in milliseconds for waiting on a connection change, for the polling in
        /// Until, and for direct transfers in the Device tests.
        /// </summary>
        private const int Wait = 5000;

        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets a new folder and no chip
        /// state carries over. The "N" format gives 32 hex digits without dashes.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "hydra-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Fed from the port's DeviceConnectionChanged handler, which need not run on the test's
        /// thread. BlockingCollection lets the test block with a timeout until the next change
        /// arrives. Mode means something only when Connected is true.
        /// </summary>
        private readonly BlockingCollection<(DeviceHandle Handle, bool Connected, DeviceMode Mode)> changes = new BlockingCollection<(DeviceHandle, bool, DeviceMode)>();
        /// <summary>
        /// Created in Open rather than in the constructor, so a test can prepare the chip's files
        /// before the port first looks for the device.
        /// </summary>
        private DRAVERIXPort port;

        public PortTests()
        {
            Directory.CreateDirectory(folder);
            // The variable is process-wide and is read when the port opens, so it must be set
            // before Open. This is why the tests cannot share the process in parallel.
            Environment.SetEnvironmentVariable("HYDRA_CHIP_DIR", folder);
        }

        public void Dispose()
        {
            // Null when a test never opened a port, as in the tests of handles, listeners and
            // BootInfo.
            if (port != null)
            {
                port.Dispose();
            }
            // Recursive delete removes every file the test and the chip wrote, after the port has
            // been disposed above.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ConnectionIsReportedOnPlugAndUnplug()
        {
            // With the unplugged marker present before the port opens, nothing may be reported.
            // The 1200 ms wait is the window in which an unwanted report would have to show up.
            Mark("unplugged", true);
            Open();
            Assert.False(changes.TryTake(out _, 1200));

            // Removing the marker plugs the chip in, and the port must report it in normal mode.
            Mark("unplugged", false);
            var plugged = Next();
            Assert.True(plugged.Connected);
            Assert.Equal(DeviceMode.Normal, plugged.Mode);

            Mark("unplugged", true);
            var pulled = Next();
            // The disconnect carries the same path as the connect, which is how a listener pairs
            // the two reports.
            Assert.Equal(plugged.Handle.Path, pulled.Handle.Path);
            Assert.False(pulled.Connected);
        }

        [Fact]
        public void WriteReadValidateAndEraseRoundTrip()
        {
            DeviceHandle handle = Plug();
            HardwareInfo info = port.GetHardwareInfo(handle);
            // Position 1 starts at 0x80000 (see HardwareInfoComeFromTheChip), so this test leaves
            // position 0 untouched.
            int address = info.GetPositionAddress(1);
            byte[] data = Pattern(0x3000, 1);

            port.Write(handle, address, data);
            Assert.Equal(data, port.Read(handle, address, data.Length));
            port.Validate(handle, address, data);

            // Without an erase a write can only clear bits.
            byte[] more = Pattern(0x3000, 2);
            port.Write(handle, address, more);
            // Programming ANDs the new byte into the old one. For example, 0xF0 written over 0x3C
            // leaves 0x30.
            byte[] both = data.Zip(more, (a, b) => (byte)(a & b)).ToArray();
            Assert.Equal(both, port.Read(handle, address, data.Length));
            // flash.bin mirrors the flash by absolute address, so the same bytes sit at the file
            // offset equal to the address.
            Assert.Equal(both, File.ReadAllBytes(State("flash.bin")).Skip(address).Take(data.Length));

            // Erasing position 1's four blocks sets every byte back to 0xFF, so bits the second
            // write cleared can be set again.
            port.Erase(handle, info.GetBlocks(1));
            Assert.All(port.Read(handle, address, data.Length), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void DeviceStatusFollowsTheIgnition()
        {
            DeviceHandle handle = Plug();
            Mark("ignition", true);
            // Until polls because the reported ECU power need not change at the same moment as the
            // marker file.
            Assert.True(Until(() => port.GetDeviceStatus(handle).ECUPower));
            Mark("ignition", false);
            Assert.True(Until(() => !port.GetDeviceStatus(handle).ECUPower));
        }

        [Fact]
        public void ReadECUIsRefusedWithTheIgnitionOffAndAnsweredWithItOn()
        {
            // A 0x40000-byte ECU image. The later read at 0x3F000 of 0x1000 bytes ends exactly at
            // its last byte, because 0x3F000 + 0x1000 = 0x40000.
            byte[] image = Pattern(0x40000, 3);
            File.WriteAllBytes(State("ecu.bin"), image);
            DeviceHandle handle = Plug();
            // With ECU power off the port refuses the read with an ArgumentException, not with a
            // device I/O error.
            Assert.Throws<ArgumentException>(() => port.ReadECU(handle, 0x1000, 0x400));

            Mark("ignition", true);
            Assert.True(Until(() => port.GetDeviceStatus(handle).ECUPower));
            Assert.Equal(image.Skip(0x3F000).Take(0x1000), port.ReadECU(handle, 0x3F000, 0x1000));
        }

        [Fact]
        public void HardwareAndDeviceInfoComeFromTheChip()
        {
            // The chip reports this text from serial.txt as its serial number.
            File.WriteAllText(State("serial.txt"), "0123456789AB");
            DeviceHandle handle = Plug();

            HardwareInfo info = port.GetHardwareInfo(handle);
            Assert.Equal(15, info.PositionCount);
            Assert.Equal(0x40000, info.PositionSize);
            Assert.Equal(0x80000, info.GetPositionAddress(1));
            // The 0x40000-byte position is covered by four blocks of 0x10000. Since 0x80000 /
            // 0x10000 = 8, position 1 holds blocks 8 to 11.
            Assert.Equal(new short[] { 8, 9, 10, 11 }, info.GetBlocks(1));
            Assert.Equal(new Version(1, 0, 0, 0), info.FirmwareVersion);

            DeviceInfo device = port.GetDeviceInfo(handle);
            Assert.Equal("0123456789AB", device.SerialNumber);
            Assert.Equal(2048, device.MaxMessageSize);
            Assert.Equal("HydraChip", device.Platform);
        }

        [Fact]
        public void StatisticsCountTheTrafficSinceTheirReset()
        {
            DeviceHandle handle = Plug();
            // The port keeps its devices to itself: a program reaches the statistics through a
            // Device of its own on the reported path.
            using (Device device = new Device(new HidAttributes() { Path = handle.Path }, DeviceMode.Normal))
            {
                // ResetStats clears both directions' counters, so only the read below and the
                // statistics request itself are counted.
                Assert.True(device.Connect());
                device.ResetStats();
                port.Read(handle, 0, 100);
                DeviceStats stats = device.ReadStats();

                // Received: the read request (8 bytes) and the statistics request, a report each.
                Assert.Equal(2, stats.Rx.MessageCount);
                Assert.Equal(2, stats.Rx.ReportCount);
                // Only the read request carries data: its 8 bytes are the address and the length,
                // 4 bytes each, as in the transfer test below. The statistics request adds a
                // report but no bytes.
                Assert.Equal(8, stats.Rx.MessageDataLen);
                // Sent: at least the reset reply (1 byte) and the read reply (101 bytes, 2 reports).
                Assert.True(stats.Tx.ReportCount >= 3);
                Assert.True(stats.Tx.MessageDataLen >= 102);
            }
        }

        [Fact]
        public void FirmwareUpdateRunsThroughBootMode()
        {
            // Old firmware: the new image reads back only if its sectors were erased first.
            byte[] old = Pattern(0x40000, 7);
            File.WriteAllBytes(State("firmware.bin"), old);
            DeviceHandle handle = Plug();
            // The new image is 20000 bytes of a different pattern, written over the random old
            // firmware.
            byte[] image = Pattern(20000, 4);
            var stages = new List<DeviceUpdateState>();
            var completed = new BlockingCollection<DeviceOperationCompletedEventArgs>();
            // Both handlers are attached before the update starts, so no stage and no completion
            // is missed. A stage may be reported more than once, hence the Distinct below.
            port.UpdateProgressChanged += (s, e) => stages.Add(e.State);
            port.UpdateCompleted += (s, e) => completed.Add(e);

            port.UpdateDeviceAsync(handle, image);
            // The update runs in the background. The test blocks on the completion event for up to
            // 15 seconds.
            Assert.True(completed.TryTake(out var result, 15000));
            // The exception text becomes the assertion message, so a failed update shows why it
            // failed.
            Assert.True(result.Success, result.Exception?.ToString());
            Assert.Equal(new[] { DeviceUpdateState.EnteringBootMode, DeviceUpdateState.ResettingCipher, DeviceUpdateState.Erasing, DeviceUpdateState.Writing, DeviceUpdateState.RunningApplication }, stages.Distinct().ToArray());
            byte[] firmware = File.ReadAllBytes(State("firmware.bin"));
            // The image lands at 0x4000, the application address. The first 0x4000 bytes below it
            // keep their old contents.
            Assert.Equal(image, firmware.Skip(0x4000).Take(image.Length));
            Assert.Equal(old.Take(0x4000), firmware.Take(0x4000));

            // Gone, back in boot mode, gone, back in normal mode.
            var modes = Enumerable.Range(0, 4).Select(i => Next()).ToArray();
            Assert.Equal(new[] { false, true, false, true }, modes.Select(c => c.Connected));
            Assert.Equal(DeviceMode.Boot, modes[1].Mode);
            Assert.Equal(DeviceMode.Normal, modes[3].Mode);
        }

        [Fact]
        public void ChipRefusesBadAddressesLengthsAndBlocks()
        {
            DeviceHandle handle = Plug();
            // The flash ends at 0x400000, so that address is out of range. From 0x3FFFF0 only 16
            // bytes remain, so a read of 32 passes the address check and fails on its length.
            Assert.Contains("invalid read address", Assert.Throws<DeviceIOException>(() => port.Read(handle, 0x400000, 16)).Message);
            Assert.Contains("invalid read length", Assert.Throws<DeviceIOException>(() => port.Read(handle, 0x3FFFF0, 32)).Message);
            Assert.Contains("invalid write address", Assert.Throws<DeviceIOException>(() => port.Write(handle, 0x400000, new byte[4])).Message);
            // With 0x10000-byte blocks the 0x400000 flash has blocks 0 to 63, so 64 is the first
            // invalid one.
            Assert.Contains("invalid block number", Assert.Throws<DeviceIOException>(() => port.Erase(handle, new short[] { 64 })).Message);
        }

        [Fact]
        public void ValidationFailureNamesTheAddress()
        {
            DeviceHandle handle = Plug();
            int address = port.GetHardwareInfo(handle).GetPositionAddress(0);
            byte[] data = Pattern(0x2000, 5);
            port.Write(handle, address, data);

            // One flipped bit makes exactly one byte differ. The message must give its absolute
            // address, address + 0x1234, as eight upper-case hex digits.
            data[0x1234] ^= 0x01;
            var error = Assert.Throws<DeviceValidationException>(() => port.Validate(handle, address, data));
            Assert.Contains(string.Format("0x{0:X8}", address + 0x1234), error.Message);
        }

        [Fact]
        public void BootLoaderRefusesWhatDoesNotFitAndReadsItsFlash()
        {
            byte[] firmware = Pattern(0x40000, 6);
            File.WriteAllBytes(State("firmware.bin"), firmware);
            DeviceHandle handle = Plug();
            var completed = new BlockingCollection<DeviceOperationCompletedEventArgs>();
            port.UpdateCompleted += (s, e) => completed.Add(e);

            // An image past the end of the flash fails once the chip is in boot mode, and stays there.
            port.UpdateDeviceAsync(handle, new byte[0x40000]);
            Assert.True(completed.TryTake(out var result, 15000));
            Assert.False(result.Success);
            Assert.IsType<DeviceValidationException>(result.Exception);
            // The update fails before anything is erased or written, so firmware.bin is unchanged.
            Assert.Equal(firmware, File.ReadAllBytes(State("firmware.bin")));

            // Drains the disconnect caused by the switch to boot mode. The change after it is the
            // reconnect, still in boot mode.
            Next();
            var boot = Next();
            Assert.Equal(DeviceMode.Boot, boot.Mode);
            using (Device device = new Device(new HidAttributes() { Path = boot.Handle.Path }, DeviceMode.Boot))
            {
                Assert.True(device.Connect());
                Assert.Equal(0x4000, device.BootInfo.ApplicationAddress);
                Assert.Equal(firmware.Skip(0x4000).Take(0x800), device.ReadFlash(0x4000, 0x800));
                // Both the read at 0x40000 and this erase are refused by the boot loader with the
                // same NAK code, surfaced as DeviceIOException.
                Assert.Contains("NAK '0x02'", Assert.Throws<DeviceIOException>(() => device.ReadFlash(0x40000, 16)).Message);
                Assert.Contains("NAK '0x02'", Assert.Throws<DeviceIOException>(() => device.EraseFlash(0, 16)).Message);
            }
        }

        [Fact]
        public void ADeviceTakesRepliesOfAnyRoutingAndStillSendsAfterAnUnansweredConnect()
        {
            DeviceHandle handle = Plug();
            byte[] data = Pattern(100, 8);
            port.Write(handle, 0x40000, data);
            using (Device device = new Device(new HidAttributes() { Path = handle.Path }, DeviceMode.Normal))
            {
                Assert.True(device.Connect());
                // The chip answers with the request's routing, here with its top bit set, in two reports.
                UsbMessage read = new UsbMessage(226, BitConverter.GetBytes(0x40000).Concat(BitConverter.GetBytes(100)).ToArray()) { Routing = -2 };
                // The first reply byte is skipped and the 100 data bytes follow it, which makes
                // the 101-byte reply counted in the statistics test.
                Assert.Equal(data, device.Transfer(read, 226, Wait).Data.Skip(1));

                // Pulled out, the chip answers nothing: connecting fails, and a request then gets no reply.
                device.Disconnect();
                Mark("unplugged", true);
                Assert.False(Next().Connected);
                Assert.False(device.Connect());
                // With nothing answering, the transfer returns null after its 100 ms wait instead
                // of throwing.
                Assert.Null(device.Transfer(new UsbMessage(225), 225, 100));
            }
        }

        [Fact]
        public void EqualHandlesAndStatusesMatchInSetsAndNoneEqualsNull()
        {
            // Handles with the same path but different indexes are equal and hash alike, so the
            // set keeps only one.
            Assert.Single(new HashSet<DeviceHandle>() { new DeviceHandle() { Path = "a", Index = 1 }, new DeviceHandle() { Path = "a", Index = 2 } });
            // The cast selects the typed Equals overload with a null argument, which must return
            // false rather than throw.
            Assert.False(new DeviceStatus().Equals((DeviceStatus)null));
        }

        [Fact]
        public void AResetListenerWaitsForItsNextMessage()
        {
            // After Reset the listener must forget the message it already took. WaitOne(0) checks
            // without blocking, so the listener returns null and later returns only the message
            // processed after the reset.
            UsbMessageListener listener = new UsbMessageListener(ListenerWaitType.One, 226);
            listener.Process(new[] { new UsbMessage(226) });
            listener.Reset();
            Assert.Null(listener.WaitOne(0));
            UsbMessage next = new UsbMessage(226);
            listener.Process(new[] { next });
            Assert.Same(next, listener.WaitOne(0));
        }

        [Fact]
        public void BootInfoIsReadClassByClassAndRejectedWhenShorterThanItsSectorTable()
        {
            // 40 sectors over 2 bitmap columns: sectors 0 to 31 of 16 KiB, then 32 to 39 of 64 KiB.
            byte[] data = new byte[40];
            // Each size class has a row of two bitmap ints, one bit per sector. -1 gives sectors 0
            // to 31 to 0x4000 in the first column, and 0xFF gives sectors 32 to 39 to 0x10000 in
            // the second. Sector 33 follows 32 × 0x4000 = 0x80000 and one 0x10000, so it starts at
            // 0x90000.
            Buffer.BlockCopy(new int[] { 0x4000, 40, 2, 2, 0x4000, 0x10000, -1, 0, 0, 0xFF }, 0, data, 0, 40);
            SectorDescriptor sector = BootInfo.FromBinary(data).Sectors[33];
            Assert.Equal((0x90000, 0x10000), (sector.Address, sector.Size));
            // Cut to 36 bytes, the last bitmap int is lost, so the table no longer covers all 40
            // sectors and parsing must throw.
            Assert.Throws<DeviceValidationException>(() => BootInfo.FromBinary(data.Take(36).ToArray()));
        }

        private void Open()
        {
            port = new DRAVERIXPort();
            port.DeviceConnectionChanged += (s, e) =>
            {
                // The handler asks the port at event time. A disconnected handle has no mode, so
                // Normal is only filled in because the tuple needs a value, and no test reads it.
                bool connected = port.IsDeviceConnected(e.Handle);
                changes.Add((e.Handle, connected, connected ? port.GetDeviceMode(e.Handle) : DeviceMode.Normal));
            };
        }

        private DeviceHandle Plug()
        {
            // The chip starts plugged in unless the unplugged marker already exists, so the first
            // report must be a connection.
            Open();
            var change = Next();
            Assert.True(change.Connected);
            return change.Handle;
        }

        private (DeviceHandle Handle, bool Connected, DeviceMode Mode) Next()
        {
            // Failing here, rather than returning a default, stops a missed event from showing up
            // later as a confusing mismatch.
            Assert.True(changes.TryTake(out var change, Wait), "No connection change reported");
            return change;
        }

        private static bool Until(Func<bool> condition)
        {
            // The condition is tried at least once and then every 50 ms. It gives up after Wait
            // milliseconds and returns false.
            DateTime end = DateTime.Now.AddMilliseconds(Wait);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        private string State(string name)
        {
            return Path.Combine(folder, name);
        }

        private void Mark(string name, bool present)
        {
            // Only the file's presence matters, so an empty file is enough. File.Delete does not
            // throw when the file is already gone.
            if (present)
            {
                File.WriteAllText(State(name), "");
            }
            else
            {
                File.Delete(State(name));
            }
        }

        private static byte[] Pattern(int length, int seed)
        {
            byte[] data = new byte[length];
            // A seeded Random gives the same bytes on every run, and different seeds keep
            // overlapping writes distinguishable.
            new Random(seed).NextBytes(data);
            return data;
        }
    }
}
