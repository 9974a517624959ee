namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Contains device communication statistics for a single direction.
    /// </summary>
    public sealed class DeviceStatsData
    {
        /// <summary>
        /// Gets or sets the count of received (Rx) or sent (Tx) reports.
        /// </summary>
        public int ReportCount
        {
            // Counts HID reports, so one message split over several reports adds several.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the count of processed or sent messages.
        /// </summary>
        public int MessageCount
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the total size in bytes of data in all received (Rx) or sent (Tx) messages.
        /// </summary>
        public int MessageDataLen
        {
            // A 32-bit signed counter, so it wraps to negative after about 2 GiB.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the count of the total number of messages affected by queue overflows.
        /// </summary>
        public int QueueOverflowCount
        {
            get;
            set;
        }
    }
}
