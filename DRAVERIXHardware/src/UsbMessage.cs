using System;
using System.Xml.Serialization;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Represents a USB message.
    /// </summary>
    [Serializable]
    public sealed class UsbMessage
    {
        /// <summary>
        /// Random instance.
        /// </summary>
        private static readonly Random rand = new Random();

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbMessage"/> class.
        /// </summary>            
        public UsbMessage()
        {
            // Nop
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbMessage"/> class.
        /// </summary>
        /// <param name="command">The command.</param>
        public UsbMessage(int command)
        {
            this.Command = command;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbMessage"/> class.
        /// </summary>
        /// <param name="data">The data.</param>
        public UsbMessage(byte[] data)
        {
            this.Data = data;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbMessage"/> class.
        /// </summary>
        /// <param name="commmand">The commmand.</param>
        /// <param name="data">The data.</param>
        public UsbMessage(int commmand, byte[] data)
        {
            this.Command = commmand;
            this.Data = data;
        }

        /// <summary>
        /// Gets or sets timestamp of message.
        /// </summary>
        public DateTime Timestamp
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets routing.
        /// </summary>
        public short Routing
        {
            // Routing is matched by listener filters to pair a reply with its request.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether this message is an internal system message.
        /// </summary>
        [XmlIgnore]
        public bool IsSystem
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the command.
        /// </summary>
        public int Command
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets additional data for <see cref="Command"/>.
        /// </summary>
        public byte[] Data
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the size of the data.
        /// </summary>
        /// <value>
        /// The number of data bytes, or 0 when there is no data.
        /// </value>
        [XmlIgnore]
        public int Size
        {
            get
            {
                if (this.Data != null)
                {
                    return Data.Length;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Returns new routing id.
        /// </summary>
        /// <returns>New routing.</returns>
        public static short NewRouting()
        {
            // Values range from 0 to short.MaxValue - 1, so routing ids are never negative.
            return Convert.ToInt16(rand.Next(short.MaxValue));
        }
    }
}
