using System;
using System.Linq;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Represents the USB port for the DRAVERIX driver.
    /// </summary>
    public sealed class DRAVERIXPort : USBPort
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DRAVERIXPort"/> class.
        /// </summary>
        public DRAVERIXPort()
            : base()
        {
            // The vendor id needs an unchecked cast because the value exceeds short.MaxValue.
            VendorId = unchecked((short)0xC1B7);
            ProductId = 0x1977;
            // A separate product id is kept for the device in boot mode.
            BootProductId = 0x1983;
        }

        /// <summary>
        /// Returns the hardware information for the device with the specified handle.
        /// </summary>
        /// <param name="handle">The device handle</param>
        /// <returns>A <see cref="HardwareInfo"/> instance containing the hardware information of the device.</returns>
        /// <exception cref="System.ArgumentException"></exception>
        public HardwareInfo GetHardwareInfo(DeviceHandle handle)
        {
            DRAVERIXDevice device = FindDevice(handle) as DRAVERIXDevice;
            if (device != null)
            {
                return device.HardwareInfo;
            }
            else
            {
                throw new ArgumentException("No device found for the specified handle");
            }
        }

        /// <summary>
        /// Reads the data from the device memory at the specified address.
        /// </summary>
        /// <param name="handle">The device handle</param>
        /// <param name="address">The device memory address to read from</param>
        /// <param name="len">The number of bytes to read</param>
        /// <returns>An array containing the read data.</returns>
        public byte[] Read(DeviceHandle handle, int address, int len)
        {
            DRAVERIXDevice device = FindDevice(handle) as DRAVERIXDevice;
            if (device != null)
            {
                return device.Read(address, len);
            }
            else
            {
                throw new ArgumentException("No device found for the specified handle");
            }
        }

        /// <summary>
        /// Reads the ECU data at the specified memory address.
        /// </summary>
        /// <param name="handle">The device handle</param>
        /// <param name="address">The ECU memory address to read from</param>
        /// <param name="len">The number of bytes to read</param>
        /// <returns>An array containing the read data.</returns>
        public byte[] ReadECU(DeviceHandle handle, int address, int len)
        {
            DRAVERIXDevice device = FindDevice(handle) as DRAVERIXDevice;
            if (device != null)
            {
              // The read is only issued when the status reports ECU power.
              DeviceStatus status = GetDeviceStatus(handle);
              if(status.ECUPower)
                return device.ReadECU(address, len);
            }

            // Also thrown when the device exists but ECU power is off, so this message does not
            // always mean the device is missing.
            throw new ArgumentException("No device found for the specified handle");
        }


        /// <summary>
        /// Erases the device memory on the specied blockNumbers
        /// </summary>
        /// <param name="handle">The device handle</param>
        /// <param name="blockNumbers">block numbers to erase</param>
        public void Erase(DeviceHandle handle, short[] blockNumbers)
        {
            DRAVERIXDevice device = FindDevice(handle) as DRAVERIXDevice;
            if (device != null)
            {
              device.Erase(blockNumbers);
            }
            else
            {
                throw new ArgumentException("No device found for the specified handle");
            }
        }


        /// <summary>
        /// Writes the device memory on the specified address.
        /// </summary>
        /// <param name="handle">The device handle</param>
        /// <param name="address">The device memory address to write to</param>
        /// <param name="data">an array with the data to be written</param>
        public void Write(DeviceHandle handle, int address, byte[] data)
        {
            DRAVERIXDevice device = FindDevice(handle) as DRAVERIXDevice;
            if (device != null)
            {
              device.Write(address, data);
            }
            else
            {
                throw new ArgumentException("No device found for the specified handle");
            }
        }

        /// <summary>
        /// Validates the device memory data at the specified address.
        /// </summary>
        /// <param name="handle">The device handle</param>
        /// <param name="address">The device memory address to validate</param>
        /// <param name="data">an array with the data to validate against</param>
        public void Validate(DeviceHandle handle, int address, byte[] data)
        {
            DRAVERIXDevice device = FindDevice(handle) as DRAVERIXDevice;
            if (device != null)
            {
              device.Validate(address, data);
            }
            else
            {
                throw new ArgumentException("No device found for the specified handle");
            }
        }
                
        /// <summary>
        /// Obtains the device status
        /// </summary>
        /// <param name="handle">The device handle</param>
        /// <returns>The device status</returns>
        public DeviceStatus GetDeviceStatus(DeviceHandle handle)
        {
            DRAVERIXDevice device = FindDevice(handle) as DRAVERIXDevice;
            if (device != null)
            {
                // Each call fetches status from the device; ReadECU calls this before every read.
                return device.GetStatus();
            }
            else
            {
                throw new ArgumentException("No device found for the specified handle");
            }
        }
    }
}
