using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Updater;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Window settings through MainForm and the settings classes. Each test points
    /// LocalApplicationData (Mono reads XDG_DATA_HOME) at a fresh folder.
    /// </summary>
    public sealed class UiTests : IDisposable
    {
        private readonly string home = Path.Combine(Path.GetTempPath(), "ui-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string savedXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public UiTests()
        {
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }

        public void Dispose()
        {
            Localizer.LoadSavedLanguage(home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedXdg);
            Directory.Delete(home, true);
        }

        private static MainForm NewForm()
        {
            return new MainForm((key, value) => { }, null, new RangeStore(), new AppSettings());
        }

        private static ToolStripMenuItem SkinMenu(MainForm form)
        {
            return (ToolStripMenuItem)form.ContextMenuStrip.Items[0];
        }

        private static ToolStripMenuItem TopMostItem(MainForm form)
        {
            return form.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(item => item.CheckOnClick);
        }

        [Fact]
        public void ChosenSkinIsSavedAndCheckedAtTheNextStart()
        {
            using (MainForm form = NewForm())
            {
                Assert.True(((ToolStripMenuItem)SkinMenu(form).DropDownItems[0]).Checked);
                SkinMenu(form).DropDownItems[1].PerformClick();
            }
            using (MainForm form = NewForm())
            {
                Assert.True(((ToolStripMenuItem)SkinMenu(form).DropDownItems[1]).Checked);
                Assert.False(((ToolStripMenuItem)SkinMenu(form).DropDownItems[0]).Checked);
            }
        }

        [Fact]
        public void UnknownSkinChoiceFallsBackToTheFirstSkin()
        {
            string path = SkinCatalog.GetSettingsPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "no such skin");
            Assert.Same(SkinCatalog.Skins[0], SkinCatalog.LoadSelectedSkin(path));
        }

        [Fact]
        public void TopMostChoiceIsSavedAndAppliedAtTheNextStart()
        {
            using (MainForm form = NewForm())
            {
                Assert.False(form.TopMost);
                TopMostItem(form).PerformClick();
                Assert.True(form.TopMost);
            }
            using (MainForm form = NewForm())
            {
                Assert.True(form.TopMost);
                Assert.True(TopMostItem(form).Checked);
            }
        }

        [Fact]
        public void UpdateFoundByTheTimerClosesTheWindowAndHandsOverTheVersion()
        {
            Version received = null;
            using (MainForm form = NewForm())
            {
                form.SetUpdateAction(version => received = version);
                form.StartUpdateTimer(() => Task.FromResult(new Version(9, 1)), 1);
                form.CreateControl();
                for (int i = 0; i < 500 && !form.IsDisposed; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                Assert.True(form.IsDisposed);
            }
            Assert.Equal(new Version(9, 1), received);
        }

        [Fact]
        public void SavedLanguageIsAppliedByTheNextWindow()
        {
            string language = Localizer.SupportedLanguages[3];
            Localizer.SaveLanguage(new AppSettings().SettingsDirectory, language);
            Localizer.LoadSavedLanguage(Path.Combine(home, "elsewhere"));
            Assert.NotEqual(language, Localizer.GetOverrideLanguage());
            using (NewForm())
            {
                Assert.Equal(language, Localizer.GetOverrideLanguage());
                Assert.Equal(language, Localizer.GetCurrentLanguage());
            }
        }

        [Fact]
        public void OpacityReadingIsSavedAndRestored()
        {
            new RangeStore().Save(new SliderReading { Percent = 62.5, Current = 37.5, Minimum = 0, Maximum = 100 });
            SliderReading restored = new RangeStore().Load();
            Assert.Equal(new[] { 62.5, 37.5, 0, 100 }, new[] { restored.Percent, restored.Current, restored.Minimum, restored.Maximum });
            Assert.True(restored.IsSuccess());
        }

        [Fact]
        public void MissingOrDamagedRangeLoadsAsNone()
        {
            Assert.Null(new RangeStore().Load());
            Directory.CreateDirectory(new AppSettings().SettingsDirectory);
            File.WriteAllText(Path.Combine(new AppSettings().SettingsDirectory, "range.txt"), "62.5 x");
            Assert.Null(new RangeStore().Load());
        }

        [Fact]
        public void StartUpToggleKeepsItsStateInTheRunKey()
        {
            AppSettings settings = new AppSettings();
            bool before = settings.IsStartupEnabled();
            try
            {
                settings.SetStartupEnabled(true);
                Assert.True(new AppSettings().IsStartupEnabled());
                settings.SetStartupEnabled(false);
                Assert.False(new AppSettings().IsStartupEnabled());
            }
            finally
            {
                settings.SetStartupEnabled(before);
            }
        }

        [Theory]
        [InlineData(typeof(IOException), true)]
        [InlineData(typeof(UnauthorizedAccessException), true)]
        [InlineData(typeof(SecurityException), true)]
        [InlineData(typeof(NotSupportedException), true)]
        [InlineData(typeof(ArgumentOutOfRangeException), false)]
        public void SettingsFailuresAreShownOnlyWhenRecoverable(Type type, bool shown)
        {
            Exception exception = (Exception)Activator.CreateInstance(type);
            Assert.Equal(shown, ExceptionFilter.IsRecoverable(exception));
            Assert.Equal(shown, ExceptionPolicy.IsRecoverable(exception));
        }

        [Fact]
        public void SliderMapsTheTrackToWholePercentsAndHitsOnlyDrawnParts()
        {
            using (Label primary = new Label())
            using (Label secondary = new Label())
            using (OpacityCanvas canvas = new OpacityCanvas(primary, secondary) { Size = new System.Drawing.Size(234, 252), Padding = new Padding(0, 0, 0, 16) })
            {
                // The panel spans x 16..218; the track is inset 14 px on each side (30..204).
                Assert.Equal(0, canvas.PercentAt(0));
                Assert.Equal(0, canvas.PercentAt(30));
                Assert.Equal(50, canvas.PercentAt(117));
                Assert.Equal(100, canvas.PercentAt(204));
                Assert.Equal(100, canvas.PercentAt(233));
                Assert.True(canvas.HitTest(new System.Drawing.Point(117, 111)));
                Assert.True(canvas.HitTest(new System.Drawing.Point(117, 220)));
                Assert.False(canvas.HitTest(new System.Drawing.Point(2, 2)));
                Assert.False(canvas.HitTest(new System.Drawing.Point(5, 150)));
            }
        }

        [Fact]
        public void HitTestTakesTheLinkSkinAndSliderAndLetsClicksThroughElsewhere()
        {
            using (MainForm form = NewForm())
            {
                Control canvas = form.Controls[0];
                // Link, skin, slider track, empty corner: HTCLIENT (1) or HTTRANSPARENT (-1).
                foreach (int[] point in new[] { new[] { 116, 243, 1 }, new[] { 185, 28, 1 }, new[] { 117, 224, 1 }, new[] { 225, 150, -1 } })
                {
                    Point screen = canvas.PointToScreen(new Point(point[0], point[1]));
                    object[] message = { Message.Create(form.Handle, 0x84, IntPtr.Zero, new IntPtr(screen.Y << 16 | screen.X)) };
                    typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, message);
                    Assert.Equal(point[2], ((Message)message[0]).Result.ToInt32());
                }
            }
        }
    }
}
