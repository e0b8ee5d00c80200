using System;
using System.IO;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Setting;
using Xunit;

namespace PhomeService.Tests
{
    [Collection("Service")]
    public class CleanLogsJobTests
    {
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
            string newElmah = MakeFile(Path.Combine(logDir, "Elmah"), "recent.xml", 2);

            new CleanLogsJob(logDir, 30).Execute();

            Assert.False(File.Exists(oldLog));
            Assert.False(File.Exists(oldSub));
            Assert.False(File.Exists(oldElmah));
            Assert.True(File.Exists(newLog));
            Assert.True(File.Exists(newElmah));
        }
    }
}
