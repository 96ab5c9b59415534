using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using App.Text;

namespace Updater
{
    /// <summary>
    /// Finds the running target application (the one whose transparency slider OpacityReader
    /// drives) and its visible top-level windows.
    /// </summary>
    internal static class ProcessLocator
    {
        /// <summary>Process names of the target application's own builds (its name, as its settings folder has).</summary>
        internal static readonly string[] TargetProcessNames = { StringTable.MA() };

        private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);

        /// <summary>Running processes whose name is a target name; the caller disposes them.</summary>
        internal static Process[] GetTargetProcesses()
        {
            var found = new List<Process>();
            foreach (Process process in Process.GetProcesses())
            {
                bool match = false;
                try
                {
                    match = IsTargetProcessName(process.ProcessName);
                }
                catch (InvalidOperationException)
                {
                }
                if (match)
                {
                    found.Add(process);
                }
                else
                {
                    process.Dispose();
                }
            }
            return found.ToArray();
        }

        /// <summary>A target name itself or a variant of it (e.g. "TargetApp64"), ignoring case.</summary>
        internal static bool IsTargetProcessName(string processName)
        {
            return !string.IsNullOrEmpty(processName)
                && TargetProcessNames.Any(name => processName.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Visible top-level windows of the process, in z-order.</summary>
        internal static IntPtr[] GetWindowsForProcess(int processId)
        {
            var windows = new List<IntPtr>();
            EnumWindowsProc callback = (window, parameter) =>
            {
                uint owner;
                if (GetWindowThreadProcessId(window, out owner) != 0 && owner == (uint)processId && IsWindowVisible(window))
                {
                    windows.Add(window);
                }
                return true;
            };
            EnumWindows(callback, IntPtr.Zero);
            GC.KeepAlive(callback);
            return windows.ToArray();
        }
    }
}
