using System;
using System.IO;
using System.Windows.Forms;
using App.Text;
using Microsoft.Win32;

namespace Updater
{
    /// <summary>
    /// The window's own settings. yi is the settings directory (language and top-most files); the
    /// start-up toggle is the program's value under the current user's Run key, where Windows
    /// keeps the programs it starts at sign-in.
    /// </summary>
    internal sealed class AppSettings
    {
        private const string TopMostFileName = "topmost.txt";
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        internal readonly string yi;

        internal AppSettings()
        {
            yi = ExceptionFilter.A();
        }

        /// <summary>
        /// The saved top-most choice; false when nothing was saved or the file cannot be read,
        /// because BuildLayout reads it without a catch.
        /// </summary>
        internal bool a()
        {
            try
            {
                return File.ReadAllText(Path.Combine(yi, TopMostFileName)).Trim() == "1";
            }
            catch (Exception ex) when (ExceptionPolicy.IsRecoverable(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// Saves the top-most choice; failures reach the caller's ExceptionFilter.
        /// </summary>
        internal void A(bool topMost)
        {
            Directory.CreateDirectory(yi);
            File.WriteAllText(Path.Combine(yi, TopMostFileName), topMost ? "1" : "0");
        }

        /// <summary>
        /// True while the Run key holds the program's value.
        /// </summary>
        internal bool yj()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            {
                return key != null && key.GetValue(StringTable.LazyString17()) != null;
            }
        }

        /// <summary>
        /// Adds the quoted executable path to the Run key, or removes the value.
        /// </summary>
        internal void a(bool enabled)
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
