using System;
using System.IO;
using System.Windows.Forms;
using App.Text;
using Microsoft.Win32;

namespace Updater
{
    /// <summary>
    /// The window's own settings: the settings directory (language and top-most files); the
    /// start-up toggle is the program's value under the current user's Run key, where Windows
    /// keeps the programs it starts at sign-in.
    /// </summary>
    internal sealed class AppSettings
    {
        private const string TopMostFileName = "topmost.txt";
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        internal readonly string SettingsDirectory;

        internal AppSettings()
        {
            SettingsDirectory = ExceptionFilter.SettingsDirectory();
        }

        /// <summary>
        /// The saved top-most choice; false when nothing was saved or the file cannot be read,
        /// because BuildLayout reads it without a catch.
        /// </summary>
        internal bool LoadTopMost()
        {
            try
            {
                return File.ReadAllText(Path.Combine(SettingsDirectory, TopMostFileName)).Trim() == "1";
            }
            catch (Exception ex) when (ExceptionPolicy.IsRecoverable(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// Saves the top-most choice; failures reach the caller's ExceptionFilter.
        /// </summary>
        internal void SaveTopMost(bool topMost)
        {
            Directory.CreateDirectory(SettingsDirectory);
            File.WriteAllText(Path.Combine(SettingsDirectory, TopMostFileName), topMost ? "1" : "0");
        }

        /// <summary>
        /// True while the Run key holds the program's value.
        /// </summary>
        internal bool IsStartupEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            {
                return key != null && key.GetValue(StringTable.LazyString17()) != null;
            }
        }

        /// <summary>
        /// Adds the quoted executable path to the Run key, or removes the value.
        /// </summary>
        internal void SetStartupEnabled(bool enabled)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (enabled)
                {
                    key.SetValue(StringTable.LazyString17(), "\"" + Application.ExecutablePath + "\"");
                }
                else
                {
                    key.DeleteValue(StringTable.LazyString17(), false);
                }
            }
        }
    }
}
