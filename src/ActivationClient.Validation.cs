/*
 * Reads and checks a machine-bound key and runs one validation pass that turns each enabled
 * CheckKind bit in Checks into a LicenseState failure flag on Result. Validate2 is the centre:
 * RunValidation must succeed first, then online activation may start background threads, and the
 * remaining checks run in a fixed order. Helpers cover machine-name bytes, runtime flags, a
 * reflection-based property scan and a stack walk for the caller assembly. Most failures are
 * caught and their exception is stored in Errors under the matching state, so one pass can report
 * several flags at once.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace App.Licensing
{
    internal sealed partial class ActivationClient
    {
        /// <summary>
        /// The getter returns ExpectedId as base64 only when the MachineBound bit is set, otherwise
        /// an empty string. The setter needs CanModify, ignores null or empty text and leaves
        /// ExpectedId unchanged then. Text that is not valid base64 makes Convert.FromBase64String
        /// throw FormatException before anything is stored.
        /// </summary>
        public string KeyText
        {
            get
            {
                // RunValidation is called for its effect before reading; its return value is not
                // used here.
                RunValidation();
                if (HasKey)
                {
                    return Convert.ToBase64String(ExpectedId);
                }
                return string.Empty;
            }
            set
            {
                if (!CanModify)
                {
                    throw new InvalidOperationException(MessageCatalog.GetString(5155));
                }
                if (value == null || value.Length == 0)
                {
                    return;
                }
                byte[] data = Convert.FromBase64String(value);
                ExpectedId = data;
            }
        }

        /// <summary>
        /// True only when the MachineBound bit is present in Checks after RunValidation has run.
        /// </summary>
        public bool HasKey
        {
            get
            {
                RunValidation();
                return (Checks & CheckKind.MachineBound) != 0;
            }
        }

        /// <summary>
        /// Compares ExpectedId byte for byte with the current machine-name bytes, so the stored key
        /// must have been made with the same HashEnabled setting, hashed or plain. Any exception
        /// raised while reading or comparing is stored under MachineMismatch and the method returns
        /// false.
        /// </summary>
        public bool VerifyMachineName()
        {
            try
            {
                byte[] current = GetMachineNameBytes();
                // A length difference already means a mismatch, and it also keeps the loop below
                // inside both arrays.
                if (ExpectedId.Length != current.Length)
                {
                    return false;
                }
                for (int index = 0; index < ExpectedId.Length; index++)
                {
                    if (current[index] != ExpectedId[index])
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Errors[LicenseState.MachineMismatch] = ex;
                return false;
            }
        }

        /// <summary>
        /// Decides whether GetMachineNameBytes hashes the UTF-8 name or returns it as is.
        /// </summary>
        public bool HashEnabled
        {
            get { return hashEnabled; }
            set { hashEnabled = value; }
        }

        /// <summary>
        /// If Environment.MachineName throws, the name stays an empty string, so the method still
        /// returns bytes instead of failing.
        /// </summary>
        public byte[] GetMachineNameBytes()
        {
            string machineName = string.Empty;
            try
            {
                machineName = Environment.MachineName;
            }
            catch
            {
            }
            byte[] bytes = Encoding.UTF8.GetBytes(machineName);
            if (hashEnabled)
            {
                bytes = HashUtil.ComputeHash(bytes, 32771u);
            }
            return bytes;
        }

        /// <summary>
        /// Returns the machine-name bytes as base64, or an empty string when there are none. This
        /// is the same form the KeyText setter decodes, so an id taken here and stored as KeyText
        /// passes VerifyMachineName on the same machine with the same HashEnabled value.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        public string GetMachineId()
        {
            string id = string.Empty;
            byte[] bytes = GetMachineNameBytes();
            if (ArrayUtil.IsNullOrEmpty(bytes))
            {
                return id;
            }
            id = Convert.ToBase64String(bytes);
            return id;
        }

        /// <summary>
        /// Always returns true, so the branches guarded by it depend only on their other
        /// conditions.
        /// </summary>
        internal bool CanMonitor()
        {
            return true;
        }

        /// <summary>
        /// Always returns true, as CanMonitor does.
        /// </summary>
        internal bool CanStartWorker()
        {
            return true;
        }

        /// <summary>
        /// Result starts as Licensed and each enabled check ORs in its own failure flag. The checks
        /// run in sequence rather than stopping at the first failure, so several flags can appear
        /// together. The method returns early only when RunValidation fails. An exception that
        /// escapes every inner handler replaces Result with UnexpectedError alone.
        /// </summary>
        internal LicenseState Validate2()
        {
            try
            {
                // Resetting Result here stops flags from an earlier call from carrying over.
                Result = LicenseState.Licensed;
                if (!RunValidation())
                {
                    Result |= LicenseState.ValidationFailed;
                    return Result;
                }
                // When a worker is allowed and no monitor is active, only the monitor thread
                // starts and ActivateOnline is not called. Otherwise activation runs on the
                // calling thread. After it, the same worker condition is tested again unless
                // Checking is set, and a validator thread may start.
                if ((Checks & CheckKind.Online) != 0)
                {
                    if (CanStartWorker() && IsWorkerAllowed && !IsMonitorActive())
                    {
                        // The signal is created before Start so it already exists when MonitorLoop
                        // begins.
                        monitorSignal = new ManualResetEvent(false);
                        monitorThread = new Thread(new ThreadStart(MonitorLoop));
                        monitorThread.Start();
                    }
                    else
                    {
                        ActivateOnline();
                        if ((Result & LicenseState.Checking) == 0)
                        {
                            if (CanStartWorker())
                            {
                                if (IsWorkerAllowed && !IsMonitorActive())
                                {
                                    monitorSignal = new ManualResetEvent(false);
                                    monitorThread = new Thread(new ThreadStart(MonitorLoop));
                                    monitorThread.Start();
                                }
                            }
                        }
                        if (CanMonitor())
                        {
                            if (AllowExecute && RetryCount > 0)
                            {
                                stopSignal = new ManualResetEvent(false);
                                validatorThread = new Thread(new ThreadStart(ValidatorLoop));
                                // The mode is set before Start so ValidatorLoop sees it. Example:
                                // if Checking is set after ActivateOnline, the mode is Deferred,
                                // otherwise it is Immediate.
                                validationResult = (Result & LicenseState.Checking) != 0 ? ThreadMode.Deferred : ThreadMode.Immediate;
                                validatorThread.Start();
                            }
                        }
                    }
                }
                if (CheckRestricted())
                {
                    Result |= LicenseState.Restricted;
                }
                // ClearRestriction runs after the Restricted test, so a Restricted flag found in
                // this pass stays in Result.
                if ((Checks & CheckKind.AllowDelete) != 0)
                {
                    ClearRestriction();
                }
                if ((Checks & CheckKind.MachineBound) != 0)
                {
                    if (!VerifyMachineName())
                    {
                        Result |= LicenseState.MachineMismatch;
                    }
                }
                if ((Checks & CheckKind.Expiration) != 0)
                {
                    // The test is strictly later than ExpiresAt in local time, so the exact expiry
                    // moment still passes.
                    if (DateTime.Now > ExpiresAt)
                    {
                        Result |= LicenseState.DateExpired;
                    }
                }
                if ((Checks & CheckKind.DesignTime) != 0)
                {
                    // Design-time use is denied unless AllowRead is set, and runtime use is denied
                    // unless AllowWrite is set. Both cases set the same DesignTimeDenied flag.
                    if (LicenseManager.UsageMode == LicenseUsageMode.Designtime && (Checks & CheckKind.AllowRead) == 0)
                    {
                        Result |= LicenseState.DesignTimeDenied;
                    }
                    if (LicenseManager.UsageMode == LicenseUsageMode.Runtime && (Checks & CheckKind.AllowWrite) == 0)
                    {
                        Result |= LicenseState.DesignTimeDenied;
                    }
                }
                // A failed counter update is recorded and flagged. The counter-based checks below
                // still run on whatever values Counters holds.
                try
                {
                    if ((Checks & CheckKind.CountUsage) != 0)
                    {
                        Counters.Update();
                    }
                }
                catch (Exception ex)
                {
                    Errors[LicenseState.CounterError] = ex;
                    Result |= LicenseState.CounterError;
                }
                if ((Checks & CheckKind.AllowShare) != 0)
                {
                    if (Counters.IsShared)
                    {
                        Result |= LicenseState.ShareLimit;
                    }
                }
                if ((Checks & CheckKind.UsageLimit) != 0)
                {
                    // The comparison is strict. Example: with LimitValue 10, a UsageCount of 10
                    // passes and 11 sets LimitExceeded.
                    if (Counters.UsageCount > LimitValue)
                    {
                        Result |= LicenseState.LimitExceeded;
                    }
                }
                if ((Checks & CheckKind.ThreadLimit) != 0)
                {
                    if (Counters.ThreadCount > MaxThreads)
                    {
                        Result |= LicenseState.ThreadLimitExceeded;
                    }
                }
                if ((Checks & CheckKind.HandleLimit) != 0)
                {
                    if (Counters.HandleCount > MaxHandles)
                    {
                        Result |= LicenseState.HandleLimitExceeded;
                    }
                }
                if ((Checks & CheckKind.InstanceLimit) != 0)
                {
                    try
                    {
                        // The event is kept in the instanceEvent field. A zero-timeout wait that
                        // returns false, or any exception, closes the stream and sets
                        // InstanceLimitExceeded.
                        instanceEvent = new NamedEvent(BaseId, BaseId, MessageCatalog.GetString(5948) + EventName);
                        if (!instanceEvent.WaitOne(0, true))
                        {
                            CloseStream(false);
                            Result |= LicenseState.InstanceLimitExceeded;
                        }
                    }
                    catch (Exception ex)
                    {
                        CloseStream(false);
                        Errors[LicenseState.InstanceLimitExceeded] = ex;
                        Result |= LicenseState.InstanceLimitExceeded;
                    }
                }
                if ((Checks & CheckKind.SessionTimer) != 0)
                {
                    try
                    {
                        // Minutes become milliseconds, and a period of 0 makes OnReleased fire
                        // once. Example: TimerMinutes 30 gives 1,800,000 ms.
                        activation = new ActivationRecord((uint)(TimerMinutes * 1000 * 60), 0u, new EventHandler(OnReleased));
                    }
                    catch (Exception ex)
                    {
                        ReleaseSession();
                        Errors[LicenseState.ReleasedState] = ex;
                        Result |= LicenseState.ReleasedState;
                    }
                }
                if ((Checks & CheckKind.Capacity) != 0)
                {
                    try
                    {
                        // Example: CapacityValue 60 and Elapsed 60 give 0, which sets
                        // ExpiredState. Any positive remainder starts a timer that calls OnTick
                        // every DefaultInterval minutes. The timer uses DefaultInterval, not the
                        // remainder.
                        int remaining = CapacityValue - Counters.Elapsed;
                        if (remaining <= 0)
                        {
                            Result |= LicenseState.ExpiredState;
                        }
                        else
                        {
                            int dueMinutes = DefaultInterval;
                            int periodMinutes = DefaultInterval;
                            refreshSession = new ActivationRecord((uint)(dueMinutes * 1000 * 60), (uint)(periodMinutes * 1000 * 60), new EventHandler(OnTick));
                        }
                    }
                    catch (Exception ex)
                    {
                        ReleaseRefreshSession();
                        Errors[LicenseState.ExpiredState] = ex;
                        Result |= LicenseState.ExpiredState;
                    }
                }
                if ((Checks & CheckKind.CallerCheck) != 0)
                {
                    if (!VerifyCallerAssembly())
                    {
                        Result |= LicenseState.CallerMismatch;
                    }
                }
                // Because of the short-circuit, VerifyAssembly runs only when the AssemblyCheck
                // bit is set.
                if ((Checks & CheckKind.AssemblyCheck) != 0 && !VerifyAssembly())
                {
                    Result |= LicenseState.LoadError;
                }
                if ((Checks & CheckKind.SelfCheck) != 0)
                {
                    if (!VerifySelf())
                    {
                        Result |= LicenseState.SelfCheckError;
                    }
                }
                // The AllowExport bit gates EnvironmentProbe.Detect, and a positive result sets
                // DebuggerDetected.
                if ((Checks & CheckKind.AllowExport) != 0)
                {
                    if (EnvironmentProbe.Detect())
                    {
                        Result |= LicenseState.DebuggerDetected;
                    }
                }
                // ToolDetected is set when CheckToolsAbsent returns false. That happens when no
                // product pattern matches or when the scan fails.
                if ((Checks & CheckKind.ToolCheck) != 0)
                {
                    if (!CheckToolsAbsent())
                    {
                        Result |= LicenseState.ToolDetected;
                    }
                }
                if ((Checks & CheckKind.AllowPrint) != 0)
                {
                    // Up to four hours of slack is allowed. Example: InstallDate 12:00 gives
                    // 08:00, so a clock reading 07:59 sets ClockTampered and 08:00 does not.
                    if (InstallDate.AddHours(-4d).ToFileTime() > DateTime.Now.ToFileTime())
                    {
                        Result |= LicenseState.ClockTampered;
                    }
                }
                if ((Checks & CheckKind.VerifyIntegrity) != 0)
                {
                    if (!VerifyIntegrity())
                    {
                        Result |= LicenseState.IntegrityError;
                    }
                }
                // This check is gated by CurrentWriteMode rather than Checks.
                if ((CurrentWriteMode & ValidationMode2.EnableSystemProbe) != 0)
                {
                    if (CheckRuntimeFlags())
                    {
                        Result |= LicenseState.RuntimeFlagsError;
                    }
                }
                // Runs only when nothing above threw past its own handler.
                Reporter.Update();
            }
            catch (Exception ex)
            {
                Errors[LicenseState.UnexpectedError] = ex;
                // Plain assignment, not OR, so every flag gathered so far is dropped.
                Result = LicenseState.UnexpectedError;
            }
            return Result;
        }

        /// <summary>
        /// A true result means a problem. Any failure to read the flags also counts as true, so an
        /// unreadable state is flagged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CheckRuntimeFlags()
        {
            try
            {
                return ReadRuntimeFlags();
            }
            catch
            {
                return true;
            }
        }

        private bool ReadRuntimeFlags()
        {
            try
            {
                // Only bit 0 of the returned value decides the result.
                return (SystemInfo.GetFlags(4096) & 1) != 0;
            }
            catch (Exception ex)
            {
                Errors[LicenseState.RuntimeFlagsError] = ex;
                return true;
            }
        }

        /// <summary>
        /// Returns the scan result, and treats any exception that gets past the scan's own handler
        /// as no match.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CheckToolsAbsent()
        {
            try
            {
                return ScanToolProperties();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loads an assembly by partial name, then follows a static property and two instance
        /// properties to a value whose text is matched. If the assembly is not found,
        /// LoadWithPartialName yields null and the next call throws. That exception, like any other
        /// failure in the chain, is stored under ToolDetected and gives false.
        /// </summary>
        private bool ScanToolProperties()
        {
            try
            {
                Assembly assembly = Assembly.LoadWithPartialName(MessageCatalog.GetString(5963));
                Type type = assembly.GetType(MessageCatalog.GetString(5984));
                PropertyInfo property = type.GetProperty(MessageCatalog.GetString(6029), BindingFlags.Static | BindingFlags.Public);
                object root = property.GetValue(null, null);
                property = root.GetType().GetProperty(MessageCatalog.GetString(6044), BindingFlags.Instance | BindingFlags.Public);
                object child = property.GetValue(root, null);
                property = child.GetType().GetProperty(MessageCatalog.GetString(6059), BindingFlags.Instance | BindingFlags.Public);
                object leaf = property.GetValue(child, null);
                string text = leaf.ToString();
                // Each '#'-separated code plus a catalog suffix becomes a whole-text wildcard
                // pattern, and the first match returns true. Example: "A*#B" tries "A*" then "B".
                string[] codes = ProductCode.Split(new char[] { '#' });
                foreach (string code in codes)
                {
                    string pattern = ArrayUtil.ToPattern(code + MessageCatalog.GetString(6066));
                    Regex regex = new Regex(pattern);
                    if (regex.IsMatch(text))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Errors[LicenseState.ToolDetected] = ex;
                return false;
            }
            return false;
        }

        /// <summary>
        /// The name is upper-cased before the ten catalog suffixes are tested with EndsWith, and
        /// any single match returns true. A null name throws NullReferenceException.
        /// </summary>
        private bool IsFrameworkAssembly(string assemblyName)
        {
            assemblyName = assemblyName.ToUpper();
            string[] suffixes = new string[10];
            suffixes[0] = MessageCatalog.GetString(6069);
            suffixes[1] = MessageCatalog.GetString(6102);
            suffixes[2] = MessageCatalog.GetString(6135);
            suffixes[3] = MessageCatalog.GetString(6168);
            suffixes[4] = MessageCatalog.GetString(6201);
            suffixes[5] = MessageCatalog.GetString(6234);
            suffixes[6] = MessageCatalog.GetString(6267);
            suffixes[7] = MessageCatalog.GetString(6300);
            suffixes[8] = MessageCatalog.GetString(6333);
            suffixes[9] = MessageCatalog.GetString(6366);
            for (int index = 0; index < suffixes.Length; index++)
            {
                if (assemblyName.EndsWith(suffixes[index]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The result is cached in CallerAssembly, so the stack is walked only until an assembly is
        /// found. The walk takes the first frame, counted from the innermost, whose declaring
        /// assembly IsFrameworkAssembly rejects. Frames with no method or no declaring type are
        /// skipped. Errors are swallowed and leave CallerAssembly null, so the next call searches
        /// again.
        /// </summary>
        private void FindCallerAssembly()
        {
            try
            {
                if (CallerAssembly == null)
                {
                    StackTrace trace = new StackTrace(false);
                    int index = 0;
                    while (index < trace.FrameCount)
                    {
                        StackFrame frame = trace.GetFrame(index);
                        MethodBase method = frame.GetMethod();
                        if (method != null)
                        {
                            Type declaringType = method.DeclaringType;
                            if (declaringType != null)
                            {
                                Assembly assembly = declaringType.Assembly;
                                if (!IsFrameworkAssembly(assembly.GetName().FullName))
                                {
                                    CallerAssembly = assembly;
                                    return;
                                }
                            }
                        }
                        index++;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing caller assembly is turned into an exception so it goes through the same catch
        /// as a failed match. Either way it is stored under CallerMismatch and the method returns
        /// false.
        /// </summary>
        internal bool VerifyCallerAssembly()
        {
            try
            {
                FindCallerAssembly();
                if (CallerAssembly == null)
                {
                    throw new Exception(MessageCatalog.GetString(6399));
                }
                AssemblyName name = CallerAssembly.GetName();
                return MatchesAssembly(name);
            }
            catch (Exception ex)
            {
                Errors[LicenseState.CallerMismatch] = ex;
                return false;
            }
        }
    }
}
