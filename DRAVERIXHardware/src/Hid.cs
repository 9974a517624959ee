/*
 * Static helpers for finding and querying HID devices through the Windows SetupAPI and HID
 * functions. Discover gets the HID class GUID and lists the present device interfaces. It resolves
 * each interface to a path and reads that device's vendor and product ids, and the overloads
 * filter this list. The other methods open a path with zero access rights, which permits attribute
 * queries without read or write access, and read capabilities or descriptor strings from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using DRAVERIX.Hardware.Win32;

namespace DRAVERIX.Hardware
{
    sealed class Hid
    {
        public static Guid ReadGuid()
        {
            // HidD_GetHidGuid fills in the class GUID that Discover enumerates with.
            Guid guid = Guid.Empty;
            Win32.Hid.HidD_GetHidGuid(ref guid);
            return guid;
        }

        public static Win32.Hid.HIDP_CAPS ReadCapabilities(string path)
        {
            // Access 0 opens the device for querying attributes only.
            using (SafeFileHandle handle = Kernel32.CreateFile(path, 0, Kernel32.FILE_SHARE_READ | Kernel32.FILE_SHARE_WRITE, IntPtr.Zero, Kernel32.OPEN_EXISTING, 0, 0))
            {
                if (!handle.IsInvalid)
                {
                    IntPtr pointer = new IntPtr();
                    // Preparsed data is fetched only to obtain the capabilities and is freed
                    // before returning; a path that cannot be opened throws instead.
                    Win32.Hid.HidD_GetPreparsedData(handle, ref pointer);
                    Win32.Hid.HIDP_CAPS caps = new Win32.Hid.HIDP_CAPS();
                    Win32.Hid.HidP_GetCaps(pointer, ref caps);
                    Win32.Hid.HidD_FreePreparsedData(pointer);
                    return caps;
                }
                else
                {
                    throw new Exception("Unable to open file to target hid device.");
                }
            }
        }

        /// <summary>
        /// Returns the device path of the interface at deviceIndex, or an empty string once
        /// enumeration finds no interface at that index, which is how Discover knows to stop.
        /// </summary>
        private static string ReadDevicePath(Guid hidGuid, IntPtr deviceInfoSet, int deviceIndex)
        {
            IntPtr bufferPtr = IntPtr.Zero;
            try
            {
                // enumerate through the connected HID devices to look for the one matching the attributes
                Setupapi.SP_DEVICE_INTERFACE_DATA interfaceData = new Setupapi.SP_DEVICE_INTERFACE_DATA();
                interfaceData.cbSize = Marshal.SizeOf(interfaceData);
                if (Setupapi.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref hidGuid, deviceIndex, ref interfaceData))
                {
                    // get the length needed to allocate in the detail data
                    int bufferSize = 0;
                    // This first call passes no buffer and only reports the required size through
                    // bufferSize.
                    Setupapi.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, ref bufferSize, IntPtr.Zero);

                    // allocate the detail data, write the length, read the device path from the source
                    bufferPtr = Marshal.AllocHGlobal(bufferSize);
                    // cbSize must be the structure size the API expects for the process width, 4
                    // plus the character size on 32-bit and 8 on 64-bit, not the allocated length.
                    Marshal.WriteInt32(bufferPtr, (IntPtr.Size == 4) ? 4 + Marshal.SystemDefaultCharSize : 8);
                    Setupapi.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, bufferPtr, bufferSize, ref bufferSize, IntPtr.Zero);

                    // move the start by the first field
                    IntPtr pDevicePathName = new IntPtr(bufferPtr.ToInt64() + 4);
                    // The path text starts right after the 4-byte cbSize field.
                    return Marshal.PtrToStringAuto(pDevicePathName);
                }

                return ("");
            }
            finally
            {
                // The buffer is freed whether the method returns or throws.
                if (bufferPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(bufferPtr);
                }
            }
        }

        /// <summary>
        /// Size must be set before HidD_GetAttributes so the API accepts the structure.
        /// </summary>
        private static Win32.Hid.HIDD_ATTRIBUTES ReadHidAttributes(string path)
        {
            using (SafeFileHandle handle = Kernel32.CreateFile(path, 0, Kernel32.FILE_SHARE_READ | Kernel32.FILE_SHARE_WRITE, IntPtr.Zero, Kernel32.OPEN_EXISTING, 0, 0))
            {
                Win32.Hid.HIDD_ATTRIBUTES attributes = new Win32.Hid.HIDD_ATTRIBUTES();
                attributes.Size = Marshal.SizeOf(attributes);
                Win32.Hid.HidD_GetAttributes(handle, ref attributes);
                return attributes;
            }
        }

        /// <summary>
        /// Pairs the path with the vendor and product ids that the Discover overloads filter on.
        /// </summary>
        public static HidAttributes ReadAttributes(string path)
        {
            var attributes = new HidAttributes() { Path = path };
            var hidAttr = ReadHidAttributes(path);
            attributes.VendorId = hidAttr.VendorID;
            attributes.ProductId = hidAttr.ProductID;
            return attributes;
        }

        /// <summary>
        /// The serial number arrives as UTF-16 text in a 256-byte buffer, and trailing nulls are
        /// trimmed. An empty string is returned if the handle or the query fails, and the handle is
        /// closed in every case.
        /// </summary>
        public static string GetSerialNumber(string path)
        {
            SafeFileHandle handle = Kernel32.CreateFile(path, 0, Kernel32.FILE_SHARE_READ | Kernel32.FILE_SHARE_WRITE, IntPtr.Zero, Kernel32.OPEN_EXISTING, 0, 0);
            try
            {
                if (!handle.IsInvalid)
                {
                    byte[] serialBytes = new byte[256];

                    if (Win32.Hid.HidD_GetSerialNumberString(handle, serialBytes, 256))
                    {
                        return Encoding.Unicode.GetString(serialBytes).TrimEnd("\0".ToCharArray());
                    }
                }
            }
            finally
            {
                handle.Close();
            }
            return "";
        }

        /// <summary>
        /// Same pattern as GetSerialNumber, applied to the physical descriptor.
        /// </summary>
        public static string GetPhysicalDescriptor(string path)
        {
            SafeFileHandle handle = Kernel32.CreateFile(path, 0, Kernel32.FILE_SHARE_READ | Kernel32.FILE_SHARE_WRITE, IntPtr.Zero, Kernel32.OPEN_EXISTING, 0, 0);
            try
            {
                if (!handle.IsInvalid)
                {
                    byte[] buffer = new byte[256];
                    if (Win32.Hid.HidD_GetPhysicalDescriptor(handle, buffer, 256))
                    {
                        return Encoding.Unicode.GetString(buffer).TrimEnd("\0".ToCharArray());
                    }
                }
            }
            finally
            {
                handle.Close();
            }

            return "";
        }

        /// <summary>
        /// Returns the UTF-16 manufacturer string with trailing nulls trimmed, or an empty string
        /// when the path cannot be opened or the query fails.
        /// </summary>
        public static string GetManufacturerString(string path)
        {
            SafeFileHandle handle = Kernel32.CreateFile(path, 0, Kernel32.FILE_SHARE_READ | Kernel32.FILE_SHARE_WRITE, IntPtr.Zero, Kernel32.OPEN_EXISTING, 0, 0);
            if (!handle.IsInvalid)
            {
                try
                {
                    byte[] buffer = new byte[256];
                    if (Win32.Hid.HidD_GetManufacturerString(handle, buffer, 256))
                    {
                        return Encoding.Unicode.GetString(buffer).TrimEnd("\0".ToCharArray());
                    }
                }
                finally
                {
                    handle.Close();
                }
            }

            return "";
        }

        /// <summary>
        /// Returns the UTF-16 product string with trailing nulls trimmed, or an empty string when
        /// opening or the query fails.
        /// </summary>
        public static string GetProductString(string path)
        {
            SafeFileHandle handle = Kernel32.CreateFile(path, 0, Kernel32.FILE_SHARE_READ | Kernel32.FILE_SHARE_WRITE, IntPtr.Zero, Kernel32.OPEN_EXISTING, 0, 0);
            if (!handle.IsInvalid)
            {
                try
                {
                    byte[] buffer = new byte[256];
                    if (Win32.Hid.HidD_GetProductString(handle, buffer, 256))
                    {
                        return Encoding.Unicode.GetString(buffer).TrimEnd("\0".ToCharArray());
                    }
                }
                finally
                {
                    handle.Close();
                }
            }

            return "";
        }

        /// <summary>
        /// Walks interface indices upward from 0 until ReadDevicePath returns an empty path. Any
        /// exception ends the walk and the devices gathered so far are returned; the device info
        /// list is destroyed either way.
        /// </summary>
        public static HidAttributes[] Discover()
        {
            var discovery = new List<HidAttributes>();

            IntPtr deviceInfoSet = IntPtr.Zero;
            try
            {
                // search for any HID device
                Guid guid = ReadGuid();
                deviceInfoSet = Setupapi.SetupDiGetClassDevs(ref guid, IntPtr.Zero, IntPtr.Zero, Setupapi.DIGCF_PRESENT | Setupapi.DIGCF_DEVICEINTERFACE);

                // enumerate through the connected HID devices to look for the one matching the attributes
                int count = 0;
                bool loop = true;
                do
                {
                    // get the device path and attempt to create the device
                    string path = ReadDevicePath(guid, deviceInfoSet, count);
                    if (!string.IsNullOrEmpty(path))
                    {
                        discovery.Add(ReadAttributes(path));
                        // count advances only after a path is found, so it also serves as the next
                        // index.
                        count++;
                    }
                    else
                    {
                        loop = false;
                    }
                }
                while (loop);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (deviceInfoSet != IntPtr.Zero)
                {
                    Setupapi.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                }
            }

            return discovery.ToArray();
        }

        public static HidAttributes[] Discover(int vendorId)
        {
            // Each filtered overload runs a full enumeration first; the two-id overload keeps only
            // entries where both ids match.
            return Discover().Where(i => i.VendorId == vendorId).ToArray();
        }

        public static HidAttributes[] Discover(int vendorId, int productId)
        {
            return Discover().Where(i => (i.VendorId == vendorId && i.ProductId == productId)).ToArray();
        }
    }
}
