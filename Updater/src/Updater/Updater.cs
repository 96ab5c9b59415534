/*
 * Provides four cooperating pieces: opening one fixed HTTPS address, sending a musical key to a
 * Windows MIDI output device, saving that key in an XML settings file, and choosing and applying
 * notes with retries. MidiOutput turns a pitch name and a mode into two control-change values.
 * SettingsFile.TryParseKey turns the same kind of text into a pitch class (0–11) and a scale index
 * (0–1). PlaybackController uses TryParseKey to give each note a single index, pitch class plus 12
 * times scale index (0–23). It applies notes through a callback from its caller, and it keeps a
 * note whose apply failed with an I/O error so that RetryPending can replay it later. RetryPending
 * must be polled against the same clock that was passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Xml;
using App.Text;

namespace Updater
{
    /// <summary>
    /// Launches only one address, and only after that address passes IsHomeUrl.
    /// </summary>
    internal static class Website
    {
        internal const string HostName = "homepage.example";
        /// <summary>
        /// HomeUrl must satisfy IsHomeUrl; if it does not, OpenHomepage throws before it starts any
        /// process.
        /// </summary>
        internal const string HomeUrl = "https://homepage.example/";

        /// <summary>
        /// Accepts only an absolute https URL on HostName whose port is 443, written or implied,
        /// with no user info, query or fragment, and with an exact path match. Null, blank or
        /// relative input yields false. The &amp;&amp; chain stops at the first failed check, so
        /// uri is read only after TryCreate has succeeded.
        /// </summary>
        internal static bool IsHomeUrl(string url)
        {
            Uri uri;
            return !string.IsNullOrWhiteSpace(url)
                && Uri.TryCreate(url, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && string.Equals(uri.Host, HostName, StringComparison.OrdinalIgnoreCase)
                && uri.Port == 443
                && uri.UserInfo.Length == 0
                && uri.AbsolutePath == StringTable.LazyString245()
                && uri.Query.Length == 0
                && uri.Fragment.Length == 0;
        }

        internal static void OpenHomepage()
        {
            if (!IsHomeUrl(HomeUrl))
            {
                throw new System.InvalidOperationException(StringTable.MO());
            }

            try
            {
                // UseShellExecute hands the URL to the shell's default handler. A launch failure
                // reported as Win32Exception or InvalidOperationException is swallowed, so the
                // caller cannot tell whether anything opened.
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(HomeUrl);
                startInfo.UseShellExecute = true;
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            catch (System.InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// Output-only Windows MIDI device.
    /// Send failures are propagated to the caller instead of being silently ignored.
    /// </summary>
    internal sealed class MidiOutput : System.IDisposable
    {
        /// <summary>
        /// Serialises SetKey and Dispose on handle; IntPtr.Zero means no device is open.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// 0xB0 is the MIDI control-change status on channel 1, and the two controller numbers go
        /// into the second byte of each message.
        /// </summary>
        private const int ControlChangeStatus = 0xB0;
        private const int PitchController = 0x14;
        private const int ModeController = 0x15;
        private IntPtr handle = IntPtr.Zero;

        // Up to 32 UTF-16 code units follow a USHORT wMid, USHORT wPid and UINT vDriverVersion.
        // This matches the _MIDIOUTCAPSW layout documented on Microsoft Learn.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DeviceCaps
        {
            public ushort ManufacturerId;
            public ushort ProductId;
            public uint DriverVersion;
            /// <summary>
            /// SizeConst must stay 32, otherwise Marshal.SizeOf no longer matches the size that
            /// GetDevices passes to the driver.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string ProductName;
            public ushort Technology;
            public ushort VoiceCount;
            public ushort NoteCount;
            public ushort ChannelMask;
            public uint Support;
        }

        [DllImport("winmm.dll", ExactSpelling = true, EntryPoint = "midiOutGetNumDevs")]
        private static extern uint MidiOutGetNumDevs();

        [DllImport("winmm.dll", ExactSpelling = true, CharSet = CharSet.Unicode, EntryPoint = "midiOutGetDevCapsW")]
        private static extern uint MidiOutGetDevCaps(nuint deviceId, out DeviceCaps caps, uint capsSize);

        [DllImport("winmm.dll", ExactSpelling = true, EntryPoint = "midiOutOpen")]
        private static extern uint MidiOutOpen(out IntPtr deviceHandle, uint deviceId, IntPtr callback, IntPtr instance, uint flags);

        [DllImport("winmm.dll", ExactSpelling = true, EntryPoint = "midiOutShortMsg")]
        private static extern uint MidiOutShortMsg(IntPtr deviceHandle, uint message);

        [DllImport("winmm.dll", ExactSpelling = true, EntryPoint = "midiOutClose")]
        private static extern uint MidiOutClose(IntPtr deviceHandle);

        /// <summary>Enumerates the installed MIDI output devices.</summary>
        public static IList<DeviceInfo> GetDevices()
        {
            List<DeviceInfo> devices = new List<DeviceInfo>();
            uint count = MidiOutGetNumDevs();
            uint capsSize = (uint)Marshal.SizeOf(typeof(DeviceCaps));
            for (uint index = 0; index < count; index++)
            {
                DeviceCaps caps;
                // A device whose caps query fails is skipped, so Index holds the winmm device ID
                // and not the position in the list; pass Index to the constructor.
                if (MidiOutGetDevCaps(new UIntPtr(index), out caps, capsSize) == 0)
                {
                    devices.Add(new DeviceInfo { Index = (int)index, Name = caps.ProductName });
                }
            }
            return devices;
        }

        /// <summary>Opens the MIDI device with the supplied enumeration index.</summary>
        public MidiOutput(int deviceIndex)
        {
            // Rejected before the uint cast, which would turn a negative index into a huge device
            // ID.
            if (deviceIndex < 0)
            {
                throw new ArgumentOutOfRangeException(StringTable.ly());
            }
            // No callback or instance data is registered. On failure handle is reset to Zero
            // before CheckResult throws, so Dispose has nothing to close.
            uint result = MidiOutOpen(out handle, (uint)deviceIndex, IntPtr.Zero, IntPtr.Zero, 0);
            if (result != 0)
            {
                handle = IntPtr.Zero;
                CheckResult(result, StringTable.GetString747());
            }
        }

        /// <summary>Sends the pitch class and the mode as two control-change values.</summary>
        public void SetKey(string pitchClass, string mode)
        {
            // Both values are converted before the lock is taken, so bad text throws
            // ArgumentException, even on a disposed instance, before anything is sent. If the
            // second send fails, the pitch has already gone out.
            int pitchValue = PitchClassToValue(pitchClass);
            int modeValue = ModeToValue(mode);
            lock (sync)
            {
                if (handle == IntPtr.Zero)
                {
                    throw new ObjectDisposedException(StringTable.lZ());
                }
                this.SendControlChange(MidiOutput.PitchController, pitchValue);
                this.SendControlChange(MidiOutput.ModeController, modeValue);
            }
        }

        /// <summary>
        /// Calling Dispose again is harmless because the second call sees Zero and returns; handle
        /// is cleared whatever midiOutClose returns.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (handle == IntPtr.Zero)
                {
                    return;
                }
                MidiOutClose(handle);
                handle = IntPtr.Zero;
            }
        }

        private void SendControlChange(int controller, int value)
        {
            // Packs a short message low byte first: status, then controller, then value. Example:
            // pitch D gives value 23, so 0xB0 | 0x1400 | 0x170000 = 0x001714B0.
            uint message = (uint)(MidiOutput.ControlChangeStatus | (controller << 8) | (value << 16));
            CheckResult(MidiOutShortMsg(handle, message), StringTable.GetString777());
        }

        /// <summary>
        /// Any nonzero winmm result becomes an InvalidOperationException whose message carries the
        /// operation text and the numeric code.
        /// </summary>
        private static void CheckResult(uint result, string operation)
        {
            if (result != 0)
            {
                throw new InvalidOperationException(operation + StringTable.lz() + result + StringTable.lx());
            }
        }

        /// <summary>
        /// Maps a one- or two-character pitch name to a semitone from 0 to 11, then scales it to
        /// 0–127 rounded to nearest with (s*127+5)/11. Examples: C gives 0, D gives 259/11 = 23,
        /// and B gives 1402/11 = 127.
        /// </summary>
        internal static int PitchClassToValue(string pitchClass)
        {
            if (string.IsNullOrWhiteSpace(pitchClass))
            {
                throw new ArgumentException(StringTable.GetString752(), StringTable.LazyString182());
            }
            string text = pitchClass.Trim();
            int semitone;
            switch (char.ToUpperInvariant(text[0]))
            {
                case 'C': semitone = 0; break;
                case 'D': semitone = 2; break;
                case 'E': semitone = 4; break;
                case 'F': semitone = 5; break;
                case 'G': semitone = 7; break;
                case 'A': semitone = 9; break;
                case 'B': semitone = 11; break;
                default: throw new ArgumentException(StringTable.GetString757(), StringTable.LazyString182());
            }
            // The second character raises the pitch for '#' or '♯' and lowers it for 'b' or '♭'.
            // The letter is case-insensitive, but the flat must be a lowercase 'b'.
            if (text.Length == 2)
            {
                char accidental = text[1];
                if (accidental == '#' || accidental == '♯')
                {
                    semitone++;
                }
                else if (accidental == 'b' || accidental == '♭')
                {
                    semitone--;
                }
                else
                {
                    throw new ArgumentException(StringTable.GetString762(), StringTable.LazyString182());
                }
            }
            else if (text.Length != 1)
            {
                throw new ArgumentException(StringTable.GetString757(), StringTable.LazyString182());
            }
            // Wraps accidentals that fall outside 0–11: Cb gives -1, which becomes 11, and B#
            // gives 12, which becomes 0.
            semitone = (semitone + 12) % 12;
            return (semitone * 127 + 5) / 11;
        }

        /// <summary>
        /// The trimmed, lowercased text must equal one of two pairs of StringTable values. The
        /// first pair maps to 0 and the second to 127, the two ends of the controller range;
        /// anything else throws.
        /// </summary>
        internal static int ModeToValue(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
            {
                throw new ArgumentException(StringTable.GetString767(), StringTable.LazyString183());
            }
            string text = mode.Trim().ToLowerInvariant();
            if (text == StringTable.LazyString305() || text == StringTable.LazyString47()) return 0;
            if (text == StringTable.LazyString306() || text == StringTable.LazyString48()) return 127;
            throw new ArgumentException(StringTable.GetString772(), StringTable.LazyString183());
        }
    }

    /// <summary>Bounded settings storage under <c>%APPDATA%</c>; other content of the file is kept.</summary>
    internal sealed class SettingsFile
    {
        private readonly string path;

        /// <summary>
        /// The default path combines the user's roaming application-data folder with two
        /// StringTable segments; the internal constructor accepts any path.
        /// </summary>
        public SettingsFile() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.MA(), StringTable.Ma())) { }

        internal SettingsFile(string filePath)
        {
            path = filePath;
        }

        /// <summary>
        /// Stores the pitch class (0–11) and scale index (0–1) from TryParseKey as two integer
        /// entries. Invalid text throws before any file is touched.
        /// </summary>
        public void Save(string key, string scale)
        {
            int pitchClass;
            int scaleIndex;
            if (!TryParseKey(key, scale, out pitchClass, out scaleIndex))
            {
                throw new ArgumentException(StringTable.MB());
            }

            // These defaults (UTF-8 without a BOM that throws on invalid data, plus the
            // StringTable trailer) apply only when no file exists yet.
            XmlDocument document = new XmlDocument { XmlResolver = null };
            System.Text.Encoding encoding = new System.Text.UTF8Encoding(false, true);
            string trailer = StringTable.LazyString14();
            if (File.Exists(path))
            {
                // An existing file supplies its own encoding and trailing text, so the rewrite
                // keeps both. A root element with a different name aborts the save and leaves the
                // file unchanged.
                this.Load(document, out encoding, out trailer);
                if (document.DocumentElement == null || document.DocumentElement.Name != StringTable.Mb())
                {
                    throw new XmlException(StringTable.MC());
                }
            }
            else
            {
                document.LoadXml(StringTable.Mc());
            }

            // SetEntry removes earlier entries with the same key, so repeated saves never pile up
            // duplicates.
            SetEntry(document, StringTable.MD(), pitchClass);
            SetEntry(document, StringTable.Md(), scaleIndex);
            // The temporary file sits next to the target, which keeps File.Replace and File.Move
            // on one volume.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tempPath = path + StringTable.ME() + Guid.NewGuid().ToString(StringTable.LazyString196()) + StringTable.LazyString197();
            try
            {
                // CreateNew refuses to overwrite an existing file. XmlWriter leaves the stream
                // open by default (CloseOutput is false), so the trailer is written after the
                // writer's output has been flushed.
                using (FileStream stream = File.Open(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = encoding, Indent = true }))
                    {
                        document.Save(writer);
                    }
                    // GetBytes emits no preamble, so only the XML writer's output can start with a
                    // BOM.
                    if (trailer.Length > 0)
                    {
                        byte[] trailerBytes = encoding.GetBytes(trailer);
                        stream.Write(trailerBytes, 0, trailerBytes.Length);
                    }
                }
                // Keep the new file's timestamp strictly later than the one it replaces.
                DateTime writeTime = DateTime.UtcNow;
                // Example: if the old stamp equals or is later than now, the new stamp is the old
                // one plus 1 ms.
                if (File.Exists(path))
                {
                    DateTime existingTime = File.GetLastWriteTimeUtc(path);
                    if (writeTime <= existingTime)
                    {
                        writeTime = existingTime.AddMilliseconds(1);
                    }
                }
                // The stamp is applied while the file still has its temporary name, before it
                // takes the target's place.
                File.SetLastWriteTimeUtc(tempPath, writeTime);
                if (File.Exists(path))
                {
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
            finally
            {
                // After a successful swap the temporary name no longer exists; after a failure,
                // this removes the leftover file.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// Reads the raw bytes, decodes them strictly, splits off trailing characters for Save to
        /// write back, and parses the rest with DTDs prohibited and a limit of 65536 characters.
        /// </summary>
        private void Load(XmlDocument document, out System.Text.Encoding encoding, out string trailer)
        {
            byte[] bytes;
            using (FileStream stream = File.OpenRead(path))
            using (System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(stream))
            {
                // Refuses files larger than 262152 bytes (256 KiB plus 8) before reading, which
                // also keeps the int cast below in range.
                if (stream.Length > 256L * 1024 + 8)
                {
                    throw new XmlException(StringTable.Me());
                }
                bytes = binaryReader.ReadBytes((int)stream.Length);
            }
            // Reading the first node makes XmlTextReader detect the encoding from a byte order
            // mark or the XML declaration; if nothing can be read, Load throws.
            using (XmlTextReader declarationReader = new XmlTextReader(new MemoryStream(bytes, false)) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
            {
                if (!declarationReader.Read())
                {
                    throw new XmlException(StringTable.MF());
                }
                int detectedCodePage = declarationReader.Encoding.CodePage;
                // Exception fallbacks make invalid bytes throw instead of silently becoming
                // replacement characters.
                encoding = System.Text.Encoding.GetEncoding(detectedCodePage, System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ExceptionFallback);
            }
            // hasPreamble is true only when the file actually begins with the encoding's BOM
            // bytes.
            byte[] preamble = encoding.GetPreamble();
            bool hasPreamble = preamble.Length > 0 && bytes.Length >= preamble.Length;
            for (int i = 0; hasPreamble && i < preamble.Length; i++)
            {
                hasPreamble = bytes[i] == preamble[i];
            }
            int codePage = encoding.CodePage;
            // For UTF-8, UTF-16 LE/BE and UTF-32 LE/BE, the encoding is rebuilt so that it reports
            // a BOM only if the file had one, and the next save keeps that choice. Other code
            // pages keep the detected encoding.
            switch (codePage)
            {
                case 65001:
                    encoding = new System.Text.UTF8Encoding(hasPreamble, true);
                    break;
                case 1200:
                case 1201:
                    encoding = new System.Text.UnicodeEncoding(codePage == 1201, hasPreamble, true);
                    break;
                case 12000:
                case 12001:
                    encoding = new System.Text.UTF32Encoding(codePage == 12001, hasPreamble, true);
                    break;
            }
            int offset = hasPreamble ? preamble.Length : 0;
            string text;
            try
            {
                text = encoding.GetString(bytes, offset, bytes.Length - offset);
            }
            catch (System.Text.DecoderFallbackException ex)
            {
                // Turning decoding errors into XmlException gives callers a single exception type
                // for a bad file.
                throw new XmlException(StringTable.Mf(), ex);
            }
            // When the text ends with the StringTable.MG() value, its last character is left out
            // of the null scan and of the parsed XML, but it is kept in the trailer.
            int end = text.EndsWith(StringTable.MG(), StringComparison.Ordinal) ? text.Length - 1 : text.Length;
            if (text.IndexOf('\0', 0, end) >= 0)
            {
                throw new XmlException(StringTable.Mg());
            }
            // Walks back from end over characters listed in StringTable.MH(). That run, together
            // with any excluded last character, becomes the trailer; the run also stays in the
            // parsed text.
            int trailerStart = end;
            while (trailerStart > 0 && StringTable.MH().IndexOf(text[trailerStart - 1]) >= 0) trailerStart--;
            trailer = text.Substring(trailerStart);
            if (end < text.Length)
            {
                text = text.Substring(0, end);
            }

            using (StringReader stringReader = new StringReader(text))
            using (XmlReader xmlReader = XmlReader.Create(stringReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 }))
            {
                document.Load(xmlReader);
            }
        }

        /// <summary>
        /// Removes every node matched by the XPath built around key, then appends one new element
        /// that holds the key and the invariant-culture value, so the entry always ends up last
        /// under the root.
        /// </summary>
        private static void SetEntry(XmlDocument document, string key, int value)
        {
            foreach (XmlNode node in document.SelectNodes(StringTable.Mh() + key + StringTable.MI()))
            {
                node.ParentNode.RemoveChild(node);
            }
            XmlElement element = document.CreateElement(StringTable.Mi());
            element.SetAttribute(StringTable.MJ(), key);
            element.SetAttribute(StringTable.Mj(), value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            document.DocumentElement.AppendChild(element);
        }

        /// <summary>
        /// Non-throwing counterpart of PitchClassToValue. scale must exactly equal one of two
        /// StringTable values (index 0 or 1), and the key, after two text replacements, must be a
        /// letter A–G in either case with an optional '#' or 'b'. Example: "bb" gives B = 11,
        /// flattened to 10. On false, pitchClass is not meaningful.
        /// </summary>
        internal static bool TryParseKey(string key, string scale, out int pitchClass, out int scaleIndex)
        {
            pitchClass = -1;
            scaleIndex = scale == StringTable.LazyString45() ? 0 : scale == StringTable.LazyString44() ? 1 : -1;
            if (scaleIndex < 0 || string.IsNullOrWhiteSpace(key)) return false;
            key = key.Trim().Replace(StringTable.LazyString41(), StringTable.LazyString40()).Replace(StringTable.LazyString43(), StringTable.LazyString42());
            if (key.Length < 1 || key.Length > 2) return false;
            switch (char.ToUpperInvariant(key[0]))
            {
                case 'C': pitchClass = 0; break;
                case 'D': pitchClass = 2; break;
                case 'E': pitchClass = 4; break;
                case 'F': pitchClass = 5; break;
                case 'G': pitchClass = 7; break;
                case 'A': pitchClass = 9; break;
                case 'B': pitchClass = 11; break;
                default: return false;
            }
            if (key.Length == 2)
            {
                if (key[1] == '#') pitchClass++;
                else if (key[1] == 'b') pitchClass--;
                else return false;
            }
            // Wraps -1 to 11 and 12 to 0, as PitchClassToValue does.
            pitchClass = (pitchClass + 12) % 12;
            return true;
        }
    }

    /// <summary>Selects and applies notes with a bounded retry. Callbacks are passed in by the caller.</summary>
    internal sealed class PlaybackController
    {
        /// <summary>
        /// applyNote receives the pitch name and the scale label; clock provides the time base for
        /// retry delays.
        /// </summary>
        private readonly System.Action<string, string> applyNote;
        private readonly Func<long> clock;
        /// <summary>
        /// pendingNote, pendingLock and pendingAutomatic hold one failed selection, with its flags,
        /// for RetryPending to replay at retryAt.
        /// </summary>
        private CaptionInfo pendingNote;
        private bool pendingLock;
        private bool pendingAutomatic;
        private int retryCount;
        private long retryAt;
        private Func<string, int, int> noteMapper;
        private Action onChanged;
        private CaptionInfo currentNote;
        private string statusMessage;
        private bool isPlaying;
        private bool isLocked;
        private string lastError;
        /// <summary>
        /// While false, SelectNote and RetryPending return null without doing anything; Reset does
        /// not change it.
        /// </summary>
        public bool Enabled = true;

        internal PlaybackController(System.Action<string, string> applyNote, Func<long> clock)
        {
            this.applyNote = applyNote;
            this.clock = clock;
        }

        /// <summary>
        /// Receives the source and the parsed index (or -1) and returns the index to apply, or -1
        /// to skip.
        /// </summary>
        internal Func<string, int, int> NoteMapper { get => noteMapper; set => noteMapper = value; }
        internal Action OnChanged { get => onChanged; set => onChanged = value; }
        internal CaptionInfo CurrentNote { get => currentNote; private set => currentNote = value; }
        internal string StatusMessage { get => statusMessage; private set => statusMessage = value; }
        public bool IsPlaying { get => isPlaying; private set => isPlaying = value; }
        public bool IsLocked { get => isLocked; private set => isLocked = value; }
        public string LastError { get => lastError; private set => lastError = value; }

        /// <summary>
        /// Returns pitch class plus 12 times scale index, in the range 0–23 (e.g. 9 with scale 1
        /// gives 21), or -1 for a null or unparseable note.
        /// </summary>
        internal static int GetNoteIndex(CaptionInfo note)
        {
            int pitchClass;
            int scaleIndex;
            if (note == null || !SettingsFile.TryParseKey(note.Primary, note.PrimaryLabel, out pitchClass, out scaleIndex)) return -1;
            return pitchClass + 12 * scaleIndex;
        }

        /// <summary>
        /// Reverses GetNoteIndex: index % 12 picks the name, and index &lt; 12 picks the label that
        /// TryParseKey maps to 0; otherwise it picks the label for 1. Out-of-range input returns
        /// null.
        /// </summary>
        internal static CaptionInfo CreateNote(int index)
        {
            if (index < 0 || index >= 24) return null;
            return new CaptionInfo
            {
                Primary = pitchNames[index % 12],
                PrimaryLabel = index < 12 ? StringTable.LazyString45() : StringTable.LazyString44(),
                Secondary = StringTable.MK(),
                SecondaryLabel = StringTable.LoadText603()
            };
        }

        /// <summary>
        /// Clears the lock, playing flag, error, current note and any pending retry; StatusMessage
        /// keeps its last value.
        /// </summary>
        public void Reset()
        {
            IsPlaying = IsLocked = false;
            LastError = null;
            pendingNote = null;
            CurrentNote = null;
            retryCount = 0;
        }

        /// <summary>
        /// Returns the applied note, or null when the request is ignored or fails. The guards run
        /// in order and the first match returns null, so their order decides precedence.
        /// </summary>
        internal CaptionInfo SelectNote(CaptionInfo note, string source, bool lockSelection, bool automatic)
        {
            if (!Enabled) return null;
            int noteIndex = GetNoteIndex(note);
            int currentIndex = GetNoteIndex(CurrentNote);
            // Unparseable notes are dropped unless they come from the LazyString57 source, which
            // still reaches NoteMapper with index -1.
            if (noteIndex < 0 && source != StringTable.LazyString57()) return null;
            // Without a mapper, a note passes only while nothing is current or when it equals the
            // current note.
            int targetIndex = NoteMapper != null ? NoteMapper(source, noteIndex) : (currentIndex < 0 || noteIndex == currentIndex ? noteIndex : -1);
            if (targetIndex < 0) return null;
            if (targetIndex >= 24) throw new InvalidDataException(StringTable.Mk());
            // If the index is unchanged, the caller's own object is applied; otherwise a fresh
            // note is built from the index.
            CaptionInfo target = noteIndex == targetIndex ? note : CreateNote(targetIndex);
            if (target == null || (automatic && (target.UseFirst || target.UseSecond))) return null;
            // Selecting the current note again does nothing unless the call locks it.
            if (!lockSelection && targetIndex == currentIndex) return null;
            // While locked, only automatic selections and retries (source ML) get through.
            if (!automatic && IsLocked && source != StringTable.ML()) return null;
            // A new request for the note already waiting to retry is dropped so its backoff is not
            // restarted. Other fresh requests reset retryCount, while retries keep counting.
            if (source != StringTable.ML() && pendingNote != null && targetIndex == GetNoteIndex(pendingNote)) return null;
            if (source != StringTable.ML()) retryCount = 0;
            StatusMessage = automatic ? StringTable.Mm() : (lockSelection ? StringTable.MM() : StringTable.Ml());
            // Cancels any waiting retry, so only the latest selection can be retried.
            pendingNote = null;
            try
            {
                // On success the error is cleared, OnChanged fires only if the index changed, and
                // the call either locks the note or, for a manual unlocked call, sets IsPlaying.
                applyNote(target.Primary, target.PrimaryLabel);
                LastError = null;
                CurrentNote = target;
                if (targetIndex != currentIndex && OnChanged != null) OnChanged();
                if (lockSelection) IsLocked = true;
                else if (!automatic) IsPlaying = true;
                return target;
            }
            catch (System.IO.IOException ioError)
            {
                // Only IOException schedules a retry, after 1000 << retryCount clock units: 1000,
                // then 2000, then 4000. Once retryCount reaches 3, the failure is final. The other
                // caught errors are only recorded, and any other exception propagates.
                LastError = ioError.Message;
                if (retryCount < 3)
                {
                    pendingNote = target;
                    pendingLock = lockSelection;
                    pendingAutomatic = automatic;
                    retryAt = clock() + (1000L << retryCount);
                }
            }
            catch (System.UnauthorizedAccessException accessError)
            {
                LastError = accessError.Message;
            }
            catch (System.Xml.XmlException xmlError)
            {
                LastError = xmlError.Message;
            }
            catch (System.Security.SecurityException securityError)
            {
                LastError = securityError.Message;
            }
            return null;
        }

        /// <summary>
        /// Meant to be polled. Once clock() reaches retryAt, it clears the pending note, increments
        /// retryCount and replays the stored flags under source ML. The replay still goes through
        /// the remaining guards, so it returns null if, for example, the note became current in the
        /// meantime and is not being locked.
        /// </summary>
        internal CaptionInfo RetryPending()
        {
            if (pendingNote == null || !Enabled || clock() < retryAt) return null;
            CaptionInfo note = pendingNote;
            pendingNote = null;
            retryCount++;
            return this.SelectNote(note, StringTable.ML(), pendingLock, pendingAutomatic);
        }

        /// <summary>
        /// Split() with no arguments splits on whitespace; CreateNote reads indexes 0–11, so at
        /// least 12 names are needed.
        /// </summary>
        private static readonly string[] pitchNames = StringTable.MN().Split();
    }
}
