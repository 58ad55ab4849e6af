/*
 * Checks the helper classes without printing. IniFile is tested through file and stream round
 * trips, merging, key order and removal, and patient numbers through a reversible encryption.
 * Further checks cover path formatting, file size text, the start marker of a file, the size
 * tolerance test, embedded resources and a string hash.
 */
using System.Collections.Generic;
using System.IO;
using DBExtensions;
using Xunit;

namespace SignatureMessageServer.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void IniFileSavesLoadsAndMerges()
        {
            string file = Path.GetTempFileName();
            Ini.IniFile ini = new Ini.IniFile();
            ini.WriteString("EMAIL", "SmtpServer", "mail.praxis");
            ini.WriteInteger("EMAIL", "SmtpPort", 587);
            ini.WriteBool("EMAIL", "SmtpSSL", true);
            ini.WriteString("email", "smtpserver", "127.0.0.1");   // Abschnitte und Schlüssel ohne Groß-/Kleinschreibung
            Assert.True(ini.SaveToFile(file));

            Ini.IniFile loaded = new Ini.IniFile(file);
            // The lower-case write replaced the earlier value instead of adding a second key,
            // since SmtpServer appears only once in the key list below.
            Assert.Equal("127.0.0.1", loaded.ReadString("EMAIL", "SmtpServer", ""));
            Assert.Equal(587, loaded.ReadInteger("EMAIL", "SmtpPort", 25));
            Assert.True(loaded.ReadBool("EMAIL", "SmtpSSL", false));
            Assert.Equal(25, loaded.ReadInteger("EMAIL", "SmtpServer", 25));    // keine Zahl: Vorgabe
            Assert.Equal("fehlt", loaded.ReadString("Drucker", "Duplex", "fehlt"));
            Assert.Equal("fehlt", loaded.ReadString("EMAIL", "SmtpUser", "fehlt"));   // Abschnitt da, Schlüssel nicht
            Assert.False(new Ini.IniFile().LoadFromFile(file + ".fehlt"));

            // The same stream variable is passed by ref to both the save and the load, and is not
            // rewound between them.
            Stream stream = new MemoryStream();
            Assert.True(loaded.SaveToStream(ref stream));
            Ini.IniFile fromStream = new Ini.IniFile();
            Assert.True(fromStream.LoadFromStream(ref stream));
            Assert.Equal(loaded.Text, fromStream.Text);

            // When the flag is false, existing keys keep their values (SmtpPort stays 587), while
            // new keys and sections are added.
            fromStream.Append("[EMAIL]\nSmtpPort=25\nFromName=Praxis\n[Drucker]\nDuplex=1", false);
            Assert.Equal(587, fromStream.ReadInteger("EMAIL", "SmtpPort", 0));
            Assert.Equal("Praxis", fromStream.ReadString("EMAIL", "FromName", ""));
            // When the flag is true, the appended value overwrites the existing one.
            fromStream.Append("[EMAIL]\nSmtpPort=25", true);
            Assert.Equal(25, fromStream.ReadInteger("EMAIL", "SmtpPort", 0));
            Assert.Equal(new[] { "EMAIL", "Drucker" }, fromStream.GetSections());

            List<string> keys = new List<string>();
            Assert.True(fromStream.ReadKeys("EMAIL", ref keys));
            // Keys are listed in insertion order, with appended keys after the original ones.
            Assert.Equal(new[] { "SmtpServer", "SmtpPort", "SmtpSSL", "FromName" }, keys);
            Assert.True(fromStream.RemoveKey("EMAIL", "FromName"));
            Assert.False(fromStream.KeyExists("EMAIL", "FromName"));
            Assert.True(fromStream.EraseSection("Drucker"));
            Assert.False(fromStream.SectionExists("Drucker"));
        }

        [Fact]
        public void PatientNumbersAreEncryptedReversibly()
        {
            long code = Code.EncryptPatientNumber(4711);
            Assert.NotEqual(4711L, code);
            // Neighbouring numbers encrypt to different codes.
            Assert.NotEqual(code, Code.EncryptPatientNumber(4712));
            Assert.Equal(4711, Code.DecryptPatientNumber(code));
        }

        [Fact]
        public void PathAndResourceHelpers()
        {
            // Surrounding spaces are trimmed and '/' is appended for a Unix path.
            Assert.Equal("/tmp/export/", PathUtils.AppendTrailingSeparator(" /tmp/export "));
            // For a path with backslashes, the separator added is '\'.
            Assert.Equal(@"C:\Export\", PathUtils.AppendTrailingSeparator(@"C:\Export"));
            // A trailing separator counts as ending the last part, so the result is the parent
            // folder.
            Assert.Equal(@"C:\Praxis\", PathUtils.GetDirectoryPart(@"C:\Praxis\Formulare\"));
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[1536]);
            // 1536 bytes divided by 1024 gives 1.5. string.Format applies the current culture's
            // decimal separator, as the helper is expected to.
            Assert.Equal(string.Format("{0:0.##} Kb", 1.5), PathUtils.FormatFileSize(file));

            File.WriteAllText(file, @"{\rtf1\ansi Befund}");
            Assert.True(ResourceHelpers.FileStartsWithMarker(file));
            File.WriteAllText(file, "Befund");
            Assert.False(ResourceHelpers.FileStartsWithMarker(file));

            Assert.True(ResourceHelpers.IsWithinTolerance(827, 1169, 826, 1170, false));
            Assert.True(ResourceHelpers.IsWithinTolerance(1169, 827, 826, 1170, true));
            // The same pair in swapped order passes only when the last argument is true.
            Assert.False(ResourceHelpers.IsWithinTolerance(1169, 827, 826, 1170, false));

            Assert.Equal(System.Drawing.Imaging.PixelFormat.Format32bppArgb, ResourceHelpers.LoadBitmapResource("TXRLogo").PixelFormat);
            using (FormWatcher watcher = new FormWatcher())
            {
                Assert.Null(ResourceHelpers.ReadEmbeddedBytes("SignatureMessageServer.Fehlt.png"));
                // The missing resource returns null and raises exactly one message, which the
                // watcher records.
                Assert.Single(watcher.Messages);
            }

            // The expected value is fixed, so any change to the hash algorithm makes this
            // assertion fail.
            Assert.Equal(0xE40C292Cu, HashUtility.Fnv1aHash("a"));
            // A null input hashes to 0 instead of throwing.
            Assert.Equal(0u, HashUtility.Fnv1aHash(null));
        }
    }
}
