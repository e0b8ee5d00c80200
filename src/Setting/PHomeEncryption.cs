using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Torritix.Services.PHome.Setting
{
    /// <summary>
    /// Encrypts and decrypts the passwords the service stores and hands to the diagnostic tools:
    /// AES with a key derived from the key material given to <see cref="getInstance"/> and the
    /// installation's own secret, <see cref="KeyFile"/> in the data directory (made at first use,
    /// readable by its owner only), which takes the place of the Windows machine key;
    /// the random IV leads the Base64 text.
    /// </summary>
    public class PHomeEncryption
    {
        public const string KeyFile = "phome.key";
        private static readonly object myLock = new object();
        private readonly byte[] myKey;

        private PHomeEncryption(string key)
        {
            // HMAC-SHA256 keyed by the installation secret gives a 32-byte key, so AES-256.
            // Replacing the key file or DATA01 leaves every stored text undecryptable.
            myKey = HMACSHA256.HashData(InstallationSecret(), Encoding.UTF8.GetBytes(key));
        }

        private static byte[] InstallationSecret()
        {
            lock (myLock)
            {
                string file = Path.Combine(Directory.GetCurrentDirectory(), KeyFile);
                if (!File.Exists(file))
                {
                    // CreateNew throws if another process made the file after the check; the lock
                    // covers this process only.
                    using (FileStream stream = new FileStream(file, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                    {
                        stream.Write(RandomNumberGenerator.GetBytes(32));
                    }
                }
                return File.ReadAllBytes(file);
            }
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
                // Null encrypts as empty. PKCS7 padding: a 5-byte password gives 16 cipher bytes,
                // plus the 16-byte IV, 32 bytes or 44 Base64 characters.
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
            // Bad Base64 throws FormatException; under 16 bytes Array.Copy throws; a wrong key
            // usually throws CryptographicException.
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
