using System;

namespace DRAVERIX.Hardware
{    
    /// <summary>
    /// Contains the ECU status.
    /// </summary>
    public sealed class DeviceStatus : IEquatable<DeviceStatus>, ICloneable
    {
        /// <summary>
        /// Gets or sets a value indicating that the ECU is powered.
        /// </summary>
        /// <remarks>
        /// This value is true when ignition is ON or false otherwise.
        /// </remarks>
        public bool ECUPower
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the DeviceStatus class.
        /// </summary>
        public DeviceStatus()
        {            
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>true if the specified object  is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            if (obj is DeviceStatus)            
            {
                // Any DeviceStatus compares by ECUPower. Other objects fall back to reference
                // equality.
                return Equals(obj as DeviceStatus);
            }
            return base.Equals(obj);
        }

        /// <summary>
        /// Determines whether the specified status is equal to the current status.
        /// </summary>
        /// <param name="status">The status to compare with the current object.</param>
        /// <returns>true if the specified status is equal to the current status; otherwise, false.</returns>
        public bool Equals(DeviceStatus status)
        {
            // No status equals null.
            if (status == null)
            {
                return false;
            }
            return ECUPower == status.ECUPower;
        }

        /// <summary>
        /// Returns the hash code for this object.
        /// </summary>
        /// <returns>A 32-bit signed integer hash code.</returns>
        public override int GetHashCode()
        {
            // Equal statuses have the same ECUPower, so the hash comes from it.
            return ECUPower.GetHashCode();
        }

        /// <summary>
        /// Creates a new object that is a copy of the current object.
        /// </summary>
        /// <returns>A new object that is a copy of this object.</returns>
        public object Clone()
        {            
            // ECUPower is the only state, so copying it makes a full copy.
            DeviceStatus clone = new DeviceStatus();
            clone.ECUPower = this.ECUPower;
            return clone;
        }
    }
}
