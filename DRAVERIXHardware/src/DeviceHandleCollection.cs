using System.Collections.Generic;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Represents a collection of DeviceHandle objects.
    /// </summary>
    internal sealed class DeviceHandleCollection : List<DeviceHandle>
    {
    }
}
