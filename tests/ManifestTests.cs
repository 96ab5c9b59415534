using System;
using System.IO;
using System.Text.RegularExpressions;
using App.Text;
using Updater;
using Xunit;

namespace Tests
{
    public class ManifestTests
    {
        /// <summary>The window program's own build folder, where the build wrote manifest.json.</summary>
        private static string BuiltDirectory()
        {
            string here = Path.GetDirectoryName(typeof(ManifestVerifier).Assembly.Location);
            return here.Replace(Path.Combine("tests", "bin"), Path.Combine("Updater", "bin"));
        }

        [Fact]
        public void BuiltProgramPassesItsOwnCheck()
        {
            ManifestVerifier.VerifyManifest(BuiltDirectory());
        }

        [Theory]
        [InlineData("changed file")]
        [InlineData("wrong version")]
        [InlineData("oversized manifest")]
        public void RefusesABrokenInstallation(string fault)
        {
            string directory = Path.Combine(Path.GetTempPath(), "guadian-manifest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            foreach (string name in new[] { StringTable.LazyString3(), StringTable.LazyString8(), StringTable.LazyString9(), StringTable.LazyString10() })
            {
                File.Copy(Path.Combine(BuiltDirectory(), name), Path.Combine(directory, name));
            }
            ManifestVerifier.VerifyManifest(directory);

            string manifest = Path.Combine(directory, StringTable.LazyString3());
            if (fault == "changed file")
            {
                File.AppendAllText(Path.Combine(directory, StringTable.LazyString9()), " ");
            }
            else if (fault == "wrong version")
            {
                File.WriteAllText(manifest, Regex.Replace(File.ReadAllText(manifest),
                    "\"" + StringTable.LazyString6() + "\"\\s*:\\s*\"[^\"]*\"", "\"" + StringTable.LazyString6() + "\":\"0.9.0\""));
            }
            else
            {
                File.AppendAllText(manifest, new string(' ', 70000));
            }
            Assert.Throws<InvalidDataException>(() => ManifestVerifier.VerifyManifest(directory));
        }
    }
}
