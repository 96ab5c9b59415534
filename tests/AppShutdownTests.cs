using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using App.Text;
using Strings;
using Xunit;

namespace Tests
{
    public class AppShutdownTests
    {
        private static int Run(params string[] args)
        {
            MethodInfo main = typeof(AppShutdown.ProcessCloser).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void WrongArgumentsExitTwo()
        {
            Assert.Equal(2, Run());
            Assert.Equal(2, Run(EncodedStrings.CommandClose() + "x"));
            Assert.Equal(2, Run(EncodedStrings.CommandClose(), EncodedStrings.OptionProcessId(), "0"));
            Assert.Equal(2, Run(EncodedStrings.CommandClose(), EncodedStrings.OptionProcessId(), "abc"));
            Assert.Equal(2, Run(EncodedStrings.CommandCloseAll(), EncodedStrings.OptionDirectory()));
            Assert.Equal(2, Run(EncodedStrings.CommandClose(), "unknown"));
        }

        [Fact]
        public void CheckWithNoRunningInstanceExitsZero()
        {
            Assert.Equal(0, Run(EncodedStrings.CommandClose()));
            Assert.Equal(0, Run(EncodedStrings.CommandCloseAll(), EncodedStrings.OptionProcessId(), "999999", EncodedStrings.OptionDirectory(), "/tmp"));
        }

        [Fact]
        public void WindowProgramIsTheToolsTarget()
        {
            string program = typeof(Updater.MainForm).Assembly.Location;
            Assert.Equal(EncodedStrings.TargetProcessName(), FileVersionInfo.GetVersionInfo(program).ProductName);
            Assert.StartsWith(EncodedStrings.TargetProcessName(), typeof(Updater.MainForm).Assembly.GetName().Name);
            Assert.Equal(EncodedStrings.TargetWindowTitle(), StringTable.LazyString21());
            Assert.Equal(EncodedStrings.CloseMessageName(), StringTable.LazyString2());
        }

        [Fact]
        public void ToolsCloseMessageMakesTheWindowExit()
        {
            uint close = (uint)typeof(AppShutdown.ProcessCloser).GetField("CloseMessage", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            using (var form = new Updater.MainForm((key, value) => { }))
            {
                object[] message = { Message.Create(form.Handle, (int)close, IntPtr.Zero, IntPtr.Zero) };
                typeof(Updater.MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, message);
                for (int i = 0; i < 500 && !form.IsDisposed; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                Assert.True(form.IsDisposed);
            }
        }
    }
}
