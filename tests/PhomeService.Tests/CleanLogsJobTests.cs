/*
 * Checks that CleanLogsJob, given the log folder and a general age of 10 days, deletes files older
 * than their age in the folder and its subfolders and keeps newer ones. Files under the Elmah
 * subfolder follow ElmahLogFilesAgeInDays, set to 30, or the general age once that setting is
 * removed from the app configuration.
 */
using System;
using System.Configuration;
using System.IO;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Setting;
using Xunit;

namespace PhomeService.Tests
{
    [Collection("Service")]
    public class CleanLogsJobTests
    {
        /// <summary>
        /// Writes a small file and moves its last write time back by daysOld days, so 40 gives a
        /// file forty days old.
        /// </summary>
        private static string MakeFile(string folder, string name, int daysOld)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, "log");
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
            return path;
        }

        [Fact]
        public void DeletesOnlyFilesOlderThanTheAge()
        {
            string logDir = Settings.GetInstance().LogDir;
            string oldLog = MakeFile(logDir, "old.log", 40);
            string newLog = MakeFile(logDir, "new.log", 1);
            string oldSub = MakeFile(Path.Combine(logDir, "sub"), "old.log", 40);
            string oldElmah = MakeFile(Path.Combine(logDir, "Elmah"), "error.xml", 40);
            // younger than the Elmah logs' own age (30 days), older than the general one
            string newElmah = MakeFile(Path.Combine(logDir, "Elmah"), "recent.xml", 20);

            new CleanLogsJob(logDir, 10).Execute();

            Assert.False(File.Exists(oldLog));
            Assert.False(File.Exists(oldSub));
            Assert.False(File.Exists(oldElmah));
            Assert.True(File.Exists(newLog));
            Assert.True(File.Exists(newElmah));

            // without an age of their own the Elmah logs take the general one
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove("ElmahLogFilesAgeInDays");
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            try
            {
                string newerElmah = MakeFile(Path.Combine(logDir, "Elmah"), "newer.xml", 2);

                new CleanLogsJob(logDir, 10).Execute();

                // recent.xml, 20 days old, is now past the general 10 days and goes, while
                // newer.xml, 2 days old, stays.
                Assert.False(File.Exists(newElmah));
                Assert.True(File.Exists(newerElmah));
            }
            finally
            {
                config.AppSettings.Settings.Add("ElmahLogFilesAgeInDays", "30");
                config.Save();
                ConfigurationManager.RefreshSection("appSettings");
            }
        }
    }
}
