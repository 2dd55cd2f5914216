/*
 * Holds the license fields, validates the license code at most once for each reset of State, and
 * turns the fields into bytes and back. Setting LicenseKey resets Result and State, clears Errors
 * and runs RunValidation at once. If that fails, ResetState sets every serialized field back to
 * its empty value. Serialize and Deserialize must list the fields in the same order, with Checks
 * first, because Unprotect overwrites those first four bytes with adjusted flags. Errors is shared
 * by validation, the integrity check and the storage methods, and holds exceptions keyed by
 * LicenseState.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace App.Licensing
{
    internal sealed partial class ActivationClient
    {
        internal const int ReportLength = 24;
        internal const int DefaultCount = 1;
        internal const int DefaultInterval = 5;
        internal static readonly byte[] ExpectedPublicKeyToken = new byte[8];

        internal CheckKind Checks;
        internal AssemblyMatchFlags CurrentReadMode;
        internal ValidationMode2 CurrentWriteMode;
        internal KeySourceKind KeySource;
        internal byte[] CachedResponse;
        internal DateTime InstallDate;
        internal DateTime ExpiresAt;
        internal byte[] ExpectedId;
        internal string ActivationKey;
        internal int ExtraLimit;
        internal string Edition;
        internal byte[] ServerResponse;
        internal int LimitValue;
        internal int MaxThreads;
        internal int MaxHandles;
        internal int BaseId;
        internal int TimerMinutes;
        internal int CapacityValue;
        internal int LevelValue;
        internal string ProductCode;
        internal int ValidityPeriod;
        internal int RetryCount;
        internal DateTime nextCheckTime;
        internal string ServerAddress;
        internal AssemblyName AssemblyIdentity;

        internal string EventName;
        internal string Channel;
        internal byte[] Data;
        /// <summary>
        /// Starts at Pending and State starts at NotValidated; RunValidation treats every State
        /// other than Valid or Invalid as not yet checked.
        /// </summary>
        internal LicenseState Result = LicenseState.Pending;
        internal ValidationState State = ValidationState.NotValidated;
        /// <summary>
        /// Maps a LicenseState key to the exception recorded for it, and a later failure under the
        /// same key replaces the earlier one; the LicenseKey and Kind setters clear it.
        /// </summary>
        internal Hashtable Errors = new Hashtable();
        internal string LicenseFilePath;
        internal string RegistryKeyPath;
        internal string ResourceName;
        internal LicenseKind CurrentKind;
        internal Assembly CallerAssembly;
        internal string LastError;

        private ManualResetEvent monitorSignal;
        private Thread monitorThread;
        private ManualResetEvent stopSignal;
        private Thread validatorThread;
        private ThreadMode validationResult;
        private NamedEvent instanceEvent;
        private ActivationRecord activation;
        private ActivationRecord refreshSession;
        private EventHandler released;
        private EventHandler expired;
        private RecordHeader counters;
        private FileWatcher reporter;
        private bool hashEnabled;
        private bool isRefreshing;
        private bool legacyMode;
        private ValidationMode currentMode = ValidationMode.Default;

        public ActivationClient(string licenseCode, string validationKey)
        {
            // RawLicense is assigned before LicenseKey, whose setter validates straight away.
            RawLicense = validationKey;
            LicenseKey = licenseCode;
        }

        public string LicenseKey
        {
            get { return EventName; }
            set
            {
                Result = LicenseState.Pending;
                State = ValidationState.Unchecked;
                Dispose();
                Errors.Clear();
                // A null code becomes an empty string and surrounding whitespace is trimmed, so "
                // ABC \n" is stored as "ABC".
                EventName = value == null ? string.Empty : value.Trim();
                // State was just set to Unchecked, so this always runs a fresh validation rather
                // than reusing an earlier outcome.
                if (!RunValidation())
                {
                    ResetState();
                }
            }
        }

        public bool CanModify
        {
            // While this is false, the settings setters throw InvalidOperationException, so those
            // fields can be changed only while EventName is null or empty.
            get { return ArrayUtil.IsNullOrEmpty(EventName); }
        }

        public string OwnerName
        {
            get
            {
                FindCallerAssembly();
                // Gives an empty string instead of throwing when FindCallerAssembly leaves
                // CallerAssembly null.
                return CallerAssembly == null ? string.Empty : CallerAssembly.GetName().Name;
            }
        }

        /// <summary>
        /// Validates the license code once for each change of state and keeps the outcome in
        /// State; a failure is recorded under LicenseState.ValidationFailed.
        /// </summary>
        internal bool RunValidation()
        {
            // Valid and Invalid are final: once either is set, later calls return the stored
            // outcome until a setter resets State.
            if (State != ValidationState.Valid && State != ValidationState.Invalid)
            {
                string error = null;
                Exception failure;
                try
                {
                    bool valid = TryValidate(ref error);
                    // A false result with no message gets a default text, and an exception from
                    // TryValidate counts as a failure in the same way.
                    failure = valid ? null : new Exception(error ?? "The license code is not signed by the validation key.");
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                State = failure == null ? ValidationState.Valid : ValidationState.Invalid;
                if (failure != null)
                {
                    // Only failures are written, and a later failure replaces the earlier entry
                    // under this key.
                    Errors[LicenseState.ValidationFailed] = failure;
                }
            }
            return State == ValidationState.Valid;
        }

        internal void ResetState()
        {
            // Leaves State, Result, Errors and EventName alone, so the failed validation outcome
            // is kept after the fields are emptied.
            Checks = 0;
            CurrentReadMode = 0;
            CurrentWriteMode = 0;
            KeySource = KeySourceKind.NONE;
            CachedResponse = null;
            InstallDate = DateTime.MinValue;
            ExpiresAt = DateTime.MinValue;
            ExpectedId = null;
            ActivationKey = null;
            ExtraLimit = 0;
            Edition = null;
            ServerResponse = null;
            LimitValue = 0;
            MaxThreads = 0;
            MaxHandles = 0;
            BaseId = 0;
            TimerMinutes = 0;
            CapacityValue = 0;
            LevelValue = 0;
            ProductCode = null;
            ValidityPeriod = 0;
            RetryCount = 0;
            nextCheckTime = DateTime.MinValue;
            ServerAddress = null;
            AssemblyIdentity = null;
        }

        /// <summary>
        /// Writes the license fields, the flags first, in the order Deserialize reads them.
        /// </summary>
        internal byte[] Serialize()
        {
            // The field order here is the wire format. Null strings are written as empty, so after
            // Deserialize a null ActivationKey, Edition, ProductCode or ServerAddress comes back
            // as "", not null.
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write((int)Checks);
                writer.Write((int)CurrentReadMode);
                writer.Write((int)CurrentWriteMode);
                writer.Write((int)KeySource);
                WriteBytes(writer, CachedResponse);
                // ToBinary keeps the DateTimeKind, so FromBinary restores the same kind.
                writer.Write(InstallDate.ToBinary());
                writer.Write(ExpiresAt.ToBinary());
                WriteBytes(writer, ExpectedId);
                writer.Write(ActivationKey ?? string.Empty);
                writer.Write(ExtraLimit);
                writer.Write(Edition ?? string.Empty);
                WriteBytes(writer, ServerResponse);
                writer.Write(LimitValue);
                writer.Write(MaxThreads);
                writer.Write(MaxHandles);
                writer.Write(BaseId);
                writer.Write(TimerMinutes);
                writer.Write(CapacityValue);
                writer.Write(LevelValue);
                writer.Write(ProductCode ?? string.Empty);
                writer.Write(ValidityPeriod);
                writer.Write(RetryCount);
                writer.Write(nextCheckTime.ToBinary());
                writer.Write(ServerAddress ?? string.Empty);
                writer.Write(AssemblyIdentity == null ? string.Empty : AssemblyIdentity.FullName);
                writer.Flush();
                return stream.ToArray();
            }
        }

        internal void Deserialize(byte[] state)
        {
            // Input that is short or malformed makes a read throw, and by then the fields read so
            // far have already been overwritten.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(state), Encoding.UTF8))
            {
                Checks = (CheckKind)reader.ReadInt32();
                CurrentReadMode = (AssemblyMatchFlags)reader.ReadInt32();
                CurrentWriteMode = (ValidationMode2)reader.ReadInt32();
                KeySource = (KeySourceKind)reader.ReadInt32();
                CachedResponse = ReadBytes(reader);
                InstallDate = DateTime.FromBinary(reader.ReadInt64());
                ExpiresAt = DateTime.FromBinary(reader.ReadInt64());
                ExpectedId = ReadBytes(reader);
                ActivationKey = reader.ReadString();
                ExtraLimit = reader.ReadInt32();
                Edition = reader.ReadString();
                ServerResponse = ReadBytes(reader);
                LimitValue = reader.ReadInt32();
                MaxThreads = reader.ReadInt32();
                MaxHandles = reader.ReadInt32();
                BaseId = reader.ReadInt32();
                TimerMinutes = reader.ReadInt32();
                CapacityValue = reader.ReadInt32();
                LevelValue = reader.ReadInt32();
                ProductCode = reader.ReadString();
                ValidityPeriod = reader.ReadInt32();
                RetryCount = reader.ReadInt32();
                nextCheckTime = DateTime.FromBinary(reader.ReadInt64());
                ServerAddress = reader.ReadString();
                string identity = reader.ReadString();
                // An empty identity string is read back as null, which mirrors how Serialize
                // writes a null AssemblyIdentity.
                AssemblyIdentity = identity.Length == 0 ? null : new AssemblyName(identity);
            }
        }

        private static void WriteBytes(BinaryWriter writer, byte[] data)
        {
            // A length of -1 marks null, so null and an empty array stay distinct; {1,2} is
            // written as the Int32 2 followed by the two bytes, and null as the Int32 -1 alone.
            writer.Write(data == null ? -1 : data.Length);
            if (data != null)
            {
                writer.Write(data);
            }
        }

        private static byte[] ReadBytes(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            // BinaryReader.ReadBytes returns fewer bytes than asked for when the stream ends
            // early, and does not throw.
            return length < 0 ? null : reader.ReadBytes(length);
        }

        /// <summary>
        /// True once ValidityPeriod days have passed since InstallDate; a period of 0 sets no limit.
        /// </summary>
        internal bool CheckRestricted()
        {
            // With ValidityPeriod 30, the result is true once local time is past InstallDate plus
            // 30 days, and false up to that moment; a zero or negative period never restricts.
            return ValidityPeriod > 0 && DateTime.Now > InstallDate.AddDays(ValidityPeriod);
        }

        internal bool VerifyIntegrity()
        {
            try
            {
                // GetEntryAssembly can return null, and then null is passed on as the path.
                Assembly entry = Assembly.GetEntryAssembly();
                return IsPathTrusted(entry == null ? null : entry.Location);
            }
            catch (Exception ex)
            {
                // Any exception is kept under IntegrityError and the check reports false instead
                // of throwing.
                Errors[LicenseState.IntegrityError] = ex;
                return false;
            }
        }

        internal void ClearCache()
        {
            if (reporter != null)
            {
                reporter.Dispose();
                // Nulling the field after Dispose makes repeated calls do nothing.
                reporter = null;
            }
        }

        /// <summary>
        /// Reads '#'-separated key=value pairs; a name keeps only that key.
        /// </summary>
        internal static Hashtable ParseLicenseInfo(string text, string name)
        {
            Hashtable info = new Hashtable();
            if (ArrayUtil.IsNullOrEmpty(text))
            {
                return info;
            }
            // "a=1#b=2#junk" gives {a:1, b:2} with no name, and {b:2} when name is "b"; a part
            // without '=' is skipped.
            foreach (string pair in text.Split('#'))
            {
                int equals = pair.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                // The key ends at the first '=', so "k=x=y" stores "x=y"; a repeated key keeps the
                // last value, and "a=" stores an empty string.
                string key = pair.Substring(0, equals);
                if (ArrayUtil.IsNullOrEmpty(name) || key == name)
                {
                    info[key] = pair.Substring(equals + 1);
                }
            }
            return info;
        }

        /// <summary>
        /// What follows the last separator in the text, or null when there is none.
        /// </summary>
        internal static string ExtractField(string text, string separator)
        {
            // The search is ordinal and takes the last match, so "a:b:c" with ":" gives "c", and
            // text that ends with the separator gives "".
            int index = text.LastIndexOf(separator, StringComparison.Ordinal);
            return index < 0 ? null : text.Substring(index + separator.Length);
        }
    }
}
