/*
 * Uploads a configuration file and the previous day's log files from the log directory, copying
 * each under a tagged name and running an external upload DLL through rundll32. Execute first
 * uploads the configuration file and deletes it on success. If log uploading is enabled, it then
 * walks the log4net root appenders to find yesterday's date-rolled files, and finally uploads
 * yesterday's files whose names start with Auto. Each upload goes SendToUpload, then UploadFile,
 * then ExecuteUpload. The process exit code is stored in the inherited m_ErrorCode, which
 * UploadConfigurationFile reads right after its upload to decide whether to delete.
 */
using System;
using System.Configuration;
using System.IO;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Setting;
using Torritix.Services.PHome.Jobs.JobBases;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Torritix.Services.Ph.Ome.Persistence;
namespace Torritix.Services.PHome.Jobs
{
    /// <summary>
    /// This job uploads the log files created by the client plugin applications to ACM
    /// </summary>
    [Serializable]
    public class LogFileUploaderJob : ProcessExceuctionJobBase
    {
        private static Torritix.Services.PHome.Log.Logger myLogger = Torritix.Services.PHome.Log.Logger.GetInstance();

        string myName = "LogFileUploaderJob";
        string myDescription = "Uploads the client plugin applications log file into ACM";
        /// <summary>
        /// The upload timeout is the DiagnosticTimeout setting scaled by the inherited minute
        /// value. It is evaluated once when the job object is created, so an existing instance
        /// keeps the value it read then.
        /// </summary>
        int DefaultTimeout = Settings.GetInstance().DiagnosticTimeout * minute;
        /// <summary>
        /// Initializes a new instance of the <see cref="LogFileUploaderJob"/> class.
        /// </summary>
        public LogFileUploaderJob()
        {
        }
        /// <summary>
        /// Gets the name of the job
        /// </summary>
        /// <returns>name of the job</returns>
        public override string GetName()
        {
            return myName;
        }
        /// <summary>
        /// Gets the description of the job.
        /// </summary>
        /// <returns>description of the job</returns>
        public override string GetDescription()
        {
            return myDescription;
        }
        /// <summary>
        /// Executes the log file uploading process.
        /// </summary>
        public override void Execute()
        {
           
           
            // Without a client ID nothing is uploaded, neither the configuration file nor any log
            // files.
            if (String.IsNullOrEmpty(Torritix.Services.PHome.Setting.Settings.GetInstance().ID))
            {
                myLogger.LogEvent(GetName(), LogLevel.Info, "There is no Client ID.So stopping the log file upload");
                return;
            }

            // Runs before the RunUploadLogFileJob check below, so the configuration file is
            // uploaded even when log uploading is disabled.
            UploadConfigurationFile();

            myLogger.LogEvent(GetType().Name, LogLevel.Info, "Start : LogFileUploaderJob");
            #region Upload LogFile
            // When this flag is off, the appender section and the Auto file section are both
            // skipped.
            if (!Settings.GetInstance().RunUploadLogFileJob)
            {
                myLogger.LogEvent(GetName(), LogLevel.Info, "File Upload Job is disabled in registry. Hence not running. Please contact customer support for more information.");
                myLogger.LogEvent(GetType().Name, LogLevel.Info, "End : LogFileUploaderJob");
                return;
            }
            //Part - 1

            Settings settings = Settings.GetInstance();

            Hierarchy hierarchy = (Hierarchy)log4net.LogManager.GetRepository();

            // Returning here also skips the Auto log file section further down, not only the
            // appender loop.
            if (hierarchy == null || hierarchy.Root == null || hierarchy.Root.Appenders == null)
            {
                myLogger.LogEvent(GetType().Name, LogLevel.Info, "No Appenders defined in the Systems Log Configuration. No log files to upload. Returning back");
                myLogger.LogEvent(GetType().Name, LogLevel.Info, "End : LogFileUploaderJob");
                return;
            }
            myLogger.LogEvent(GetType().Name, LogLevel.Info, "Number of appenders configured in the system : " + hierarchy.Root.Appenders.Count);
            foreach (log4net.Appender.IAppender appender in hierarchy.Root.Appenders)
            {
                // Only rolling file appenders that roll by date are handled; other appenders are
                // passed over without a log line.
                if (appender is RollingFileAppender)
                {
                    RollingFileAppender appndr;
                    appndr = (RollingFileAppender)appender;
                    if (appndr.RollingStyle == RollingFileAppender.RollingMode.Date)
                    {
                        myLogger.LogEvent(GetType().Name, LogLevel.Debug, "Rolling file Appender with Date Conifigured. Details: ");
                        FileInfo fileNameInfo = new FileInfo(appndr.File);

                        //get date pattern
                        string rollinFileExtension = appndr.DatePattern;

                        //Get current DateTime
                        DateTime currentDate = DateTime.Now;

                        // Yesterday's date is formatted with the appender's own DatePattern and
                        // appended to the file name. For a file plugin.log with pattern .yyyyMMdd,
                        // the local file looked for is plugin.log followed by a dot and
                        // yesterday's date in that form.
                        DateTime olderDate = currentDate.AddDays(-1);
                        string rolloverDatetime = olderDate.ToString(rollinFileExtension);

                        string rollFileName = fileNameInfo.Name + rolloverDatetime;
                        myLogger.LogEvent(GetType().Name, LogLevel.Debug, "File Name: " + fileNameInfo.Name + "  - RollOver Date Format: " + rollinFileExtension);
                        // The upload name puts the date first: the formatted date, a dash, then
                        // the plain file name, such as the date string followed by -plugin.log.
                        string uploadedFileName = (rolloverDatetime + "-" + fileNameInfo.Name);
                        #region Generate Log Filename
                        // Only the appender file's name is kept; the rolled file is looked for in
                        // settings.LogDir, not in the directory configured on the appender.
                        string logFileNameToUpload = Path.Combine(settings.LogDir, rollFileName);
                        #endregion
                        myLogger.LogEvent(GetType().Name, LogLevel.Debug, "File being uploaded: " + logFileNameToUpload);


                        #region Part 2 Check Status

                        //Check if Log File exists.
                        if (!File.Exists(logFileNameToUpload))
                        {
                            myLogger.LogEvent(GetName(), LogLevel.Info, "Log File Not present. Nothing to upload for this appender.");
                            // A missing rolled file skips only this appender; the loop continues
                            // with the others.
                            continue;
                        }

                        #endregion
                        #region Part 3 Upload File
                        SendToUpload(uploadedFileName, logFileNameToUpload);
                        #endregion
                    }
                }
            }
            myLogger.LogEvent(GetType().Name, LogLevel.Info, "End : LogFileUploaderJob");
            #endregion

            myLogger.LogEvent(GetType().Name, LogLevel.Info, "Start : AutoUpdateLogFileUploaderJob");

            DirectoryInfo di = new DirectoryInfo(settings.LogDir);

            // Auto-update logs are matched by a fixed yyyyMMdd form of yesterday's date,
            // independent of any appender DatePattern. The pattern Auto*<date>* picks every file
            // in LogDir whose name starts with Auto and contains that date.
            DateTime dateBefore1Period = DateTime.Now.AddDays(-1);
            string dateFilter = dateBefore1Period.ToString("yyyyMMdd");

            string searchFilter = "Auto*" + dateFilter + "*";

            FileInfo[] autoLogFiles = di.GetFiles(searchFilter);
            // With no matching files the loop is skipped, and only the Start and End lines are
            // logged for this section.
            int autoLogFilesLength = autoLogFiles.Length;

            if (autoLogFilesLength > 0)
            {

                for (int iCount = 0; iCount < autoLogFilesLength; iCount++)
                {
                    string fileNameToCopy = Path.Combine(settings.LogDir, autoLogFiles[iCount].Name);
                    // The name is rearranged by fixed positions. The 15 characters starting at
                    // index 20 go to the front, then a dash, then the first 19 characters, then
                    // everything from index 35 on. The character at index 19 is dropped.
                    string dateTime = autoLogFiles[iCount].Name.Substring(20, 15);
                    string uploadFileName = dateTime + "-" + autoLogFiles[iCount].Name.Substring(0, 19) + autoLogFiles[iCount].Name.Substring(35); //remaining string after dateandtime removal
                    SendToUpload(uploadFileName, fileNameToCopy);
                }
            }
            myLogger.LogEvent(GetType().Name, LogLevel.Info, "End : AutoUpdateLogFileUploaderJob");

        }

        /// <summary>
        /// Uploads the file named by the ConfigurationFile app setting from LogDir, under a name
        /// made of yesterday's yyyyMMdd date, a dash and the configured name. A missing file only
        /// ends this step, and Execute carries on with the log files.
        /// </summary>
        private void UploadConfigurationFile()
        {
            myLogger.LogEvent(GetType().Name, LogLevel.Info, "Start : ConfigurationFileUploaderJob");

            Settings settings = Settings.GetInstance();
            string logDateFormat = "yyyyMMdd";
            //Get current DateTime
            DateTime currentDate = DateTime.Now;
            DateTime olderDate = currentDate.AddDays(-1);
            string rolloverDatetime = olderDate.ToString(logDateFormat);
            string fileNameInfo = ConfigurationManager.AppSettings["ConfigurationFile"];

            myLogger.LogEvent(GetType().Name, LogLevel.Debug, "File Name: " + fileNameInfo + "  Date: " + logDateFormat);
            string uploadedFileName = (rolloverDatetime + "-" + fileNameInfo);
            #region Generate Log Filename
            string logFileNameToUpload = Path.Combine(settings.LogDir, fileNameInfo);
            #endregion
            myLogger.LogEvent(GetType().Name, LogLevel.Debug, "File being uploaded: " + logFileNameToUpload);


            #region Part 2 Check Status

            //Check if Log File exists.
            if (!File.Exists(logFileNameToUpload))
            {
                myLogger.LogEvent(GetName(), LogLevel.Info, "Configuration File Not present. Nothing to upload returing back.");
                myLogger.LogEvent(GetType().Name, LogLevel.Info, "End : ConfigurationFileUploaderJob");
                return;
            }

            #endregion
            #region Part 3 Upload ConfigurationFile
            SendToUpload(uploadedFileName, logFileNameToUpload);
            try
            {
                // SendToUpload resets m_ErrorCode to -1, and it becomes 0 only when the upload
                // process exits with 0. A thrown copy error or a missing rundll32 therefore leaves
                // -1 and keeps the file.
                if (m_ErrorCode == 0)
                {
                    File.Delete(logFileNameToUpload);
                }
            }
            catch
            {
                // A failed delete is logged without the exception details and does not stop the
                // job.
                myLogger.LogEvent(GetType().Name, LogLevel.Info, string.Format("Deletion failed for {0} file", logFileNameToUpload));
            }
            #endregion
            myLogger.LogEvent(GetType().Name, LogLevel.Info, "End : ConfigurationFileUploaderJob");
        }

        #region PrivateFunctions
        //Upload file into ACM
        void SendToUpload(string uploadFileName, string logFileLocation)
        {
            // no upload has run yet
            m_ErrorCode = -1;
            try
            {
                Settings settings = Settings.GetInstance();
                string svcTag = settings.ID;
                string tempFile = "";

                string Version = settings.Version;
                // Dots in the version become underscores, so a version a.b.c gives a temporary
                // name like <ID>-va_b_c-<uploadFileName>.
                Version = Version.Replace(".", "_");

                // An ID made only of whitespace passes the empty check in Execute but lands here
                // in the UnReg branch.
                if (!string.IsNullOrWhiteSpace(svcTag))
                {
                    tempFile = Path.Combine(settings.LogDir, string.Format("{0}-v{1}-{2}", svcTag, Version, uploadFileName));
                }
                else
                {
                    tempFile = Path.Combine(settings.LogDir, string.Format("UnReg-v{0}-{1}", Version, uploadFileName));
                }
                // Overwrite is on, so a leftover temporary file with the same name is replaced
                // rather than causing an error.
                File.Copy(logFileLocation, tempFile, true);
                myLogger.LogEvent(GetName(), LogLevel.Info, string.Format("Uploading file: {0}", logFileLocation));

                UploadFile(tempFile);
                File.Delete(tempFile);
            }
            catch (Exception ex)
            {
                myLogger.LogEvent(GetName(), LogLevel.Error, string.Format("Error while uploading plugins {0} files: {1}", logFileLocation, ex.Message));
                myLogger.LogEvent(GetName(), LogLevel.Error, ex.StackTrace);
            }
        }
        /// <summary>
        /// Builds the rundll32 argument string for the RunDllInterface entry point of
        /// FileUploadClient.dll. It holds the quoted DLL path, then the file, the fixed value 3 and
        /// three proxy fields, all separated by commas.
        /// </summary>
        private void UploadFile(string filename)
        {
            string rundll32 = @"C:\Windows\SysWOW64\rundll32.exe";
            string rundll64 = @"C:\Windows\System32\rundll32.exe";

            string arguments = string.Format("\"{0}\",RunDllInterface {1},{2}", PathCombine(Settings.GetInstance().InstallDir, "FileUploadClient.dll"), filename, "3");

            //add uploadproxy settings
            Settings settings = Settings.GetInstance();
            string proxy;

            // The proxy part is always three comma-separated fields: address:port, user name and
            // password, with the literal null for each one not used. With no proxy it is
            // null,null,null.
            if (ApplicationSettings.UseProxySettings)
            {
                proxy = ApplicationSettings.ProxyServerAddress + ":" + ApplicationSettings.ProxyPortNumber;
                if (ApplicationSettings.UseProxyAuthentication)
                {
                    // The secure password is converted to a plain string so it can be placed in
                    // the argument list.
                    proxy = proxy + "," + ApplicationSettings.ProxyUserName + "," + ApplicationSettings.ProxyPassword.ConvertSecureStringToString();
                }
                else
                {
                    proxy = proxy + ",null,null";
                }
            }
            else
            {
                proxy = "null,null,null";
            }
            arguments = arguments + "," + proxy;
            // Set before ExecuteUpload, which passes it to ExecuteCommand as the process's output
            // directory.
            m_OutputDirectory = Settings.GetInstance().ReportsDir;
            //Executing the command as 32 Bit.
            if (File.Exists(rundll32))
            {
                // The SysWOW64 copy is tried first and System32 only as a fallback, so at most one
                // upload process runs per call.
                ExecuteUpload(rundll32, arguments, filename);
                return;
            }
            if (File.Exists(rundll64))
            {
                ExecuteUpload(rundll64, arguments, filename);
                return;
            }
            // When neither executable exists, no process runs and m_ErrorCode stays at the -1 set
            // by SendToUpload.
            myLogger.LogEvent(GetName(), LogLevel.Error, "rundll32.exe is missing.  Cannot upload plugin log files.");
        }

        /// <summary>
        /// Runs the command through the inherited ExecuteCommand with the configured timeout and
        /// stores its exit code in m_ErrorCode, which UploadConfigurationFile checks afterwards. A
        /// nonzero code is only turned into a log message and is not thrown.
        /// </summary>
        private void ExecuteUpload(string command, string arguments, string filename)
        {
            myLogger.LogEvent(GetName(), LogLevel.Info, string.Format("Starting to upload File {0}", filename));
            m_ErrorCode = ExecuteCommand(command, arguments, m_OutputDirectory, DefaultTimeout);
            myLogger.LogEvent(GetType().Name, LogLevel.Debug, string.Format("Command executed {0} .  Finished with error code {1}", command, m_ErrorCode));
            if (m_ErrorCode != 0)
            {
                string errMsg = "";
                // Codes 20 to 31 each get their own text, and any other nonzero code is logged as
                // Unknown error.
                switch (m_ErrorCode)
                {
                    case 20:
                        errMsg = "An unknown error occured.";
                        break;
                    case 21:
                        errMsg = "Parameter passed to the function or from RunDll32.exe is not valid.";
                        break;
                    case 22:
                        errMsg = "File size is greater than 4GB or there is a disk error while reading the content.";
                        break;
                    case 23:
                        errMsg = "SSL certificate is not valid";
                        break;
                    case 24:
                        errMsg = "Not used";
                        break;
                    case 25:
                        errMsg = "Server failure. Could be no route, proxy failure or an actual server error";
                        break;
                    case 26:
                        errMsg = "File name /path is not valid";
                        break;
                    case 27:
                        errMsg = "Not used";
                        break;
                    case 28:
                        errMsg = "Intializing the module failed.";
                        break;
                    case 29:
                        errMsg = "Proxy server requires authentication. Aborting";
                        break;
                    case 30:
                        errMsg = "Unsupported proxy authentication is specified";
                        break;
                    case 31:
                        errMsg = "Proxy authentication failed.";
                        break;
                    default:
                        errMsg = "Unknown error";
                        break;
                }
                myLogger.LogEvent(GetName(), LogLevel.Error, string.Format("Log File upload failed with error code {0} due to: {1}", m_ErrorCode, errMsg));
                return;
            }
            myLogger.LogEvent(GetName(), LogLevel.Info, "Log file uploaded successfully.");
        }

        //Abstract method implementation. This method is called to check for cancelling the job execution.
        /// <summary>
        /// Determines whether this job execution is aborted.
        /// </summary>
        /// <returns>bool</returns>
        public override bool IsAborted()
        {
            // Returns a constant false, so this job gives no abort signal.
            return false;
        }        
        #endregion
    }
}
