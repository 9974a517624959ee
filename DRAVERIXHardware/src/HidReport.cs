using System;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Represents a HID input report.
    /// </summary>
    public sealed class HidReport
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HidReport"/> class.
        /// </summary>
        public HidReport()
        {
            // Nop
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HidReport"/> class.
        /// </summary>
        /// <param name="size">Size of the report.</param>
        public HidReport(int size)
        {
            // Data starts as zeros of the given size and is filled by the reader.
            this.Data = new byte[size];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HidReport"/> class.
        /// </summary>
        /// <param name="data">Report data.</param>
        public HidReport(byte[] data)
        {
            // Null or empty input leaves Data null, so Size then returns 0.
            if (data != null && data.Length > 0)
            {
                this.Data = new byte[data.Length];
                Array.Copy(data, Data, data.Length);
            }
        }

        /// <summary>
        /// Gets or sets report timestamp.
        /// </summary>
        public DateTime Timestamp
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets report type.
        /// </summary>
        public HidReportType Type
        {
            get; set;
        }

        /// <summary>
        /// Gets a value indicating whether report contains data.
        /// </summary>
        /// <value><c>true</c> when data is available; otherwise <c>false</c>.</value>
        public bool HasData
        {
            get
            {
                return Data != null && Data.Length > 0;
            }
        }

        /// <summary>
        /// Gets or sets data portion of report.
        /// </summary>
        public byte[] Data
        {
            get; set;
        }

        /// <summary>
        /// Gets size of report.
        /// </summary>
        public int Size
        {
            get
            {
                if (Data != null)
                {
                    return Data.Length;
                }
                else
                {
                    return 0;
                }
            }
        }
    }
}
