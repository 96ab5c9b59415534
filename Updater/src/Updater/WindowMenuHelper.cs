using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using App.Text;

namespace Updater
{
    /// <summary>
    /// Opens the target's window that holds the transparency slider through the window (system)
    /// menu of one of its windows, then waits a bounded time for the check to find the slider.
    /// </summary>
    internal static class WindowMenuHelper
    {
        private const int WaitMilliseconds = 5000;
        private const int PollMilliseconds = 250;
        private const int WM_SYSCOMMAND = 0x0112;
        private const uint MF_BYPOSITION = 0x0400;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr window, bool revert);

        [DllImport("user32.dll")]
        private static extern int GetMenuItemCount(IntPtr menu);

        [DllImport("user32.dll")]
        private static extern uint GetMenuItemID(IntPtr menu, int position);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetMenuString(IntPtr menu, uint item, StringBuilder text, int maxCount, uint flags);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Chooses the window menu item whose text names the slider's window (the label
        /// OpacityReader requires on the slider's ancestors), then checks the process's windows
        /// every 250 ms for up to 5 s. Without such an item, or when time runs out, the reading
        /// says the slider was not found.
        /// </summary>
        internal static SliderReading WaitForWindow(Process process, Func<IntPtr, SliderReading> check)
        {
            if (!OpenFromWindowMenu(process.Id))
            {
                return new SliderReading { Error = StringTable.mY() };
            }
            Stopwatch elapsed = Stopwatch.StartNew();
            while (elapsed.ElapsedMilliseconds < WaitMilliseconds && !process.HasExited)
            {
                Thread.Sleep(PollMilliseconds);
                foreach (IntPtr window in ProcessLocator.GetWindowsForProcess(process.Id))
                {
                    SliderReading reading = check(window);
                    if (reading != null)
                    {
                        return reading;
                    }
                }
            }
            return new SliderReading { Error = StringTable.mY() };
        }

        private static bool OpenFromWindowMenu(int processId)
        {
            string wanted = StringTable.ma();
            foreach (IntPtr window in ProcessLocator.GetWindowsForProcess(processId))
            {
                IntPtr menu = GetSystemMenu(window, false);
                int count = menu == IntPtr.Zero ? 0 : GetMenuItemCount(menu);
                for (int position = 0; position < count; position++)
                {
                    uint id = GetMenuItemID(menu, position);
                    var text = new StringBuilder(256);
                    if (id == 0 || id == uint.MaxValue || GetMenuString(menu, (uint)position, text, text.Capacity, MF_BYPOSITION) <= 0)
                    {
                        continue;
                    }
                    string label = text.ToString().Split('\t')[0].Replace("&", string.Empty);
                    if (label.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return PostMessage(window, WM_SYSCOMMAND, new IntPtr(id), IntPtr.Zero);
                    }
                }
            }
            return false;
        }
    }
}
