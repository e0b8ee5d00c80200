/*
 * Runs one remote diagnostic collection (DSET or LASSO) for a service tag as a queued job, and
 * reports each stage to the persisted asset status and, unless the case id is the diagnostics-only
 * sentinel, to the linked case. Execute queues the job on the diagnostic thread pool, and
 * QueuedExecution does the work in a fixed order: mark the asset started, resolve credentials
 * (which may rewrite OS name, model, tool and IP), derive the output file and working directory,
 * run ExecuteDiagnostic, then ProcessDiagnosticResults. ExecuteDiagnostic builds the command line
 * through GetCommand, GetArguments and GetOptionalArgs, hands passwords to the process separately,
 * and leaves the exit code in the inherited m_ErrorCode, which later steps read. A DSET exit code
 * of 20 starts a separate rundll32 upload whose exit code replaces it. An exception anywhere in
 * the sequence becomes a "didn't run" case update carrying whatever error code was set before the
 * throw.
 */
#region Namespace Inclusions
using System;
using System.IO;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Setting;
using System.Collections.Generic;
using Torritix.Services.Ph.Ome.DeviceFiltering;
using Torritix.Services.PHome.ETorritixAPIManager;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using Torritix.Services.Ph.Ome.WebCaseGenerationETorritix;
using System.Net.NetworkInformation;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.Jobs.JobBases;
using System.Text;
using PhoneHomeCapability.DataContracts;

#endregion
namespace Torritix.Services.PHome.Jobs
{    
    /// <summary>
    /// Serializable job holding everything needed for one diagnostic run; tool, model, OS name and
    /// IP are set at construction but can still be rewritten by the credential lookup before the
    /// run.
    /// </summary>
    [Serializable]
    public class RunDiagnosticsJob : ProcessExceuctionJobBase
    {
        /// <summary>
        /// One logger instance shared by every job of this type.
        /// </summary>
        private static Logger myLogger = Logger.GetInstance();
        /// <summary>
        /// Sentinel case id: when myCaseId equals this text, every case update below is skipped and
        /// only local asset status is written; callers get it through DiagnosticsOnlyText.
        /// </summary>
        private const string ourDiagnosticsOnlyText = "NoCaseDiagnosticsOnly";
        /// <summary>
        /// Upper bound on report text sent with a failed case update; longer text is cut to its
        /// first 2000 characters.
        /// </summary>
        private const int maxMessageLength = 2000;
        /// <summary>
        /// Device model name that the constructor maps to the model "Switch".
        /// </summary>
        private const string SWITCH_DEVICE_MODEL = "TorritixNetworking";
        /// <summary>
        /// The model constants from here on are matched against myModel in GetArguments by
        /// case-insensitive substring, so a model string that merely contains one of them counts as
        /// that model.
        /// </summary>
        private const string EQUALLOGIC_DEVICE_MODEL = "EqualLogic";
        private const string NASAPPLIANCE_DEVICE_MODEL = "NASAppliance";
        /// <summary>
        /// Folder name appended to ReportsDir by plain concatenation to form the DSET working and
        /// report directory.
        /// </summary>
        private const string DSET_REPORT_PATH = "Dset";
        private const string CMC_DEVICE_MODEL = "PowerEdge M1000e";
        private const string PLASMA_DEVICE_MODEL = "PowerEdge VRTX";
        private const string FX2_DEVICE_MODEL = "PowerEdge FX2";
        private const string COMPELLENT_DEVICE_MODEL = "Scv2000";
        /// <summary>
        /// Model used for diagnostic definition lookups; it may become "Switch" in the constructor
        /// and is passed by reference to GetDeviceCredentials and GetPasswordsforInputStream, which
        /// may rewrite it.
        /// </summary>
        private string myModel;
       
        private string myCaseId;
        private string myIP;
        private string myOSName;
        private string myOSRevision;
        /// <summary>
        /// Process timeout for both the diagnostic run and the upload: the configured
        /// DiagnosticTimeout multiplied by the inherited minute unit, fixed when the job is
        /// created.
        /// </summary>
        private int DefaultTimeout = Settings.GetInstance().DiagnosticTimeout * minute;
        /// <summary>
        /// Service tag part before the first dash, set only for tags longer than seven characters;
        /// when set, it replaces myServiceTag in every case update.
        /// </summary>
        private string aquaServiceTag;
        /// <summary>
        /// Tool to run; it is passed by reference to GetDeviceCredentials, so it may change after
        /// construction, and the later steps switch on it.
        /// </summary>
        private DiagnosticTool myTool;
     
        /// <summary>
        /// Job name reported by GetName; the constructor keeps this default unless a non-empty
        /// jobName is passed.
        /// </summary>
        private string myName = "RunDiagnosticsJob";
        private string myDescription = "Remotely runs diagnostics for a service tag.";
        /// <summary>
        /// Launcher names joined to the configured DSET bin and LASSO install directories by
        /// GetCommand.
        /// </summary>
        private string DSETCommand = "TorritixSystemInfo.exe";
        private string LASSOCmd = "Lasso.cmd";

        /// <summary>
        /// Stores the job inputs and derives two values: the dash-trimmed tag in aquaServiceTag
        /// and, for switches, the model "Switch".
        /// </summary>
        public RunDiagnosticsJob(string serviceTag, string caseId, string model, string ip, DiagnosticTool tool,
            string osName, string osRevision, string jobName = "")
        {
            myServiceTag = serviceTag;
            myCaseId = caseId;
            myModel = model;
            myIP = ip;
            myTool = tool;
            myOSName = osName;
            myOSRevision = osRevision;
            myName = string.IsNullOrEmpty(jobName) ? myName : jobName;

            // Example: "ABC1234-01" has ten characters and splits to "ABC1234". A tag of seven
            // characters or fewer leaves aquaServiceTag null. A long tag with no dash keeps the
            // whole tag as element zero.
            if (!string.IsNullOrEmpty(myServiceTag) && myServiceTag.Length > 7)
            {
                char[] delimiter = new char[] { '-' };
                string[] aquaTags = myServiceTag.Split(delimiter);
                aquaServiceTag = aquaTags[0];
            }

            // The persisted asset is read so its device model name can override the model passed
            // in; the lookup uses the serviceTag argument, not the trimmed tag.
            Torritix.Services.Ph.Ome.Persistence.PersistenceManager manager = Torritix.Services.Ph.Ome.Persistence.PersistenceManager.GetInstance();
            Torritix.Services.PHome.Objects.Persistable.Asset asset = manager.GetAssetForServiceTag(serviceTag);

            // An exact case-insensitive match against SWITCH_DEVICE_MODEL replaces the model, so
            // later GetDiagnosticForModel lookups see "Switch" instead of the caller's model.
            if (string.Equals(SWITCH_DEVICE_MODEL,asset.DeviceModel.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                myModel = "Switch";
            }

        }
        public override string GetName()
        {
            return myName;
        }
        public override string GetDescription()
        {
            return myDescription;
        }
        /// <summary>
        /// Queues the job on the diagnostic thread pool for the selected tool in the automatic
        /// queue, instead of running it on the calling thread.
        /// </summary>
        public override void Execute()
        {
            PhomePluginWindowsService.DiagnosticThreadPoolManager.Instance.ExecuteTask(this, myTool, PendingQueue.AUTO_QUEUE);
        }
        /// <summary>
        /// Runs the whole diagnostic and returns null on every path; success or failure is recorded
        /// only through asset status, case updates and logs.
        /// </summary>
        public override object QueuedExecution(object state)
        {
            myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Running diagnostics for service tag " + myServiceTag);
            Settings settings = Settings.GetInstance();
            Torritix.Services.Ph.Ome.Persistence.PersistenceManager manager = Torritix.Services.Ph.Ome.Persistence.PersistenceManager.GetInstance();

            IList<Torritix.Services.PHome.Objects.Persistable.AssetOverview> _assetOverviews = manager.Get<Torritix.Services.PHome.Objects.Persistable.AssetOverview>();
            // The asset overview drives every status write below; when none exists for the tag,
            // the started report and the post-run reports are skipped.
            Torritix.Services.PHome.Objects.Persistable.AssetOverview asset = manager.GetAssetOverviewForServiceTag(myServiceTag);
            //First thing to do is update everything to say we are running diagnostics.
            if (asset != null)
            {
                DiagnosticsStartedForAsset(asset, myTool);
            }

            //Get the user credentials.

            try
            {
                // Credential lookup may rewrite OS name, model, tool and IP through the ref
                // arguments, so the output name and working directory must be derived after it,
                // from the possibly changed tool and IP.
                DeviceCredentials deviceCredentials = PhomePluginWindowsService.DiagnosticHelper.diagnosticHelper.GetDeviceCredentials(asset, ref myOSName, ref myModel, ref myTool, ref myIP);
                m_OutputFile = GetOutputFileName(myTool, myIP, myServiceTag);
                m_OutputDirectory = GetWorkingDirectory(myTool);

                // ExecuteDiagnostic must come before ProcessDiagnosticResults. It sets
                // m_ErrorCode, and for LASSO it rewrites m_OutputDirectory and appends .zip to
                // m_OutputFile; the result step reads all of these.
                ExecuteDiagnostic(asset, deviceCredentials);

                ProcessDiagnosticResults(asset);
            }
            catch (Exception exception)
            {
                // Exceptions from credential lookup, argument building or the run end here.
                // m_ErrorCode keeps whatever was set before the throw, such as 5 or 199 from
                // GetArguments, and that code goes into the failure report.
                myLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Diagnostics failed during execution", exception);
                DiagnosticsFailedDuringExecutionForAsset(asset, myTool, exception.Message);
                return null;
            }

            myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Done running diagnostics for service tag " + myServiceTag);

            return null;
        }

        /// <summary>
        /// Chooses between the upload-success report and the failure report from m_ErrorCode; on
        /// failure it works out which report text and output file to attach.
        /// </summary>
        private void ProcessDiagnosticResults(Torritix.Services.PHome.Objects.Persistable.AssetOverview asset)
        {
            // Exit code 0 is success for either tool; for LASSO, the inherited
            // HandleLassoWarningCodes may also accept a non-zero code. Success without an asset
            // overview only logs.
            if (m_ErrorCode == 0
                || (myTool == DiagnosticTool.LASSO && HandleLassoWarningCodes(m_ErrorCode)))
            {
                myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, "Error Code:\n" + m_ErrorCode);
                myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, "STD Output of Execution:\n" + m_OutputBuffer.ToString());
                myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, "STD Error of Execution:\n" + m_ErrorBuffer.ToString());
                if (asset != null)
                {
                    DiagnosticsUploadedForAsset(asset, myTool, m_OutputFile);
                    return;
                }
            }
            else
            {
                myLogger.LogEvent(GetType().Name, LogLevel.WARN, "Error Code:\n" + m_ErrorCode);
                myLogger.LogEvent(GetType().Name, LogLevel.WARN, "STD Output of Execution:\n" + m_OutputBuffer);
                myLogger.LogEvent(GetType().Name, LogLevel.WARN, "STD Error of Execution:\n" + m_ErrorBuffer);

                if (asset != null)
                {
                    string reportRequest = string.Empty;
                    string fileName = string.Empty;
                    switch (myTool)
                    {
                        // DSET failure: the text carries the exit code and both output streams,
                        // and the report path is passed on only if the file exists, otherwise an
                        // empty name.
                        case DiagnosticTool.DSET:
                            reportRequest = string.Format("Error Code: {0}, STDOUT {1}, STDERR {2}", m_ErrorCode, m_OutputBuffer, m_ErrorBuffer);
                            // HtmlDecode turns entity-encoded characters in the combined path back
                            // into plain characters before the existence check.
                            fileName = System.Net.WebUtility.HtmlDecode(Path.Combine(m_OutputDirectory, m_OutputFile));
                            if (!File.Exists(fileName))
                            {
                                fileName = string.Empty;
                            }
                            break;
                        case DiagnosticTool.LASSO:
                            fileName = System.Net.WebUtility.HtmlDecode(Path.Combine(m_OutputDirectory, "results", m_OutputFile));
                            if (!File.Exists(fileName))
                            {
                                reportRequest = string.Format("Error Code: {0}, STDOUT {1}, STDERR {2}", m_ErrorCode, m_OutputBuffer, m_ErrorBuffer);
                                fileName = string.Empty;
                            }
                            else
                            {
                                // When the package exists, the text names its full path, and
                                // fileName becomes the bare file name, which
                                // DiagnosticsUploadedFailedForAsset joins to the LASSO reports
                                // directory.
                                reportRequest = string.Format("Output File {0}.  If the file is not there, then it is located at {1} under archive. Error Code: {2}, STDOUT {3}, STDERR {4}", 
                                    fileName, m_OutputDirectory, m_ErrorCode, m_OutputBuffer.ToString(), m_ErrorBuffer.ToString());
                                fileName = m_OutputFile;
                            }
                            break;
                    }

                    // Any other tool falls through the switch with empty text and an empty file
                    // name, so the failure is classified by the error code alone.
                    DiagnosticsUploadedFailedForAsset(asset, myTool, reportRequest, fileName);
                }
            }
        }

        /// <summary>
        /// Marks the asset started and persists it, then, unless the job is diagnostics-only,
        /// reports DIAG_STARTED with Success and the tool name to the case.
        /// </summary>
        private void DiagnosticsStartedForAsset(Torritix.Services.PHome.Objects.Persistable.AssetOverview asset, DiagnosticTool diagTool)
        {
            asset.DiagnosticStatus = ProgressDetail.startedCollection.ToString();
            Torritix.Services.Ph.Ome.Persistence.PersistenceManager manager = Torritix.Services.Ph.Ome.Persistence.PersistenceManager.GetInstance();
            manager.Update(asset);

            if (myCaseId != ourDiagnosticsOnlyText)
            {
                string serviceTag;
                // The same tag choice repeats in each case update: the dash-trimmed tag when one
                // was derived, otherwise the full tag.
                if(!string.IsNullOrEmpty(aquaServiceTag))
                {
                    serviceTag = aquaServiceTag;
                }
                else
                {
                    serviceTag = myServiceTag;
                }
                AlertManager.Instance.UpdateCaseWithDiagnosticInfo(
                    serviceTag,
                    myCaseId,
                    "DIAG_STARTED",
                    "Success",
                    "Diagnostics starting",
                    new List<PropertyType> { new PropertyType { Name = "DIAG_TOOL", Value = diagTool.ToString() } });
            }

            myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Started diags for " + asset.ServiceTag);
        }

        /// <summary>
        /// Records a run that never finished. The asset becomes failedCollection, and the case gets
        /// DIAG_STARTED with Fail, the message prefixed with "Diagnostics didn't run. " and cut to
        /// maxMessageLength, plus tool and error code.
        /// </summary>
        private void DiagnosticsFailedDuringExecutionForAsset(Torritix.Services.PHome.Objects.Persistable.AssetOverview asset, DiagnosticTool diagTool, string message)
        {
            asset.DiagnosticStatus = ProgressDetail.failedCollection.ToString();
            Torritix.Services.Ph.Ome.Persistence.PersistenceManager manager = Torritix.Services.Ph.Ome.Persistence.PersistenceManager.GetInstance();
            manager.Update(asset);
            if (myCaseId != ourDiagnosticsOnlyText)
            {
                string reportRequest = "Diagnostics didn't run. " + message;
                // Example: a 2100-character message makes the prefixed text longer than 2000
                // characters, so only its first 2000 are sent.
                if (reportRequest.Length > maxMessageLength)
                {
                    reportRequest = reportRequest.Substring(0, maxMessageLength);
                }
                List<PropertyType> parameters = new List<PropertyType>
                {
                    new PropertyType { Name = "DIAG_TOOL", Value = diagTool.ToString() }
                };
                // The error code travels as text, for example "199" when a LASSO model lacked
                // credentials.
                parameters.Add(new PropertyType { Name = "DIAG_ERRORCODE", Value = m_ErrorCode.ToString() });
                string serviceTag;
                if (!string.IsNullOrEmpty(aquaServiceTag))
                {
                    serviceTag = aquaServiceTag;
                }
                else
                {
                    serviceTag = myServiceTag;
                }

                AlertManager.Instance.UpdateCaseWithDiagnosticInfo(
                    serviceTag,
                    myCaseId,
                    "DIAG_STARTED",
                    "Fail",
                    reportRequest,
                    parameters);
            }
            
            myLogger.LogEvent(GetType().Name, LogLevel.WARN, "Failed to run diags for " + asset.ServiceTag);
        }

        /// <summary>
        /// Records a successful collection: status successfulCollection, the run time set to local
        /// now, and a DIAG_UPLOADED Success case update naming the tool and output file, which for
        /// LASSO already ends in .zip.
        /// </summary>
        private void DiagnosticsUploadedForAsset(Torritix.Services.PHome.Objects.Persistable.AssetOverview asset, DiagnosticTool diagTool, string filename)
        {
            asset.DiagnosticStatus = ProgressDetail.successfulCollection.ToString();
            asset.LastDiagnosticRunTime = DateTime.Now;
            Torritix.Services.Ph.Ome.Persistence.PersistenceManager manager = Torritix.Services.Ph.Ome.Persistence.PersistenceManager.GetInstance();
            manager.Update(asset);
            
            if (myCaseId != ourDiagnosticsOnlyText)
            {
                string serviceTag;
                if (!string.IsNullOrEmpty(aquaServiceTag))
                {
                    serviceTag = aquaServiceTag;
                }
                else
                {
                    serviceTag = myServiceTag;
                }
                AlertManager.Instance.UpdateCaseWithDiagnosticInfo(
                    serviceTag,
                    myCaseId,
                    "DIAG_UPLOADED",
                    "Success",
                    "Diagnostics uploaded",
                    new List<PropertyType>
                    {
                        new PropertyType { Name = "DIAG_TOOL", Value = diagTool.ToString()},
                        new PropertyType { Name = "DIAG_FILENAME", Value = filename}
                    });
            }

            myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Uploaded diags for " + asset.ServiceTag);
        }

        /// <summary>
        /// Reports a failed result and classifies it as an upload failure or a run failure.
        /// DiagnosticStatus keeps the D1000_ or L2000_ value that ExecuteDiagnostic set; only the
        /// run time is updated.
        /// </summary>
        private void DiagnosticsUploadedFailedForAsset(Torritix.Services.PHome.Objects.Persistable.AssetOverview asset, DiagnosticTool diagTool,
            string message, string filename)
        {
            string errorDescription;
            Settings value = Settings.GetInstance();
            var UploadErrorCodes = GetDiagnosticToolUploadErroCode();
            string fileName = "";

            // filename comes from ProcessDiagnosticResults and is empty or set, not null. When
            // set, it is joined to the tool's reports directory to form fileName, which is
            // attached as DIAG_FILENAME.
            if (!filename.Equals(""))
            {
                switch (diagTool)
                {
                    case DiagnosticTool.DSET:
                        fileName = ProcessExceuctionJobBase.PathCombine(Settings.GetInstance().ReportsDir, filename);
                        break;
                    case DiagnosticTool.LASSO:
                        {
                            // The LASSO directory is the ReportsDir setting read by key with
                            // \Lasso appended, the same expression GetArguments passes to LASSO as
                            // its output drive.
                            string directory = value.GetValue("ReportsDir") + "\\Lasso";
                            fileName = ProcessExceuctionJobBase.PathCombine(directory, filename);
                            break;
                        }
                }
             
            }

            List<PropertyType> parameters = new List<PropertyType>
            {
                new PropertyType { Name = "DIAG_TOOL", Value = diagTool.ToString() }
            };
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                parameters.Add(new PropertyType { Name = "DIAG_FILENAME", Value = fileName });
            }
            parameters.Add(new PropertyType { Name = "DIAG_ERRORCODE", Value = m_ErrorCode.ToString() });
                     
            // A present file, or an exit code listed in the upload table, marks an upload failure,
            // reported as DIAG_UPLOADED. Example: DSET exit 25 with no report file is an upload
            // failure, while exit 3 with no file counts as a run failure. Every table value is
            // non-empty, so membership decides.
            if (!filename.Equals("") || (UploadErrorCodes.ContainsKey(m_ErrorCode) && !string.IsNullOrEmpty(UploadErrorCodes[m_ErrorCode])))
            {
                errorDescription = "Diagnostics didn't upload. ";
                if (myCaseId != ourDiagnosticsOnlyText)
                {
                    string reportRequest = errorDescription + message;
                    if (reportRequest.Length > maxMessageLength)
                    {
                        reportRequest = reportRequest.Substring(0, maxMessageLength);
                    }
                    string serviceTag;
                    if (!string.IsNullOrEmpty(aquaServiceTag))
                    {
                        serviceTag = aquaServiceTag;
                    }
                    else
                    {
                        serviceTag = myServiceTag;
                    }

                    AlertManager.Instance.UpdateCaseWithDiagnosticInfo(
                        serviceTag,
                        myCaseId,
                        "DIAG_UPLOADED",
                        "Fail",
                        reportRequest,
                        parameters);
                     
                }
            }
            else
            {
                // No file and no known upload code means the tool itself failed; this is reported
                // with the DIAG_STARTED event, like a run that never started.
                errorDescription = "Diagnostics failed while running. ";
                if (myCaseId != ourDiagnosticsOnlyText)
                {
                    string reportRequest = errorDescription + message;
                    if (reportRequest.Length > maxMessageLength)
                    {
                        reportRequest = reportRequest.Substring(0, maxMessageLength);
                    }
                    string serviceTag;
                    if (!string.IsNullOrEmpty(aquaServiceTag))
                    {
                        serviceTag = aquaServiceTag;
                    }
                    else
                    {
                        serviceTag = myServiceTag;
                    }

                    AlertManager.Instance.UpdateCaseWithDiagnosticInfo(
                        serviceTag,
                        myCaseId,
                        "DIAG_STARTED",
                        "Fail",
                        reportRequest,
                        parameters);
                }
            }

            // The run time and the persist happen in both branches, and also for diagnostics-only
            // jobs.
            asset.LastDiagnosticRunTime = DateTime.Now;
            Torritix.Services.Ph.Ome.Persistence.PersistenceManager manager = Torritix.Services.Ph.Ome.Persistence.PersistenceManager.GetInstance();
            
            manager.Update(asset);
            
            myLogger.LogEvent(GetType().Name, LogLevel.WARN, errorDescription + "For Asset " + asset.ServiceTag);
        }

        /// <summary>
        /// Runs the selected tool, stores its exit code in m_ErrorCode and also returns it. It
        /// returns -1 without starting a process when the tool is NOT_APPLICABLE or neither DSET
        /// nor LASSO; QueuedExecution reads m_ErrorCode, not this value.
        /// </summary>
        private int ExecuteDiagnostic(Torritix.Services.PHome.Objects.Persistable.AssetOverview asset, DeviceCredentials deviceCredentials)
        {
            Settings settings = Settings.GetInstance();

            
            // Not-applicable devices get the isApplicable status persisted; no process is started,
            // and m_ErrorCode is left as it was for the result step.
            if (myTool == DiagnosticTool.NOT_APPLICABLE)
            {
                myLogger.LogEvent(GetType().Name, LogLevel.WARN, String.Format("Diagnostics Not Executed as it is not applicable for tool Tool {0} IP {1} Model {2} OS {3}.", myTool.ToString(), myIP, myModel, myOSName));
                asset.DiagnosticStatus = PhoneHomeCapability.DataContracts.ProgressDetail.isApplicable.ToString();
                Torritix.Services.Ph.Ome.Persistence.PersistenceManager manager = Torritix.Services.Ph.Ome.Persistence.PersistenceManager.GetInstance();
                manager.Update(asset);
                return -1;
            }

            
            if (myTool == DiagnosticTool.DSET)
            {
                string command = GetCommand(myTool);
                myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, String.Format("Command to be executed {0}.", command));
                string argumentForLog = null;
                // GetArguments may set m_ErrorCode to 5 and throw when a remote target lacks a
                // user name or password.
                string arguments = GetArguments(deviceCredentials, out argumentForLog);
                string[] inputStr = null;

                // Passwords never appear in the DSET arguments; they go to ExecuteCommand as input
                // strings. When a proxy with a password is configured, the proxy password is
                // encrypted so every entry has the same form.
                if (Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.UseProxySettings && Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyPassword.Length > 0)
                {
                    List<string> ipList = GetAllIPsOfLocalHost();
                    // A target resolving to this machine runs without device credentials (see
                    // GetArguments), so only the proxy password is supplied. A remote target gets
                    // the device password first and the proxy password second.
                    if (GetResolvedConnectionIPAddress(myIP, ipList))
                    {
                        inputStr = new string[1];
                        inputStr[0] = PHomeEncryption.getInstance(Settings.DATA01).GetEncryptedString(Torritix.Services.PHome.Common.PluginExtension.ConvertSecureStringToString(Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyPassword));
                    }
                    else
                    {

                        inputStr = new string[2];
                        inputStr[0] = deviceCredentials.password;
                        inputStr[1] = PHomeEncryption.getInstance(Settings.DATA01).GetEncryptedString(Torritix.Services.PHome.Common.PluginExtension.ConvertSecureStringToString(Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyPassword));
                    }
                }
                else
                {
                    inputStr = new string[1];
                    inputStr[0] = deviceCredentials.password;
                }

                // With EncryptDsetPwd off, every entry is decrypted to plain text, the device
                // password included. With it on, entries stay encrypted, and GetArguments has
                // added -e yes.
                if (!settings.EncryptDsetPwd)
                {
                    for (int index = 0; index < inputStr.Length; index++)
                    {
                        inputStr[index] = PHomeEncryption.getInstance(Settings.DATA01).GetDecryptedString(inputStr[index]);
                    }
                }
                m_ErrorCode = ExecuteCommand(command, arguments, m_OutputDirectory, DefaultTimeout, inputStr);

                // Exit code 20, listed as UPLOAD_UNKNOWN_ERROR in the upload table, triggers a
                // separate upload of the DSET report through rundll32, and the upload's exit code
                // replaces the DSET one. If the upload call throws, m_ErrorCode stays 20.
                if (m_ErrorCode == 20) 
                {
                    string uploadLog = null;
                    try
                    {
                        m_ErrorCode = UploadDiagnosticReport(out uploadLog);
                    }
                    catch (Exception exception)
                    {
                        myLogger.LogEvent(GetName(), LogLevel.ERROR, "Error while uploading report from SupportAssist since DSET returned error code 20 : " + exception.Message);
                    }
                }


                // Status text is the D1000_ prefix plus the final code, for example D1000_0 after
                // a clean run.
                asset.DiagnosticStatus = string.Format("D1000_{0}", m_ErrorCode);
                PhomePluginWindowsService.DiagnosticHelper.UpdateDiagnosticStatusToDb(m_ErrorCode, asset.ServiceTag, deviceCredentials);
                myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, String.Format("Command executed {0} {1}.  Finished with status code {1}", command, m_ErrorCode));
                return m_ErrorCode;
            }
            else if (myTool == DiagnosticTool.LASSO)
            {
                string command = GetCommand(myTool);
                myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, String.Format("Command to be executed {0}.", command));
                string arguments = null;
                string arguForLog = null;
                // The helper builds the input passwords and may rewrite myModel by reference, so
                // it must run before GetArguments, which looks the device up by model.
                string[] password = PhomePluginWindowsService.DiagnosticHelper.diagnosticHelper.GetPasswordsforInputStream(deviceCredentials, asset, ref myModel);

                //The passwords are encrypted in DB so decrypt it for command line.
                if (!settings.EncryptLassoPwd)
                {
                    for (int index = 0; index < password.Length; index++)
                    {
                        password[index] = PHomeEncryption.getInstance(Settings.DATA01).GetDecryptedString(password[index]);
                    }
                    // The community string is decrypted here, before GetArguments, because it is
                    // written into the command line after -CS. With EncryptLassoPwd on, it stays
                    // encrypted and -ENCR is added instead.
                    if (!string.IsNullOrEmpty(deviceCredentials.communityString))
                    {
                        deviceCredentials.communityString = PHomeEncryption.getInstance(Settings.DATA01).GetDecryptedString(deviceCredentials.communityString);

                    }
                }


                arguments = GetArguments(deviceCredentials, out arguForLog);
                // arguForLog is set only when a community string went into the arguments, with
                // that string masked; otherwise the full argument text is logged.
                myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, String.Format("Command to be run : {0} {1}", command, arguForLog ?? arguments));

                myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, String.Format("Working Directory {0} , Timeout Time: {1} ", m_OutputDirectory, DefaultTimeout));
                // Command and arguments are HTML-decoded just before the run, so entity-encoded
                // characters from settings or device definitions reach the process as plain
                // characters.
                m_ErrorCode = ExecuteCommand(WebUtility.HtmlDecode(command), WebUtility.HtmlDecode(arguments), m_OutputDirectory, DefaultTimeout, password);
                myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, String.Format("Command executed {0}.  Finished with status code {1}", command, m_ErrorCode));

                //EQL and compellent processes collection and writes the actual output file path in console/standard output. Because of this, we get the path from standard output and update it in below variable.
                //for others, it stays the same.
                Regex regexForFilePath = new Regex(".*Collections packaged into (?<file>.*)results.*");
                // The greedy group keeps everything before the last "results" on the matching
                // line: a line ending in X\Lasso\results\pkg.zip yields X\Lasso\. With no match,
                // the directory becomes empty, and ProcessDiagnosticResults looks under a relative
                // results folder.
                Match match = regexForFilePath.Match(m_OutputBuffer.ToString());
                if (match.Success)
                {
                    m_OutputDirectory = match.Groups["file"].Value;
                }
                else
                {
                    m_OutputDirectory = "";
                }
                // The zip suffix is added only after the run, because GetArguments passed the name
                // without it; later reports use the suffixed name.
                m_OutputFile = m_OutputFile + ".zip";
                // Status is the L2000_ prefix plus the raw exit code, even when
                // HandleLassoWarningCodes later accepts that code as success.
                asset.DiagnosticStatus = string.Format("L2000_{0}", m_ErrorCode);
                // After a clean LASSO run, the persisted asset's NotificationStatus is cleared and
                // saved; the DSET branch makes no such change.
                if (m_ErrorCode == 0)
                {
                    Torritix.Services.Ph.Ome.Persistence.PersistenceManager manager = Torritix.Services.Ph.Ome.Persistence.PersistenceManager.GetInstance();
                    Torritix.Services.PHome.Objects.Persistable.Asset entAsset = manager.GetAssetForServiceTag(asset.ServiceTag);
                    entAsset.NotificationStatus = false;
                    manager.Update(entAsset);
                }
                return m_ErrorCode;
            }

            return -1;
        }

        /// <summary>
        /// Working directory per tool: ReportsDir with the Dset folder name concatenated for DSET,
        /// the LASSO install directory for LASSO, and an empty string for any other tool.
        /// </summary>
        private string GetWorkingDirectory(DiagnosticTool diagTool)
        {
            string directoryName = DSET_REPORT_PATH;
            Settings value = Settings.GetInstance();
            string workingDirectory = "";
            switch (diagTool)
            {
                case DiagnosticTool.DSET:
                    workingDirectory = value.ReportsDir + directoryName;
                    break;
                case DiagnosticTool.LASSO:
                    workingDirectory = value.LASSOInstallDir;
                    break;
            }
            return workingDirectory;
        }

        /// <summary>
        /// Builds a per-run output name from tool, IP, tag and local time in the sortable "s"
        /// format. DSET gets .zip here, while LASSO gets it after the run in ExecuteDiagnostic.
        /// </summary>
        private string GetOutputFileName(DiagnosticTool diagTool, string ip, string assetTag)
        {
            string fileName = "";
            Settings value = Settings.GetInstance();

           
            switch (diagTool)
            {
                case DiagnosticTool.DSET:
                    fileName = string.Format("DSET_Report_for[{0}_SvcTag_{1}_{2}].zip", ip, assetTag, System.DateTime.Now.ToString("s"));
                    break;
                case DiagnosticTool.LASSO:
                    fileName = string.Format("Lasso_Report_for[{0}_SvcTag_{1}_{2}]", ip, assetTag, System.DateTime.Now.ToString("s"));
                    break;
            }
            // Whitespace and colons are stripped so the name is a valid Windows file name; the
            // timestamp's dashes and T remain, and colons inside an IPv6 address are removed as
            // well.
            fileName = Regex.Replace(fileName, @"\s+", "");
            fileName = Regex.Replace(fileName, @":", "");
            return fileName;
        }

        /// <summary>
        /// Returns the quoted full path of the tool's launcher, so install paths with spaces stay
        /// one token; other tools get an empty command.
        /// </summary>
        private string GetCommand(DiagnosticTool diagTool)
        {
            string command = "";
            Settings value = Settings.GetInstance();
            switch (diagTool)
            {
                case DiagnosticTool.DSET:
                    command = string.Format("\"{0}\"", (ProcessExceuctionJobBase.PathCombine(value.DSETBinDir, DSETCommand)));
                    break;
                case DiagnosticTool.LASSO:
                    command = string.Format("\"{0}\"", (ProcessExceuctionJobBase.PathCombine(value.LASSOInstallDir, LASSOCmd)));
                    break;
            }
            return command;
        }

        /// <summary>
        /// Builds the LASSO flags that depend on which credentials exist, from the device's
        /// '|'-separated OptionalArgs pattern; throws when the model has no diagnostic definition.
        /// </summary>
        private string GetOptionalArgs(DeviceCredentials devCredentials)
        {
            DevicesDevice deviceType = DeviceFilter.Instance.GetDiagnosticForModel(myModel);

            if (deviceType == null)
            {
                throw new Exception("Device diagnostic not defined.");
            }
            string optionalArgsPattern = deviceType.Diagnostic.OptionalArgs;
            StringBuilder optionalArgs = new StringBuilder(" ");


            if (optionalArgsPattern != null && !"".Equals(optionalArgsPattern))
            {
                string[] patterns = optionalArgsPattern.Split('|');
                // Each pattern is tested for UN, then PD, then EP; a pattern with several tokens
                // takes the first branch whose credential is present. Example: "-UN {0}|-PD" with
                // user admin and a password gives " -UN admin -PD". Only the flag is written,
                // never the password.
                foreach (string pattern in patterns)
                {
                    if (pattern.Contains("UN") && !string.IsNullOrWhiteSpace(devCredentials.userName))
                    {
                        myLogger.LogEvent(GetType().Name, LogLevel.WARN, String.Format("Configuring with user name {0}.", devCredentials.userName));
                        optionalArgs.Append(string.Format(pattern, devCredentials.userName));
                    }
                    else if (pattern.Contains("PD") && devCredentials.password != null)
                    {
                        optionalArgs.Append(" ");
                        optionalArgs.Append(pattern);
                    }
                    else if (pattern.Contains("EP") && devCredentials.enablePassword != null)
                    {
                        optionalArgs.Append(" ");
                        optionalArgs.Append(pattern);
                    }
                }

            }
            return optionalArgs.ToString();
        }

        /// <summary>
        /// Builds the tool's command-line arguments from device definitions and settings;
        /// argumentForLog gets a masked copy only when a community string was embedded, otherwise
        /// null.
        /// </summary>
        private string GetArguments(DeviceCredentials devCredentials, out  string argumentForLog)
        {
            string arguments = "";
            string tempArguments = null;
            Settings value = Settings.GetInstance();

            switch (myTool)
            {
                case DiagnosticTool.DSET:

                    // DSET's definition is looked up by tool type name, not by model, and supplies
                    // the argument and proxy format strings.
                    DevicesDevice deviceObject = DeviceFilter.Instance.GetDiagnosticForType(myTool.ToString());
                    string outPutFile = ProcessExceuctionJobBase.PathCombine(value.ReportsDir + DSET_REPORT_PATH, m_OutputFile);
                    List<string> ipList = GetAllIPsOfLocalHost();
                    // A target resolving to a local address gets a fixed local-report form with no
                    // credentials; any other target needs both a user name and a password.
                    if (GetResolvedConnectionIPAddress(myIP, ipList))
                    {
                        arguments = string.Format("-r \"{0}\"", outPutFile) + " -a auto";
                    }
                    else
                    {
                        if (devCredentials.userName == null || devCredentials.userName.Length == 0 || devCredentials.password == null
                        || devCredentials.password.Length == 0)
                        {
                            myLogger.LogEvent(GetType().Name, LogLevel.WARN, String.Format("No Credentials assigned. Getting Arguments for Diagnotic Tool {0} IP {1} Model {2} OS {3}.", myTool.ToString(), myIP, myModel, myOSName));
                            // Code 5 is set before the throw so the failure report in
                            // QueuedExecution carries it as DIAG_ERRORCODE.
                            m_ErrorCode = 5;
                            throw new Exception("Unknown type, we cannot assign credentials");
                        }

                        // The Arguments format string receives {0} IP, {1} user name and {2}
                        // report path; the password arrives later through the process input.
                        arguments = string.Format(deviceObject.Diagnostic.Arguments, myIP, devCredentials.userName, outPutFile) + " -a auto";
                    }


                    //check to turn PII masking on if user specified as secure or important
                    if (!value.FilterPII)
                    {
                        // DSET adds -v yes when FilterPII is off; LASSO expresses the same setting
                        // with -UZ or -UX -Secured.
                        arguments += " -v yes";
                    }

                    if (Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.UseProxySettings == true)
                    {
                        // For DSET, proxy host and port are joined into one host:port value for
                        // {0}; the LASSO branch passes them as two separate format arguments.
                        string proxyAddress = string.Format(deviceObject.Diagnostic.OptionalProxyAddressArgs,
                             Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyServerAddress + ":" + Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyPortNumber);
                        myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, "Proxy settings:" + proxyAddress);
                        if (Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.UseProxyAuthentication == true)
                        {
                            // Only the proxy user name goes on the command line; the proxy
                            // password reaches DSET as an input string in ExecuteDiagnostic.
                            proxyAddress = proxyAddress + " "
                                 + string.Format(deviceObject.Diagnostic.OptionalProxyCredentailsArgs,
                                 Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyUserName);
                            myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, "Picked up authenticaed settings for user :" + Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyUserName);
                        }
                        arguments = arguments + " " + proxyAddress;
                    }

                    // This flag must agree with ExecuteDiagnostic, which leaves the input
                    // passwords encrypted exactly when EncryptDsetPwd is set.
                    if (value.EncryptDsetPwd)
                        arguments += " -e yes";

                    myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, string.Format(" Parameters to be sent to command to be executed. IP : {0}, UserName: {1}, Password:******, output file: {2}", myIP, devCredentials.userName, outPutFile));
                    break;
                case DiagnosticTool.LASSO:

                    {
                        // A null model is rejected because LASSO's device definition is found by
                        // model name.
                        if (myModel == null)
                        {
                            myLogger.LogEvent(GetType().Name, LogLevel.ERROR, String.Format("Lasso cannot run as device model is null  for the IP {0} Model {1} OS {2}.", myIP, myModel, myOSName));
                            throw new Exception("DeviceType is required. Cant run Lasso");
                        }
                        DevicesDevice deviceTypeObject = DeviceFilter.Instance.GetDiagnosticForModel(myModel);
                        if (deviceTypeObject == null)
                        {
                            myLogger.LogEvent(GetType().Name, LogLevel.ERROR, String.Format("Lasso cannot run as device diagnostic is not defined  for the IP {0} Model {1} OS {2}.", myIP, myModel, myOSName));
                            throw new Exception("Device diagnostic not defined. Cant run Lasso");
                        }

                        //For Equallogic, compellent, nasappliance and FX2 we are collecting through SNMP. For the remaining it depends on ilom, wsman, bmc
                        if (myModel.TrimEnd().ToLower().Contains(CMC_DEVICE_MODEL.ToLower()) || myModel.TrimEnd().ToLower().Contains(PLASMA_DEVICE_MODEL.ToLower()) || myModel.TrimEnd().ToLower().Contains(FX2_DEVICE_MODEL.ToLower())
                            || myModel.TrimEnd().ToLower().Contains(EQUALLOGIC_DEVICE_MODEL.ToLower()) || myModel.TrimEnd().ToLower().Contains(COMPELLENT_DEVICE_MODEL.ToLower())
                            || myModel.TrimEnd().ToLower().Contains(NASAPPLIANCE_DEVICE_MODEL.ToLower()))
                        {
                            //If we do not have credentials for CMC,VRTX&FX2 then we cant run.
                            //For Equallogic, compellent, nasappliance we are collecting through SNMP. For the remaining it depends on ilom, wsman and bmc. Most of them would also require credentials
                            if (string.IsNullOrEmpty(devCredentials.userName) || devCredentials.password == null || !(devCredentials.password.Length > 0))
                            {
                                // Reached for models containing any of the six model constants,
                                // compared case-insensitively after trimming trailing spaces, when
                                // the user name is empty or the password is missing or empty.
                                myLogger.LogEvent(GetType().Name, LogLevel.ERROR, String.Format("No Credentials assigned. Cant run Lasso. Getting Arguments for Diagnotic Tool {0} IP {1} Model {2} OS {3}.", myTool.ToString(), myIP, myModel, myOSName));
                                // 199 stays in m_ErrorCode, so the failure report in
                                // QueuedExecution carries it.
                                m_ErrorCode = 199;
                                throw new Exception("Unknown type, we cannot assign credentials");

                            }
                        }

                        string outputArgs = null;
                        // Output location for LASSO, passed as format argument {3};
                        // DiagnosticsUploadedFailedForAsset builds the same directory.
                        string drive = value.GetValue("ReportsDir") + "\\Lasso";
                        // For the two models matched here, and for COMPELLENT below, the community
                        // string is appended to the IP argument after -CS, and a masked copy is
                        // kept for the log. Format slots are {0} IP part, {1} device type, {2}
                        // output name without .zip, and {3} output drive.
                        if (myModel.ToLower().Contains(EQUALLOGIC_DEVICE_MODEL.ToLower()) || myModel.ToLower().Contains(NASAPPLIANCE_DEVICE_MODEL.ToLower()))
                        {
                            if (devCredentials.communityString != null)
                            {
                              string communityString = devCredentials.communityString;
                                outputArgs = string.Format(deviceTypeObject.Diagnostic.Arguments, myIP + " -CS " + communityString, deviceTypeObject.Diagnostic.DeviceType, m_OutputFile, drive);
                                tempArguments = string.Format(deviceTypeObject.Diagnostic.Arguments, myIP + " -CS ******", deviceTypeObject.Diagnostic.DeviceType, m_OutputFile, drive);
                            }
                        }
                        else if (myModel.ToLower().Contains(COMPELLENT_DEVICE_MODEL.ToLower()) && devCredentials.communityString != null)
                        {
                            string communityString = devCredentials.communityString;
                            // COMPELLENT's device type is wrapped in quotes, unlike the other
                            // branches, so a type containing spaces stays one argument.
                            string deviceTypeString = "\"" + deviceTypeObject.Diagnostic.DeviceType + "\"";
                            outputArgs = string.Format(deviceTypeObject.Diagnostic.Arguments, myIP + " -CS " + communityString, deviceTypeString, m_OutputFile, drive);
                            tempArguments = string.Format(deviceTypeObject.Diagnostic.Arguments, myIP + " -CS ******", deviceTypeString, m_OutputFile, drive);
                        }
                        else
                        {
                            // Every other model, and COMPELLENT without a community string, uses
                            // the plain IP and leaves tempArguments null.
                            outputArgs = string.Format(deviceTypeObject.Diagnostic.Arguments, myIP, deviceTypeObject.Diagnostic.DeviceType, m_OutputFile, drive);
                        }
                        string optionalArgs = GetOptionalArgs(devCredentials);
                        arguments = string.Format(" {0}  {1}", outputArgs, optionalArgs);
                        string com = "";
                        // The company name is quoted so a name with spaces stays one argument
                        // after -CN.
                        string company = "\"" + Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.CompanyName + "\"";
                        com = string.Format("{0} {1}", " -CN ", company);
                        arguments += com;

                        //check to turn PII masking on if user specified as secure or important
                        if (value.FilterPII)
                        {
                            arguments += " -UZ";
                        }
                        else
                        {
                            arguments += " -UX -Secured";
                        }
                        //Intentional, we want it to run in active mode for Equallogic and Compellent both
                        //To avoid changes in IP tables and NICdown failures from IPTables changes
                        if (myModel.ToLower().Contains(EQUALLOGIC_DEVICE_MODEL.ToLower()) || myModel.ToLower().Contains(NASAPPLIANCE_DEVICE_MODEL.ToLower()) || myModel.ToLower().Contains(COMPELLENT_DEVICE_MODEL.ToLower()))
                        {
                            arguments += " -GD";
                        }

                        if (Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.UseProxySettings == true)
                        {
                            // LASSO's proxy format string takes the host as {0} and the port as
                            // {1}.
                            string proxyAddress = string.Format(deviceTypeObject.Diagnostic.OptionalProxyAddressArgs,
                                Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyServerAddress, Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyPortNumber);
                            myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, "Proxy settings:" + proxyAddress);
                            if (Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.UseProxyAuthentication == true)
                            {
                                proxyAddress = proxyAddress + " "
                                    + string.Format(deviceTypeObject.Diagnostic.OptionalProxyCredentailsArgs,
                                    Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyUserName);
                                myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, "Picked up authenticated settings for user :" + Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyUserName);
                            }
                            arguments = arguments + " " + proxyAddress;
                        }
                        // -ENCR must agree with ExecuteDiagnostic, which decrypts passwords and
                        // the community string only when EncryptLassoPwd is off.
                        if (value.EncryptLassoPwd)
                        {
                            arguments += " -ENCR";
                        }
                        myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, string.Format(" Parameters to be sent to command to be executed. IP : {0}, device Type{1}, output file name {2}", myIP, deviceTypeObject.Diagnostic.DeviceType, m_OutputFile));
                        break;
                    }
            }
            // tempArguments is null for DSET and for LASSO models without an embedded community
            // string.
            argumentForLog = tempArguments;
            return arguments;
        }

        /// <summary>
        /// This job never reports itself as aborted.
        /// </summary>
        public override bool IsAborted()
        {
            return false;
        }

        /// <summary>
        /// Lets callers pass the diagnostics-only sentinel as the case id, to run without any case
        /// updates.
        /// </summary>
        public static string DiagnosticsOnlyText
        {
            get { return ourDiagnosticsOnlyText; }
        }

        /// <summary>
        /// To determine whether the device is connected in ProxyMode or non ProxyMode
        /// </summary>
        /// <param name="serverNameOrURL"></param>
        /// <returns></returns>
        public bool GetResolvedConnectionIPAddress(string serverNameOrURL, List<string> ipList)
        {
            myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, "Checking whether " + serverNameOrURL + " local host ip addresses");

            IPHostEntry hostEntry = null;
            IPAddress ipAddress = null;
            try
            {
                // A literal IP is compared directly; otherwise the name is resolved through DNS. A
                // single resolved address is compared whatever its family, while with several
                // addresses only the IPv4 ones are checked.
                if (!IPAddress.TryParse(serverNameOrURL, out ipAddress))
                {
                    hostEntry = Dns.GetHostEntry(serverNameOrURL);
                    if (hostEntry != null
                        && hostEntry.AddressList != null
                        && hostEntry.AddressList.Length > 0)
                    {
                        if (hostEntry.AddressList.Length == 1)
                        {
                            ipAddress = hostEntry.AddressList[0];
                            if (ipList.Contains(ipAddress.ToString()))
                                return true;
                        }
                        else
                        {
                            foreach (IPAddress ip in hostEntry.AddressList)
                            {
                                if (ip.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    ipAddress = ip;
                                    if (ipList.Contains(ipAddress.ToString()))
                                        return true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (ipList.Contains(ipAddress.ToString()))
                        return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// To get all IP address and store it in the list of string
        /// </summary>
        /// <returns>IP address string</returns>
        public List<string> GetAllIPsOfLocalHost()
        {
            List<string> ipList = new List<string>();
            UnicastIPAddressInformationCollection uniCast;
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                uniCast = networkInterface.GetIPProperties().UnicastAddresses;
                foreach (UnicastIPAddressInformation uni in uniCast)
                {
                    if (uni.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                         && uni.Address.ToString() != "127.0.0.1")
                    {
                        ipList.Add(uni.Address.ToString());
                    }
                }
            }
            return ipList;
        }

        #region DiagnosticToolProcessErrors
        /// <summary>
        /// Exit codes treated as upload failures when a failed result is classified. A new
        /// dictionary is built on each call.
        /// </summary>
        private Dictionary<int, string> GetDiagnosticToolUploadErroCode()
        {
            return new Dictionary<int, string>
            {
                { 7, "Upload failed" },
                { 20, "UPLOAD_UNKNOWN_ERROR" },
                { 21, "UPLOAD_OPTION_ERROR" },
                { 22, "UPLOAD_FILE_SIZE_ERROR" },
                { 23, "UPLOAD_CERTIFICATE_ERROR" },
                { 24, "UPLOAD_CHUNK_ERROR" },
                { 25, "UPLOAD_SERVER_ERROR" },
                { 26, "UPLOAD_INVALID_FILE_ERROR" },
                { 27, "UPLOAD_TIMEOUT_ERROR" },
                { 28, "UPLOAD_MODULE_INIT_FAILED" },
                { 29, "UPLOAD_MODULE_PROXY_ERROR" },
                { 30, "UPLOAD_MODULE_PROXY_UNSUPPORTED_AUTH_SCHEME" },
                { 31, "UPLOAD_MODULE_PROXY_AUTHENTICATION_FAILED" },
                { 32, "UPLOAD_MODULE_RETRY_SEND_CODE" }
            };
        }

        /// <summary>
        /// Upload periodic collection report. We have been using rundll32.exe 4 in DSET and rundll32.exe 5 in Lasso. 
        /// These are tool type codes with file hash being the file argument.
        /// </summary>
        /// <returns>Exit code of rundll dll error code</returns>
        private int UploadDiagnosticReport(out string uploadErrorMsg)
        {
            // The rundll32 in SysWOW64, the 32-bit copy on 64-bit Windows, is tried before the
            // System32 one.
            string rundll32 = @"C:\Windows\SysWOW64\rundll32.exe";
            string rundll64 = @"C:\Windows\System32\rundll32.exe" ;
            Settings settings = Settings.GetInstance();
            string toolType = null;
            string fileName = null;
            string upoadErrorDescription = string.Empty;
            int upoadErrorCode = -1;

            switch (myTool)
            {
                case DiagnosticTool.DSET:
                    toolType = "4";
                    // DSET uploads the report ExecuteDiagnostic wrote under ReportsDir plus Dset,
                    // found by the same m_OutputFile name.
                    fileName = ProcessExceuctionJobBase.PathCombine(settings.ReportsDir + DSET_REPORT_PATH, m_OutputFile);
                    break;
                case DiagnosticTool.LASSO:
                    toolType = "5";
                    string pathDirChar = string.Format("Lasso{0}results", Path.DirectorySeparatorChar.ToString());
                    // LASSO takes the first file named m_OutputFile anywhere under the Lasso
                    // results tree; a missing folder or no match throws here, outside the try
                    // below.
                    fileName = Directory.GetFiles(settings.ReportsDir + pathDirChar, m_OutputFile, SearchOption.AllDirectories)[0];
                    // With PII filtering, the encrypted package is the found file plus .gpg.
                    // Without it, the extension is replaced by _Output.xml.gpg, so results\r.zip
                    // becomes results\r_Output.xml.gpg.
                    if (settings.FilterPII)
                    {
                        fileName += ".gpg";
                    }
                    else
                    {
                        fileName = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName)) + "_Output.xml.gpg";
                    }
                    break;
            }

            string uploadArguments = string.Format("\"{0}\",RunDllInterface {1},{2}", ProcessExceuctionJobBase.PathCombine(settings.InstallDir, "FileUploadClient.dll"), fileName, toolType);

            //Add proxy settings
            string proxySettings;
            // The three proxy fields are host:port, user and plain-text password with proxy
            // authentication; host:port,null,null without it; and null,null,null with no proxy.
            if (Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.UseProxySettings)
            {
                proxySettings = Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyServerAddress + ":" + Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyPortNumber;

                if (Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.UseProxyAuthentication)
                {
                    proxySettings = proxySettings + ","
                        + Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyUserName + ","
                        + Torritix.Services.PHome.Common.PluginExtension.ConvertSecureStringToString(Torritix.Services.Ph.Ome.Persistence.ApplicationSettings.ProxyPassword);
                }
                else
                {
                    proxySettings += ",null,null";
                }
            }
            else
            {
                proxySettings = "null,null,null";
            }

            uploadArguments = uploadArguments + "," + proxySettings;

            try
            {
                if (File.Exists(rundll32))
                {
                    upoadErrorCode = ExecuteUpload(rundll32, uploadArguments, fileName, out upoadErrorDescription);
                }
                else if(File.Exists(rundll64))
                {
                    upoadErrorCode = ExecuteUpload(rundll64, uploadArguments, fileName, out upoadErrorDescription);
                }
                else
                {
                    // Neither rundll32 exists: code 1 and a description are returned without
                    // running anything.
                    upoadErrorCode = 1;
                    upoadErrorDescription = "rundll32.exe is missing.  Cannot upload periodic collection report.";
                    myLogger.LogEvent(GetName(), LogLevel.ERROR, "rundll32.exe is missing.  Cannot upload periodic collection report.");
                }
            }
            catch (Exception exception)
            {
                // An exception from the run leaves the code at its -1 start value and the
                // description empty.
                myLogger.LogEvent(GetName(), LogLevel.ERROR, "Cannot upload periodic collection report :" + exception.Message);
            }

            uploadErrorMsg = upoadErrorDescription;
            return upoadErrorCode;
        }

        /// <summary>
        /// Runs the upload through ExecuteCommand in the tool's working directory, with the job
        /// timeout and no input strings, and maps known non-zero exit codes to a description for
        /// the log and the out parameter.
        /// </summary>
        private int ExecuteUpload(string command, string arguments, string filename, out string uploadErrorMsg)
        {
            string exitDescription = String.Empty;
            myLogger.LogEvent(GetName(), LogLevel.INFO, String.Format("Starting to upload periodic collection report {0}", filename));
            string workingDirectory = GetWorkingDirectory(myTool);
            int exitCode = ExecuteCommand(command, arguments, workingDirectory, DefaultTimeout, null);
            myLogger.LogEvent(GetType().Name, LogLevel.DEBUG, String.Format("Command executed {0} .  Finished with error code {1}", command, exitCode));
            if (exitCode != 0)
            {
                // Codes without a case here, such as 7 or 32 from the upload table, get "Unknown
                // error"; exit 0 leaves the description empty.
                switch (exitCode)
                {
                    case 20:
                        exitDescription = "An unknown error occured.";
                        break;
                    case 21:
                        exitDescription = "Parameter passed to the function or from RunDll32.exe is not valid.";
                        break;
                    case 22:
                        exitDescription = "File size is greater than 4GB or there is a disk error while reading the content.";
                        break;
                    case 23:
                        exitDescription = "SSL certificate is not valid";
                        break;
                    case 24:
                        exitDescription = "Not used";
                        break;
                    case 25:
                        exitDescription = "Server failure. Could be no route, proxy failure or an actual server error";
                        break;
                    case 26:
                        exitDescription = "File name /path is not valid";
                        break;
                    case 27:
                        exitDescription = "Not used";
                        break;
                    case 28:
                        exitDescription = "Intializing the module failed.";
                        break;
                    case 29:
                        exitDescription = "Proxy server requires authentication. Aborting";
                        break;
                    case 30:
                        exitDescription = "Unsupported proxy authentication is specified";
                        break;
                    case 31:
                        exitDescription = "Proxy authentication failed.";
                        break;
                    default:
                        exitDescription = "Unknown error";
                        break;
                }
                myLogger.LogEvent(GetName(), LogLevel.ERROR, String.Format("Periodic collection report upload failed with error code {0} due to: {1}", exitCode, exitDescription));
            }
            else
            {
                myLogger.LogEvent(GetName(), LogLevel.INFO, "Periodic collection report uploaded successfully.");
            }
            uploadErrorMsg = exitDescription;
            return exitCode;
        }
        #endregion
    }
}
