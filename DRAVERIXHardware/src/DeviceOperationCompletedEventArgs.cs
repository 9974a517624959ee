/*
 * Reports an ended device operation on a handle: a success flag plus whatever exception the raiser
 * passed in.
 */
using System;

namespace DRAVERIX.Hardware
{
    public class DeviceOperationCompletedEventArgs : DeviceEventArgs
    {
        public DeviceOperationCompletedEventArgs(DeviceHandle handle, bool success, Exception exception) 
            : base(handle)
        {
            Success = success;
            Exception = exception;
        }

        public bool Success { get; private set; }
        public Exception Exception { get; private set; }
    }
}
