/*
 * Describes the state of a license as a set of flags. Each member except Licensed is a single
 * distinct bit, so one state can carry several conditions at once. Tests mask out the bits they
 * need.
 */
using System;

namespace App.Licensing
{
    [Flags]
    internal enum LicenseState
    {
        /// <summary>
        /// Licensed is zero, so only a value with no bit set is Licensed, and HasFlag(Licensed) is
        /// true for every value.
        /// </summary>
        Licensed = 0,
        Pending = 1 << 0,
        ValidationFailed = 1 << 1,
        Checking = 1 << 2,
        Unlicensed = 1 << 3,
        Restricted = 1 << 4,
        MachineMismatch = 1 << 5,
        DateExpired = 1 << 6,
        DesignTimeDenied = 1 << 7,
        CounterError = 1 << 8,
        ShareLimit = 1 << 9,
        LimitExceeded = 1 << 10,
        ThreadLimitExceeded = 1 << 11,
        HandleLimitExceeded = 1 << 12,
        InstanceLimitExceeded = 1 << 13,
        ReleasedState = 1 << 14,
        ExpiredState = 1 << 15,
        CallerMismatch = 1 << 16,
        LoadError = 1 << 17,
        SelfCheckError = 1 << 18,
        DebuggerDetected = 1 << 19,
        ToolDetected = 1 << 20,
        ClockTampered = 1 << 21,
        IntegrityError = 1 << 22,
        RuntimeFlagsError = 1 << 23,
        UnexpectedError = 1 << 24,
        Validating = 1 << 25,
        ErrorState = 1 << 26,
        /// <summary>
        /// The highest bit is 1 &lt;&lt; 27, so all members fit in an int without reaching its sign
        /// bit.
        /// </summary>
        Premium = 1 << 27
    }
}
