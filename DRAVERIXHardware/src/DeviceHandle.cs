using System;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Represents a handle to a device.
    /// </summary>
    /// <remarks>
    /// The purpose of this class is to hold a "weak" reference to
    /// a device so that disposing Device object wont invalidate a
    /// prior discovery.
    /// </remarks>
    public sealed class DeviceHandle : IEquatable<DeviceHandle>
    {
        /// <summary>
        /// Gets or sets the path used to access the device.
        /// </summary>
        public string Path
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ordinal of the device.
        /// </summary>
        public int Index
        {
            get;
            set;
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>true if the specified object  is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            if (obj is DeviceHandle)            
            {
                return Equals(obj as DeviceHandle);
            }
            return base.Equals(obj);
        }

        /// <summary>
        /// Returns the hash code for this object.
        /// </summary>
        /// <returns>A 32-bit signed integer hash code.</returns>
        public override int GetHashCode()
        {
            // Equal handles have equal paths, so the hash comes from the path.
            return Path == null ? 0 : Path.GetHashCode();
        }

        /// <summary>
        /// Determines whether the specified device is equal to the current device.
        /// </summary>
        /// <param name="handle">The device to compare with the current device.</param>
        /// <returns>true if the specified device is equal to the current device; otherwise, false.</returns>
        public bool Equals(DeviceHandle handle)
        {
            // No handle equals null.
            if (handle == null)
            {
                return false;
            }
            // Handles are equal when their paths match; Index is ignored.
            return Path == handle.Path;
        }
    }
}
