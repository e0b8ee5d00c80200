using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Torritix.Services.PHome.Setting
{
    /// <summary>
    /// Encrypts and decrypts the passwords the service stores and hands to the diagnostic tools:
    /// AES with a key derived from the key material given to <see cref="getInstance"/>;
    /// the random IV leads the Base64 text.
    /// </summary>
    public class PHomeEncryption
    {
        private readonly byte[] myKey;

        private PHomeEncryption(string key)
        {
            myKey = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        }

        public static PHomeEncryption getInstance(string key, object entropy = null)
        {
            return new PHomeEncryption(key);
        }

        public string GetEncryptedString(string plain)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = myKey;
                aes.GenerateIV();
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain ?? ""), aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        public string GetDecryptedString(string cipher)
        {
            if (string.IsNullOrEmpty(cipher))
            {
                return cipher;
            }
            byte[] data = Convert.FromBase64String(cipher);
            using (Aes aes = Aes.Create())
            {
                aes.Key = myKey;
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                return Encoding.UTF8.GetString(aes.DecryptCbc(new ReadOnlySpan<byte>(data, 16, data.Length - 16), iv));
            }
        }
    }
}
