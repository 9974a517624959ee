/*
 * Event payload pairing a device handle with the batch of USB messages it reports, both fixed at
 * construction.
 */
namespace DRAVERIX.Hardware
{
    public sealed class DeviceMessageEventArgs
    {
        public DeviceMessageEventArgs(DeviceHandle handle, UsbMessage[] messages)
        {
            Handle = handle;
            Messages = messages;
        }

        public DeviceHandle Handle { get; private set; }
        public UsbMessage[] Messages { get; private set; }
    }
}
