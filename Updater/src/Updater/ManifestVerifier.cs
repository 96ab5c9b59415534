/*
 * Checks an installation directory against a JSON manifest and reports failures. VerifyManifest
 * rejects a manifest of 64 KiB or more, parses the JSON, and requires one field to hold an
 * expected value and another to match the running assembly's version. It then compares SHA-256
 * hashes of three named files with the hashes listed in the manifest, throwing on the first
 * problem. TryVerifyInstallation runs that check on the application's base directory. It turns any
 * exception into a log file, a localized error box and a false result.
 */
using System;
using System.Linq;
using App.Text;

namespace Updater
{
    internal static class ManifestVerifier
    {
        internal static void VerifyManifest(string directory)
        {
            System.Xml.Linq.XElement manifest;
            string manifestPath = System.IO.Path.Combine(directory, StringTable.LazyString3());
            // The size is checked before the file is read, so an oversized manifest is rejected
            // without parsing; a missing manifest makes FileInfo.Length throw instead.
            if (new System.IO.FileInfo(manifestPath).Length > 65536)
            {
                throw new System.IO.InvalidDataException(StringTable.LazyString3());
            }
            // The text is decoded as UTF-8 and encoded again, so the JSON reader always receives
            // UTF-8 bytes.
            byte[] manifestBytes = System.Text.Encoding.UTF8.GetBytes(
                System.IO.File.ReadAllText(manifestPath, System.Text.Encoding.UTF8));
            // The JSON reader presents the document as XML, so JSON properties become child
            // elements that the LINQ to XML lookups below find by name.
            using (System.Xml.XmlDictionaryReader reader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(
                manifestBytes, new System.Xml.XmlDictionaryReaderQuotas()))
            {
                manifest = System.Xml.Linq.XElement.Load(reader);
            }
            // A missing element casts to null rather than throwing, so either check then fails.
            // The second field gets a fixed suffix before it is compared with the full four-part
            // Version.ToString() text.
            if ((string)manifest.Element(StringTable.LazyString4()) != StringTable.LazyString5()
                || (string)manifest.Element(StringTable.LazyString6()) + StringTable.LazyString7() !=
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString())
            {
                throw new System.IO.InvalidDataException(StringTable.LazyString3());
            }

            // Only these three files are hashed; other files in the directory are not checked.
            foreach (string fileName in new[] { StringTable.LazyString8(), StringTable.LazyString9(), StringTable.LazyString10() })
            {
                // Single throws when no entry, or more than one entry, names the file, so a
                // missing or duplicated manifest entry also aborts verification.
                System.Xml.Linq.XElement entry =
                    manifest.Element(StringTable.LazyString11()).Elements(StringTable.LazyString12()).Single(element => (string)element.Element(StringTable.mp()) == fileName);
                System.IO.FileStream stream = System.IO.File.OpenRead(System.IO.Path.Combine(directory, fileName));
                try
                {
                    System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create();
                    try
                    {
                        // BitConverter.ToString yields uppercase hex pairs; the comparison ignores
                        // case, so the manifest may store either case.
                        string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace(StringTable.LazyString13(), StringTable.LazyString14());
                        if (!string.Equals(hash, (string)entry.Element(StringTable.LazyString15()), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new System.IO.InvalidDataException(fileName);
                        }
                    }
                    finally
                    {
                        // The nested try/finally blocks dispose the hasher and then the stream
                        // even when a mismatch throws out of the loop.
                        if (sha != null)
                        {
                            sha.Dispose();
                        }
                    }
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Dispose();
                    }
                }
            }
        }

        internal static bool TryVerifyInstallation()
        {
            try
            {
                VerifyManifest(AppDomain.CurrentDomain.BaseDirectory);
                return true;
            }
            catch (Exception ex)
            {
                string message = StringTable.LazyString16();
                try
                {
                    string logDirectory = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.LazyString17());
                    System.IO.Directory.CreateDirectory(logDirectory);
                    string logPath = System.IO.Path.Combine(logDirectory, StringTable.LazyString18());
                    // WriteAllText overwrites the log, so it holds only the latest failure,
                    // stamped in UTC. IO and access errors while logging are swallowed so the
                    // dialog still appears; other exceptions would escape.
                    System.IO.File.WriteAllText(logPath, DateTime.UtcNow.ToString(StringTable.LazyString19()) + StringTable.LazyString20() +
                        message + Environment.NewLine + ex.Message);
                }
                catch (System.IO.IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                // Both the fixed message and the exception text go through Localizer.Translate
                // before display.
                System.Windows.Forms.MessageBox.Show(
                    Localizer.Translate(message) + Environment.NewLine + Localizer.Translate(ex.Message),
                    Localizer.Translate(StringTable.LazyString21()), System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Hand);
                return false;
            }
        }
    }
}
