/*
 * Encrypts and decrypts strings with AES under a key and IV fixed at construction, passing UTF-8
 * text through Base64 so the result is printable. Encrypt appends a semicolon and an IP address
 * before encrypting. Decrypt returns that combined text and leaves the split to the caller.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Syncfusion.Server.Base.Encryption
{
    public class TokenCryptography
    {
        private readonly byte[] _key;
        private readonly byte[] _iv;

        public TokenCryptography(byte[] key, byte[] iv)
        {
            _key = key;
            _iv = iv;
        }

        public string Encrypt(string value, string ipAddress) => DoEncryption(value + ";" + ipAddress);

        public string DoEncryption(string value) => Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(value), true));

        public string Decrypt(string value) => Encoding.UTF8.GetString(Transform(Convert.FromBase64String(value), false));

        private byte[] Transform(byte[] data, bool encrypt)
        {
            using (var aes = Aes.Create())
            using (var transform = encrypt ? aes.CreateEncryptor(_key, _iv) : aes.CreateDecryptor(_key, _iv))
            {
                // Aes.Create defaults to CBC with PKCS7 padding, so output is padded to whole
                // 16-byte blocks; decrypting with a wrong key or altered data can throw
                // CryptographicException.
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
