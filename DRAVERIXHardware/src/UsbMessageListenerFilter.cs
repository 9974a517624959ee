namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Filter for <see cref="UsbMessage"/> triggers. All filter criteria must be true in order to get the UsbMessageListener to trigger.
    /// </summary>
    public sealed class UsbMessageListenerFilter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UsbMessageListenerFilter"/> class.
        /// </summary>
        public UsbMessageListenerFilter()
        {
            // Nop.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbMessageListenerFilter"/> class.
        /// </summary>
        /// <param name="command">The int command.</param>
        public UsbMessageListenerFilter(int? command)
        {
            Command = command;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbMessageListenerFilter"/> class.
        /// </summary>
        /// <param name="routing">The routing.</param>
        public UsbMessageListenerFilter(short? routing)
        {
            Routing = routing;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbMessageListenerFilter"/> class.
        /// </summary>
        /// <param name="routing">The routing.</param>
        /// <param name="command">The int command.</param>
        public UsbMessageListenerFilter(short? routing, int? command)
        {
            Routing = routing;
            Command = command;
        }

        /// <summary>
        /// Gets or sets the routing.
        /// </summary>
        public short? Routing
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the int command.
        /// </summary>
        public int? Command
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether the filter was processed.
        /// </summary>
        public bool ProcessHit
        {
            get;
            set;
        }

        /// <summary>
        /// Processes the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>
        /// Whether or not the filter matched the process.
        /// </returns>
        public bool Process(UsbMessage message)
        {
            if (Routing.HasValue && Command.HasValue)
            {
                // Both set: routing and command must match.
                return ((Routing.Value == message.Routing) && (Command.Value == message.Command));
            }
            else if (Routing.HasValue && !Command.HasValue)
            {
                return (Routing.Value == message.Routing);
            }
            else if (!Routing.HasValue && Command.HasValue)
            {
                return (Command.Value == message.Command);
            }

            // Neither criterion set: every message matches.
            return true;
        }
    }
}
