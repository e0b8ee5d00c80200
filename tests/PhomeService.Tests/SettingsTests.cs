/*
 * Checks the Settings singleton against its file in the working directory. A value that is set is
 * written through at once, and folder settings resolve to absolute paths with a trailing slash.
 * PHomeEncryption round-trips a string, using a key file that only its owner may read and write.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Torritix.Services.PHome.Setting;
using Xunit;

namespace PhomeService.Tests
{
    [Collection("Service")]
    public class SettingsTests
    {
        [Fact]
        public void ValueSetIsWrittenToSettingsFile()
        {
            Settings.GetInstance().LastAlertID = 4711;

            // Reads the file right after the setter, so the test fails if the value is only kept
            // in memory.
            XElement stored = XDocument.Load(Path.Combine(Directory.GetCurrentDirectory(), Settings.FileName)).Root.Elements("setting")
                .Single(s => (string)s.Attribute("key") == "LastAlertID");
            Assert.Equal("4711", (string)stored.Attribute("value"));
        }

        [Fact]
        public void FolderSettingIsAbsoluteInDataDirectory()
        {
            string reports = Settings.GetInstance().ReportsDir;

            // The trailing "/" is part of the expected value, which lets callers append names by
            // plain concatenation.
            Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), "reports") + "/", reports);
        }

        [Fact]
        public void DecryptReturnsWhatWasEncrypted()
        {
            // Encrypts through an instance made with an explicit null second argument; the
            // one-argument instance below must decrypt it, so both have to reach the same key.
            PHomeEncryption encryption = PHomeEncryption.getInstance(Settings.DATA01, null);

            string cipher = encryption.GetEncryptedString("S3cret!");

            Assert.NotEqual("S3cret!", cipher);
            Assert.Equal("S3cret!", PHomeEncryption.getInstance(Settings.DATA01).GetDecryptedString(cipher));
            // the key is the installation's own, kept from other users
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(PHomeEncryption.KeyFile));
        }
    }
}
