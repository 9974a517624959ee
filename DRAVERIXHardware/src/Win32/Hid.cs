/*
 * Declares the hid.dll calls used to find and query HID devices. The two structs mirror native
 * layouts field by field. The functions take either a SafeFileHandle opened on a device path or a
 * preparsed-data pointer. For capabilities, that pointer comes from HidD_GetPreparsedData, is
 * passed to HidP_GetCaps, and must then be released with HidD_FreePreparsedData.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DRAVERIX.Hardware.Win32
{
    /// <summary>
    /// Declarations of hid.dll used to find and query HID devices.
    /// </summary>
    internal static class Hid
    {
        /// <summary>
        /// Sequential layout keeps the fields in declared order, so the struct marshals with the
        /// native field offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HIDD_ATTRIBUTES
        {
            /// <summary>
            /// Must be set to Marshal.SizeOf of the struct before HidD_GetAttributes is called, as
            /// ReadHidAttributes does.
            /// </summary>
            public int Size;
            /// <summary>
            /// The ids are unsigned 16-bit values held in short, so an id such as 0x8000 reads as
            /// -32768. The short VendorId and ProductId of USBPort compare with them consistently.
            /// </summary>
            public short VendorID;
            public short ProductID;
            public short VersionNumber;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct HIDP_CAPS
        {
            public short Usage;
            public short UsagePage;
            public short InputReportByteLength;
            public short OutputReportByteLength;
            public short FeatureReportByteLength;
            /// <summary>
            /// Marshaled inline as exactly 17 shorts; changing the count would shift every field
            /// after it.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public short[] Reserved;
            public short NumberLinkCollectionNodes;
            public short NumberInputButtonCaps;
            public short NumberInputValueCaps;
            public short NumberInputDataIndices;
            public short NumberOutputButtonCaps;
            public short NumberOutputValueCaps;
            public short NumberOutputDataIndices;
            public short NumberFeatureButtonCaps;
            public short NumberFeatureValueCaps;
            public short NumberFeatureDataIndices;
        }

        [DllImport("hid.dll", SetLastError = true)]
        public static extern void HidD_GetHidGuid(ref Guid hidGuid);

        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetPreparsedData(SafeFileHandle hidDeviceObject, ref IntPtr preparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_FreePreparsedData(IntPtr preparsedData);

        /// <summary>
        /// Returns a status code, not a bool, which is why this declaration alone returns int.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        public static extern int HidP_GetCaps(IntPtr preparsedData, ref HIDP_CAPS capabilities);

        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetAttributes(SafeFileHandle hidDeviceObject, ref HIDD_ATTRIBUTES attributes);

        /// <summary>
        /// The length is in bytes; callers pass 256 and decode the result as UTF-16.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetSerialNumberString(SafeFileHandle hidDeviceObject, byte[] buffer, int bufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetPhysicalDescriptor(SafeFileHandle hidDeviceObject, byte[] buffer, int bufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetManufacturerString(SafeFileHandle hidDeviceObject, byte[] buffer, int bufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetProductString(SafeFileHandle hidDeviceObject, byte[] buffer, int bufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetNumInputBuffers(SafeFileHandle hidDeviceObject, ref int numberBuffers);

        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_SetNumInputBuffers(SafeFileHandle hidDeviceObject, int numberBuffers);
    }
}
