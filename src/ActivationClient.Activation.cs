/*
 * Public operations of ActivationClient: parsing a raw license, online activation and update
 * requests, feature and level queries, text encryption for the service, and registry path parsing.
 * Most queries call RunValidation first, and IsLevelAllowed and HasFeature do so only when
 * CanModify is false. The online calls all work the same way: they build parallel name and value
 * arrays, send them through SendRequest, decrypt the reply with Decrypt in the current mode and
 * store a non-empty reply as LicenseKey. Failures in those calls are stored in Errors under
 * Pending instead of being thrown, except for null-argument checks.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace App.Licensing
{
    internal sealed partial class ActivationClient
    {
        /// <summary>
        /// Splits a registry path into a hive, a subkey and an optional value name, leaving the
        /// opened key in rootKey. Text after the last '@' becomes valueName, for example
        /// "Root\A\B@Name" gives "Name" and "Root\A\B". The backslash test runs on the full path
        /// before that split. Each hive prefix is removed by a fixed character count: 5 for the
        /// first three hives and 4 for Users. It throws when there is no backslash, the hive is
        /// unknown or the key cannot be opened, and otherwise returns true.
        /// </summary>
        private bool OpenRegistryKey(ref RegistryKey rootKey, ref string valueName, string path, bool create)
        {
            int separator = path.LastIndexOf('\\');
            if (separator == -1)
            {
                throw new System.Exception(MessageCatalog.GetString(8195));
            }
            int at = path.LastIndexOf('@');
            if (at == -1)
            {
                valueName = string.Empty;
            }
            else
            {
                valueName = path.Substring(at + 1);
                path = path.Substring(0, at);
            }
            if (path.StartsWith(MessageCatalog.GetString(8357)) || path.StartsWith(MessageCatalog.GetString(8366)))
            {
                rootKey = Registry.LocalMachine;
                path = path.Substring(5);
            }
            else if (path.StartsWith(MessageCatalog.GetString(8403)) || path.StartsWith(MessageCatalog.GetString(8412)))
            {
                rootKey = Registry.ClassesRoot;
                path = path.Substring(5);
            }
            else if (path.StartsWith(MessageCatalog.GetString(8447)) || path.StartsWith(MessageCatalog.GetString(8456)))
            {
                rootKey = Registry.CurrentUser;
                path = path.Substring(5);
            }
            else if (path.StartsWith(MessageCatalog.GetString(8491)) || path.StartsWith(MessageCatalog.GetString(8498)))
            {
                rootKey = Registry.Users;
                path = path.Substring(4);
            }
            else
            {
                throw new System.Exception(MessageCatalog.GetString(8519));
            }
            // With create, CreateSubKey returns a writable key and makes it if needed; otherwise
            // the key is opened read-only.
            if (create)
            {
                rootKey = rootKey.CreateSubKey(path);
            }
            else
            {
                rootKey = rootKey.OpenSubKey(path, false);
            }
            if (rootKey == null)
            {
                throw new System.Exception(MessageCatalog.GetString(8695));
            }
            return true;
        }

        public string TrialKey
        {
            get
            {
                // The getter has a side effect: a null or empty RegistryKeyPath is filled with the
                // default path and kept.
                if (RegistryKeyPath == null || RegistryKeyPath.Length == 0) { RegistryKeyPath = BuildDefaultRegistryPath(); }
                return RegistryKeyPath;
            }
            set { RegistryKeyPath = value; }
        }

        public string RawLicense
        {
            get { return Channel; }
            set
            {
                // Empty input is rejected before any state is touched. After that, the result, the
                // validation state, disposed resources and stored errors are all reset before
                // decoding.
                if (ArrayUtil.IsNullOrEmpty(value))
                {
                    throw new System.ArgumentException(MessageCatalog.GetString(8863));
                }
                Result = LicenseState.Pending;
                State = ValidationState.Unchecked;
                Dispose();
                Errors.Clear();
                try
                {
                    value = value == null ? string.Empty : value.Trim();
                    byte[] decoded = System.Convert.FromBase64String(value);
                    // Data and Channel are replaced only when the trimmed text decodes to at least
                    // one byte; otherwise the earlier values stay and validation runs on them.
                    if (!ArrayUtil.IsNullOrEmpty(decoded))
                    {
                        Data = decoded;
                        Channel = value;
                    }
                    if (!RunValidation())
                    {
                        ResetState();
                    }
                }
                catch (System.Exception ex)
                {
                    // Any failure, including text that is not Base64, clears Data and is rethrown
                    // wrapped with the catalog message as the outer exception.
                    Data = null;
                    throw new System.Exception(MessageCatalog.GetString(8940), ex);
                }
            }
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool Activate(string key, string userData)
        {
            return this.Activate(key, userData, ActivationOption.Default);
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool Activate(string key, string userData, ActivationOption option)
        {
            // The request is bound to this client, and the result is whatever request.Run reports.
            var request = new ActivationRequest(this);
            request.Key = key;
            request.UserData = userData;
            request.Option = option;
            return request.Run();
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool Activate(ActivationRequest request)
        {
            return request.Run();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Reset()
        {
            Counters.Reset();
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool IsActivated()
        {
            // The return value of RunValidation is ignored; only the State it leaves behind
            // matters. Any state except Invalid counts as activated, and Invalid still passes when
            // Checks includes AllowInvalid.
            bool validated = RunValidation();
            if (State != ValidationState.Invalid)
            {
                return true;
            }
            return !((Checks & CheckKind.AllowInvalid) == 0);
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool HasPremiumFeatures()
        {
            if (!this.IsActivated()) { return false; }
            // Reading Status can trigger Validate2 through RefreshStatus while the result is still
            // Pending.
            return !((Status & LicenseState.Premium) == 0);
        }

        public ValidationMode EncryptionMode
        {
            get { return currentMode; }
            set { currentMode = value; }
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public string Encrypt(string text)
        {
            // With None the text passes through unchanged. Empty input gives an empty string in
            // the other modes.
            if (currentMode == ValidationMode.None) { return text; }
            if (ArrayUtil.IsNullOrEmpty(text)) { return string.Empty; }
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            if (currentMode == ValidationMode.Default)
            {
                // In Default mode the output is Base64 of a hash of the UTF-8 text followed by the
                // text encrypted with Data. Decrypt needs the same mode and the same Data to
                // accept it.
                byte[] hash = HashUtil.ComputeHash(bytes, 32771u);
                byte[] cipher = CipherUtil.Encrypt(bytes, Data);
                byte[][] parts = { hash, cipher };
                byte[] combined = ArrayUtil.Concat(parts);
                return System.Convert.ToBase64String(combined);
            }
            else
            {
                ArrayUtil.Scramble(bytes);
                return System.Convert.ToBase64String(bytes);
            }
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public string Decrypt(string text)
        {
            if (currentMode == ValidationMode.None) { return text; }
            if (ArrayUtil.IsNullOrEmpty(text)) { return string.Empty; }
            string result = null;
            byte[] bytes = System.Convert.FromBase64String(text);
            if (currentMode == ValidationMode.Default)
            {
                byte[] hash, cipher;
                // The first 16 bytes are taken as the stored hash and the rest as ciphertext. The
                // hash is recomputed over the decrypted bytes with the same parameter as Encrypt.
                ArrayUtil.Split(bytes, out hash, out cipher, 16);
                byte[] plain = CipherUtil.Decrypt(cipher, Data);
                byte[] check = HashUtil.ComputeHash(plain, 32771u);
                // On a hash mismatch result stays null, which callers read as a rejected reply as
                // distinct from an empty one.
                if (ArrayUtil.RangeEquals(hash, 0, check, 0, 16))
                {
                    result = Encoding.UTF8.GetString(plain, 0, plain.Length);
                }
            }
            else
            {
                // Mirrors Encrypt's non-default branch: Scramble, then UTF-8 decoding, with no
                // integrity check, so this branch never yields null.
                ArrayUtil.Scramble(bytes);
                result = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
            }
            return result;
        }

        internal static bool IsWellFormedKey(string text)
        {
            if (text == null) { return false; }
            // Both catalog separator strings are removed before the length is compared with
            // ReportLength. Only the format is checked, not whether the key is issued.
            text = text.Replace(MessageCatalog.GetString(4619), string.Empty);
            text = text.Replace(MessageCatalog.GetString(9082), string.Empty);
            if (text.Length != ReportLength) { return false; }
            byte[] bytes = ArrayUtil.TextToBytes(text);
            if (bytes == null) { return false; }
            return true;
        }

        public static bool IsValidKey(string text) { return IsWellFormedKey(text); }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool IsLevelAllowed(KeySourceKind level, bool allowHigher)
        {
            if (!CanModify) { if (!RunValidation()) { return false; } }
            // NONE is never allowed. Otherwise a level passes if it shares any bit with KeySource,
            // or, with allowHigher, if KeySource is numerically greater.
            if (this.KeySource == KeySourceKind.NONE) { return false; }
            return (this.KeySource & level) != 0 || (allowHigher && this.KeySource > level);
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool HasFeature(int feature) { return this.HasFeature(feature, false); }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool HasFeature(int feature, bool allowHigher)
        {
            if (!CanModify) { if (!RunValidation()) { return false; } }
            if (CachedResponse == null) return false;
            try
            {
                // Features are numbered from 1 and map to bits counted from the low bit of each
                // byte. For example, feature 10 gives index 9, which is byte 1, bit 1, mask 2.
                feature--;
                int byteIndex = feature / 8;
                int bitIndex = feature % 8;
                if (byteIndex >= CachedResponse.Length) return false;
                bool isSet = (CachedResponse[byteIndex] & (1 << bitIndex)) > 0;
                if (isSet) { return isSet; }
                int mask;
                int index;
                if (allowHigher)
                {
                    mask = 1 << bitIndex;
                    // Because the exact bit is clear here, a byte value above the mask means some
                    // higher bit in the same byte is set. Any non-zero later byte also counts as a
                    // higher feature.
                    if (CachedResponse[byteIndex] > mask) { return true; }
                    for (index = byteIndex + 1; index < CachedResponse.Length; index++) { if (CachedResponse[index] != 0) { return true; } }
                }
            }
            catch { }
            // Reached when there is no matching bit or when an exception is swallowed by the empty
            // catch.
            return false;
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool RequestActivation(string code, string edition)
        {
            if (code == null)
            {
                throw new System.ArgumentNullException(MessageCatalog.GetString(9085));
            }
            // A null edition is sent as an empty string, while a null code is rejected before any
            // request is made.
            if (edition == null) { edition = string.Empty; }
            bool result = false;
            try
            {
                string[] names = { MessageCatalog.GetString(9085), MessageCatalog.GetString(7071), MessageCatalog.GetString(6942), MessageCatalog.GetString(6977) };
                // Code and edition are encrypted in the current mode, while the machine id and
                // owner name are sent as they are.
                string[] values = { Encrypt(code), Encrypt(edition), this.GetMachineId(), this.OwnerName };
                string response = this.SendRequest(MessageCatalog.GetString(9108), names, values);
                response = this.Decrypt(response);
                // A null reply (hash mismatch) and an empty reply both leave LicenseKey unchanged
                // and return false.
                if (response != null)
                {
                    if (response.Length > 0)
                    {
                        this.LicenseKey = response;
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                this.Errors[LicenseState.Pending] = ex;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public string FetchServerData(string code)
        {
            if (code == null)
            {
                throw new System.ArgumentNullException(MessageCatalog.GetString(9085));
            }
            string result = null;
            try
            {
                string[] names = { MessageCatalog.GetString(9085), MessageCatalog.GetString(6977) };
                string[] values = { Encrypt(code), this.OwnerName };
                string response = this.SendRequest(MessageCatalog.GetString(9151), names, values);
                // Returns the decrypted reply as it is, with no length check. It is null on
                // failure or on a hash mismatch.
                return this.Decrypt(response);
            }
            catch (System.Exception ex)
            {
                this.Errors[LicenseState.Pending] = ex;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        [Obsolete("Use the UpdateLicense method instead.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool UpdateKeyLegacy(string edition)
        {
            if (edition == null) { edition = string.Empty; }
            bool result = false;
            try
            {
                string[] names = { MessageCatalog.GetString(6919), MessageCatalog.GetString(7071), MessageCatalog.GetString(6942), MessageCatalog.GetString(6977) };
                // Same request shape as UpdateLicense but with a different action string, and it
                // accepts a reply equal to the current EventName.
                string[] values = { Encrypt(this.EventName), Encrypt(edition), this.GetMachineId(), this.OwnerName };
                string response = this.SendRequest(MessageCatalog.GetString(9192), names, values);
                response = this.Decrypt(response);
                if (response != null)
                {
                    if (response.Length > 0)
                    {
                        this.LicenseKey = response;
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                this.Errors[LicenseState.Pending] = ex;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool UpdateLicense(string edition)
        {
            if (edition == null) { edition = string.Empty; }
            bool result = false;
            try
            {
                string[] names = { MessageCatalog.GetString(6919), MessageCatalog.GetString(7071), MessageCatalog.GetString(6942), MessageCatalog.GetString(6977) };
                string[] values = { Encrypt(this.EventName), Encrypt(edition), this.GetMachineId(), this.OwnerName };
                string response = this.SendRequest(MessageCatalog.GetString(9217), names, values);
                response = this.Decrypt(response);
                if (response != null)
                {
                    if (response.Length > 0)
                    {
                        // A reply equal to the current EventName is treated as nothing to update
                        // and returns false.
                        if (this.EventName != response)
                        {
                            this.LicenseKey = response;
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                this.Errors[LicenseState.Pending] = ex;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public string ToBase64(byte[] data) { return System.Convert.ToBase64String(data); }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public byte[] FromBase64(string text) { return System.Convert.FromBase64String(text); }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public string BytesToText(byte[] data) { return ArrayUtil.BytesToText(data); }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public byte[] TextToBytes(string text) { return ArrayUtil.TextToBytes(text); }

        public string TryDecodeText(string base64)
        {
            string result = null;
            try
            {
                // Text that is not Base64 is swallowed and gives null instead of an exception.
                byte[] bytes = System.Convert.FromBase64String(base64);
                if (bytes != null)
                {
                    result = ArrayUtil.BytesToText(bytes);
                }
            }
            catch { }
            return result;
        }

        public string TryEncodeText(string text)
        {
            string result = null;
            try
            {
                byte[] bytes = ArrayUtil.TextToBytes(text);
                if (bytes != null)
                {
                    result = System.Convert.ToBase64String(bytes);
                }
            }
            catch { }
            return result;
        }

        [ComVisible(false)]
        public System.Collections.Hashtable GetLicenseInfo(string name)
        {
            // RunValidation runs first for its side effects and its result is not checked; the
            // table is parsed from Edition.
            bool validated = RunValidation();
            return ParseLicenseInfo(this.Edition, name);
        }
    }
}
