using System;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Contains standard device comminication statistics
    /// </summary>
    /// <remarks>
    /// This is not media specifics, just the message framing.
    /// </remarks>
    public sealed class DeviceStats
    {
        /// <summary>
        /// Gets the minimum length of serialized data.
        /// </summary>
        public const int MinimumSize = 8;

        /// <summary>
        /// Initializes a new instance of the DeviceStats class.
        /// </summary>
        public DeviceStats()
        {
            Rx = new DeviceStatsData();
            Tx = new DeviceStatsData();
        }

        /// <summary>
        /// Gets or sets the length of the serialized data.
        /// </summary>
        public int Size
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the total connection time, in milliseconds.
        /// </summary>
        /// <remarks>
        /// This value is cleared on each reset request or on disconnection.
        /// </remarks>
        public int ConnectedTime 
        {
            get;
            set;
        }

        /// <summary>
        /// Gets counters for data processed by the device
        /// </summary>
        public DeviceStatsData Rx
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the counters for data sent by the device
        /// </summary>
        public DeviceStatsData Tx
        {
            get;
            private set;
        }
        
        public static DeviceStats FromBinary(byte[] data)
        {
            DeviceStats value = new DeviceStats();
            // Size is the length of the device's payload; a field is read only when Size covers
            // it, otherwise it stays 0.
            value.Size = BitConverter.ToInt32(data, 0);
            // MinimumSize 8 covers Size and ConnectedTime. Size is not checked against the actual
            // array length.
            value.ConnectedTime = BitConverter.ToInt32(data, 4);
            // Each field needs its own end offset, e.g. Size 20 fills the Rx report, message and
            // data counts and leaves the rest at 0.
            value.Rx.ReportCount = value.Size >= 12 ? BitConverter.ToInt32(data, 8) : 0;
            value.Rx.MessageCount = value.Size >= 16 ? BitConverter.ToInt32(data, 12) : 0;
            value.Rx.MessageDataLen = value.Size >= 20 ? BitConverter.ToInt32(data, 16) : 0;
            value.Rx.QueueOverflowCount = value.Size >= 24 ? BitConverter.ToInt32(data, 20) : 0;
            value.Tx.ReportCount = value.Size >= 28 ? BitConverter.ToInt32(data, 24) : 0;
            value.Tx.MessageCount = value.Size >= 32 ? BitConverter.ToInt32(data, 28) : 0;
            value.Tx.MessageDataLen = value.Size >= 36 ? BitConverter.ToInt32(data, 32) : 0;
            value.Tx.QueueOverflowCount = value.Size >= 40 ? BitConverter.ToInt32(data, 36) : 0;

            return value;
        }
    }
}
