using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Updater
{
    /// <summary>
    /// Bounded in-memory log of the transparency steps (each set or read and its result) and of
    /// the target application's version; BuildReport gives the text copied by "copy diagnostics".
    /// </summary>
    internal static class DiagnosticLog
    {
        private const int MaxEntries = 100;

        private static readonly object Sync = new object();
        private static readonly Queue<string> Entries = new Queue<string>();
        private static string targetVersion;

        /// <summary>Records one step: its name and the reading's error or its values.</summary>
        internal static void LogStatus(string step, SliderReading reading)
        {
            string result = reading.Error ?? string.Format(CultureInfo.InvariantCulture, "{0:0.#}% (value {1:0.##} in {2:0.##}..{3:0.##})",
                reading.Percent, reading.Current, reading.Minimum, reading.Maximum);
            Add(step + ": " + result);
        }

        /// <summary>Records the target's name and file version when it differs from the last one logged.</summary>
        internal static void LogProcessVersion(Process process)
        {
            string version;
            try
            {
                version = process.MainModule.FileVersionInfo.FileVersion;
            }
            catch (Exception exception) when (exception is Win32Exception || exception is InvalidOperationException || exception is NotSupportedException)
            {
                version = "unknown";
            }
            string text = process.ProcessName + " " + version;
            lock (Sync)
            {
                if (text == targetVersion)
                {
                    return;
                }
                targetVersion = text;
            }
            Add("target " + text);
        }

        /// <summary>Program version, system, target version and the logged steps, oldest first.</summary>
        internal static string BuildReport()
        {
            var report = new StringBuilder();
            report.AppendLine("Guadian " + typeof(DiagnosticLog).Assembly.GetName().Version);
            report.AppendLine("OS: " + Environment.OSVersion);
            lock (Sync)
            {
                report.AppendLine("Target: " + (targetVersion ?? "not seen"));
                foreach (string entry in Entries)
                {
                    report.AppendLine(entry);
                }
            }
            return report.ToString();
        }

        private static void Add(string text)
        {
            lock (Sync)
            {
                if (Entries.Count == MaxEntries)
                {
                    Entries.Dequeue();
                }
                Entries.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text);
            }
        }
    }
}
