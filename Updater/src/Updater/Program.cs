/*
 * Starts the updater. It loads the saved language, sets up WinForms and stops if installation
 * verification fails. A named mutex lets only one instance run; a later instance broadcasts an
 * activation message and exits. The running instance asks UpdateChecker for a version. If none
 * comes back, it runs MainForm with a one-minute polling timer and an action that records a
 * version. After the form closes, any version found leads to the update dialog.
 */
using System;
using App.Text;

namespace Updater
{
    internal static partial class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern uint RegisterWindowMessage(string message);

        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hWnd, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process, so
        /// separate instances agree on these message ids.
        /// </summary>
        internal static readonly int ActivateMessageId = (int)RegisterWindowMessage(StringTable.LazyString1());
        internal static readonly int CloseMessageId = (int)RegisterWindowMessage(StringTable.LazyString2());

        [STAThread]
        static void Main(string[] args)
        {
            Localizer.LoadSavedLanguage(ExceptionFilter.SettingsDirectory());
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            if (!ManifestVerifier.TryVerifyInstallation())
            {
                return;
            }
            bool createdNew;
            // The mutex is requested with initial ownership; createdNew is false when another
            // process already created this name.
            using (var mutex = new System.Threading.Mutex(true, StringTable.LazyString0(), out createdNew))
            {
                if (!createdNew)
                {
                    // 0xffff is HWND_BROADCAST, so the activation message is posted to every
                    // top-level window.
                    PostMessage(new System.IntPtr(0xffff), ActivateMessageId, System.IntPtr.Zero, System.IntPtr.Zero);
                    return;
                }
                try
                {
                    MainForm form;
                    UpdateChecker checker = new UpdateChecker();
                    // Blocks until the asynchronous lookup completes, before any message loop is
                    // running.
                    System.Version latestVersion = checker.ResolveVersionAsync().GetAwaiter().GetResult();
                    if (latestVersion == null)
                    {
                        form = new MainForm();
                        try
                        {
                            // The callback assigns the captured latestVersion, so the check after
                            // Application.Run returns sees a version chosen while the form was
                            // open.
                            form.SetUpdateAction(version => { latestVersion = version; checker.SaveCachedVersion(version); });
                            // The interval is in milliseconds: 60000 polls once per minute.
                            form.StartUpdateTimer(checker.CheckForNewerVersionAsync, 60000);
                            System.Windows.Forms.Application.Run(form);
                        }
                        finally
                        {
                            if (form != null)
                            {
                                form.Dispose();
                            }
                        }
                    }
                    if (latestVersion != null)
                    {
                        UpdateChecker.ShowUpdateDialog(latestVersion);
                    }
                }
                finally
                {
                    // Only the instance that created and owns the mutex reaches this point,
                    // because the other path returns before the try.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
