using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace App.Licensing
{
    internal static class EnvironmentProbe
    {
        /// <summary>
        /// True while a debugger is attached to the process.
        /// </summary>
        public static bool Detect()
        {
            return Debugger.IsAttached;
        }
    }

    internal static class SystemInfo
    {
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        public static int GetFlags(int index)
        {
            return GetSystemMetrics(index);
        }
    }

    internal static class HardwareInfo
    {
        /// <summary>
        /// Reads the file's Authenticode certificate; isSigned tells whether it has one, and the
        /// result whether it is trusted (its chain builds, when checkChain is set).
        /// </summary>
        public static bool CheckSignature(string path, bool checkChain, ref bool isSigned)
        {
            X509Certificate2 certificate;
            try
            {
                certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            }
            catch (CryptographicException)
            {
                isSigned = false;
                return false;
            }
            isSigned = true;
            if (!checkChain)
            {
                return true;
            }
            using (X509Chain chain = new X509Chain())
            {
                return chain.Build(certificate);
            }
        }
    }

    internal static class LegacyLoader
    {
        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        private static extern bool StrongNameSignatureVerificationEx(string filePath, bool forceVerification, ref bool wasVerified);

        /// <summary>
        /// The runtime's strong-name check of the assembly file.
        /// </summary>
        public static bool VerifyPath(string path)
        {
            bool wasVerified = false;
            return StrongNameSignatureVerificationEx(path, true, ref wasVerified);
        }
    }
}
