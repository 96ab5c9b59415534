using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Text;
using Updater;
using WindowOpacity.Readers;
using Xunit;

namespace Tests
{
    public class OpacityTests
    {
        [Fact]
        public void ValueScaleConvertsBothWays()
        {
            Assert.Equal(75, ValueScale.ValueFromPercent(25, 0, 100), 6);
            Assert.Equal(25, ValueScale.PercentFromValue(75, 0, 100), 6);
            Assert.Equal(60, ValueScale.ValueFromPercent(50, 20, 255), 6);
            Assert.Equal(0, ValueScale.PercentFromValue(5, 10, 10), 6);
        }

        [Fact]
        public void NoneOrSeveralProcessesGiveTheirErrors()
        {
            SliderReading none = new OpacityReader(() => new Process[0]).ReadOpacityAsync().Result;
            Assert.Equal(StringTable.LoadText578(), none.Error);
            SliderReading several = new OpacityReader(() => new[] { Process.GetCurrentProcess(), Process.GetCurrentProcess() }).SetOpacityAsync(40).Result;
            Assert.Equal(StringTable.mx(), several.Error);
        }

        [Fact]
        public void OneProcessIsSearchedAndLogged()
        {
            string name = Process.GetCurrentProcess().ProcessName;
            SliderReading reading = new OpacityReader(() => new[] { Process.GetCurrentProcess() }).ReadOpacityAsync().Result;
            Assert.NotNull(reading.Error);
            Assert.NotEqual(StringTable.mx(), reading.Error);
            Assert.Contains("target " + name, DiagnosticLog.BuildReport());
        }

        private sealed class HeldReader : ReaderBase
        {
            internal readonly List<double> Values = new List<double>();
            internal readonly TaskCompletionSource<SliderReading> First = new TaskCompletionSource<SliderReading>();

            public Task<SliderReading> ReadOpacityAsync()
            {
                return Task.FromResult(new SliderReading { Error = "read" });
            }

            public Task<SliderReading> SetOpacityAsync(double opacity)
            {
                lock (Values)
                {
                    Values.Add(opacity);
                    return Values.Count == 1 ? First.Task : Task.FromResult(new SliderReading { Percent = opacity });
                }
            }
        }

        [Fact]
        public void NewestQueuedOpacityWins()
        {
            var reader = new HeldReader();
            using (var form = new MainForm((key, scale) => { }, reader, null))
            {
                MethodInfo changed = typeof(MainForm).GetMethod("OnOpacityChanged", BindingFlags.Instance | BindingFlags.NonPublic);
                foreach (double value in new[] { 30.0, 40.0, 50.0, 60.0 })
                {
                    changed.Invoke(form, new object[] { value });
                }
                reader.First.SetResult(new SliderReading { Percent = 30 });
                for (int i = 0; i < 500 && reader.Values.Count < 2; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                Assert.Equal(new[] { 30.0, 60.0 }, reader.Values);
            }
        }
    }
}
