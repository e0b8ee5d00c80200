/*
 * Deletes files older than a set age from a log folder tree, then applies a separately configured
 * age to an Elmah subfolder. Execute runs the general pass first and the Elmah pass second. The
 * recursive worker skips the Elmah folder in every pass, so files there are judged only by the
 * Elmah age. Errors such as a missing folder are not caught here and propagate out of Execute; if
 * the first pass throws, the Elmah pass does not run.
 */
using System;

using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Scheduler;
using System.IO;


namespace Torritix.Services.PHome.Jobs
{
    [Serializable]
    public class CleanLogsJob : ISchedulerJob
    {
        private double m_DaysOld;
        private string m_Path;
        private string m_Name = "CleanLogsJob";
        private string m_Description = "Cleans the Logs periodically.";

        public CleanLogsJob(string path, double daysOld)
        {
            m_Path = path;
            m_DaysOld = daysOld;
        }

        public string GetName()
        {
            return m_Name;
        }

        public string GetDescription()
        {
            return m_Description;
        }

        public void Execute()
        {
            deleteOldFiles(m_Path, m_DaysOld);
            deleteOldElmahFiles();
        }

        public bool IsAborted()
        {
            return false;
        }

        private void deleteOldFiles(string path, double daysOld)
        {
            Logger.GetInstance().LogEvent(typeof(CleanLogsJob), LogLevel.INFO, "Deleting logs older than " + daysOld + " days from " + path);
            // The cutoff is now minus the age. With daysOld 30, a file last written 31 days ago is
            // deleted and one written 29 days ago is kept.
            double numOfFilesDeleted = deleteOldFiles(path, DateTime.Now.AddDays(-daysOld));

            Logger.GetInstance().LogEvent(typeof(CleanLogsJob), LogLevel.INFO, numOfFilesDeleted + " Logs older than " + daysOld + " days from " + path + " were deleted");
        }

        private void deleteOldElmahFiles()
        {
            // Falls back to the general age when ElmahLogFilesAgeInDays is absent. The folder
            // setting is appended to m_Path without a separator, so one of the two must supply it.
            double elmahLogFilesDaysOld = Convert.ToDouble(System.Configuration.ConfigurationManager.AppSettings["ElmahLogFilesAgeInDays"] ?? m_DaysOld.ToString());
            string pathToElmah = m_Path + System.Configuration.ConfigurationManager.AppSettings["ElmahLogFolder"];
            Logger.GetInstance().LogEvent(typeof(CleanLogsJob), LogLevel.INFO, "Deleting Elmah logs older than " + elmahLogFilesDaysOld + " days from " + pathToElmah);
            double numOfFilesDeleted = deleteOldFiles(pathToElmah, DateTime.Now.AddDays(-elmahLogFilesDaysOld));

            Logger.GetInstance().LogEvent(typeof(CleanLogsJob), LogLevel.INFO, numOfFilesDeleted + " Elmah Logs older than " + elmahLogFilesDaysOld + " days from " + pathToElmah + " were deleted");
        }

        private double deleteOldFiles(string path, DateTime olderThanDate)
        {
            double numOfFilesDeleted = 0;

            DirectoryInfo di = new DirectoryInfo(path);
            FileInfo[] files = di.GetFiles();
            foreach (FileInfo file in files)
            {
                if (file.LastWriteTime < olderThanDate)
                {
                    Logger.GetInstance().LogEvent(typeof(CleanLogsJob), LogLevel.INFO, "Deleting log:" + file.FullName);
                    // Cleared first because FileInfo.Delete throws on read-only files.
                    file.IsReadOnly = false;
                    file.Delete();
                    numOfFilesDeleted++;
                }
            }

            // Recurses into every subfolder except the Elmah folder. The configured path is
            // normalised and its trailing separator trimmed so it compares equal to
            // DirectoryInfo.FullName. Only files are removed; folders are never deleted.
            DirectoryInfo[] subDirs = di.GetDirectories();
            foreach (DirectoryInfo dirInfo in subDirs)
            {
                // the Elmah logs keep their own age
                if (dirInfo.FullName == Path.GetFullPath(m_Path + System.Configuration.ConfigurationManager.AppSettings["ElmahLogFolder"]).TrimEnd(Path.DirectorySeparatorChar))
                {
                    continue;
                }
                numOfFilesDeleted += deleteOldFiles(dirInfo.FullName, olderThanDate);
            }

            return numOfFilesDeleted;
        }
    }
}
