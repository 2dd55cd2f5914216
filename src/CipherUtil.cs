/*
 * Encrypts and decrypts byte arrays with AES, hashing any key into a 32-byte AES-256 key. Encrypt
 * draws a new IV on each call and prepends it. Decrypt reads the IV back from the front, so it
 * accepts only output of Encrypt made with the same key bytes. For example, 7 plain bytes pad to
 * one 16-byte block, giving 16 + 16 = 32 bytes.
 */
using System.Security.Cryptography;

namespace App.Licensing
{
    /// <summary>
    /// AES in CBC mode, keyed with the SHA256 hash of the key bytes; the random IV leads the
    /// cipher text.
    /// </summary>
    internal static class CipherUtil
    {
        public static byte[] Encrypt(byte[] data, byte[] key)
        {
            using (Aes aes = CreateCipher(key))
            {
                // A new IV on each call makes two encryptions of the same data differ.
                aes.GenerateIV();
                using (ICryptoTransform transform = aes.CreateEncryptor())
                {
                    byte[] cipher = transform.TransformFinalBlock(data, 0, data.Length);
                    return ArrayUtil.Concat(new byte[][] { aes.IV, cipher });
                }
            }
        }

        public static byte[] Decrypt(byte[] data, byte[] key)
        {
            using (Aes aes = CreateCipher(key))
            {
                byte[] iv, cipher;
                // AES BlockSize is 128 bits, so the first 16 bytes are taken as the IV and the
                // rest as cipher text.
                ArrayUtil.Split(data, out iv, out cipher, aes.BlockSize / 8);
                aes.IV = iv;
                using (ICryptoTransform transform = aes.CreateDecryptor())
                {
                    return transform.TransformFinalBlock(cipher, 0, cipher.Length);
                }
            }
        }

        private static Aes CreateCipher(byte[] key)
        {
            Aes aes = Aes.Create();
            aes.Key = HashUtil.ComputeHash(key, 32780u);
            return aes;
        }
    }
}
