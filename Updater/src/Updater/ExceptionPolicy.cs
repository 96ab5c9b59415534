using System;
using System.IO;
using System.Security;

namespace Updater
{
    /// <summary>
    /// The one rule for settings failures: reading or writing a settings file or the start-up
    /// registry value may fail for reasons outside the program (missing or locked files, access
    /// rights, unsupported paths). Those are recoverable and may be shown to the user as a message;
    /// anything else is a fault and keeps propagating.
    /// </summary>
    internal static class ExceptionPolicy
    {
        internal static bool IsRecoverable(Exception exception)
        {
            return exception is IOException
                || exception is UnauthorizedAccessException
                || exception is SecurityException
                || exception is NotSupportedException;
        }
    }
}
