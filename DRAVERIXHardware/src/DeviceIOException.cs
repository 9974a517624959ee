using System;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Represents errors that occur during input/output (I/O) operations.
    /// </summary>
    public sealed class DeviceIOException : Exception
    {
        /// <summary>
        /// Initializes anew instance of the DeviceIOException class.
        /// </summary>
        public DeviceIOException()
        {
        }

        /// <summary>
        /// Initializes anew instance of the DeviceIOException class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public DeviceIOException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes anew instance of the DeviceIOException class with a specified error message and a
        /// reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">
        /// The exception that is the cause of the current exception, or a null reference if no inner exception is specified.
        /// </param>
        public DeviceIOException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
