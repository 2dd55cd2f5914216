using System;
using System.IO;
using System.Security.Cryptography;

namespace App.Licensing.Tests
{
    internal static class TestKeys
    {
        /// <summary>
        /// A validation key: the public half of a fresh RSA key, whose private half is dropped.
        /// </summary>
        public static string NewValidationKey()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                return Convert.ToBase64String(rsa.ExportCspBlob(false));
            }
        }

        public static string TempPath()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        }
    }
}
