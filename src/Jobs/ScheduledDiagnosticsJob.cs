/*
 * Runs one scheduled diagnostic collection for a single asset with the DSET or LASSO tool, uploads
 * the resulting report through rundll32, and records the outcome in the asset's DiagnosticStatus.
 * Execute only hands the job to DiagnosticThreadPoolManager. QueuedExecution then performs these
 * steps in order: purge earlier reports, apply the rate limit, resolve credentials, build the
 * output name and working directory, run the tool, and process the result. The steps pass data
 * through the m_OutputFile, m_OutputDirectory, m_ErrorCode and output buffer members, so each step
 * reads what the one before it wrote. Status strings written here, such as D1000_<code>,
 * L2000_<code> and SA_<code>, are read back by the rate check on a later run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Scheduler;
using Torritix.Services.PHome.Setting;
using PhoneHomeCapability.DataContracts;
using Torritix.Services.PHome.Jobs.JobBases;
using Torritix.Services.PHome.Jobs.PhomePluginWindowsService;
using Torritix.Services.Ph.Ome.DeviceFiltering;
using System.IO;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Net;
using Torritix.Services.PHome.Common;
using System.Net.NetworkInformation;


namespace Torritix.Services.PHome.Jobs
{
    /// <summary>
    /// Keeps per-run values in instance fields. myModel, myTool, myIP and myOSName can be replaced
    /// during QueuedExecution through ref parameters of the credentials lookup, so later steps use
    /// those updated values rather than the ones given to the constructor.
    /// </summary>
    [Serializable]
    public class ScheduledDiagnosticsJob : ProcessExceuctionJobBase
    {
        /// <summary>
        /// A single logger shared by all instances. Log calls tag entries with either
        /// GetType().Name or GetName().
        /// </summary>
        private static Logger myLogger = Logger.GetInstance();
        private static readonly string ourDiagnosticsOnlyText = "NoCaseDiagnosticsOnly";
        private const int maxMessageLength = 2000;
        /// <summary>
        /// Model name fragments that GetArguments looks for in myModel with a lowercase Contains
        /// test. SWITCH_DEVICE_MODEL is handled differently: the constructor compares it for
        /// whole-string equality, ignoring case.
        /// </summary>
        private const string EQUALLOGIC_DEVICE_MODEL = "EqualLogic";
        private const string NASAPPLIANCE_DEVICE_MODEL = "NASAppliance";
        /// <summary>
        /// Appended directly to Settings.ReportsDir with no separator. ReportsDir must therefore
        /// end with a separator for the Dset report folder path to come out right.
        /// </summary>
        private const string DSET_REPORT_PATH = "Dset";
        private const string CMC_DEVICE_MODEL = @"PowerEdge M1000e";
        private const string PLASMA_DEVICE_MODEL = @"PowerEdge VRTX";
        private const string FX2_DEVICE_MODEL = @"PowerEdge FX2";
        private const string SWITCH_DEVICE_MODEL = "TorritixNetworking";
        private const string COMPELLENT_DEVICE_MODEL = @"SCV2000";
        private string myName;
        private string myModel;
        private string myCaseId;
        private string myIP;
        private string myOSName;
        private AssetOverview myAsset;
        private string myDescription = "Remotely runs diagnostics for a service tag.";
        private DiagnosticTool myTool;
        /// <summary>
        /// Executable names that GetCommand joins to the configured DSET bin folder or LASSO
        /// install folder.
        /// </summary>
        private string DSETCommand = "TorritixSystemInfo.exe";
        private string LASSOCmd = "Lasso.cmd";
        /// <summary>
        /// Computed once per instance when the object is built, as DiagnosticTimeout multiplied by
        /// minute. The same value bounds both the tool run and the upload command.
        /// </summary>
        int DefaultTimeout = Settings.GetInstance().DiagnosticTimeout * minute;

        
        /// <summary>
        /// Copies the scheduling inputs into fields and loads the persisted asset by service tag.
        /// When that asset's device model name equals SWITCH_DEVICE_MODEL, ignoring case, myModel
        /// becomes "Switch". That value is the key later passed to
        /// DeviceFilter.GetDiagnosticForModel.
        /// </summary>
        public ScheduledDiagnosticsJob(string jobName, AssetOverview asset, string caseId, DiagnosticTool tool, string osName)
        {
            myName = jobName;

            myAsset = asset;
            myServiceTag = asset.ServiceTag;
            myCaseId = caseId;
            myModel = asset.Model;
            myTool = tool;
            myOSName = osName;

            PersistenceManager pm = PersistenceManager.GetInstance();
            Torritix.Services.PHome.Objects.Persistable.Asset currentAsset = pm.GetAssetForServiceTag(asset.ServiceTag);
            if (String.Equals(SWITCH_DEVICE_MODEL, currentAsset.DeviceModel.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                this.myModel = "Switch";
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
        /// Only enqueues this job, with its tool, on the periodic collection queue. The collection
        /// steps themselves are in QueuedExecution.
        /// </summary>
        public override void Execute()
        {
            myLogger.LogEvent(GetType().Name, LogLevel.Debug, "Adding " + myServiceTag + " to DiagnosticThreadPoolManager");
            DiagnosticThreadPoolManager.Instance.ExecuteTask(this, myTool, PendingQueue.PERIODIC_COLLECTION_QUEUE);
            myLogger.LogEvent(GetType().Name, LogLevel.Debug, "Added " + myServiceTag + " to DiagnosticThreadPoolManager");
        }

        /// <summary>
        /// Reloads the asset overview by service tag rather than using the one given to the
        /// constructor, so the rate check sees the latest stored status and run time. Returns null
        /// on every path; outcomes show only in logs and in the persisted DiagnosticStatus.
        /// </summary>
        public override object QueuedExecution(object state)
        {
            PersistenceManager pm = PersistenceManager.GetInstance();
            AssetOverview asset = pm.GetAssetOverviewForServiceTag(myServiceTag);

            // Purging runs before the rate check, so earlier reports for this tag and tool are
            // removed even when this run is then skipped.
            DeleteLastCollectedReports(myServiceTag, myTool);
            if (AssetDiagnosticsAllowed(asset))
            {
                if (asset != null)
                {
                    myLogger.LogEvent(GetType().Name, LogLevel.Debug, "Running scheduled diagnostics for service tag " + myServiceTag);
                    // The resolved address goes into GetDeviceCredentials, which can replace it,
                    // along with the OS name, model and tool, through its ref parameters.
                    myIP = DiagnosticHelper.diagnosticHelper.GetIpAddressForDevice(asset);

                    // RUNNING is saved before anything in the try block can throw. A failure there
                    // moves the status from RUNNING to FAILURE_PERIODIC_COLLECTION.
                    DiagnosticsStartedForAsset(asset, myTool);

                    try
                    {
                        DeviceCredentials credentials = DiagnosticHelper.diagnosticHelper.GetDeviceCredentials(asset, ref myOSName, ref myModel, ref myTool, ref myIP);
                        // The output name and working directory must be set before
                        // ExecuteDiagnostic, because GetArguments puts m_OutputFile into the tool
                        // arguments and the tool runs in m_OutputDirectory. They are built after
                        // the credentials call, so they reflect the possibly updated tool and
                        // address.
                        m_OutputFile = GetOutputFileName(myTool, myIP, myServiceTag);
                        m_OutputDirectory = GetWorkingDirectory(myTool);
                        // The return value is ignored here; ProcessDiagnosticResults reads the
                        // exit code from m_ErrorCode instead.
                        ExecuteDiagnostic(asset, credentials);
                        ProcessDiagnosticResults(asset);
                    }
                    catch (Exception e)
                    {
                        // Reached by any exception from the credentials lookup, argument building,
                        // the tool run or the upload, including the missing-credential and
                        // missing-model exceptions thrown by GetArguments.
                        myLogger.LogEvent(GetType().Name, LogLevel.Error, "scheduled Diagnostics failed during execution", e);
                        DiagnosticsFailedDuringExecutionForAsset(asset, myTool, e.Message);
                        return null;
                    }
                    myLogger.LogEvent(GetType().Name, LogLevel.Debug, "Done running scheduled diagnostics for service tag " + myServiceTag);
                    return null;
                }
                return null;
            }
            // This path is reached only when the rate check refused the run, and that check
            // refuses only when LastDiagnosticRunTime has a value.
            String message = "Not running scheduled diagnostics for service tag " + asset.ServiceTag
                        + " because they were last run at " + asset.LastDiagnosticRunTime.Value.ToString()
                        + " (diagnostics are configured to run at most every "+ Settings.GetInstance().MaxDiagnosticRateHours+" hours).";
            myLogger.LogEvent(GetType().Name, LogLevel.Info, message);
            return null;
        }

        /// <summary>
        /// Allows the run when there is no recorded last run, or when the last run time plus
        /// MaxDiagnosticRateHours is at or before the current local time. Inside that window the
        /// run is still allowed unless DiagnosticStatus is exactly D1000_0, L2000_0 or SA_0, which
        /// are the forms ExecuteDiagnostic and DiagnosticsUploadedFailedForAsset write for code 0.
        /// Example: with a 24 hour limit and a last run 20 hours ago, status L2000_0 returns false,
        /// while L2000_3 returns true.
        /// </summary>
        private bool AssetDiagnosticsAllowed(AssetOverview asset)
        {
            bool diagnosticsAllowed = false;

            if (asset.LastDiagnosticRunTime != null)
            {
                DateTime repeatableDiagnosticTime = asset.LastDiagnosticRunTime.Value.AddHours(Settings.GetInstance().MaxDiagnosticRateHours);

                if (repeatableDiagnosticTime.CompareTo(DateTime.Now) <= 0)
                {
                    diagnosticsAllowed = true;
                }
                else
                {
                    if (!(asset.DiagnosticStatus.Equals("D1000_0") || asset.DiagnosticStatus.Equals("L2000_0")  || asset.DiagnosticStatus.Equals("SA_0") ))
                    {

                        diagnosticsAllowed = true;
                    }
                }
            }
            else
            {
                diagnosticsAllowed = true;
            }

            return diagnosticsAllowed;
        }

        /// <summary>
        /// Removes reports left by an earlier collection for this service tag. DSET reports are
        /// single zip files in the Dset folder. LASSO results are found by a recursive search of
        /// Lasso\results, and the whole folder holding each match is deleted. Other tools purge
        /// nothing. Any exception, such as Directory.GetFiles throwing on a missing folder, is
        /// logged and swallowed so the collection still goes ahead.
        /// </summary>
        private void DeleteLastCollectedReports(string serviceTag, DiagnosticTool diagTool)
        {
            try
            {
                Settings settings = Settings.GetInstance();
                switch (diagTool)
                {
                    case DiagnosticTool.DSET:
                        // The pattern matches any zip whose name contains the service tag
                        // anywhere, which covers the DSET names GetOutputFileName builds for this
                        // tag.
                        var inputFiles = Directory.GetFiles(settings.ReportsDir + DSET_REPORT_PATH, "*" + serviceTag + "*.zip");
                        foreach (string file in inputFiles)
                        {
                            if (File.Exists(file))
                            {
                                myLogger.LogEvent(this.GetType().Name, LogLevel.Debug, "Purging the " + file + " as part of scheduled collection");
                                File.Delete(file);
                            }
                        }
                        break;

                    case DiagnosticTool.LASSO:

                        // The Lasso and results parts are joined with the platform separator, and
                        // the result is appended to ReportsDir without another separator.
                        var inputFilePathLasso = Directory.GetFiles(settings.ReportsDir + string.Format("Lasso{0}results", Path.DirectorySeparatorChar), "*" + serviceTag + "*.zip", SearchOption.AllDirectories);
                        string targetDir = null;
                        if( inputFilePathLasso.Count()>0)
                        {
                            foreach (string file in inputFilePathLasso)
                            {
                                targetDir = Path.GetDirectoryName(file);
                                // Several matches can share one folder. After the first match
                                // deletes it, this check skips the others instead of throwing.
                                if (Directory.Exists(targetDir))
                                {
                                    myLogger.LogEvent(this.GetType().Name, LogLevel.Debug, "Purging the " + targetDir + " as part of scheduled collection");
                                    Directory.Delete(targetDir, true);
                                }
                            }
                        }
                        break;

                }
            }
            catch (Exception e)
            {
                myLogger.LogEvent(GetType().Name, LogLevel.Error, "Failed to purge: " + e.Message);
            }
        }

        /// <summary>
        /// Counts exit code 0, or a LASSO code accepted by HandleLassoWarningCodes, as success and
        /// uploads the report. Any other exit code skips the upload and records a failure, with the
        /// message and file name chosen per tool. Output is logged at Verbose on success and at
        /// Info on failure.
        /// </summary>
        private void ProcessDiagnosticResults(AssetOverview asset)
        {
            if (m_ErrorCode == 0 || ((myTool == DiagnosticTool.LASSO) && HandleLassoWarningCodes(m_ErrorCode)))
            {
                myLogger.LogEvent(GetType().Name, LogLevel.Verbose, "Error Code:\n" + m_ErrorCode);
                myLogger.LogEvent(GetType().Name, LogLevel.Verbose, "STD Output of Execution:\n" + m_OutputBuffer.ToString());
                myLogger.LogEvent(GetType().Name, LogLevel.Verbose, "STD Error of Execution:\n" + m_ErrorBuffer.ToString());
                if (asset != null)
                {
                    string uploadErrorMsg = string.Empty;
                    // A zero upload result leads to COMPLETE. Any other value, including -1 when
                    // UploadDiagnosticReport caught an exception, leads to an SA_<result> status.
                    int uploadResult = UploadDiagnosticReport(out uploadErrorMsg);

                    if (uploadResult != 0)
                    {
                        DiagnosticsUploadedFailedForAsset(asset, myTool, uploadErrorMsg, m_OutputFile, uploadResult);
                    }
                    else
                    {
                        DiagnosticsUploadedForAsset(asset, myTool, m_OutputFile);
                        myLogger.LogEvent(GetName(), LogLevel.Debug, "Periodic collection report uploaded successfully.");
                    }
                }
            }
            else
            {
                myLogger.LogEvent(GetType().Name, LogLevel.Info, "Error Code:\n" + m_ErrorCode);
                myLogger.LogEvent(GetType().Name, LogLevel.Info, "STD Output of Execution:\n" + m_OutputBuffer.ToString());
                myLogger.LogEvent(GetType().Name, LogLevel.Info, "STD Error of Execution:\n" + m_ErrorBuffer.ToString());
                if (asset != null)
                {
                    String message = String.Empty;
                    String outputFileWithPath = String.Empty;
                    // The file name passed on decides the status. A non-empty name makes
                    // DiagnosticsUploadedFailedForAsset write SA_<code>; an empty name leaves the
                    // D1000_ or L2000_ status from ExecuteDiagnostic in place. For a tool other
                    // than DSET or LASSO, both strings stay empty.
                    switch (myTool)
                    {
                        case DiagnosticTool.DSET:
                            message = string.Format("Error Code: {0}, STDOUT {1}, STDERR {2}",
                                                     m_ErrorCode,
                                                     m_OutputBuffer.ToString(),
                                                     m_ErrorBuffer.ToString());
                            // For DSET the report path is in the Dset folder. If the tool produced
                            // no file, the name is cleared, so the failure is recorded as a run
                            // failure rather than an upload failure.
                            outputFileWithPath = WebUtility.HtmlDecode(Path.Combine(m_OutputDirectory, m_OutputFile));
                            if (!File.Exists(outputFileWithPath))
                                outputFileWithPath =  String.Empty;
                            break;
                        case DiagnosticTool.LASSO:
                            // LASSO output sits under a results folder below the directory
                            // captured from stdout in ExecuteDiagnostic, and m_OutputFile already
                            // carries the .zip added there.
                            outputFileWithPath = WebUtility.HtmlDecode(Path.Combine(m_OutputDirectory, "results", m_OutputFile));
                            if (!File.Exists(outputFileWithPath))
                            {
                                message = string.Format("Error Code: {0}, STDOUT {1}, STDERR {2}",
                                                        m_ErrorCode,
                                                        m_OutputBuffer.ToString(),
                                                        m_ErrorBuffer.ToString());
                                outputFileWithPath = String.Empty;                            
                            }
                            else
                            {
                                message = String.Format("Output File {0}.  If the file is not there, then it is located at {1} under archive. Error Code: {2}, STDOUT {3}, STDERR {4}",
                                                        outputFileWithPath,
                                                        m_OutputDirectory,
                                                        m_ErrorCode,
                                                        m_OutputBuffer.ToString(),
                                                        m_ErrorBuffer.ToString());
                                // Only the bare file name is kept. It is non-empty, so the status
                                // becomes SA_ followed by the OtherUploadError code even though no
                                // upload was attempted.
                                outputFileWithPath = m_OutputFile;
                            
                            }
                            break;
                    }
                    DiagnosticsUploadedFailedForAsset(asset, myTool, message, outputFileWithPath, (int)DiagnosticHelper.StatusCollectionUpload.OtherUploadError);
                }

            }
        }

        private void DiagnosticsStartedForAsset(AssetOverview asset, DiagnosticTool diagTool)
        {
            // RUNNING stays in place until the failure, upload or upload-failure handler
            // overwrites it.
            asset.DiagnosticStatus = ProgressDetail.RUNNING.ToString();
            PersistenceManager pm = PersistenceManager.GetInstance();
            pm.Update(asset);
            myLogger.LogEvent(GetType().Name, LogLevel.Debug, "Started scheduled diags for " + asset.ServiceTag);
        }

        private void DiagnosticsFailedDuringExecutionForAsset(AssetOverview asset, DiagnosticTool diagTool, string message)
        {

            // Called only from the catch block in QueuedExecution; it replaces RUNNING and saves
            // the asset immediately.
            asset.DiagnosticStatus = ProgressDetail.FAILURE_PERIODIC_COLLECTION.ToString();
            PersistenceManager pm = PersistenceManager.GetInstance();
            pm.Update(asset);
            myLogger.LogEvent(GetType().Name, LogLevel.Info, "Failed to run scheduled diags for " + asset.ServiceTag);
        }

        private void DiagnosticsUploadedForAsset(AssetOverview asset, DiagnosticTool diagTool, string filename)
        {
            // Reached only after UploadDiagnosticReport returned 0; the status is saved
            // immediately.
            asset.DiagnosticStatus = ProgressDetail.COMPLETE.ToString();
            PersistenceManager pm = PersistenceManager.GetInstance();
            pm.Update(asset);
            myLogger.LogEvent(GetType().Name, LogLevel.Debug, "Uploaded scheduled diags for " + asset.ServiceTag);
            
        }

        /// <summary>
        /// A non-empty filename means a report exists, so the status becomes SA_ followed by the
        /// code; for example, uploadResult 7 gives SA_7. With an empty filename the status is left
        /// as the caller set it, which after a DSET or LASSO run failure is the D1000_ or L2000_
        /// value. The asset is saved in both cases.
        /// </summary>
        private void DiagnosticsUploadedFailedForAsset(AssetOverview asset, DiagnosticTool diagTool, string message, string filename, int uploadResult)
        {
            Settings settings = Settings.GetInstance();
            string messageToDisplay;
            if (!filename.Equals(""))
            {
                messageToDisplay = "Diagnostics didn't upload. ";
                asset.DiagnosticStatus = string.Format("SA_{0}", uploadResult);

            }
            else
            {
                messageToDisplay = "Diagnostics failed while running. ";
            }
            PersistenceManager pm = PersistenceManager.GetInstance();
            pm.Update(asset);
            myLogger.LogEvent(GetType().Name, LogLevel.Info, messageToDisplay + "For Asset " + asset.ServiceTag);
        }

        /// <summary>
        /// Runs the selected tool and stores the process exit code in m_ErrorCode and, as a status
        /// string, on the in-memory asset. For NOT_APPLICABLE it saves FAILURE and returns -1
        /// without running anything; a tool value the switch does not handle also returns -1.
        /// Passwords reach ExecuteCommand as a separate array.
        /// </summary>
        private int ExecuteDiagnostic(AssetOverview asset, DeviceCredentials deviceCredentials)
        {
            Settings settings = Settings.GetInstance();
            switch (myTool)
            {
                case DiagnosticTool.NOT_APPLICABLE:
                    myLogger.LogEvent(GetType().Name, LogLevel.Info, string.Format("scheduled Diagnostics Not Executed as it is not applicable for tool Tool {0} IP {1} Model {2} OS {3}.", myTool.ToString(), myIP, myModel, myOSName));
                    asset.DiagnosticStatus = ProgressDetail.FAILURE.ToString();
                    PersistenceManager pm = PersistenceManager.GetInstance();
                    pm.Update(asset);
                    return -1;

                case DiagnosticTool.DSET:
                    string command = GetCommand(myTool);
                    myLogger.LogEvent(GetType().Name, LogLevel.Verbose, string.Format("Command to be executed {0}.", command));

                    string Logargument = null;
                    string param = GetArguments(deviceCredentials, out Logargument);

                    // When EncryptDsetPwd is off, the stored password is decrypted before use.
                    // When it is on, the password passes through as stored and GetArguments adds
                    // the -e yes flag.
                    string[] passwords = new string[1];
                    passwords[0] = deviceCredentials.password;
                    if (!settings.EncryptDsetPwd)
                    {
                        for (int i = 0; i < passwords.Length; i++)
                        {
                            passwords[i] = PHomeEncryption.getInstance(Settings.DATA01).GetDecryptedString(passwords[i]);
                        }
                    }
                    m_ErrorCode = ExecuteCommand(command, param, m_OutputDirectory, DefaultTimeout, passwords);
                    // The exit code is embedded in the status; for example, code 0 gives D1000_0,
                    // which the rate check treats as blocking. The status is not saved here; a
                    // later handler either overwrites it or saves it.
                    asset.DiagnosticStatus = String.Format("D1000_{0}", m_ErrorCode);
                    DiagnosticHelper.UpdateDiagnosticStatusToDb(m_ErrorCode, asset.ServiceTag, deviceCredentials);
                    myLogger.LogEvent(GetType().Name, LogLevel.Verbose, string.Format("Command executed {0} {1}.  Finished with status code {1}", command, m_ErrorCode));
                    return m_ErrorCode;

                case DiagnosticTool.LASSO:
                    string commandToExecute = GetCommand(myTool);
                    myLogger.LogEvent(GetType().Name, LogLevel.Verbose, string.Format("Command to be executed {0}.", commandToExecute));
                    string LogargumentLasso = null;
                    // GetPasswordsforInputStream can also change myModel through its ref
                    // parameter, and GetArguments below uses the updated value.
                    string[] passwordStream = DiagnosticHelper.diagnosticHelper.GetPasswordsforInputStream(deviceCredentials, asset, ref myModel);
                    // With EncryptLassoPwd off, every entry in the password stream and any
                    // community string are decrypted before use. With it on they pass through as
                    // stored, and GetArguments appends -ENCR.
                    if (!settings.EncryptLassoPwd)
                    {
                        for (int i = 0; i < passwordStream.Length; i++)
                        {
                            passwordStream[i] = PHomeEncryption.getInstance(Settings.DATA01).GetDecryptedString(passwordStream[i]);
                        }

                        if (! string.IsNullOrEmpty(deviceCredentials.communityString))
                            deviceCredentials.communityString = PHomeEncryption.getInstance(Settings.DATA01).GetDecryptedString(deviceCredentials.communityString);
                    }

                    string paramLasso = GetArguments(deviceCredentials, out LogargumentLasso);
                    // GetArguments returns a separate log copy only in its community-string
                    // branches; otherwise the real arguments are logged. In both cases every
                    // occurrence of the community string is replaced with asterisks first.
                    string argumentsToLog = LogargumentLasso ?? paramLasso;
                    if (!string.IsNullOrEmpty(deviceCredentials.communityString) && argumentsToLog != null)
                        argumentsToLog = argumentsToLog.Replace(deviceCredentials.communityString, "******");
                    myLogger.LogEvent(GetType().Name, LogLevel.Verbose, string.Format("Command to be run : {0} {1}", commandToExecute, argumentsToLog));
                    
                    myLogger.LogEvent(GetType().Name, LogLevel.Verbose, string.Format("Working Directory {0} , Timeout Time: {1} ", m_OutputDirectory, DefaultTimeout));
                    // The command and arguments are HTML-decoded immediately before execution; the
                    // logged forms are not decoded.
                    m_ErrorCode = ExecuteCommand( WebUtility.HtmlDecode(commandToExecute), WebUtility.HtmlDecode(paramLasso), m_OutputDirectory, DefaultTimeout, passwordStream);

                    myLogger.LogEvent(GetType().Name, LogLevel.Verbose, string.Format("Command executed {0}.  Finished with status code {1}", commandToExecute, m_ErrorCode));
                    // LASSO reports on stdout where it packaged its output. The greedy group
                    // captures everything before the last "results" on the first matching line.
                    // Example: a line ending "Collections packaged into D:\out\results\x.zip" sets
                    // m_OutputDirectory to D:\out\. Without a match the directory becomes empty,
                    // and the failure path then checks a relative results folder.
                    Regex expression = new Regex(@".*Collections packaged into (?<file>.*)results.*");
                    Match matchTerm = expression.Match(m_OutputBuffer.ToString());
                    if (matchTerm.Success)
                    {
                        m_OutputDirectory = matchTerm.Groups["file"].Value;
                    }
                    else
                    {
                        m_OutputDirectory = "";
                    }
                    // LASSO names from GetOutputFileName have no extension. Adding .zip here makes
                    // m_OutputFile the exact search pattern used by UploadDiagnosticReport and the
                    // file checked in ProcessDiagnosticResults.
                    m_OutputFile += ".zip";

                    asset.DiagnosticStatus = String.Format("L2000_{0}", m_ErrorCode);
                    // On a zero exit code, NotificationStatus is set to false and saved
                    // immediately on the separately persisted Asset record, not on the overview.
                    if (m_ErrorCode == 0)
                    {
                        PersistenceManager persistenceManager = PersistenceManager.GetInstance();
                        Torritix.Services.PHome.Objects.Persistable.Asset persistedAssest = persistenceManager.GetAssetForServiceTag(asset.ServiceTag);
                        persistedAssest.NotificationStatus = false;
                        persistenceManager.Update(persistedAssest);
                    }
                    return m_ErrorCode;
            }
            // Reached only for tool values that no case above handles.
            return -1;

        }

        /// <summary>
        /// DSET runs in its report folder and LASSO in its install folder. ExecuteUpload reuses
        /// this folder for the rundll32 call. Other tools get an empty string.
        /// </summary>
        private string GetWorkingDirectory(DiagnosticTool diagTool)
        {
            Settings settings = Settings.GetInstance();
            string outFilePath = "";
            switch (diagTool)
            {
                case DiagnosticTool.DSET:
                    outFilePath = settings.ReportsDir + DSET_REPORT_PATH;
                    break;
                case DiagnosticTool.LASSO:
                    outFilePath = settings.LASSOInstallDir;
                    break;
            }
            return outFilePath;

        }
        /// <summary>
        /// Builds the name from the address, service tag and the sortable "s" timestamp, then
        /// strips all whitespace and every colon. That removes the colons between hour, minute and
        /// second, and any colons in the address. DSET names end in .zip; LASSO names get .zip
        /// later in ExecuteDiagnostic. Any other tool yields an empty string.
        /// </summary>
        private string GetOutputFileName(DiagnosticTool diagTool, string ip, string assetTag)
        {
            string outFilePath = "";
            Settings.GetInstance();
            switch (diagTool)
            {
                case DiagnosticTool.DSET:
                    outFilePath = string.Format("Periodic_DSET_Report_for[{0}_SvcTag_{1}_{2}].zip", ip, assetTag, DateTime.Now.ToString("s"));
                    break;
                case DiagnosticTool.LASSO:
                    outFilePath = string.Format("Periodic_Lasso_Report_for[{0}_SvcTag_{1}_{2}]", ip, assetTag, DateTime.Now.ToString("s"));
                    break;
            }
            outFilePath = Regex.Replace(outFilePath, @"\s+", "");
            outFilePath = Regex.Replace(outFilePath, @":", "");
            return outFilePath;


        }
        /// <summary>
        /// Returns the full tool path wrapped in double quotes, so a folder containing spaces stays
        /// one token. Other tools get an empty string.
        /// </summary>
        private string GetCommand(DiagnosticTool diagTool)
        {
            string toolcmd = "";
            Settings settings = Settings.GetInstance();
            switch (diagTool)
            {
                case DiagnosticTool.DSET:
                    toolcmd = string.Format("\"{0}\"", PathCombine(settings.DSETBinDir, DSETCommand));
                    break;
                case DiagnosticTool.LASSO:
                    toolcmd = string.Format("\"{0}\"", PathCombine(settings.LASSOInstallDir, LASSOCmd));
                    break;
            }
            return toolcmd;

        }

        /// <summary>
        /// Builds the optional argument tail from the model's OptionalArgs, split on '|'. A segment
        /// containing UN is formatted with the user name in {0} when a user name is set. Otherwise
        /// a segment containing PD is appended as is when a password exists, or one containing EP
        /// when an enable password exists; all other segments are dropped. Example: "-u {0}|-p"
        /// with user admin and a password gives " -u admin -p". Without OptionalArgs the result is
        /// a single space.
        /// </summary>
        private string GetOptionalArgs(DeviceCredentials devCredentials)
        {
            DevicesDevice device = DeviceFilter.Instance.GetDiagnosticForModel(myModel);
            if (device == null)
            {
                throw new Exception("Device diagnostic not defined.");
            }

            string optionalArgs = device.Diagnostic.OptionalArgs;
            StringBuilder optionalArgsValue = new StringBuilder(" ");
            if (optionalArgs != null && !("".Equals(optionalArgs)))
            {
                string[] provolatilityOptionalArgs = optionalArgs.Split('|');
                foreach (string optionalArg in provolatilityOptionalArgs)
                {
                    if (optionalArg.Contains("UN") && !String.IsNullOrWhiteSpace(devCredentials.userName))
                    {
                        myLogger.LogEvent(GetType().Name, LogLevel.Info, string.Format("Configuring with user name {0}.", devCredentials.userName));
                        optionalArgsValue.Append(string.Format(optionalArg, devCredentials.userName));
                    }
                    else if (optionalArg.Contains("PD") && (devCredentials.password != null))
                    {
                        optionalArgsValue.Append(" ");
                        optionalArgsValue.Append(optionalArg);
                    }
                    else if (optionalArg.Contains("EP") && (devCredentials.enablePassword != null))
                    {
                        optionalArgsValue.Append(" ");
                        optionalArgsValue.Append(optionalArg);
                    }

                }

            }
            return optionalArgsValue.ToString();
        }

        /// <summary>
        /// Builds the tool command line from DeviceFilter templates, myIP, myModel and
        /// m_OutputFile, and throws when required credentials or model data are missing.
        /// argumentForLog is non-null only in the LASSO community-string branches. There it holds
        /// just the templated part, without the optional, contact, PII, proxy and encryption
        /// additions. For DSET it is always null.
        /// </summary>
        private string GetArguments(DeviceCredentials devCredentials, out string argumentForLog )
        {
            string arguments="";
            Settings settings = Settings.GetInstance();
            string DecryptedArgString = null;

            switch (myTool)
            {
                case DiagnosticTool.DSET:
                    DevicesDevice devicedset = DeviceFilter.Instance.GetDiagnosticForType(myTool.ToString());
                    string dsetOutputPath = PathCombine(settings.ReportsDir + DSET_REPORT_PATH, m_OutputFile);
                    List<String>ipList=new List<String>();
                    // When myIP refers to one of this machine's IPv4 addresses, DSET runs locally
                    // and needs only the report path with -r.
                    ipList=GetAllIPsOfLocalHost();
                    if (GetResolvedConnectionIPAddress(myIP, ipList))
                    {
                        arguments = string.Format("-r \"{0}\"", dsetOutputPath);
                        myLogger.LogEvent(GetType().Name, LogLevel.Debug, string.Format("This is a Local Host. Need to pass only -r option to invoke {0} for {1} IP {2} Model.", myTool.ToString(), myIP, myModel));
                    }
                    else
                    {
                        // A remote DSET target needs a non-empty user name and password, or the
                        // run is aborted by this exception.
                        if (devCredentials.userName == null || devCredentials.userName.Length == 0 || devCredentials.password == null || devCredentials.password.Length == 0)
                        {
                            myLogger.LogEvent(GetType().Name, LogLevel.Info, string.Format("No Credentials assigned. Getting Arguments for Diagnotic Tool {0} IP {1} Model {2} OS {3}.", myTool.ToString(), myIP, myModel, myOSName));
                            throw new Exception("Unknown type, we cannot assign credentials");
                        }
                        // Template slots are {0} address, {1} user name and {2} report path; the
                        // password is not part of the string.
                        arguments = string.Format(devicedset.Diagnostic.Arguments, myIP, devCredentials.userName, dsetOutputPath);
                    }

                    if (!settings.FilterPII) //yes is for removal of PII, no for include PII
                    {
                        arguments += " -v yes"; //DSET default option is to exclude PII.
                    }
                    if (settings.EncryptDsetPwd)
                    {
                        arguments += " -e yes"; //Encrypt the password passed to it.

                    }
                    myLogger.LogEvent(GetType().Name, LogLevel.Verbose,
                                      string.Format(
                                          " Parameters to be sent to command to be executed. IP : {0}, UserName: {1}, Password:******, output file: {2}",
                                          myIP, devCredentials.userName, dsetOutputPath));
                    break;
                case DiagnosticTool.LASSO:
                    // myModel may have been changed by the credentials lookup. It must be set, and
                    // must map to a DeviceFilter entry, before any LASSO arguments can be built.
                    if (myModel == null)
                    {
                        myLogger.LogEvent(GetType().Name, LogLevel.Error, string.Format("Lasso cannot run as device model is null  for the IP {0} Model {1} OS {2}.", myIP, myModel, myOSName));
                        throw new Exception("DeviceType is required. Cant run Lasso");
                    }
                    DevicesDevice device = DeviceFilter.Instance.GetDiagnosticForModel(myModel);
                    if (device == null) 
                    {
                        myLogger.LogEvent(GetType().Name, LogLevel.Error, string.Format("Lasso cannot run as device diagnostic is not defined  for the IP {0} Model {1} OS {2}.", myIP, myModel, myOSName));
                        throw new Exception("Device diagnostic not defined. Cant run Lasso");
                    }

                    // Models whose trimmed, lowercased name contains any of the six model
                    // constants need a user name and a non-empty password. Other models may run
                    // without credentials.
                    if (myModel.TrimEnd().ToLower().Contains(CMC_DEVICE_MODEL.ToLower()) ||myModel.TrimEnd().ToLower().Contains(PLASMA_DEVICE_MODEL.ToLower()) || myModel.TrimEnd().ToLower().Contains(FX2_DEVICE_MODEL.ToLower()) || 
                        myModel.TrimEnd().ToLower().Contains(EQUALLOGIC_DEVICE_MODEL.ToLower()) || myModel.TrimEnd().ToLower().Contains(COMPELLENT_DEVICE_MODEL.ToLower()) || myModel.TrimEnd().ToLower().Contains(NASAPPLIANCE_DEVICE_MODEL.ToLower()))
                    {
                        if (String.IsNullOrEmpty(devCredentials.userName) || devCredentials.password == null || devCredentials.password.Length <= 0)
                        {
                            myLogger.LogEvent(GetType().Name, LogLevel.Error, string.Format("No Credentials assigned. Cant run Lasso. Getting Arguments for Diagnotic Tool {0} IP {1} Model {2} OS {3}.", myTool.ToString(), myIP, myModel, myOSName));
                            throw new Exception("Unknown type, we cannot assign credentials");
                        }
                    }

                    string lassoargs = null;
                    // Built from the raw ReportsDir setting with a literal backslash, and filled
                    // into template slot {3}.
                    string LassoOutputPath = settings.GetValue("ReportsDir") + @"\Lasso";
                   
                    

                    // Template slots are {0} address, {1} device type, {2} output file name and
                    // {3} output folder. For the two model constants tested here, a present
                    // community string is carried in slot {0} as "<address> -CS <string>".
                    if (myModel.ToLower().Contains(EQUALLOGIC_DEVICE_MODEL.ToLower()) || myModel.ToLower().Contains(NASAPPLIANCE_DEVICE_MODEL.ToLower()) )
                    {
                        if(devCredentials.communityString != null  )
                        {
                            string cssString = devCredentials.communityString;
                            lassoargs = string.Format(device.Diagnostic.Arguments, myIP +" -CS "+ cssString, device.Diagnostic.DeviceType, m_OutputFile, LassoOutputPath);
                            DecryptedArgString = string.Format(device.Diagnostic.Arguments, myIP +" -CS "+ cssString, device.Diagnostic.DeviceType, m_OutputFile, LassoOutputPath);
                        }
                        else
                        {
                           lassoargs = string.Format(device.Diagnostic.Arguments, myIP, device.Diagnostic.DeviceType, m_OutputFile, LassoOutputPath);
                        }
                    }
                    else if (myModel.ToLower().Contains(COMPELLENT_DEVICE_MODEL.ToLower()) && devCredentials.communityString != null)
                        {
                            string cssString = devCredentials.communityString;
                            string deviceType = "\"" + device.Diagnostic.DeviceType + "\"";
                            lassoargs = string.Format(device.Diagnostic.Arguments, myIP +" -CS "+ cssString, deviceType, m_OutputFile, LassoOutputPath);
                            DecryptedArgString = string.Format(device.Diagnostic.Arguments, myIP +" -CS "+ cssString, deviceType, m_OutputFile, LassoOutputPath);
                        }
                     else
                     {
                         lassoargs = string.Format(device.Diagnostic.Arguments,  myIP, device.Diagnostic.DeviceType, m_OutputFile, LassoOutputPath);
                     }

                    string optionalArgs = GetOptionalArgs(devCredentials);
                    // Layout is a space, the templated part, two spaces, then the optional tail,
                    // which itself starts with a space.
                    arguments = string.Format(" {0}  {1}", lassoargs, optionalArgs);
                    string contactName = "";
                    // The configured company name is quoted so that names with spaces stay one
                    // argument after -CN.
                    string quoutedCompanyName = "\"" + ApplicationSettings.CompanyName + "\"";
                    contactName = string.Format("{0} {1}", " -CN ", quoutedCompanyName);
                    arguments += contactName;
                    // -NU is always added; -Secured joins it only when PII is not filtered.
                    if (settings.FilterPII)
                    {
                        arguments += " -NU";
                    }
                    else
                    {
                        arguments += " -NU -Secured"; //Secured option is added to ensure lasso uses secure transfer to copy shares excluded from PII.
                    }

                    if (ApplicationSettings.UseProxySettings)
                    {
                        // Proxy templates come from the device definition: {0} is the server
                        // address and {1} the port. A user name template is added when proxy
                        // authentication is on. The proxy password is not placed in these
                        // arguments.
                        string proxySettings = string.Format(device.Diagnostic.OptionalProxyAddressArgs, ApplicationSettings.ProxyServerAddress, ApplicationSettings.ProxyPortNumber);
                        myLogger.LogEvent(GetType().Name, LogLevel.Verbose, "Proxy settings:" + proxySettings);
                        if (ApplicationSettings.UseProxyAuthentication)
                        {
                            proxySettings += " " + string.Format(device.Diagnostic.OptionalProxyCredentailsArgs, ApplicationSettings.ProxyUserName);
                            myLogger.LogEvent(GetType().Name, LogLevel.Verbose, "Picked up authenticated settings for user :" + ApplicationSettings.ProxyUserName);
                        }
                        arguments = arguments + " " + proxySettings;
                    }

                    if (settings.EncryptLassoPwd)
                    {
                        arguments += " -ENCR"; //Encrypt the password passed to it.

                    }
                     myLogger.LogEvent(GetType().Name, LogLevel.Verbose, string.Format(" Parameters to be sent to command to be executed. IP : {0}, device Type{1}, output file name {2}", myIP, device.Diagnostic.DeviceType , m_OutputFile));
                    break;
            }
            argumentForLog = DecryptedArgString;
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
    /// Static access to the fixed text held in ourDiagnosticsOnlyText.
    /// </summary>
    public static string DiagnosticsOnlyText { get { return ourDiagnosticsOnlyText; } }

    public bool GetResolvedConnectionIPAddress(string serverNameOrURL, List<String> ipList)
    {
        myLogger.LogEvent(GetType().Name, LogLevel.Verbose, "Checking whether " + serverNameOrURL + " local host ip addresses");

        IPHostEntry resolvedDNS = null;
        IPAddress ipToCheck = null;

        try
        {
            if (!IPAddress.TryParse(serverNameOrURL, out ipToCheck))
            {
                resolvedDNS = Dns.GetHostEntry(serverNameOrURL);
                if (resolvedDNS != null && resolvedDNS.AddressList != null && resolvedDNS.AddressList.Length > 0)
                {
                    if (resolvedDNS.AddressList.Length == 1)
                    {
                        ipToCheck = resolvedDNS.AddressList[0];

                        if (ipList.Contains(ipToCheck.ToString()))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        foreach (var ipAddress in resolvedDNS.AddressList)
                        {
                            //we only need ipv4 addresses - Diagnostic Utility doesn't accept IPv6 addresses. 
                            if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                            {
                                ipToCheck = ipAddress;
                                if (ipList.Contains(ipToCheck.ToString()))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }

            }
            else
            {
                if (ipList.Contains(ipToCheck.ToString()))
                {
                    return true;
                }
            }
            
        }
        catch (Exception e)
        {
            myLogger.LogEvent(GetType().Name, LogLevel.Error, "Error while trying to resolve Local Host IPAddress: " + e.Message);
        }

        return false;
    }


    public List<String> GetAllIPsOfLocalHost()
    {
        List<String> ipList = new List<String>();
        NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
        UnicastIPAddressInformationCollection unicastAdresses;
        foreach (NetworkInterface networkInterface in interfaces)
        {

            unicastAdresses = networkInterface.GetIPProperties().UnicastAddresses;
            foreach (var uniAddress in unicastAdresses)
            {
                //filter only ipv4 addresses. Diagnostic Utility doesn't accept IPv6 addresses. also exclude 127.0.0.1 address.
                if (uniAddress.Address.AddressFamily == AddressFamily.InterNetwork && uniAddress.Address.ToString() != "127.0.0.1")
                {
                    ipList.Add(uniAddress.Address.ToString());
                }
            }
        }

        return ipList;
    }

    private int UploadDiagnosticReport(out string uploadErrorMsg)
    {
        string commandTo32Bit = @"C:\Windows\SysWOW64\rundll32.exe";
        string commandTo64Bit = @"C:\Windows\System32\rundll32.exe";

        Settings settings = Settings.GetInstance();
        string toolType = null;
        string file = null;
        string targetDir = null;
        string errorCodeMsg = string.Empty;
        int result = -1;

        switch (myTool)
        {
            case DiagnosticTool.DSET:
                toolType = "4";
                file = PathCombine(settings.ReportsDir + DSET_REPORT_PATH, m_OutputFile);
                break;
            case DiagnosticTool.LASSO:
                toolType = "5";
                // m_OutputFile already ends in .zip, so this finds that exact file anywhere under
                // Lasso\results. If nothing matches, indexing the empty array throws outside the
                // try block below, and the exception reaches the catch in QueuedExecution.
                var inputFilePathLasso = Directory.GetFiles(settings.ReportsDir + string.Format("Lasso{0}results", Path.DirectorySeparatorChar), m_OutputFile, SearchOption.AllDirectories);
                file = inputFilePathLasso[0];
                
                // The uploaded file is a .gpg sibling of the zip. With PII filtering it is the zip
                // name plus .gpg; without filtering it is the name minus .zip plus
                // _Output.xml.gpg. Example: Report.zip becomes Report.zip.gpg or
                // Report_Output.xml.gpg.
                if (settings.FilterPII)
                {
                    file +=".gpg";
                }
                else
                {
                    file = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file)) + "_Output.xml.gpg";
                }
                
                break;
        }
        string parameters = string.Format("\"{0}\",RunDllInterface {1},{2}", PathCombine(settings.InstallDir, "FileUploadClient.dll"), file, toolType);
        string proxyArgs = null;
        if (ApplicationSettings.UseProxySettings)
        {
            // Produces "address:port", followed by either the user name and password or two null
            // placeholders, so the proxy part always has three comma-separated fields.
            proxyArgs = ApplicationSettings.ProxyServerAddress + ":" + ApplicationSettings.ProxyPortNumber;
            if (ApplicationSettings.UseProxyAuthentication)
            {
                // The proxy password is converted from its SecureString to plain text for the
                // command line.
                proxyArgs = proxyArgs + "," + ApplicationSettings.ProxyUserName + "," + PluginExtension.ConvertSecureStringToString(ApplicationSettings.ProxyPassword);
            }
            else
            {
                proxyArgs += ",null,null";
            }
        }
        else
        {
            proxyArgs = "null,null,null";
        }

        parameters = parameters + "," + proxyArgs;
        try
        {
            // SysWOW64 exists on 64-bit Windows, so the 32-bit rundll32 is preferred there; 32-bit
            // Windows has only System32 and uses that.
            if (File.Exists(commandTo32Bit))
            {
                result = ExecuteUpload(commandTo32Bit, parameters, file, out errorCodeMsg);
            }
            else if (File.Exists(commandTo64Bit))
            {
                result = ExecuteUpload(commandTo64Bit, parameters, file, out errorCodeMsg);
            }
            else
            {
                // Any non-zero value sends ProcessDiagnosticResults to the failure path, which
                // here yields SA_1.
                result = 1;
                errorCodeMsg = "rundll32.exe is missing.  Cannot upload periodic collection report.";
                myLogger.LogEvent(GetName(), LogLevel.Error, "rundll32.exe is missing.  Cannot upload periodic collection report.");
            }
        }
        catch (Exception e)
        {
            // result stays -1 and the message stays empty, which the caller records as SA_-1.
            myLogger.LogEvent(GetName(), LogLevel.Error, "Cannot upload periodic collection report :" + e.Message);
        }
        uploadErrorMsg = errorCodeMsg;
        return result;
    }

    /// <summary>
    /// Runs the upload command in the tool's working directory with the shared timeout and no
    /// password input. A non-zero exit code is turned into a message using the
    /// StatusCollectionUpload values. Codes outside those values map to "Unknown error", and zero
    /// leaves the message empty.
    /// </summary>
    private int ExecuteUpload(string command, string arguments, string filename, out string uploadErrorMsg)
    {
        string errorCodeMsg = string.Empty;

        myLogger.LogEvent(GetName(), LogLevel.Debug, string.Format("Starting to upload periodic collection report {0}", filename));

        string workingDir = GetWorkingDirectory(myTool);
        // The null password array means nothing beyond the argument string is passed to the upload
        // process.
        int result = ExecuteCommand(command, arguments, workingDir, DefaultTimeout, null);

        myLogger.LogEvent(GetType().Name, LogLevel.Verbose, string.Format("Command executed {0} .  Finished with error code {1}", command, result));

        if (result != 0)
        {
            switch (result)
            {
                case (int)DiagnosticHelper.StatusCollectionUpload.Success:
                    errorCodeMsg = "The function invocation was successfull";
                    break;
                case (int)DiagnosticHelper.StatusCollectionUpload.OtherUploadError:
                    errorCodeMsg = "An unknown error occured.";
                    break;
                case (int)DiagnosticHelper.StatusCollectionUpload.InvalidParams:
                    errorCodeMsg = "Parameter passed to the function or from RunDll32.exe is not valid.";
                    break;
                case (int)DiagnosticHelper.StatusCollectionUpload.IOError:
                    errorCodeMsg = "File size is greater than 4GB or there is a disk error while reading the content.";
                    break;
                case (int)DiagnosticHelper.StatusCollectionUpload.InvalidCert:
                    errorCodeMsg = "SSL certificate is not valid";
                    break;
                case (int)DiagnosticHelper.StatusCollectionUpload.ConfigError:
                    errorCodeMsg = "Not used";
                    break;
                case (int)DiagnosticHelper.StatusCollectionUpload.ServerError:
                    errorCodeMsg = "Server failure. Could be no route, proxy failure or an actual server error";
                    break;
                case (int)DiagnosticHelper.StatusCollectionUpload.InvalidServiceTag:
                    errorCodeMsg = "File name /path is not valid";
                    break;
                case (int)DiagnosticHelper.StatusCollectionUpload.TimeLimitExceeded:
                    errorCodeMsg = "Not used";
                    break;
                case (int)DiagnosticHelper.StatusCollectionUpload.InitFailure:
                    errorCodeMsg = "Intializing the module failed.";
                    break;
                case (int)DiagnosticHelper.StatusCollectionUpload.ProxyAuthRequired:
                    errorCodeMsg = "Proxy server requires authentication. Aborting";
                    break;
                case (int)DiagnosticHelper.StatusCollectionUpload.ProxyAuthTypeNotSupported:
                    errorCodeMsg = "Unsupported proxy authentication is specified";
                    break;
                case (int)DiagnosticHelper.StatusCollectionUpload.InvalidProxyCreds:
                    errorCodeMsg = "Proxy authentication failed.";
                    break;
                default:
                    errorCodeMsg = "Unknown error";
                    break;
            }
            // Logged at Error with the numeric code and its message. The same message is handed
            // back to the caller through uploadErrorMsg.
            myLogger.LogEvent(GetName(), LogLevel.Error, string.Format("Periodic collection report upload failed with error code {0} due to: {1}", result, errorCodeMsg));
        }
        else
        {
            myLogger.LogEvent(GetName(), LogLevel.Debug, "Periodic collection report uploaded successfully.");
        }
        uploadErrorMsg = errorCodeMsg;
        return result;
    }
    
}
}
