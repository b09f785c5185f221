using System;
using System.Security.Cryptography;
using System.Text;

namespace Galtarix.QUANODOR.Global
{
    /// <summary>
    /// Keeps passwords encrypted. The memory form is encrypted in place with a key that lives
    /// only as long as this process; it needs whole 16-byte blocks. The disk form is protected
    /// for the current user and may be stored.
    /// </summary>
    public static class Encrypter
    {
        private const int BlockSize = 16;
        private static readonly Aes m_MemoryAes = CreateMemoryAes();

        private static Aes CreateMemoryAes()
        {
            Aes aes = Aes.Create();
            aes.Padding = PaddingMode.None;
            return aes;
        }

        /// <summary>
        /// Returns the string as UTF-16 bytes, zero-padded to whole blocks, in memory form.
        /// </summary>
        public static byte[] GetEncryptableByteArrayFromString(ref string value)
        {
            byte[] plain = Encoding.Unicode.GetBytes(value ?? string.Empty);
            byte[] encryptable = new byte[(plain.Length + BlockSize - 1) / BlockSize * BlockSize];
            Array.Copy(plain, encryptable, plain.Length);
            Array.Clear(plain, 0, plain.Length);
            EncryptMemoryString(ref encryptable);
            return encryptable;
        }

        public static void EncryptMemoryString(ref byte[] data)
        {
            TransformInPlace(data, m_MemoryAes.CreateEncryptor());
        }

        public static void DecryptMemoryString(ref byte[] data)
        {
            TransformInPlace(data, m_MemoryAes.CreateDecryptor());
        }

        public static byte[] EncryptDiskString(byte[] data)
        {
            return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        }

        public static byte[] DecryptDiskString(byte[] data)
        {
            return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }

        private static void TransformInPlace(byte[] data, ICryptoTransform transform)
        {
            using (transform)
            {
                byte[] result = transform.TransformFinalBlock(data, 0, data.Length);
                Buffer.BlockCopy(result, 0, data, 0, data.Length);
                Array.Clear(result, 0, result.Length);
            }
        }
    }
}
