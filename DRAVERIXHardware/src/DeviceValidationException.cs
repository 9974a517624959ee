using System;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Represents errors that occur when device response is invalida.
    /// </summary>
    public sealed class DeviceValidationException : Exception
    {
        /// <summary>
        /// Initializes anew instance of the DeviceValidationException class.
        /// </summary>
        public DeviceValidationException()
        {
        }

        /// <summary>
        /// Initializes anew instance of the DeviceValidationException class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public DeviceValidationException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes anew instance of the DeviceValidationException class with a specified error message and a
        /// reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">
        /// The exception that is the cause of the current exception, or a null reference if no inner exception is specified.
        /// </param>
        public DeviceValidationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
