using System;
using System.Security.Cryptography;
using System.Text;

namespace HydraFlash.Security
{
    /// <summary>
    /// Triple DES (CBC, zero IV, PKCS7 padding on 8-byte blocks) keyed by the MD5 of the key
    /// bytes; a Key uses the bytes of its name.
    /// </summary>
    static class Cryptography
    {
        const int BlockSize = 8;

        static TripleDES Create(byte[] key)
        {
            TripleDES des = TripleDES.Create();

            using (MD5 md5 = MD5.Create())
            {
                des.Key = md5.ComputeHash(key);
            }

            des.IV = new byte[BlockSize];

            return des;
        }

        static byte[] GetKey(Key key)
        {
            return Encoding.ASCII.GetBytes(key.ToString());
        }

        /// <summary>Returns the data encrypted and padded to whole blocks</summary>
        public static byte[] Encrypt(Key key, byte[] data)
        {
            return Encrypt(GetKey(key), data);
        }

        public static byte[] Encrypt(byte[] key, byte[] data)
        {
            using (TripleDES des = Create(key))
            using (ICryptoTransform transform = des.CreateEncryptor())
            {
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>Decrypts the whole blocks of the data in place, padding included</summary>
        public static void Decrypt(Key key, byte[] data)
        {
            Decrypt(GetKey(key), data);
        }

        public static void Decrypt(byte[] key, byte[] data)
        {
            int length = data.Length - (data.Length % BlockSize);

            using (TripleDES des = Create(key))
            {
                des.Padding = PaddingMode.None;

                using (ICryptoTransform transform = des.CreateDecryptor())
                {
                    Buffer.BlockCopy(transform.TransformFinalBlock(data, 0, length), 0, data, 0, length);
                }
            }
        }

        /// <summary>Returns the decrypted data without its padding</summary>
        public static byte[] RemovePadding(byte[] data)
        {
            Array.Resize(ref data, data.Length - data[data.Length - 1]);

            return data;
        }

        /// <summary>Turns a string of hex-digit pairs into the characters they code ("4142" gives "AB")</summary>
        public static string ASCIIToHEX(string hex)
        {
            StringBuilder result = new StringBuilder();

            for (int i = 0; i < hex.Length; i += 2)
            {
                result.Append((char)Convert.ToByte(hex.Substring(i, 2), 16));
            }

            return result.ToString();
        }
    }
}
