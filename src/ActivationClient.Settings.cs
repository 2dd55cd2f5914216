using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Timers;

namespace App.Licensing {
    internal sealed partial class ActivationClient {
        #region local settings

        /// <summary>
        /// gets or sets if the client is active
        /// </summary>
        /// <value>True if the active flag is set</value>
        public bool IsActive {
            get {
                RunValidation();
                return (Checks & CheckKind.Active) != 0;
            }
            set {
                if (!CanModify) {
                    throw new InvalidOperationException(MessageCatalog.GetString(5155));
                }
                if (value) {
                    Checks |= CheckKind.Active;
                    return;
                }
                Checks &= ~CheckKind.Active;
            }
        }

        /// <summary>
        /// gets or sets the server address
        /// </summary>
        /// <value>Server address</value>
        public string Value {
            get {
                RunValidation();
                return ServerAddress;
            }
            set {
                if (!CanModify) {
                    throw new InvalidOperationException(MessageCatalog.GetString(5155));
                }
                ServerAddress = value;
                // A null or empty address clears the bit, so Unprotect returns the encoded state
                // instead.
                if (ServerAddress != null) {
                    if (ServerAddress.Length > 0) {
                        Checks |= CheckKind.CustomServerAddress;
                        return;
                    }
                }

                //remove the bit
                Checks &= ~CheckKind.CustomServerAddress;
            }
        }

        /// <summary>
        /// gets the server address, or the encoded client state
        /// </summary>
        /// <returns>The server address, the encoded state or an empty string</returns>
        public string Unprotect() {
            RunValidation();
            try {
                // A custom address is returned as is, without encoding.
                if ((Checks & CheckKind.CustomServerAddress) != 0) {
                    return ServerAddress;
                }
                CheckKind savedChecks = Checks;
                byte[] buffer, flags;
                try {
                    if (ServerResponse != null) {
                        // The encoded copy reports the client as inactive and writable, not
                        // readable.
                        Checks &= ~(CheckKind.AllowRead | CheckKind.Active);
                        Checks |= CheckKind.AllowWrite;

                        buffer = Serialize();
                        flags = BitConverter.GetBytes((int)Checks);

                        // The adjusted flags overwrite the first four bytes of the serialized
                        // state.
                        flags.CopyTo(buffer, 0);

                        return HashUtil.GetKeyLength(Data) == 64 ?
                            HashUtil.EncryptBlock(buffer, ServerResponse, 4, false) :
                            HashUtil.Encrypt(buffer, ServerResponse);
                    }
                }
                finally {
                    // Restores the flags even if serializing or encrypting throws, so the changes
                    // made for the encoded copy never stick.
                    Checks = savedChecks;
                }
            }
            catch {
            }

            // Reached when ServerResponse is null or any step throws, since the catch swallows
            // every exception.
            return string.Empty;
        }
        #endregion
    }
}
