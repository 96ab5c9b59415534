using Strings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace AppShutdown
{
    internal static class ProcessCloser
    {
        private sealed class WindowEnumState
        {
            public List<IntPtr> Handles;

            public Process Process;

            public bool CollectMatchingWindow(IntPtr window, IntPtr parameter)
            {
                uint windowProcessId;
                GetWindowThreadProcessId(window, out windowProcessId);
                if ((int)windowProcessId != Process.Id)
                {
                    return true;
                }
                StringBuilder stringBuilder = new StringBuilder(128);
                GetWindowText(window, stringBuilder, stringBuilder.Capacity);
                if (stringBuilder.ToString() == EncodedStrings.TargetWindowTitle())
                {
                    Handles.Add(window);
                }
                return true;
            }
        }

        private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

        private const int ExitCodeInstancesFound = 10;

        private const int ExitCodeCloseFailed = 20;

        private static readonly uint CloseMessage = RegisterWindowMessage(EncodedStrings.CloseMessageName());

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string name);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        private static extern IntPtr GetWindow(IntPtr window, uint command);

        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr window, StringBuilder text, int maxCount);

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "PostThreadMessage")]
        private static extern bool PostThreadMessage(uint threadId, uint message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam, uint flags, uint timeout, out UIntPtr result);

        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken")]
        private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);

        private static int Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != EncodedStrings.CommandClose() && args[0] != EncodedStrings.CommandCloseAll()))
            {
                return 2;
            }
            int processId = 0;
            string directory = null;
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == EncodedStrings.OptionProcessId() && i + 1 < args.Length)
                {
                    if (!int.TryParse(args[++i], out processId) || processId <= 0)
                    {
                        return 2;
                    }
                    continue;
                }
                if (args[i] == EncodedStrings.OptionDirectory() && i + 1 < args.Length)
                {
                    string fullPath = Path.GetFullPath(args[++i]);
                    directory = fullPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    continue;
                }
                return 2;
            }
            bool found = false;
            bool failed = false;
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                Process[] processes = Process.GetProcesses();
                foreach (Process process in processes)
                {
                    using (process)
                    {
                        if (process.Id == currentProcess.Id || (processId != 0 && process.Id != processId))
                        {
                            continue;
                        }
                        try
                        {
                            if (process.SessionId != currentProcess.SessionId || !process.ProcessName.StartsWith(EncodedStrings.TargetProcessName(), StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            string fileName = process.MainModule.FileName;
                            if (directory != null && !Path.GetFullPath(fileName).StartsWith(directory, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            if (FileVersionInfo.GetVersionInfo(fileName).ProductName != EncodedStrings.TargetProcessName() || !IsOwnedByCurrentUser(process))
                            {
                                continue;
                            }
                            found = true;
                            if (args[0] == EncodedStrings.CommandCloseAll() && !TryCloseProcess(process))
                            {
                                failed = true;
                            }
                        }
                        catch (InvalidOperationException)
                        {
                        }
                        catch (Win32Exception)
                        {
                            failed = true;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            failed = true;
                        }
                    }
                }
            }
            if (failed)
            {
                return ExitCodeCloseFailed;
            }
            if (args[0] != EncodedStrings.CommandClose() || !found)
            {
                return 0;
            }
            return ExitCodeInstancesFound;
        }

        private static bool IsOwnedByCurrentUser(Process process)
        {
            IntPtr tokenHandle;
            if (!OpenProcessToken(process.Handle, 8u, out tokenHandle))
            {
                return false;
            }
            try
            {
                using (WindowsIdentity processIdentity = new WindowsIdentity(tokenHandle))
                {
                    using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
                    {
                        return processIdentity.User.Equals(currentIdentity.User);
                    }
                }
            }
            finally
            {
                CloseHandle(tokenHandle);
            }
        }

        private static List<IntPtr> FindProcessWindows(Process process)
        {
            WindowEnumState state = new WindowEnumState();
            state.Process = process;
            state.Handles = new List<IntPtr>();
            EnumWindows(state.CollectMatchingWindow, IntPtr.Zero);
            return state.Handles;
        }

        private static bool TryCloseProcess(Process process)
        {
            if (process.HasExited)
            {
                return true;
            }
            List<IntPtr> windows = FindProcessWindows(process);
            foreach (IntPtr window in windows)
            {
                PostMessage(window, CloseMessage, IntPtr.Zero, IntPtr.Zero);
            }
            if (process.WaitForExit(1000))
            {
                return true;
            }
            foreach (IntPtr window in FindProcessWindows(process))
            {
                if (process.HasExited)
                {
                    return true;
                }
                uint windowProcessId;
                uint threadId = GetWindowThreadProcessId(window, out windowProcessId);
                if ((int)windowProcessId != process.Id)
                {
                    continue;
                }
                UIntPtr queryResult;
                UIntPtr endResult;
                if (SendMessageTimeout(window, 17u, UIntPtr.Zero, new IntPtr(1), 3u, 2000u, out queryResult) != IntPtr.Zero && queryResult != UIntPtr.Zero && SendMessageTimeout(window, 22u, new UIntPtr(1u), new IntPtr(1), 3u, 2000u, out endResult) != IntPtr.Zero)
                {
                    PostThreadMessage(threadId, 18u, IntPtr.Zero, IntPtr.Zero);
                }
            }
            return process.WaitForExit(4000);
        }
    }
}
namespace Strings
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class EncodedStrings
    {
        internal static byte[] EncodedBytes;

        internal static string[] DecodedStrings;

        private static string Decode(int index, int offset, int count)
        {
            string text = Encoding.UTF8.GetString(EncodedBytes, offset, count);
            DecodedStrings[index] = text;
            return text;
        }

        public static string CommandClose()
        {
            return DecodedStrings[0] ?? Decode(0, 0, 7);
        }

        public static string CommandCloseAll()
        {
            return DecodedStrings[1] ?? Decode(1, 7, 7);
        }

        public static string OptionProcessId()
        {
            return DecodedStrings[2] ?? Decode(2, 14, 5);
        }

        public static string OptionDirectory()
        {
            return DecodedStrings[3] ?? Decode(3, 19, 11);
        }

        public static string TargetProcessName()
        {
            return DecodedStrings[4] ?? Decode(4, 30, 7);
        }

        public static string CloseMessageName()
        {
            return DecodedStrings[5] ?? Decode(5, 37, 24);
        }

        public static string TargetWindowTitle()
        {
            return DecodedStrings[6] ?? Decode(6, 61, 6);
        }

        static EncodedStrings()
        {
            DecodedStrings = new string[7];
            byte[] bytes = new byte[67]
            {
                135, 134, 203, 193, 203, 204, 199, 128, 143, 192,
                204, 206, 213, 194, 137, 136, 202, 210, 220, 148, 147, 219,
                213, 207, 215, 208, 196, 222, 196, 206, 243, 192, 235, 239,
                225, 232, 224, 200, 249, 236, 230, 234, 225, 239, 168, 194,
                252, 236, 238, 221, 247, 235, 203, 239, 248, 252, 230, 246,
                190, 231, 167, 113, 24, 23, 13, 127, 93
            };
            EncodedBytes = bytes;
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(bytes[i] ^ i ^ 170);
            }
        }
    }
}
