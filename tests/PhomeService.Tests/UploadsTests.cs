/*
 * Runs the three upload jobs and checks what lands in the uploads folder under the fixture's data
 * directory. That folder is filled by the upload client the fixture copied from the tools folder.
 * Each test also checks the local files: uploaded files are deleted, and files whose upload failed
 * or never ran are kept.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Setting;
using Xunit;

namespace PhomeService.Tests
{
    [Collection("Service")]
    public class UploadsTests
    {
        private readonly string myUploads;

        public UploadsTests(ServiceFixture fixture)
        {
            myUploads = Path.Combine(fixture.DataDir, "uploads");
        }

        [Fact]
        public void UpdateAssetInventoryJobUploadsTheDeviceCsvAndDeletesIt()
        {
            ServiceFixture.AddAsset("CSV0001", "PowerEdge R720", "Windows Server 2019", "WINDOWS", "Server", "DSET", "10.6.0.1");
            // The name is built from today's date as MMddyyyy in the en-US culture and the
            // installation ID.
            string name = string.Format("PHONE_HOME_ASSET_{0}_{1}.csv", DateTime.Now.ToString("MMddyyyy", CultureInfo.GetCultureInfo("en-US")), Settings.GetInstance().ID);
            // Cleared beforehand, so the last assertion shows that the job stored a new value.
            Settings.GetInstance().LastAssetInventory = "";

            new UpdateAssetInventoryJob().Execute();

            string[] lines = File.ReadAllLines(Path.Combine(myUploads, name));
            Assert.Equal("\"ParentSolutionID\",\"AssetID\",\"AssetName\",\"ProductModel\",\"IPAddress\",\"RunDiagnosticsFlag\",\"OSName\",\"LastModified\"", lines[0]);
            // The row part matched runs from AssetID to OSName: the address appears as AssetName
            // and again as IPAddress, and RunDiagnosticsFlag is "1"; ParentSolutionID and
            // LastModified are left out.
            Assert.Contains(lines, l => l.Contains("\"CSV0001\",\"10.6.0.1\",\"PowerEdge R720\",\"10.6.0.1\",\"1\",\"Windows Server 2019\""));
            // The CSV in the reports folder is expected to be gone after the upload.
            Assert.False(File.Exists(Settings.GetInstance().ReportsDir + name));
            Assert.False(string.IsNullOrEmpty(Settings.GetInstance().LastAssetInventory));
        }

        [Fact]
        public void UploadAssetInventoryJobUploadsAndDeletesZipsAndKeepsAFailedOne()
        {
            string folder = Settings.GetInstance().ReportsDir + "PhoneHome";
            string good = Path.Combine(folder, "OME_UPLOAD_TEST.zip");
            // The comma makes this upload fail, so a single run shows both outcomes.
            string bad = Path.Combine(folder, "OME_UPLOAD,TEST.zip");
            File.WriteAllText(good, "zip");
            File.WriteAllText(bad, "zip");

            new UploadAssetInventoryJob().Execute();

            Assert.True(File.Exists(Path.Combine(myUploads, "OME_UPLOAD_TEST.zip")));
            Assert.False(File.Exists(good));
            // the upload client reads a comma as the end of the file name: that upload fails and the zip stays
            Assert.True(File.Exists(bad));
            // Deleted by the test itself, because the job keeps the failed zip.
            File.Delete(bad);
        }

        [Fact]
        public void LogFileUploaderJobUploadsYesterdaysLogAndTheConfigurationFile()
        {
            Settings settings = Settings.GetInstance();
            string yesterday = DateTime.Now.AddDays(-1).ToString("yyyyMMdd");
            // ID, "-v", the version with dots replaced by underscores, then "-", e.g. version
            // 2.1.0 gives <ID>-v2_1_0-.
            string prefix = settings.ID + "-v" + settings.Version.Replace(".", "_") + "-";
            File.WriteAllText(Path.Combine(settings.LogDir, "PHomeService.log." + yesterday), "yesterday's log");
            string configuration = Path.Combine(settings.LogDir, "PHomeConfiguration.xml");
            File.WriteAllText(configuration, "<configuration/>");

            new LogFileUploaderJob().Execute();

            // The date moves in front of the name: PHomeService.log.<yyyyMMdd> is uploaded as
            // <prefix>.<yyyyMMdd>-PHomeService.log, with a dot after the prefix.
            Assert.Equal("yesterday's log", File.ReadAllText(Path.Combine(myUploads, prefix + "." + yesterday + "-PHomeService.log")));
            // The configuration is named prefix and date with no dot, and it is deleted locally
            // after its upload.
            Assert.True(File.Exists(Path.Combine(myUploads, prefix + yesterday + "-PHomeConfiguration.xml")));
            Assert.False(File.Exists(configuration));

            File.WriteAllText(configuration, "<configuration/>");
            string id = settings.ID;
            // With an empty ID the configuration file is expected to stay; the ID is restored in
            // finally for the other tests sharing Settings.
            settings.SetValue("ID", "");
            try
            {
                new LogFileUploaderJob().Execute();
            }
            finally
            {
                settings.SetValue("ID", id);
            }
            Assert.True(File.Exists(configuration));

            // an upload that never ran keeps the configuration file
            string client = Path.Combine(Path.GetDirectoryName(myUploads), @"C:\Windows\System32\rundll32.exe");
            // With the client moved away the upload cannot run at all; it is moved back in
            // finally.
            File.Move(client, client + ".away");
            try
            {
                new LogFileUploaderJob().Execute();
            }
            finally
            {
                File.Move(client + ".away", client);
            }
            Assert.True(File.Exists(configuration));

            // without yesterday's log the auto-update logs still go up
            File.Delete(Path.Combine(settings.LogDir, "PHomeService.log." + yesterday));
            File.WriteAllText(Path.Combine(settings.LogDir, "AutoUpdateLogFile01_" + yesterday + "_101010.log"), "auto-update log");

            new LogFileUploaderJob().Execute();

            // AutoUpdateLogFile01_<date>_101010.log is uploaded as
            // <prefix><date>_101010-AutoUpdateLogFile01.log, the part after the first underscore
            // moving to the front.
            Assert.Equal("auto-update log", File.ReadAllText(Path.Combine(myUploads, prefix + yesterday + "_101010-AutoUpdateLogFile01.log")));
        }
    }
}
