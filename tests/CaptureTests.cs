using System;
using NAudio.Wave;
using Updater;
using Xunit;

namespace Tests
{
    public class CaptureTests
    {
        private const int Rate = 48000;

        // I-vi-IV-V as bass root and triad, in semitones above the tonic; one chord a second.
        private static readonly int[][] Progression = { new[] { 0, 0, 4, 7 }, new[] { 9, 9, 12, 16 }, new[] { 5, 5, 9, 12 }, new[] { 7, 7, 11, 14 } };

        // i-iv-V-i, the V with its leading tone.
        private static readonly int[][] MinorProgression = { new[] { 0, 0, 3, 7 }, new[] { 5, 5, 8, 12 }, new[] { 7, 7, 11, 14 }, new[] { 0, 0, 3, 7 } };

        [Fact]
        public void KeyJob_EmbeddedWeights_FindCMajorThenFollowTheChangeToAMajor_AndFindDMinor()
        {
            // C major then A major from second 24; then a D minor piece, which must not be read as its parallel D major.
            foreach (bool minor in new[] { false, true })
            {
                ChordRecognizer recognizer = new ChordRecognizer(Rate);
                int current = -1, firstAt = -1, changedAt = -1;
                double anchor = 0;
                for (int second = 0; second < 48; second++)
                {
                    recognizer.AddSamples(minor ? Chord(2, MinorProgression[second % 4]) : Chord(second < 24 ? 0 : 9, Progression[second % 4]));
                    // MainForm misses a frame when a tick is busy; the change then lands on an A, F#m, D window.
                    if (second == 27) { continue; }
                    // As MainForm drives it: called once a frame with the key shown so far; the first
                    // key comes from the opening's stable index, later ones from the returned change.
                    int change = recognizer.DetectChordChange(current, anchor);
                    int found = current < 0 ? recognizer.GetStableChord() : change;
                    if (found < 0) { continue; }
                    if (current < 0) { firstAt = second; Assert.Equal(minor ? 14 : 0, found); }
                    else { Assert.True(!minor && second >= 24, "no change while the piece stays in its key"); changedAt = changedAt < 0 ? second : changedAt; }
                    current = found;
                    anchor = recognizer.GetFrameCount();
                }
                Assert.InRange(firstAt, 0, 3);
                Assert.Equal(minor ? 14 : 9, current);
                if (!minor) { Assert.InRange(changedAt, 25, 34); }
            }
        }

        [Fact]
        public void Silence_NamesNoKey()
        {
            ChordRecognizer recognizer = new ChordRecognizer(Rate);
            for (int second = 0; second < 6; second++)
            {
                recognizer.AddSamples(new float[Rate]);
                Assert.Equal(-1, recognizer.GetStableChord());
                Assert.Equal(-1, recognizer.DetectChordChange(-1, 0));
            }
        }

        [Fact]
        public void ToMono_AveragesChannels_AndScalesPcm()
        {
            float[] output = new float[4];
            // Stereo 16-bit: (16384, -16384) and (32767, 32767); a trailing partial frame is ignored.
            byte[] pcm16 = { 0x00, 0x40, 0x00, 0xC0, 0xFF, 0x7F, 0xFF, 0x7F, 0x01 };
            Assert.Equal(2, AudioCapture.ToMono(new WaveFormat(44100, 16, 2), pcm16, pcm16.Length, output));
            Assert.Equal(0f, output[0]);
            Assert.Equal(32767f / 32768f, output[1]);
            // Mono 24-bit: -4194304 is -0.5.
            byte[] pcm24 = { 0x00, 0x00, 0xC0 };
            Assert.Equal(1, AudioCapture.ToMono(new WaveFormat(48000, 24, 1), pcm24, 3, output));
            Assert.Equal(-0.5f, output[0]);
            // The shared-mode device format: extensible 32-bit float, stereo.
            byte[] floats = new byte[16];
            Buffer.BlockCopy(new[] { 0.25f, 0.75f, -1f, 0f }, 0, floats, 0, 16);
            Assert.Equal(2, AudioCapture.ToMono(new WaveFormatExtensible(48000, 32, 2), floats, 16, output));
            Assert.Equal(new[] { 0.5f, -0.5f }, new[] { output[0], output[1] });
        }

        [Fact]
        public void ToMono_RejectsFormatsItCannotRead()
        {
            Assert.Throws<NotSupportedException>(() => AudioCapture.ToMono(new WaveFormat(8000, 8, 1), new byte[4], 4, new float[4]));
        }

        /// <summary>One second of a bass note two octaves below middle C's octave and a triad above it.</summary>
        private static float[] Chord(int tonic, int[] notes)
        {
            float[] samples = new float[Rate];
            for (int n = 0; n < notes.Length; n++)
            {
                int midi = (n == 0 ? 36 : 60) + (tonic + notes[n]) % 12;
                double frequency = 440.0 * Math.Pow(2, (midi - 69) / 12.0);
                for (int i = 0; i < Rate; i++)
                {
                    double envelope = Math.Min(1.0, i / 400.0) * Math.Exp(-1.2 * i / Rate) * (n == 0 ? 0.18 : 0.1);
                    for (int harmonic = 1; harmonic <= 3; harmonic++)
                    {
                        samples[i] += (float)(envelope / (1 << (harmonic - 1)) * Math.Sin(2 * Math.PI * frequency * harmonic * i / Rate));
                    }
                }
            }
            return samples;
        }
    }
}
