/*
 * Uploads every .zip file found directly in the PhoneHome folder under the reports directory, one
 * FileUploader call per file with the configured proxy string. Each file whose upload returns true
 * is deleted. A file whose upload fails stays in place for a later run. The job exits early
 * without uploading when the instance ID is empty or the folder is missing. Any exception is
 * logged and ends the run.
 */
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Jobs.JobBases;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using System;
using System.IO;
using Torritix.Services.PHome.SharedLibrary.Common;
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using Torritix.Services.Ph.Ome.Persistence;
using System.Globalization;
namespace Torritix.Services.PHome.Jobs
{
    [Serializable()]
    public class UploadAssetInventoryJob : ProcessExceuctionJobBase
    {
        private String jobName = "UploadAssetInventoryJob";
        private String jobDescription = "Upload all the Asset Inventory data collected from OME";

        private static Logger myLogger = Logger.GetInstance();

        private int DefaultTimeout = Settings.GetInstance().DiagnosticTimeout * minute;
  
        public UploadAssetInventoryJob()
        {
        }

        public override string GetName()
        {
            return jobName;
        }

        public override string GetDescription()
        {
            return jobDescription;          
        }

        /// <summary>
        /// Uploads every zipped inventory file found in the PhoneHome reports folder
        /// and deletes each file that was uploaded successfully.
        /// </summary>
        public override void Execute()
        {
            try
            {
                myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Start uploading asset inventory data...");

                 // Checked before any file system access, so an instance without an ID uploads
                 // nothing.
                 if (String.IsNullOrEmpty(Settings.GetInstance().ID))
                {
                    myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Exiting Asset Inventory collection as Instance ID is Null");
                    return;
                }


                DateTime dt = DateTime.Now;
                string day = dt.ToString("MMddyyyy", CultureInfo.GetCultureInfo("en-US"));

                string zipFileName = String.Format("OME_{0}_{1}", Settings.GetInstance().ID, day);
                // Joined by plain concatenation, not PathCombine, so ReportsDir must end with a
                // separator. For example, "C:\Reports\" gives "C:\Reports\PhoneHome", while
                // "C:\Reports" would give "C:\ReportsPhoneHome".
                string inventoryPath = Settings.GetInstance().ReportsDir + "PhoneHome";
                string zipFile = PathCombine(Settings.GetInstance().ReportsDir + "PhoneHome", zipFileName);

                // A missing folder is treated as nothing to upload and returns silently, without
                // the start-and-done log pair finishing.
                if (!Directory.Exists(inventoryPath))
                {
                    return;
                }

                // Only the top level is searched, so zip files in subfolders are ignored.
                string[] zipFiles = Directory.GetFiles(inventoryPath, "*.zip", SearchOption.TopDirectoryOnly);


                //uploadfile
                string proxyInfo = string.Empty;
                    // Build up proxy info string, to change HTTP POST process to modules if required

                    if (ApplicationSettings.UseProxySettings)
                    {
                        // Same three-field format as UpdateAssetInventoryJob: address:port, then
                        // user name and password, or "null" in place of each absent value.
                        proxyInfo = ApplicationSettings.ProxyServerAddress + ":" + ApplicationSettings.ProxyPortNumber;
                        if (ApplicationSettings.UseProxyAuthentication)
                        {
                            proxyInfo = proxyInfo + "," + ApplicationSettings.ProxyUserName + "," + ApplicationSettings.ProxyPassword.ConvertSecureStringToString();
                        }
                        else
                        {
                            proxyInfo = proxyInfo + ",null,null";
                        }
                    }
                    else
                    {
                        proxyInfo = "null,null,null";
                    }

                    foreach (string f1 in zipFiles)
                    {
                        // A new uploader is created for every file. Its timeout is
                        // DiagnosticTimeout times the minute factor, read from settings on each
                        // pass.
                        FileUploader fu = new FileUploader();

                        bool result = fu.UploadFile(f1, Settings.GetInstance().InstallDir, Settings.GetInstance().ReportsDir, Settings.GetInstance().DiagnosticTimeout * minute, proxyInfo);

                        // Only a true result deletes the file. If the upload throws, the loop
                        // stops and the remaining files are left for the next run, while files
                        // already uploaded have already been deleted.
                        if (result == true)
                        {
                            File.Delete(f1);
                        }
                }
                myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Done uploading asset inventory data...");
            }
            catch (Exception ex1)
            {
                myLogger.LogEvent(GetName(), LogLevel.ERROR, string.Format("Error uploading asset inventory to server: {0}", ex1.Message));
                myLogger.LogEvent(GetName(), LogLevel.DEBUG, ex1.StackTrace);
            }
        }

        public override bool IsAborted()
        {
            return false;
        }
    }
}
