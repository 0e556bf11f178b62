using System.Security.Cryptography;

namespace waniusb
{
    /// <summary>
    /// AES on one 16-byte block (ECB, no padding); the key is 16, 24 or 32 bytes.
    /// </summary>
    internal class aes
    {
        public byte[] AES_Encrypt(byte[] data, byte[] key)
        {
            return Transform(data, key, true);
        }

        public byte[] AES_Decrypt(byte[] data, byte[] key)
        {
            return Transform(data, key, false);
        }

        private byte[] Transform(byte[] data, byte[] key, bool encrypt)
        {
            using (Aes cipher = Aes.Create())
            {
                cipher.Mode = CipherMode.ECB;
                cipher.Padding = PaddingMode.None;
                cipher.Key = key;
                using (ICryptoTransform transform = encrypt ? cipher.CreateEncryptor() : cipher.CreateDecryptor())
                {
                    return transform.TransformFinalBlock(data, 0, 16);
                }
            }
        }
    }
}
