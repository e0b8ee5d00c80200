/*
 * Runs only when inventory collection is enabled in settings. It fetches all supported devices
 * from the plugin WCF service and writes them as a quoted CSV in the reports directory, named by
 * date and instance ID. It then uploads that file by running FileUploadClient.dll through
 * rundll32, and deletes the file afterwards whatever the outcome. ExportAssets writes the rows and
 * fills each IP address from persisted AssetOverview records. UploadAssets builds the argument
 * string, sets m_OutputDirectory and m_ErrorCode, and picks a rundll32 path. ExecuteUpload stores
 * the command's result in m_ErrorCode, which Execute then reads to decide whether to record
 * LastAssetInventory.
 */
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Jobs.JobBases;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using System;
using System.IO;
using System.Collections.Generic;
using Torritix.Services.PHome.SharedLibrary.Common;
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using Torritix.Services.Ph.Ome.Persistence;
using System.Globalization;

namespace Torritix.Services.PHome.Jobs
{
    [Serializable()]
    public class UpdateAssetInventoryJob : ProcessExceuctionJobBase
    {
        private String myName = "UpdateAssetInventoryJob";
        private String myDescription = "Updates the list of assets we are aware of";

        private static Logger myLogger = Logger.GetInstance();

        /// <summary>
        /// DiagnosticTimeout multiplied by the inherited minute factor. It is evaluated when the
        /// job object is constructed, so a later change to the setting does not reach an existing
        /// instance.
        /// </summary>
        private int DefaultTimeout = Settings.GetInstance().DiagnosticTimeout * minute;

        public UpdateAssetInventoryJob()
        {
        }

        public override string GetName()
        {
            return myName;
        }

        public override string GetDescription()
        {
            return myDescription;          
        }

        public override void Execute()
        {
            // When CollectInventory is false, Execute returns without logging or touching any
            // file.
            if (Settings.GetInstance().CollectInventory)
            {          
                myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Updating asset inventory from OME...");

                
                DateTime dt = DateTime.Now;
                // The fixed en-US culture keeps this as eight digits (two for month, two for day,
                // four for year) whatever the machine's locale.
                string day = dt.ToString("MMddyyyy", CultureInfo.GetCultureInfo("en-US"));

                // Two runs on the same day produce the same name. The previous file is removed by
                // the finally block, so they do not collide.
                string fileName = string.Format("PHONE_HOME_ASSET_{0}_{1}.csv", day, Settings.GetInstance().ID);
                string inventoryFile = ProcessExceuctionJobBase.PathCombine(Settings.GetInstance().ReportsDir, fileName);
              
                // Any exception from the service call, the export or the upload is logged and
                // swallowed, so the job itself completes normally.
                try
                {             
                    PhomePluginWCFService phomePluginWCFService = PhomePluginWCFService.Instance;
                    List<Device> assets = phomePluginWCFService.GetAllSupportedDevices();

                    // A null or empty device list skips both export and upload, and
                    // LastAssetInventory stays as it was.
                    if (assets != null && assets.Count > 0)
                    {
                        myLogger.LogEvent(GetName(), LogLevel.INFO, string.Format("Exporting {0} assets.", assets.Count));
                        myLogger.LogEvent(GetName(), LogLevel.INFO, string.Format("Exporting assets to temp file {0}", inventoryFile));
                        ExportAssets(assets, inventoryFile);
                        myLogger.LogEvent(GetName(), LogLevel.INFO, string.Format("Uploading file {0}", inventoryFile));
                        UploadAssets(inventoryFile);
                        // UploadAssets first sets the code to -1, so it is 0 only when a rundll32
                        // path was found and the command returned 0. For example, if neither
                        // rundll32 exists, the code stays -1 and the timestamp is not updated.
                        if (m_ErrorCode == 0)
                        {
                            // Stored using DateTime.ToString() with no format, so its text depends
                            // on the current culture.
                            Settings.GetInstance().LastAssetInventory = DateTime.Now.ToString();
                            myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Done updating asset inventory, LastAssetInventory set to " + Settings.GetInstance().LastAssetInventory + ".");
                        }
                    }
                    else
                    {
                        myLogger.LogEvent(GetName(), LogLevel.INFO, "No assets returned from OME.");
                    }
                }
                catch (Exception ex1)
                {
                    myLogger.LogEvent(GetName(), LogLevel.ERROR, string.Format("Error uploading asset inventory to server: {0}", ex1.Message));
                    myLogger.LogEvent(GetName(), LogLevel.DEBUG, ex1.StackTrace);
                }
                finally
                {
                    // Runs after success, failure and exception alike, so the CSV of asset data is
                    // removed after each attempt.
                    if (File.Exists(inventoryFile))
                    {
                        File.Delete(inventoryFile);
                        myLogger.LogEvent(GetName(), LogLevel.INFO, string.Format("Deleting file {0}", inventoryFile));
                    }
                }
            }
        }

        /// <summary>
        /// Generate the asset inventory to an inventory file matching the schema defined in the FileUploadService.
        /// </summary>
        /// <param name="filename">Inventory filename</param>
        private void ExportAssets(List<Device> assets, String filename)
        {
            // Read once per export. Each device looks up its IP by exact ServiceTag equality in
            // this list, and List.Find returns the first match. A device with no match gets an
            // empty IP column.
            List<AssetOverview> omes = PersistenceManager.GetInstance().Get<AssetOverview>();
            Settings settings = Settings.GetInstance();
            String phId = settings.ID;
            // The same RunDiagnostics flag, written as "1" or "0", appears in every row.
            String rdFlag = settings.RunDiagnostics ? "1" : "0";
            String reportsDir = settings.ReportsDir;

            // StreamWriter replaces any existing file of that name. The using block flushes and
            // closes the file before Execute hands it to the upload.
            using (StreamWriter sw = new StreamWriter(filename))
            {
                // The eight columns here must stay in the same order as the String.Format
                // placeholders in the row line below.
                String header =
                    "\"ParentSolutionID\",\"AssetID\",\"AssetName\",\"ProductModel\",\"IPAddress\",\"RunDiagnosticsFlag\",\"OSName\",\"LastModified\"";
                sw.WriteLine(header);
                
                foreach (Device asset in assets)
                {
                    String ip = "";
                    AssetOverview ome = omes.Find(test => test.ServiceTag == asset.ServiceTag);
                    if (ome != null)
                    {
                        ip = ome.IPAddress;
                    }
                    String serviceTag = asset.ServiceTag;
                    String modelName = asset.DeviceName;
                    String productModel = asset.Model;
                    String os = asset.OSName;
                    // Taken separately for each row. Because no culture is given, the "/" and ":"
                    // in the format are replaced by the current culture's date and time
                    // separators.
                    String dtStr = DateTime.Now.ToString("MM/dd/yyyy HH:mm");
                    // The header variable is reused to hold each data row. Fields follow the
                    // column order of the header written above.
                    header = String.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\",\"{6}\",\"{7}\"", phId, serviceTag,
                        modelName, productModel, ip, rdFlag, os, dtStr);
                    sw.WriteLine(header);
                }
            }
        }

        private void UploadAssets(String filename)
        {
            // The SysWOW64 copy is tried first. The System32 path is used only when that file does
            // not exist.
            String command32 = "C:\\Windows\\SysWOW64\\rundll32.exe";
            String command = "C:\\Windows\\System32\\rundll32.exe";

            String arguments = String.Format("\"{0}\",RunDllInterface {1},3",
                PathCombine(Settings.GetInstance().InstallDir, "FileUploadClient.dll"),
                filename);
            Settings settings = Settings.GetInstance();

            String proxyInfo;
              // The proxy part always has three comma-separated fields: address:port, user name
              // and password, with the literal "null" filling absent ones. Examples: a proxy
              // without authentication gives "host:8080,null,null", and no proxy gives
              // "null,null,null".
              if (ApplicationSettings.UseProxySettings)
              {
                  proxyInfo = ApplicationSettings.ProxyServerAddress + ":" + ApplicationSettings.ProxyPortNumber;
                  if (ApplicationSettings.UseProxyAuthentication)
                  {
                      proxyInfo = proxyInfo +"," + ApplicationSettings.ProxyUserName + "," + ApplicationSettings.ProxyPassword.ConvertSecureStringToString();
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
            
            arguments = arguments + "," + proxyInfo;
            
            // ExecuteUpload passes this to ExecuteCommand as the output directory, so it must be
            // set before either branch below runs.
            m_OutputDirectory = Settings.GetInstance().ReportsDir;
            // no upload has run yet
            m_ErrorCode = -1;
            // If neither path exists, no command runs, m_ErrorCode stays -1 and only an error is
            // logged.
            if (File.Exists(command32))
            {
                ExecuteUpload(command32, arguments, filename);
            }                
            else if (File.Exists(command))
            {
                ExecuteUpload(command, arguments, filename);
            }
            else
            {
                myLogger.LogEvent(GetName(), LogLevel.ERROR, "rundll32.exe is missing.  Cannot upload inventory");
            }
        }

        private void ExecuteUpload(String command, String arguments, String filename)
        {
            myLogger.LogEvent(GetName(), LogLevel.INFO, String.Format("Starting to upload File {0}", filename));
            // The command's result code is kept in the inherited field. Execute reads it after
            // UploadAssets returns to decide whether the inventory counts as done.
            m_ErrorCode = ExecuteCommand(command, arguments, m_OutputDirectory, DefaultTimeout, null);
        
            myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, String.Format("Command executed {0} .  Finished with error code {1}", command, m_ErrorCode));
            if (m_ErrorCode != 0)
            {
                String messageText = "";
                // Turns the command's result into a log message. Any value not listed in
                // UploadErrors falls through to "Unknown error".
                switch (m_ErrorCode)
                {
                    case (int)UploadErrors.SUCCESS:
                        messageText = "The function invocation was successfull";
                        break;
                    case (int)UploadErrors.UNKNOWN_ERROR:
                        messageText = "An unknown error occured.";
                        break;
                    case (int)UploadErrors.PARAM_MISSING:
                        messageText = "Parameter passed to the function or from RunDll32.exe is not valid.";
                        break;
                    case (int)UploadErrors.INVALID_FILE_SIZE:
                        messageText = "File size is greater than 4GB or there is a disk error while reading the content.";
                        break;
                    case (int)UploadErrors.INVALID_CERTIFICATE:
                        messageText = "SSL certificate is not valid";
                        break;
                    case (int)UploadErrors.TRANSFER_INCOMPETE:
                        messageText = "Not used";   // Not used
                        break;
                    case (int)UploadErrors.SERVER_ERROR:
                        messageText = "Server failure. Could be no route, proxy failure or an actual server error";
                        break;
                    case (int)UploadErrors.INVALID_FILE_PATH:
                        messageText = "File name /path is not valid";
                        break;
                    case (int)UploadErrors.OUT_OF_MEMORY:
                        messageText = "Not used";   // Not used
                        break;
                    case (int)UploadErrors.INIT_WINHTTP_FAILED:
                        messageText = "Intializing the module failed.";
                        break;
                    case (int)UploadErrors.PROXY_AUTH_NEEDED:
                        messageText = "Proxy server requires authentication. Aborting";
                        break;
                    case (int)UploadErrors.PROXY_AUTH_UNSUPPORTED:
                        messageText = "Unsupported proxy authentication is specified";
                        break;
                    case (int)UploadErrors.PROXY_AUTH_FAILED:
                        messageText = "Proxy authentication failed.";
                        break;
                    default:
                        messageText = "Unknown error";
                        break;
                }
                myLogger.LogEvent(GetName(), LogLevel.ERROR, String.Format("Inventory Upload failed with error code {0} due to: {1}", m_ErrorCode, messageText));
            }
            else
            {
                myLogger.LogEvent(GetName(), LogLevel.INFO, String.Format("Upload finished"));
            }
        }

        /// <summary>
        /// This job never reports itself aborted, so a run always goes through Execute to the end.
        /// </summary>
        public override bool IsAborted()
        {
            return false;
        }
    }
}
