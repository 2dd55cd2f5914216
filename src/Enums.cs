/*
 * Enumerations shared by the licensing code. The types marked Flags give each member its own bit,
 * so values combine with OR: for example Level1 | Level3 is 5, and Name | MajorVersion is 3.
 */
using System;

namespace App.Licensing
{
    internal enum ValidationState
    {
        NotValidated,
        Unchecked,
        Valid,
        Invalid
    }

    internal enum ValidationMode
    {
        None,
        Default,
        Scrambled
    }

    /// <summary>
    /// Only one bit is named here, so the valid values are 0 and EnableSystemProbe.
    /// </summary>
    [Flags]
    internal enum ValidationMode2
    {
        EnableSystemProbe = 1
    }

    [Flags]
    internal enum KeySourceKind
    {
        /// <summary>
        /// NONE is zero, so it means no level is set and cannot be tested with a bitwise AND.
        /// </summary>
        NONE = 0,
        Level1 = 1,
        Level2 = 2,
        Level3 = 4
    }

    internal enum ThreadMode
    {
        Immediate,
        Deferred
    }

    [Flags]
    internal enum AssemblyMatchFlags
    {
        Name = 1,
        MajorVersion = 2,
        MinorVersion = 4,
        BuildVersion = 8,
        RevisionVersion = 16,
        PublicKeyToken = 32
    }

    internal enum LicenseKind
    {
        File,
        Registry,
        Resource
    }

    internal enum ActivationResult
    {
        Activated,
        Failed,
        InvalidKey
    }

    internal enum ActivationOption
    {
        Default
    }
}
