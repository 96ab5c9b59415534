using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using App.Text;
using Chords;
using Updater;
using Xunit;

namespace Tests
{
    public class AudioTests
    {
        private static readonly Type SamplerType = typeof(MainForm).GetNestedType("AudioSampler", BindingFlags.NonPublic);
        // I-IV-V-I in C major and i-iv-V-i in A minor, one chord a second (MIDI notes).
        private static readonly int[][] MajorCadence = { new[] { 48, 60, 64, 67 }, new[] { 53, 60, 65, 69 }, new[] { 55, 59, 62, 67 }, new[] { 48, 60, 64, 67 } };
        private static readonly int[][] MinorCadence = { new[] { 45, 57, 60, 64 }, new[] { 50, 57, 62, 65 }, new[] { 52, 56, 59, 64 }, new[] { 45, 57, 60, 64 } };

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 21)]
        public void KeyJob_SamplerFingerprinterAndTracker_NameTheKeyOfThePlayingMusic(bool minor, int expectedIndex)
        {
            const int rate = 48000;
            object sampler = NewSampler();
            float[] music = Piece(rate, 8, 0, minor ? MinorCadence : MajorCadence);
            ChordTracker tracker = new ChordTracker();
            CaptionInfo early = null;
            double earlyAt = 0;
            // One recognition pass per captured second, as MainForm's timer does.
            for (int second = 0; second < 8; second++)
            {
                Push(sampler, music.Skip(second * rate).Take(rate).ToArray(), rate);
                double seconds = (double)Get(sampler, "CapturedSeconds");
                ChordEvidence evidence = ((Fingerprinter)Get(sampler, "CurrentFingerprinter")).ReadKey();
                tracker.Observe(evidence, seconds);
                if (early == null && (early = tracker.EarlyGuess(seconds, -1, evidence)) != null) { earlyAt = seconds; }
            }
            Assert.True(IsHearing(sampler));
            Assert.InRange(earlyAt, 6, 8);
            Assert.Equal(expectedIndex, PlaybackController.GetNoteIndex(early));
            Assert.Equal(expectedIndex, PlaybackController.GetNoteIndex(tracker.LiveReading(8)));
            Assert.Equal(expectedIndex, PlaybackController.GetNoteIndex(tracker.ResultOrFallback(30, null)));
        }

        [Fact]
        public void Sampler_SoundAfterThreeSecondsOfSilence_StartsANewWindow()
        {
            object sampler = NewSampler();
            Push(sampler, Piece(8000, 1, 0, MajorCadence), 8000);
            object first = Get(sampler, "CurrentFingerprinter");
            Push(sampler, new float[8000], 8000);
            Assert.Same(first, Get(sampler, "CurrentFingerprinter"));
            Assert.Equal(2.0, (double)Get(sampler, "CapturedSeconds"), 3);
            // The last sound now lies 3 s back.
            SamplerType.GetField("lastSoundTimestamp", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(sampler, Stopwatch.GetTimestamp() - 3 * Stopwatch.Frequency);
            Assert.False(IsHearing(sampler));
            Push(sampler, Piece(8000, 1, 0, MajorCadence), 8000);
            Assert.NotSame(first, Get(sampler, "CurrentFingerprinter"));
            Assert.Equal(1.0, (double)Get(sampler, "CapturedSeconds"), 3);
            Assert.True(IsHearing(sampler));
            SamplerType.GetMethod("Reset", new[] { typeof(int) }).Invoke(sampler, new object[] { 30 });
            Assert.False(IsHearing(sampler));
            Assert.Null(Get(sampler, "CurrentFingerprinter"));
        }

        [Fact]
        public void Sampler_DiscardsEightUndrainedFrames_AndRestartsOnRateChange()
        {
            object sampler = NewSampler();
            Push(sampler, Piece(8000, 9, 0, MajorCadence), 8000);
            object[] taken = new object[3];
            float[][] frames = (float[][])SamplerType.GetMethod("TakeFrames").Invoke(sampler, taken);
            Assert.Single(frames);
            Assert.Equal(1.0, (double)taken[2]);
            int generation = (int)taken[0];
            Push(sampler, Piece(16000, 1, 0, MajorCadence), 16000);
            frames = (float[][])SamplerType.GetMethod("TakeFrames").Invoke(sampler, taken);
            Assert.Equal(16000, Assert.Single(frames).Length);
            Assert.Equal(generation + 1, (int)taken[0]);
            Assert.Equal(1.0, (double)Get(sampler, "CapturedSeconds"), 3);
        }

        [Fact]
        public void KeyChange_IsConfirmedOnlyOnceTheDetectorsThresholdsAreMet()
        {
            const int rate = 16000;
            float[] music = Piece(rate, 16, 7, MajorCadence);
            MethodInfo fingerprint = typeof(MainForm).GetMethod("Fingerprint", BindingFlags.NonPublic | BindingFlags.Static);
            ChordEvidence longReading = (ChordEvidence)fingerprint.Invoke(null, new object[] { music, rate });
            ChordEvidence shortReading = (ChordEvidence)fingerprint.Invoke(null, new object[] { music.Skip(8 * rate).ToArray(), rate });
            CaptionInfo cMajor = new CaptionInfo { Primary = "C", PrimaryLabel = StringTable.LazyString45() };
            ChordDetector detector = new ChordDetector();
            detector.Start(cMajor, 0);
            // Six agreeing readings over 10 s are needed: the first five (2-10 s) keep C major.
            for (int time = 2; time <= 10; time += 2) { Assert.Null(detector.Detect(shortReading, longReading, time)); }
            CaptionInfo switched = detector.Detect(shortReading, longReading, 12);
            Assert.Equal(StringTable.LazyString112(), switched.Primary);
            Assert.Equal(StringTable.LazyString45(), switched.PrimaryLabel);
            // A reading whose runner-up comes within 0.85 of the best never switches.
            ChordEvidence unclear = new ChordEvidence { Primary = shortReading.Primary, PrimaryLabel = shortReading.PrimaryLabel, Confidence = shortReading.Confidence, Duration = shortReading.Duration, Clarity = shortReading.Clarity, RunnerUpRatio = 0.9, AudibleBlocks = shortReading.AudibleBlocks };
            detector.Start(cMajor, 0);
            for (int time = 2; time <= 30; time += 2) { Assert.Null(detector.Detect(unclear, longReading, time)); }
        }

        [Fact]
        public void ChosenKey_IsSavedThroughPlaybackController_KeepingTheFilesOtherContent()
        {
            string path = Path.Combine(Path.GetTempPath(), "guadian-audio-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<" + StringTable.Mb() + "><other keep=\"1\">text</other></" + StringTable.Mb() + ">\n");
            try
            {
                PlaybackController playback = new PlaybackController(new SettingsFile(path).Save, () => 0);
                CaptionInfo chosen = playback.SelectNote(new CaptionInfo { Primary = "G", PrimaryLabel = StringTable.LazyString44() }, StringTable.LazyString29(), false, false);
                Assert.NotNull(chosen);
                XElement root = XElement.Load(path);
                Assert.Equal("text", root.Element("other").Value);
                Assert.Equal("1", (string)root.Element("other").Attribute("keep"));
                string Entry(string key) => (string)root.Elements(StringTable.Mi()).Single(e => (string)e.Attribute(StringTable.MJ()) == key).Attribute(StringTable.Mj());
                Assert.Equal("7", Entry(StringTable.MD()));
                Assert.Equal("1", Entry(StringTable.Md()));
            }
            finally { File.Delete(path); }
        }

        private static object NewSampler()
        {
            object sampler = Activator.CreateInstance(SamplerType, true);
            SamplerType.GetMethod("Reset", new[] { typeof(int) }).Invoke(sampler, new object[] { 30 });
            return sampler;
        }

        private static void Push(object sampler, float[] samples, int rate)
        {
            SamplerType.GetMethod("Push").Invoke(sampler, new object[] { samples, samples.Length, rate });
        }

        private static object Get(object sampler, string property) => SamplerType.GetProperty(property).GetValue(sampler);

        private static bool IsHearing(object sampler) => (bool)SamplerType.GetMethod("IsHearingSound").Invoke(sampler, null);

        /// <summary>
        /// The chords, shifted by the given semitones, one a second, each note with two overtones.
        /// </summary>
        private static float[] Piece(int rate, int seconds, int shift, int[][] chords)
        {
            float[] samples = new float[rate * seconds];
            for (int i = 0; i < samples.Length; i++)
            {
                double time = (double)i / rate, value = 0;
                foreach (int note in chords[i / rate % chords.Length])
                {
                    double phase = 2 * Math.PI * 440 * Math.Pow(2, (note + shift - 69) / 12.0) * time;
                    value += Math.Sin(phase) + Math.Sin(2 * phase) / 4 + Math.Sin(3 * phase) / 9;
                }
                samples[i] = (float)(0.04 * value);
            }
            return samples;
        }
    }
}
