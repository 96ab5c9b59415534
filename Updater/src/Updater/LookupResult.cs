using System;

namespace Updater
{
    /// <summary>
    /// One answer of the lookup service: a key index 0-23, NoDataCode, RetryCode or -1, or the
    /// version the service requires before it answers again.
    /// </summary>
    internal sealed class LookupResult
    {
        /// <summary>confirmed is not kept: no caller reads it.</summary>
        internal LookupResult(int code, bool confirmed, bool isLocked)
        {
            Code = code;
            IsLocked = isLocked;
        }

        internal LookupResult(Version required)
            : this(-1, false, false)
        {
            RequiredVersion = required;
        }

        internal int Code { get; }

        internal bool IsLocked { get; }

        /// <summary>The key the service suggests when it has none stored; -1 when none.</summary>
        internal int HintSlot { get; set; } = -1;

        internal Version RequiredVersion { get; }
    }
}
