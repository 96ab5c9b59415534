using System;
using System.IO;
using App.Text;

namespace Updater
{
    /// <summary>
    /// Used by Program and MainForm: the settings directory and the catch filter for settings
    /// failures. The filter is ExceptionPolicy's rule, so both names answer alike.
    /// </summary>
    internal static class ExceptionFilter
    {
        /// <summary>
        /// %LOCALAPPDATA%\Guadian: where the language, top-most, skin and range settings live.
        /// </summary>
        internal static string SettingsDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.LazyString17());
        }

        internal static bool IsRecoverable(Exception exception)
        {
            return ExceptionPolicy.IsRecoverable(exception);
        }
    }
}
