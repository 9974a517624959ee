using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Finds the devices of one vendor on USB, under the product id of their user application and
    /// under the one of their boot loader, keeps them connected and reports their arrival and
    /// removal. Events reach the thread of ContainerControl when one is set.
    /// </summary>
    public abstract class USBPort : IDisposable
    {
        /// <summary>
        /// How often the bus is searched for arrivals and removals, in milliseconds.
        /// </summary>
        private const int DiscoverInterval = 500;

        /// <summary>
        /// How long an update waits for the device to come back in another mode, in milliseconds.
        /// </summary>
        private const int ModeChangeTimeout = 10000;

        private readonly List<Device> devices = new List<Device>();
        private readonly System.Threading.Timer discoverTimer;
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the USBPort class. The first search runs shortly after, so
        /// that a device already plugged in is reported to the handlers attached meanwhile.
        /// </summary>
        protected USBPort()
        {
            discoverTimer = new System.Threading.Timer(DiscoverTimer_Tick, null, DiscoverInterval, Timeout.Infinite);
        }

        public short VendorId { get; protected set; }

        public short ProductId { get; protected set; }

        public short BootProductId { get; protected set; }

        /// <summary>
        /// Gets or sets the control whose thread the events are raised on. Devices are not reported
        /// before its handle is created.
        /// </summary>
        public ContainerControl ContainerControl { get; set; }

        public event DeviceEventHandler DeviceConnectionChanged;

        public event DeviceUpdateProgressChangedEventHandler UpdateProgressChanged;

        public event DeviceOperationCompletedEventHandler UpdateCompleted;

        protected Device FindDevice(DeviceHandle handle)
        {
            lock (devices)
            {
                return devices.FirstOrDefault(d => d.Handle.Equals(handle));
            }
        }

        public bool IsDeviceConnected(DeviceHandle handle)
        {
            Device device = FindDevice(handle);
            return device != null && device.Connected;
        }

        public DeviceMode GetDeviceMode(DeviceHandle handle)
        {
            return GetDevice(handle).Mode;
        }

        public DeviceInfo GetDeviceInfo(DeviceHandle handle)
        {
            return GetDevice(handle).Info;
        }

        private Device GetDevice(DeviceHandle handle)
        {
            Device device = FindDevice(handle);
            if (device == null)
            {
                throw new ArgumentException("No device found for the specified handle");
            }
            return device;
        }

        /// <summary>
        /// Writes new firmware to the device on another thread: the device is switched to its boot
        /// loader, the application sectors are erased and written, and the application is run again.
        /// UpdateProgressChanged reports each stage and UpdateCompleted the outcome.
        /// </summary>
        /// <param name="handle">The device handle</param>
        /// <param name="data">The firmware image, written at the boot loader's application address.</param>
        public void UpdateDeviceAsync(DeviceHandle handle, byte[] data)
        {
            Thread thread = new Thread(() => UpdateDevice(handle, data));
            thread.Name = "Device Update";
            thread.IsBackground = true;
            thread.Start();
        }

        private void UpdateDevice(DeviceHandle handle, byte[] data)
        {
            try
            {
                Device device = GetDevice(handle);
                if (device.Mode != DeviceMode.Boot)
                {
                    OnUpdateProgressChanged(device.Handle, 0, DeviceUpdateState.EnteringBootMode);
                    device.SetMode(DeviceMode.Boot);
                    device = WaitForDevice(DeviceMode.Boot);
                }

                OnUpdateProgressChanged(device.Handle, 0, DeviceUpdateState.ResettingCipher);
                device.ResetCipher();

                int address = device.BootInfo.ApplicationAddress;
                int[] sectors = device.BootInfo.GetContainingSectors(address, data.Length);
                if (sectors.Length == 0)
                {
                    throw new DeviceValidationException("The firmware does not fit the device's flash");
                }
                OnUpdateProgressChanged(device.Handle, 0, DeviceUpdateState.Erasing);
                device.EraseFlash(sectors.First(), sectors.Last());

                // The address takes 4 bytes of each message.
                int pieceSize = device.Info.MaxMessageSize - 4;
                for (int offset = 0; offset < data.Length; offset += pieceSize)
                {
                    byte[] piece = new byte[Math.Min(pieceSize, data.Length - offset)];
                    Buffer.BlockCopy(data, offset, piece, 0, piece.Length);
                    device.WriteFlash(address + offset, piece);
                    OnUpdateProgressChanged(device.Handle, (int)((offset + piece.Length) * 100L / data.Length), DeviceUpdateState.Writing);
                }

                OnUpdateProgressChanged(device.Handle, 100, DeviceUpdateState.RunningApplication);
                device.SetMode(DeviceMode.Normal);
                OnUpdateCompleted(device.Handle, true, null);
            }
            catch (Exception ex)
            {
                OnUpdateCompleted(handle, false, ex);
            }
        }

        private Device WaitForDevice(DeviceMode mode)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ModeChangeTimeout);
            while (DateTime.Now < end)
            {
                lock (devices)
                {
                    Device device = devices.FirstOrDefault(d => d.Mode == mode && d.Connected);
                    if (device != null)
                    {
                        return device;
                    }
                }
                Thread.Sleep(100);
            }
            throw new DeviceIOException(string.Format("The device did not return in {0} mode", mode));
        }

        private void DiscoverTimer_Tick(object state)
        {
            try
            {
                Discover();
            }
            catch (Exception)
            {
                // A failed search is retried on the next tick.
            }
            finally
            {
                lock (devices)
                {
                    if (!disposed)
                    {
                        discoverTimer.Change(DiscoverInterval, Timeout.Infinite);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the devices present on the bus with the known ones: the ones gone are disposed
        /// and reported, the new ones connected and reported.
        /// </summary>
        private void Discover()
        {
            HidAttributes[] normal = Hid.Discover(VendorId, ProductId);
            HidAttributes[] boot = Hid.Discover(VendorId, BootProductId);
            HidAttributes[] present = normal.Concat(boot).ToArray();

            Device[] gone;
            lock (devices)
            {
                gone = devices.Where(d => !present.Any(a => a.Path == d.Path)).ToArray();
            }
            foreach (Device device in gone)
            {
                // Known, though disconnected, until its removal is reported: a caller that has not
                // yet heard of it (e.g. a status timer) still finds it.
                device.Dispose();
                OnDeviceConnectionChanged(device.Handle);
                lock (devices)
                {
                    devices.Remove(device);
                }
            }

            if (ContainerControl != null && !ContainerControl.IsHandleCreated)
            {
                return;
            }

            foreach (HidAttributes attributes in present)
            {
                if (FindDevice(new DeviceHandle() { Path = attributes.Path }) != null)
                {
                    continue;
                }

                Device device = boot.Contains(attributes) ? new Device(attributes, DeviceMode.Boot) : new DRAVERIXDevice(attributes);
                device.DiscoverTime = DateTime.Now;
                if (device.Connect())
                {
                    lock (devices)
                    {
                        if (disposed)
                        {
                            device.Dispose();
                            return;
                        }
                        device.Index = devices.Count;
                        devices.Add(device);
                    }
                    OnDeviceConnectionChanged(device.Handle);
                }
                else
                {
                    device.Dispose();
                }
            }
        }

        private void Raise(Action action)
        {
            ContainerControl control = ContainerControl;
            if (control != null && control.IsHandleCreated && !control.IsDisposed)
            {
                control.Invoke(action);
            }
            else
            {
                action();
            }
        }

        protected virtual void OnDeviceConnectionChanged(DeviceHandle handle)
        {
            Raise(() => DeviceConnectionChanged?.Invoke(this, new DeviceEventArgs(handle)));
        }

        protected virtual void OnUpdateProgressChanged(DeviceHandle handle, int progressPercent, DeviceUpdateState state)
        {
            Raise(() => UpdateProgressChanged?.Invoke(this, new DeviceUpdateProgressChangedEventArgs(handle, progressPercent, state)));
        }

        protected virtual void OnUpdateCompleted(DeviceHandle handle, bool success, Exception exception)
        {
            Raise(() => UpdateCompleted?.Invoke(this, new DeviceOperationCompletedEventArgs(handle, success, exception)));
        }

        public void Dispose()
        {
            Device[] known;
            lock (devices)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                discoverTimer.Dispose();
                known = devices.ToArray();
                devices.Clear();
            }
            foreach (Device device in known)
            {
                device.Dispose();
            }
        }
    }
}
