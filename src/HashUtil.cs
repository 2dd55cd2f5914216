using System;
using System.Security.Cryptography;

namespace App.Licensing
{
    internal static class HashUtil
    {
        /// <summary>
        /// Hashes the data with the algorithm named by its CryptoAPI id (32771 is MD5, 32780 SHA256).
        /// </summary>
        public static byte[] ComputeHash(byte[] data, uint algorithmId)
        {
            HashAlgorithm algorithm;
            switch (algorithmId)
            {
                case 32771u: algorithm = MD5.Create(); break;
                case 32780u: algorithm = SHA256.Create(); break;
                default: throw new ArgumentOutOfRangeException("algorithmId");
            }
            using (algorithm)
            {
                return algorithm.ComputeHash(data);
            }
        }

        /// <summary>
        /// The length in bytes of the modulus of an RSA key blob (bit length at offset 12).
        /// </summary>
        public static int GetKeyLength(byte[] keyBlob)
        {
            return BitConverter.ToInt32(keyBlob, 12) / 8;
        }

        /// <summary>
        /// Checks the signature that ends the client's license code against the key blob and,
        /// only when it holds, loads the signed payload into the client.
        /// </summary>
        public static bool Verify(ActivationClient client, byte[] keyBlob)
        {
            byte[] code = Convert.FromBase64String(client.EventName);
            int signatureLength = GetKeyLength(keyBlob);
            if (code.Length <= signatureLength)
            {
                return false;
            }
            byte[] payload, signature;
            ArrayUtil.Split(code, out payload, out signature, code.Length - signatureLength);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportCspBlob(keyBlob);
                if (!rsa.VerifyData(payload, "SHA1", signature))
                {
                    return false;
                }
            }
            client.Deserialize(payload);
            return true;
        }

        public static string Encrypt(byte[] data, byte[] key)
        {
            return Convert.ToBase64String(CipherUtil.Encrypt(data, key));
        }

        /// <summary>
        /// Encrypts the data after its first headerLength bytes, which stay readable unless
        /// encryptHeader is set.
        /// </summary>
        public static string EncryptBlock(byte[] data, byte[] key, int headerLength, bool encryptHeader)
        {
            if (encryptHeader)
            {
                return Encrypt(data, key);
            }
            byte[] header, body;
            ArrayUtil.Split(data, out header, out body, headerLength);
            return Convert.ToBase64String(ArrayUtil.Concat(new byte[][] { header, CipherUtil.Encrypt(body, key) }));
        }
    }
}
