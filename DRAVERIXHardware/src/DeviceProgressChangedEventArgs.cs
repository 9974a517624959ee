/*
 * Progress event payloads for a device handle: a percentage, and for updates also the update
 * stage.
 */
namespace DRAVERIX.Hardware
{
    public class DeviceProgressChangedEventArgs : DeviceEventArgs
    {
        public DeviceProgressChangedEventArgs(DeviceHandle handle, int progressPercent)
            : base(handle)
        {
            ProgressPercent = progressPercent;
        }

        public int ProgressPercent { get; private set; }
    }

    /// <summary>
    /// Adds the DeviceUpdateState to the percentage so listeners can tell which stage of an update
    /// the figure belongs to.
    /// </summary>
    public class DeviceUpdateProgressChangedEventArgs : DeviceProgressChangedEventArgs
    {
        public DeviceUpdateProgressChangedEventArgs(DeviceHandle handle, int progressPercent, DeviceUpdateState state)
            : base(handle, progressPercent)
        {
            State = state;
        }

        public DeviceUpdateState State { get; private set; }
    }
}
