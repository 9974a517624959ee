/*
 * Holds the user's registration details and licensed options and stores them in the current user's
 * Windows registry. A single shared instance, Current, is filled by Load and written by Save, and
 * other code changes its properties in between. The serial number is stored encrypted under
 * Key.EFU. The options are encrypted twice, first with a key derived from the serial and then with
 * Key.EFU, so Load must read the ID before the options and Save must keep the same order. Text
 * fields are stored as strings, and Submitted and ReminderCount as DWORD values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Windows.Forms;
using HydraFlash.Security;

namespace HydraFlash
{
    public class UserRegistration
    {
        #region Public Field

        /// <summary>
        /// Not loaded on creation: until Load runs, the strings are null, ID is null and all
        /// Options are false.
        /// </summary>
        public static readonly UserRegistration Current = new UserRegistration();

        #endregion Public Field

        #region Private Field

        // The registry key(s) for where to store the registration information in the registry
        private static readonly string key = @"HKEY_CURRENT_USER\SOFTWARE\DRAVERIX\HydraFlash";
        /// <summary>
        /// All values live under the Registration subkey of the key above.
        /// </summary>
        private static readonly string registrationKey = string.Format(@"{0}\{1}", key, "Registration");
        /// <summary>
        /// A struct field, so members set through it, such as Current.Options.IncludeBIN, change
        /// the copy held here.
        /// </summary>
        public UserRegistrationOptions Options;

        #endregion Private Field

        #region Public Property

        /// <summary>
        /// Name of the user
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Email address of the user
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Street Address of the user
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// City of the user
        /// </summary>
        public string City { get; set; }

        /// <summary>
        /// State of the user
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// Zip Code of the user
        /// </summary>
        public string ZipCode { get; set; }

        /// <summary>
        /// Holds whether or not the registration information has been submitted
        /// </summary>
        public bool Submitted { get; set; }

        /// <summary>
        /// Number of times the user has requested for their information to be reminded from starting calibrations
        /// </summary>
        public int ReminderCount { get; set; }

        /// <summary>
        /// First phone number of the user
        /// </summary>
        public string Phone1 { get; set; }

        /// <summary>
        /// Second phone number of the user
        /// </summary>
        public string Phone2 { get; set; }

        /// <summary>
        /// Activation ID of the user
        /// </summary>
        public int? ID { get; set; }

        /// <summary>
        /// The user has been activated if their ID is non-zero
        /// </summary>
        public bool Activated => ID.GetValueOrDefault(0) != 0;
        
        #endregion Public Property

        #region Private Methods

        /// <summary>
        /// Reads the Serial value, decrypts it and returns the digits as text; a missing or empty
        /// value gives "1".
        /// </summary>
        private static string GetSerial()
        {
            // Clone gives a separate array. The Decrypt result below is not assigned, so the
            // decrypted bytes are read from buff itself.
            byte[] buff = (Registry.GetValue(registrationKey, "Serial", null) as byte[])?.Clone() as byte[];

            if ((buff != null) && (buff.Length > 0))
            {
                // Decrypt the data
                Cryptography.Decrypt(Key.EFU, buff);

                // Remove the paddings from the data
                buff = Cryptography.RemovePadding(buff);

                // Convert the bytes into chars and return the string
                return Encoding.ASCII.GetString(buff);
            }

            // Unable to read the serial number. Assume that they are a ASCII '1'
            return "1";
        }

        /// <summary>
        /// Always returns a value: an unreadable or non-numeric serial becomes 1. After Load, ID is
        /// therefore never null, and Activated is true even with no stored serial.
        /// </summary>
        private static int? ReadID()
        {
            string str = GetSerial();
            int intSN;

            if (!string.IsNullOrEmpty(str) && int.TryParse(str, out intSN))
                return (int?)intSN;

            // Use serial 1 so the product can run before activation
            return (int?)1;
        }

        /// <summary>
        /// Returns a key based on the users serial number (id)
        /// </summary>
        /// <param name="id">ID of the user</param>
        /// <returns>ID specific key</returns>
        private static byte[] GetKeyByUserID(int id)
        {
            // Convert the serial number to a string
            string sn = id.ToString();

            // Make it an even number of characters (to be hexized)
            if ((sn.Length % 2) != 0)
                sn = "0" + sn;

            // Change the ASCII numbers into HEX
            string hex = Cryptography.ASCIIToHEX(sn);

            // Convert the string to bytes and return it
            return Encoding.ASCII.GetBytes(hex);
        }

        /// <summary>
        /// Reverses Save: Key.EFU is removed first, then the serial-derived key. The id must be the
        /// serial in force when Save wrote the options. A missing value gives default options, all
        /// false and 0.
        /// </summary>
        private static UserRegistrationOptions ReadOptions(int id)
        {
            // Read the options (encrypted under universal key)
            byte[] options = (Registry.GetValue(registrationKey, "Options", null) as byte[])?.Clone() as byte[];

            // This is only a null check; FromBinary reads indexes 0 to 8, so a shorter value
            // throws IndexOutOfRangeException.
            if (options != null)
            {
                // Decrypt the data
                Cryptography.Decrypt(Key.EFU, options);

                // Get the ID Specific Key
                byte[] key = GetKeyByUserID(id);

                // Decrypt the data
                Cryptography.Decrypt(key, options);

                // Convert the bytes to the structure
                return UserRegistrationOptions.FromBinary(options);
            }

            return new UserRegistrationOptions();
        }

        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Save the user registration to the Window's registry
        /// </summary>
        public void Save()
        {
            // Null or empty strings are stored as "" by SetStringValue.
            SetStringValue(registrationKey, "Name", this.Name);
            SetStringValue(registrationKey, "Email", this.Email);
            SetStringValue(registrationKey, "Address", this.Address);
            SetStringValue(registrationKey, "City", this.City);
            SetStringValue(registrationKey, "State", this.State);
            SetStringValue(registrationKey, "ZipCode", this.ZipCode);
            SetStringValue(registrationKey, "Phone1", this.Phone1);
            SetStringValue(registrationKey, "Phone2", this.Phone2);
            // Status is always written as 0; Load does not read it back.
            Registry.SetValue(registrationKey, "Status", 0, RegistryValueKind.DWord);
            Registry.SetValue(registrationKey, "Submitted", this.Submitted ? 1 : 0, RegistryValueKind.DWord);
            // An int with no value kind is stored as a DWORD, which Load reads back as an int.
            Registry.SetValue(registrationKey, "ReminderCount", this.ReminderCount);

            // Serial Number (activation id)
            string sn = this.ID.GetValueOrDefault(0).ToString();

            // Convert the string to chars
            List<byte> chars = new List<byte>();

            // Each character is stored as its ASCII byte, so 123 gives the bytes for '1', '2' and
            // '3'. A null ID is stored as "0".
            for (int i = 0; i < sn.Length; i++)
            {
                chars.Add((byte)(sn[i]));
            }

            byte[] data = Cryptography.Encrypt(Key.EFU, chars.ToArray());
            Registry.SetValue(registrationKey, "Serial", data, RegistryValueKind.Binary);

            // Options
            data = Cryptography.Encrypt(GetKeyByUserID(this.ID.GetValueOrDefault(0)), Options.ToBinary());
            // This is the second layer; the order matters because ReadOptions removes Key.EFU
            // first.
            data = Cryptography.Encrypt(Key.EFU, data);
            Registry.SetValue(registrationKey, "Options", data, RegistryValueKind.Binary);
        }

        /// <summary>
        /// Using Registry, save a string value to the specified key
        /// </summary>
        /// <param name="key">Key to save the value to</param>
        /// <param name="name">Name of the value</param>
        /// <param name="value">Value to save to the key</param>
        private void SetStringValue(string key, string name, string value)
        {
            // Save an empty string when the value is null or empty
            if (!string.IsNullOrEmpty(value))
            {
                Registry.SetValue(key, name, value);
            }
            else
            {
                Registry.SetValue(key, name, "");
            }
        }

        /// <summary>
        /// Using Registry, read the user registration information from the Windows Registry
        /// </summary>
        public void Load()
        {
            //
            // Activation ID
            //
            this.ID = ReadID();

            //
            // Read the Options
            //
            this.Options = ReadOptions(this.ID.GetValueOrDefault(0));

            //
            // Read Name from the registry
            //
            this.Name = Registry.GetValue(registrationKey, "Name", "") as string;

            //
            // Read Email Address from the registry
            //
            this.Email = Registry.GetValue(registrationKey, "Email", "") as string;

            //
            // Read Address from the registry
            //
            this.Address = Registry.GetValue(registrationKey, "Address", "") as string;

            //
            // Read City from the registry
            //
            this.City = Registry.GetValue(registrationKey, "City", "") as string;

            //
            // Read State from the registry
            //
            this.State = Registry.GetValue(registrationKey, "State", "") as string;

            //
            // Read Zip Code from the registry
            //
            this.ZipCode = Registry.GetValue(registrationKey, "ZipCode", "") as string;

            //
            // Read Phone 1 from the registry
            //
            this.Phone1 = Registry.GetValue(registrationKey, "Phone1", "") as string;

            //
            // Read Phone 2 from the registry
            //
            this.Phone2 = Registry.GetValue(registrationKey, "Phone2", "") as string;

            //
            // Read Submitted
            //
            this.Submitted = (Registry.GetValue(registrationKey, "Submitted", null) as int?).GetValueOrDefault(0) == 1;

            //
            // Read Reminder Count
            //
            this.ReminderCount = (Registry.GetValue(registrationKey, "ReminderCount", null) as int?).GetValueOrDefault(0);
        }

        #endregion Public Methods
    }

    /// <summary>
    /// Licensed feature switches held in a fixed nine-byte layout. Bytes 0 to 4 are the flags as 1
    /// or 0, byte 6 is Programmer, and bytes 7 and 8 hold LocalCount, high byte first.
    /// </summary>
    public struct UserRegistrationOptions
    {
        public bool IncludeLocal;
        public bool IncludeBIN;
        public bool AllowRead;
        public bool Engineer;
        public bool ExpandedLibrary;
        public byte Programmer;
        public short LocalCount;

        /// <summary>
        /// Any flag byte other than 1 reads as false. Bytes 7 and 8 of 1 and 44 give LocalCount
        /// 300; 0xFF and 0xFF give -1, because the int 65535 is truncated to a short.
        /// </summary>
        public static UserRegistrationOptions FromBinary(byte[] b)
        {
            return new UserRegistrationOptions()
            {
                IncludeLocal = (b[0] == 1),
                IncludeBIN = (b[1] == 1),
                AllowRead = (b[2] == 1),
                Engineer = (b[3] == 1),
                ExpandedLibrary = (b[4] == 1),
                Programmer = b[6],
                LocalCount = (short)((b[7] << 8) | b[8])
            };
        }

        /// <summary>
        /// New arrays are zeroed, so any byte not set below, including byte 5, stays 0.
        /// </summary>
        public byte[] ToBinary()
        {
            byte[] result = new byte[9];

            result[0] = (byte)(this.IncludeLocal ? 1 : 0);
            result[1] = (byte)(this.IncludeBIN ? 1 : 0);
            result[2] = (byte)(this.AllowRead ? 1 : 0);
            result[3] = (byte)(this.Engineer ? 1 : 0);
            result[4] = (byte)(this.ExpandedLibrary ? 1 : 0);
            result[6] = this.Programmer;
            // Masking then shifting splits the value into two bytes: -1 becomes 0xFF and 0xFF,
            // which FromBinary turns back into -1.
            result[7] = (byte)((this.LocalCount & 0xFF00) >> 8);
            result[8] = (byte)(this.LocalCount & 0xFF);

            return result;
        }
    }
}
