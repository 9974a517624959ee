/*
 * Base event payload naming the device handle that raised the event.
 */
namespace DRAVERIX.Hardware
{
    public class DeviceEventArgs
    {
        public DeviceEventArgs(DeviceHandle handle)
        {
            Handle = handle;
        }

        public DeviceHandle Handle { get; private set; }
    }
}
