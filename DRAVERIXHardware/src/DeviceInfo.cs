using System;
using System.Linq;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Represents information about an embedded device.
    /// </summary>
    public sealed class DeviceInfo
    {
        /// <summary>
        /// Initializes a new instance of the DeviceInfo class.
        /// </summary>
        public DeviceInfo()
        {             
            // A small default, so sends before ReadInfo stay limited to 16 bytes, above the 9-byte
            // minimum.
            MaxMessageSize = 16; // Must be at least 9b
        }

        /// <summary>
        /// Gets or sets the version reported by the device.
        /// </summary>
        public Version Version
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the hardware platform the device is running on.
        /// </summary>
        public string Platform
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a value indicating whether statistics keeping is enabled by the device.
        /// </summary>
        /// <remarks>
        /// This value is always true unless the device is configured to not to count
        /// statistics as a result of a MCU resource constraint.
        /// </remarks>
        public bool StatisticsEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a value indicating whether the device is running in boot mode.
        /// </summary>
        /// <remarks>
        /// True if the device is running in boot mode. Otherwise, false.
        /// </remarks>
        public bool IsBootInterface
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the maximum message size the device enables for streaming.
        /// </summary>
        /// <remarks>
        /// The value must be at least 9.
        /// </remarks>
        public int MaxMessageSize
        {
            // ReadInfo reads this from the device as a signed 16-bit value.
            get;
            set;
        }

        /// <summary>
        /// Gets the size of receive message queue supported by the device.
        /// </summary>
        /// <remarks>
        /// If the value is 0 than no queue is supported and the size is defined by the
        /// maximum message size supported by the device.
        /// </remarks>
        public int ReceiveQueueSize
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the size of the transmit message queue supported by the device.
        /// </summary>
        /// <remarks>
        /// If the value is 0 than no queue is supported and the size is defined by the
        /// maximum message size supported by the device.
        /// </remarks>
        public int TransmitQueueSize
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the USB manufacturer string.
        /// </summary>
        /// <remarks>
        /// Usually read from the USB descriptor
        /// </remarks>
        public string Manufacturer
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the USB product string.
        /// </summary>
        /// <remarks>
        /// Usually read from the USB descriptor
        /// </remarks>
        public string Product
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the USB serial number string.
        /// </summary>
        /// <remarks>
        /// Usually read from the USB descriptor.
        /// This value may come from the USB buffer or programmed into the MCU's non-volatile media.
        /// </remarks>
        public string SerialNumber
        {
            get;
            set;
        }
    }
}
