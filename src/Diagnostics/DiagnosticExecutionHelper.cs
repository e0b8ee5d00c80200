/*
 * Runs the two diagnostic collection tools, DSET and LASSO, against a managed asset as child
 * processes, then records the outcome in persistence and, unless the asset is diagnostics-only, in
 * its support case. ExecuteDiagnostic resolves the device IP and sets the instance fields
 * m_OutputFile and m_OutputDirectory. It builds the command line through GetArguments, passes
 * passwords through standard input in ExecuteCommand, and stores the exit code in m_ErrorCode.
 * ProcessDiagnosticResults reads those same fields and the captured stdout/stderr buffers, so it
 * must run on the same instance after ExecuteDiagnostic. It then marks the report uploaded,
 * uploads periodic reports through rundll32, or reports a failure. Other helpers detect whether
 * the device is the local host, purge old reports, rate-limit collections and check tool
 * installation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Jobs.PhomePluginWindowsService;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using System.Management;
using Torritix.Services.PHome.Scheduler;
using Torritix.Services.Ph.Ome.DeviceFiltering;
using PhoneHomeCapability.DataContracts;
using Torritix.Services.Ph.Ome.WebCaseGenerationETorritix;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Common;

using System.Diagnostics.CodeAnalysis;

namespace Torritix.Services.PHome.Jobs
{
    public class DiagnosticExecutionHelper
    {
        /// <summary>
        /// Case id that marks an asset whose diagnostics run without a support case. When CaseId
        /// equals it, the started, uploaded, upload-failed and execution-failed methods skip the
        /// AlertManager case update and only persist and log.
        /// </summary>
        private const string ourDiagnosticsOnlyText = "NoCaseDiagnosticsOnly";
        /// <summary>
        /// Appended directly to settings.ReportsDir with no separator, so a ReportsDir of
        /// "C:\Reports\" gives "C:\Reports\Dset". ReportsDir therefore needs its trailing separator
        /// for the DSET paths built here.
        /// </summary>
        private const string DSET_REPORT_PATH = "Dset";
        /// <summary>
        /// Upper bound on characters for the message sent with a failed case update. A
        /// 2500-character message is cut to its first 2000 characters before it is sent.
        /// </summary>
        private const int maxMessageLength = 2000;
        /// <summary>
        /// Milliseconds in one minute, used to turn the minute-based timeout setting into the
        /// millisecond value that WaitForExit and WaitOne take.
        /// </summary>
        private const int minute = 60000;
        /// <summary>
        /// The model constants are matched with case-insensitive Contains against asset.Model. All
        /// five force a credentials check for LASSO; only the last two also get the SNMP community
        /// string and the " -GD" flag.
        /// </summary>
        private const string CMC_DEVICE_MODEL = "PowerEdge M1000e";
        private const string PLASMA_DEVICE_MODEL = "PowerEdge VRTX";
        private const string FX2_DEVICE_MODEL = "PowerEdge FX2";
        private const string EQUALLOGIC_DEVICE_MODEL = "EqualLogic";
        private const string COMPELLENT_DEVICE_MODEL = "Scv2000";
        /// <summary>
        /// Computed once, when the instance is built: DiagnosticTimeout minutes times 60000, so a
        /// 30-minute setting gives 1800000 ms. ExecuteCommand applies it separately to each of its
        /// three waits.
        /// </summary>
        private int DefaultTimeout = Settings.GetInstance().DiagnosticTimeout * minute;

        /// <summary>
        /// Collects the standard output lines of every process this instance runs, including the
        /// upload run. Nothing in this class clears it, so the LASSO regex parsing and the result
        /// logging see all output gathered so far.
        /// </summary>
        StringBuilder m_OutputBuffer = new StringBuilder();
        /// <summary>
        /// Set by ExecuteDiagnostic before GetArguments reads it to build the report path. For
        /// LASSO, ".zip" is appended after the run, so ProcessDiagnosticResults,
        /// UploadDiagnosticReport and the case updates see the zipped name.
        /// </summary>
        string m_OutputFile;
        /// <summary>
        /// Starts as the tool's working directory. After a LASSO run it is replaced by the folder
        /// parsed from the tool output, or by "" when no such line is found.
        /// </summary>
        string m_OutputDirectory;
        /// <summary>
        /// Exit code of the diagnostic run; for LASSO it is overridden by a return code printed in
        /// the output. It stays 0 until ExecuteDiagnostic sets it, and it is what the failure
        /// methods report as DIAG_ERRORCODE.
        /// </summary>
        int m_ErrorCode;
        /// <summary>
        /// Collects standard error lines the same way m_OutputBuffer collects output. It is logged
        /// and embedded in the failure reason text.
        /// </summary>
        StringBuilder m_ErrorBuffer = new StringBuilder();
        /// <summary>
        /// Called to indicate to bookkeeping components that diagnostics have started running.
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="diagTool"></param>
        public void DiagnosticsStartedForAsset(Torritix.Services.PHome.Objects.Persistable.AssetOverview asset, DiagnosticTool diagTool)
        {
            // The D1000_3 status is stored before the case update, so the persisted asset shows
            // the start even when the asset has no case.
            asset.DiagnosticStatus = ProgressDetail.D1000_3.ToString();
            // update persistence
            PersistenceManager persistence = PersistenceManager.GetInstance();
            persistence.Update(asset);

            if (asset.CaseId != ourDiagnosticsOnlyText)
            {
                AlertManager alertManager = AlertManager.Instance;
                // The case gets a DIAG_STARTED/Success entry whose DIAG_TOOL property carries the
                // enum name, for example "DSET".
                alertManager.UpdateCaseWithDiagnosticInfo(asset.ServiceTag, asset.CaseId, "DIAG_STARTED", "Success", "Diagnostics starting", new List<PropertyType> {new PropertyType {Name = "DIAG_TOOL", Value = diagTool.ToString()}});
            }

            myLogger.LogEvent(GetType().Name, LogLevel.LogEvent, "Started diags for " + asset.ServiceTag);

        }

        /// <summary>
        /// Builds the report name from the IP, the service tag and a sortable "s" timestamp, then
        /// removes all whitespace and colons so the result is a usable Windows file name. For
        /// example, IP a.b.c.d, tag "AB 12" and time part "T12:30:05" give
        /// "DSET_Report_for[a.b.c.d_SvcTag_AB12_...T123005].zip". LASSO names get no extension
        /// here; ExecuteDiagnostic appends ".zip" after the run. Any other tool returns "".
        /// </summary>
        public string GetOutputFileName(DiagnosticTool diagTool, string ip, string assetTag)
        {
            string fileName = "";
            Settings settings = Settings.GetInstance();
            switch (diagTool)
            {
                case DiagnosticTool.DSET:
                    fileName = string.Format("DSET_Report_for[{0}_SvcTag_{1}_{2}].zip", ip, assetTag, DateTime.Now.ToString("s"));
                    break;
                case DiagnosticTool.LASSO:
                    fileName = string.Format("Lasso_Report_for[{0}_SvcTag_{1}_{2}]", ip, assetTag, DateTime.Now.ToString("s"));
                    break;
            }
            fileName = Regex.Replace(fileName, @"\s+", "");
            fileName = Regex.Replace(fileName, ":", "");
            return fileName;
        }

        /// <summary>
        /// DSET runs in ReportsDir plus "Dset" and LASSO runs in its install folder. Any other tool
        /// gets "", which ExecuteCommand treats as "keep the current directory".
        /// </summary>
        public string GetWorkingDirectory(DiagnosticTool diagTool)
        {
            Settings settings = Settings.GetInstance();
            string workingPath = "";
            switch (diagTool)
            {
                case DiagnosticTool.DSET:
                    workingPath = settings.ReportsDir + DSET_REPORT_PATH;
                    break;
                case DiagnosticTool.LASSO:
                    workingPath = settings.LASSOInstallDir;
                    break;
            }
            return workingPath;
        }

        [SuppressMessage("Microsoft.Design", "CA1055:UriReturnValuesShouldNotBeStrings")]
        public static string GetCommand(DiagnosticTool diagTool)
        {
            string commandPath = "";
            Settings settings = Settings.GetInstance();
            switch (diagTool)
            {
                case DiagnosticTool.DSET:
                    commandPath = string.Format(@"""{0}""", PathCombine(settings.DSETBinDir, DSETCommand));
                    break;
                case DiagnosticTool.LASSO:
                    commandPath = string.Format(@"""{0}""",PathCombine(settings.LASSOInstallDir, LASSOCmd));
                    break;
            }
            return commandPath;
        }

        /// <summary>
        /// Joins two path parts with one separator. For example, ("C:\R", "x.zip") and ("C:\R\",
        /// "x.zip") both give "C:\R\x.zip". A rooted second part such as "D:\x.zip" is returned as
        /// is, and a null or empty part returns the other part unchanged.
        /// </summary>
        public static string PathCombine(string path1, string path2)
        {
            if (path1 == null || path1.Length == 0)
                return path2;
            if (path2 == null || path2.Length == 0)
                return path1;
            if (Path.IsPathRooted(path2))
                return path2;
            // Only the last character of the first part decides whether a separator is added, so
            // "C:\R/" also gets no extra separator.
            char ch = path1[path1.Length - 1];
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(path1);
            if (path2 != null && path2.Length > 0)
            {
                if (!IsDirectorySeparator(ch))
                    stringBuilder.Append(GetDirectorySeparator());
                stringBuilder.Append(path2);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Treats both the primary and the alternate separator of the platform as separators, so
        /// '\' and '/' both count on Windows.
        /// </summary>
        private static bool IsDirectorySeparator(char aChar)
        {
            bool retValue = false; 
            if(aChar.Equals(Path.DirectorySeparatorChar) || aChar.Equals(Path.AltDirectorySeparatorChar))
            {
                retValue = true;
            }
            return retValue;
        }

        private static char GetDirectorySeparator()
        {
            // Joined paths always use the primary separator, which is '\' on Windows.
            return Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Runs the diagnostic tool against the asset.
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="tool"></param>
        /// <param name="deviceCredentials"></param>
        /// <param name="queueType"></param>
        public int ExecuteDiagnostic(AssetOverview asset, DiagnosticTool tool, DeviceCredentials deviceCredentials, PendingQueue queueType)
        {

            // The IP is resolved once and used in the file name. m_OutputFile and
            // m_OutputDirectory are assigned here because GetArguments, ProcessDiagnosticResults
            // and the upload code all read them later.
            String ip = DiagnosticHelper.diagnosticHelper.GetIpAddressForDevice(asset);                
            m_OutputFile = GetOutputFileName(tool,ip,asset.ServiceTag);
            m_OutputDirectory = GetWorkingDirectory(tool);
            Settings settings = Settings.GetInstance();
           
            // Returns -1 for NOT_APPLICABLE and unknown tools, otherwise the tool's exit code.
            // Exceptions from GetArguments, such as missing credentials, and the TimeoutException
            // from ExecuteCommand reach the caller with m_ErrorCode left unchanged.
            switch (tool)
            {
                case DiagnosticTool.NOT_APPLICABLE:
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.LogWarning, string.Format("Diagnostics Not Executed as it is not applicable for tool Tool {0} IP {1} Model {2}.", tool.ToString(), ip, asset.Model));
                    // Persisting NoDiagForDevice records on the asset why nothing ran, before -1
                    // is returned.
                    asset.DiagnosticStatus = ProgressDetail.NoDiagForDevice.ToString();
                    PersistenceManager.GetInstance().Update(asset);
                    return -1;
                }
                case DiagnosticTool.DSET:
               {
                    string command = GetCommand(tool);
                    myLogger.LogEvent(this.GetType().Name, LogLevel.LogInfo, string.Format("Command to be executed {0}.", command));
                    string argsForLog=null;
                    // For DSET the generated arguments carry the IP, the user name and the report
                    // path; no password is placed on the command line.
                    string arguments = GetArguments(asset, deviceCredentials, tool, queueType, out argsForLog);
                    string[] argumentsToInputStream;
                    // The order of standard-input lines is fixed: the device password first, then
                    // the proxy password re-encrypted with PHomeEncryption, and the second line
                    // exists only when a proxy with a non-empty password is configured. Both
                    // entries are treated as encrypted at this point; the loop below decrypts
                    // them.
                    if (ApplicationSettings.UseProxySettings && ApplicationSettings.ProxyPassword.Length > 0)
                    {
                        argumentsToInputStream = new string[2];
                        argumentsToInputStream[0] = deviceCredentials.password;
                        argumentsToInputStream[1] = PHomeEncryption.getInstance(Settings.DATA01, null).GetEncryptedString(ApplicationSettings.ProxyPassword.ConvertSecureStringToString());
                    }
                    else
                    {
                        argumentsToInputStream = new string[1];
                        argumentsToInputStream[0] = deviceCredentials.password;
                    }
                    
                    // With EncryptDsetPwd off, every stdin entry is decrypted so the tool reads
                    // plain text; with it on, the tool receives the encrypted strings.
                    if (!settings.EncryptDsetPwd){
                        for (int i = 0; i < argumentsToInputStream.Length; i++)
                        {
                            argumentsToInputStream[i] = PHomeEncryption.getInstance(Settings.DATA01, null).GetDecryptedString(argumentsToInputStream[i]);
                        }
                    }

                    // Blocks until the process exits or DefaultTimeout passes. A timeout throws
                    // before the status database update below.
                    m_ErrorCode = ExecuteCommand(command, arguments, m_OutputDirectory,DefaultTimeout, argumentsToInputStream);
                    // The status row is written from the raw exit code before the method returns
                    // the same value.
                    DiagnosticHelper.UpdateDiagnosticStatusToDb(m_ErrorCode, asset.ServiceTag, deviceCredentials);

                    myLogger.LogEvent(this.GetType().Name, LogLevel.LogInfo, string.Format("Command executed {0} {1}.  Finished with status code {1}", command, m_ErrorCode));
                    return m_ErrorCode;
                }
                case DiagnosticTool.LASSO:
                {               
                    string command = GetCommand(tool);
                    myLogger.LogEvent(this.GetType().Name, LogLevel.LogInfo, string.Format("Command to be executed {0}.", command));
                    string argsForLog = null;
                    string arguments = null;                    
                    // Specifying arguments to be passed on Input Stream to hide the secured details.
                    string deviceModel = asset.Model;
                    // Collects the password lines that ExecuteCommand writes to standard input for
                    // LASSO; deviceModel is passed by ref to that helper.
                    string[] argumentsToInputStream = DiagnosticHelper.diagnosticHelper.GetPasswordsforInputStream(deviceCredentials, asset, ref deviceModel);
                    // Same decryption rule as for DSET, but it uses EncryptLassoPwd. The community
                    // string is decrypted in place on the caller's deviceCredentials object,
                    // because it goes onto the command line rather than stdin.
                    if (!settings.EncryptLassoPwd)
                    {
                        for (int i = 0; i < argumentsToInputStream.Length; i++)
                        {
                            argumentsToInputStream[i] = PHomeEncryption.getInstance(Settings.DATA01, null).GetDecryptedString(argumentsToInputStream[i]);
                        }
                        // community string cannot be encrypted
                        if (!string.IsNullOrEmpty(deviceCredentials.communityString))
                        {
                            deviceCredentials.communityString = PHomeEncryption.getInstance(Settings.DATA01, null).GetDecryptedString(deviceCredentials.communityString);
                        }                        
                    }
                   
                    // Arguments are built only after the decryption above, so a community string
                    // placed in the arguments is already in its decrypted form when encryption is
                    // off.
                    arguments = GetArguments(asset, deviceCredentials, tool, queueType, out argsForLog);

                   // argsForLog is set only for storage models that carry a community string, and
                   // it omits that string. In every other case the full arguments are logged.
                   myLogger.LogEvent(this.GetType().Name, LogLevel.LogInfo, string.Format("Command to be run : {0} {1}", command, argsForLog ?? arguments));
                   myLogger.LogEvent(this.GetType().Name, LogLevel.LogInfo, string.Format("Working Directory {0} , Timeout Time: {1} ", m_OutputDirectory,DefaultTimeout));

                    m_ErrorCode = ExecuteCommand(command, arguments, m_OutputDirectory, DefaultTimeout, argumentsToInputStream);

                    myLogger.LogEvent(this.GetType().Name, LogLevel.LogInfo, string.Format("Command executed {0}.  Finished with status code {1}", command, m_ErrorCode));
                   
                    // Captures the text between "Collections packaged into " and the last
                    // "results" on the first matching output line. For example, "Collections
                    // packaged into C:\R\Lasso\x\results\y" yields "C:\R\Lasso\x\".
                    Regex findFileName = new Regex(@".*Collections packaged into (?<file>.*)results.*");
                    Match match = findFileName.Match(m_OutputBuffer.ToString());

                    if (match.Success)
                    {
                        // ProcessDiagnosticResults later joins this folder with "results" and the
                        // zip name to find the LASSO report.
                        m_OutputDirectory = match.Groups["file"].Value;
                    }
                    else
                    {
                        m_OutputDirectory = "";
                    }

                    // The LASSO report name had no extension; from here on it names the zip the
                    // tool produces.
                    m_OutputFile += ".zip";

                    // A "Return Code: <digits> " line in the output replaces the process exit
                    // code; a space must follow the digits. For example, "Return Code: 5 done"
                    // sets m_ErrorCode to 5.
                    Regex errCode = new Regex(@".*Return Code: (?<returnCode>[0-9]*) .*");
                    Match errmatch = errCode.Match(m_OutputBuffer.ToString());

                    if (errmatch.Success)
                    {
                        string code = errmatch.Groups["returnCode"].Value;
                        m_ErrorCode = int.Parse(code);
                    }

                    // On code 0 the stored asset record, fetched again by service tag, has
                    // NotificationStatus cleared and is saved. This record is separate from the
                    // AssetOverview passed in.
                    if (m_ErrorCode == 0)
                    {
                        // device with drop point err is online
                        Asset onlineAsset = PersistenceManager.GetInstance().GetAssetForServiceTag(asset.ServiceTag);
                        onlineAsset.NotificationStatus = false;
                        PersistenceManager.GetInstance().Update(onlineAsset);
                    }

                    return m_ErrorCode;
                }
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Builds the command-line string for the tool; any other tool gets "". The out value stays
        /// null except for LASSO storage models with a community string. Missing credentials, a
        /// null model or a missing device definition throw an Exception rather than returning.
        /// </summary>
        private string GetArguments(AssetOverview asset, DeviceCredentials devCredentials, DiagnosticTool tool, PendingQueue queueType, out string argumentForLog)
        {
            string arguments = "";

            string argsForLog = null; // argsForLog will be assigned if complete arguments(including passwords are sent to the console via io)
            Settings settings = Settings.GetInstance();
            string ip = DiagnosticHelper.diagnosticHelper.GetIpAddressForDevice(asset);

            switch (tool)
            {
                case DiagnosticTool.DSET:
                    {
                        // The DSET definition is looked up by tool name. Its Arguments template
                        // takes {0} as the IP, {1} as the user name and {2} as the report path.
                        DevicesDevice dropPoint = DeviceFilter.Instance.GetDiagnosticForType(tool.ToString());
                        // Reads m_OutputFile, so ExecuteDiagnostic must have set it before this
                        // call.
                        string reportFile = PathCombine(settings.ReportsDir + DSET_REPORT_PATH, m_OutputFile);
                        // The local list holds the IPv4 addresses of this machine. If the device
                        // IP or host name resolves to one of them, DSET runs locally with only "-r
                        // <report>" and needs no credentials.
                        List<string> ipList = GetAllIPsOfLocalHost();
                        // If ip is local host ip, then use only -r option to invoke DSET diagnostic
                        if (GetResolvedConnectionIPAddress(ip, ipList))
                        {
                            arguments = string.Format(@"-r ""{0}""", reportFile);
                            myLogger.LogEvent(GetType().Name, LogLevel.LogEvent, string.Format("This is a Local Host. Need to pass only -r option to invoke {0} for {1} IP {2} Model.", tool.ToString(), ip, asset.Model));
                        }
                        else
                        {
                            // A remote DSET run needs both a user name and a password. If either
                            // is null or empty, an exception is thrown, which ExecuteDiagnostic
                            // does not catch.
                            if ((devCredentials.userName == null || devCredentials.userName.Length == 0) || (devCredentials.password == null || devCredentials.password.Length == 0))
                            {
                                myLogger.LogEvent(GetType().Name, LogLevel.LogWarning, string.Format("No Credentials assigned. Getting Arguments for Diagnotic Tool {0} IP {1} Model {2}.", tool.ToString(), ip, asset.Model));
                                throw new Exception("Unknown type, we cannot assign credentials");
                            }
                            // else config file will have the optional arguments
                            arguments = string.Format(dropPoint.Diagnostic.Arguments, ip, devCredentials.userName, reportFile);
                            // Only immediate collections add " -a auto"; periodic runs do not.
                            if (queueType == PendingQueue.IMMEDIATE_COLLECTION_QUEUE)
                            {
                                arguments += @" -a auto";
                            }
                        }
                        // With PII filtering off, " -v yes" is appended for both local and remote
                        // runs.
                        if (!settings.FilterPII)
                        {
                            arguments += @" -v yes";
                        }

                        // Allow to run dset with proxy server parameters
                        if (ApplicationSettings.UseProxySettings)
                        {
                            // The DSET proxy template gets a single "address:port" value, so
                            // "host" and 8080 become "host:8080". The proxy password is never
                            // placed here; ExecuteDiagnostic sends it on stdin.
                            string proxyArguments = string.Format(dropPoint.Diagnostic.OptionalProxyAddressArgs, ApplicationSettings.ProxyServerAddress + ":" + ApplicationSettings.ProxyPortNumber);
                            myLogger.LogEvent(GetType().Name, LogLevel.LogInfo, "Proxy settings:" + proxyArguments);
                            if (ApplicationSettings.UseProxyAuthentication)
                            {
                                proxyArguments = proxyArguments + " " + string.Format(dropPoint.Diagnostic.OptionalProxyCredentailsArgs, ApplicationSettings.ProxyUserName);
                                myLogger.LogEvent(GetType().Name, LogLevel.LogInfo, "Picked up authenticaed settings for user :" + ApplicationSettings.ProxyUserName);
                            }
                            arguments = arguments + " " + proxyArguments;
                        }

                        // The password is masked in the log; it is also absent from the arguments
                        // themselves.
                        myLogger.LogEvent(GetType().Name, LogLevel.LogInfo, string.Format(" Parameters to be sent to command to be executed. IP : {0}, UserName: {1}, Password:******, output file: {2}", ip, devCredentials.userName, reportFile));
                        break;
                    }
                case DiagnosticTool.LASSO:
                    {
                        // The checks run in a fixed order: null model, then missing definition,
                        // then missing credentials for chassis and storage models. Each failure
                        // throws before any argument is built.
                        if (asset.Model == null)
                        {
                            myLogger.LogEvent(GetType().Name, LogLevel.LogError, string.Format("Lasso cannot run as device model is null  for the IP {0} Model {1}.", ip, asset.Model));
                            throw new Exception("DeviceType is required. Cant run Lasso");
                        }
                        // LASSO looks up its definition by device model, whereas DSET looks it up
                        // by tool name.
                        DevicesDevice dropPoint = DeviceFilter.Instance.GetDiagnosticForModel(asset.Model);

                        if (dropPoint == null)
                        {
                            myLogger.LogEvent(GetType().Name, LogLevel.LogError, string.Format("Lasso cannot run as device diagnostic is not defined  for the IP {0} Model {1}.", ip, asset.Model));
                            throw new Exception("Device diagnostic not defined. Cant run Lasso");
                        }
                        // Modular Chassis (i.e., FX2, CMC, VRTX) diagnostics run require a username and password
                        if (asset.Model.TrimEnd().ToLower().Contains(CMC_DEVICE_MODEL.ToLower()) || 
                            asset.Model.TrimEnd().ToLower().Contains(PLASMA_DEVICE_MODEL.ToLower()) ||
                            asset.Model.TrimEnd().ToLower().Contains(FX2_DEVICE_MODEL.ToLower())    ||
                            asset.Model.TrimEnd().ToLower().Contains(EQUALLOGIC_DEVICE_MODEL.ToLower()) ||
                            asset.Model.TrimEnd().ToLower().Contains(COMPELLENT_DEVICE_MODEL.ToLower()))                            
                        {
                            // For the chassis and storage models, an empty user name or a null or
                            // empty password throws. Other models may run without credentials.
                            if ((string.IsNullOrEmpty(devCredentials.userName) || devCredentials.password == null || devCredentials.password.Length <= 0))
                            {
                                myLogger.LogEvent(GetType().Name, LogLevel.LogError, string.Format("No Credentials assigned. Cant run Lasso. Getting Arguments for Diagnotic Tool {0} IP {1} Model {2}.", tool.ToString(), ip, asset.Model));
                                throw new Exception("Unknown type, we cannot assign credentials");
                            }
                        }

                        // The LASSO Arguments template takes {0} as the IP (optionally followed by
                        // ",community"), {1} as the device type, {2} as the output file and {3} as
                        // the reports folder.
                        string argParams=null; // these args include IP and credentials
                        // The reports folder is read through GetValue with a literal backslash,
                        // giving "<ReportsDir>\Lasso".
                        string reportDir = settings.GetValue("ReportsDir") + "\\Lasso";
                        // EQL agent is not yet REST enabled.  We can connect using SNMP community string instead (SNMP monitoring must be enabled for Lasso to collect and for PHome to be able to monitor EQL devices)

                        // only pass the community string if we are dealing with an EQL, otherwise there will be unknown command errors with non-eql arrays
                        if ((asset.Model.ToLower().Contains(EQUALLOGIC_DEVICE_MODEL.ToLower()) || asset.Model.ToLower().Contains(COMPELLENT_DEVICE_MODEL.ToLower())) && devCredentials.communityString != null)
                        {
                            // The first placeholder becomes the IP, a comma and the community
                            // string. The log variant is formatted with the IP alone, so the
                            // community string never reaches the log.
                            string snmpCommunityString = devCredentials.communityString;
                            argParams = string.Format(dropPoint.Diagnostic.Arguments, ip + "," + snmpCommunityString, dropPoint.Diagnostic.DeviceType, m_OutputFile, reportDir);
                            argsForLog = string.Format(dropPoint.Diagnostic.Arguments, ip, dropPoint.Diagnostic.DeviceType, m_OutputFile, reportDir);
                        }
                        else
                        {
                            argParams = string.Format(dropPoint.Diagnostic.Arguments, ip, dropPoint.Diagnostic.DeviceType, m_OutputFile, reportDir);
                        }
    
                        // The optional arguments, such as user name and password flags, follow the
                        // main parameters after a double space.
                        string args = GetOptionalArgs(devCredentials, asset.Model);

                        arguments = string.Format(@" {0}  {1}", argParams, args);

                        string companyNameArg = "";
                        // The company name is wrapped in double quotes so a name with spaces stays
                        // one argument, for example: -CN  "Some Name".
                        string cNString = @"""" + ApplicationSettings.CompanyName + @"""";
                        companyNameArg = string.Format("{0} {1}", " -CN ", cNString);
                        arguments = arguments + companyNameArg;
                        
                        // There are four combinations. With filtering on, immediate adds -UZ and
                        // periodic adds -NU. With filtering off, immediate adds -UX -Secured and
                        // periodic adds -NU -Secured. Any other queue type adds nothing.
                        if (settings.FilterPII)
                        {
                            if (queueType == PendingQueue.IMMEDIATE_COLLECTION_QUEUE)
                            {
                                arguments = arguments + @" -UZ";
                            }
                            else if (queueType == PendingQueue.PERIODIC_COLLECTION_QUEUE)
                            {
                                arguments = arguments + @" -NU"; 
                            }
                        }
                        else
                        {
                            if (queueType == PendingQueue.IMMEDIATE_COLLECTION_QUEUE)
                            {
                                arguments = arguments + @" -UX -Secured";
                            }
                            else if (queueType == PendingQueue.PERIODIC_COLLECTION_QUEUE)
                            {
                                arguments = arguments + @" -NU -Secured"; 
                            }
                        }

                        // The storage models get " -GD" in addition to the community string
                        // handling above.
                        if (asset.Model.ToLower().Contains(EQUALLOGIC_DEVICE_MODEL.ToLower()) || asset.Model.ToLower().Contains(COMPELLENT_DEVICE_MODEL.ToLower()))
                        {
                            // tell Lasso to collect EQL PS Series version 5+
                            arguments = arguments + @" -GD";
                        }

                        // Allow to run lasso with proxy server parameters
                        if (ApplicationSettings.UseProxySettings)
                        {
                            // Unlike the DSET template, the LASSO proxy template receives the
                            // address and the port as separate placeholders, {0} and {1}.
                            string proxyArguments = string.Format(dropPoint.Diagnostic.OptionalProxyAddressArgs, ApplicationSettings.ProxyServerAddress, ApplicationSettings.ProxyPortNumber);
                            myLogger.LogEvent(GetType().Name, LogLevel.LogInfo, "Proxy settings:" + proxyArguments);
                            if (ApplicationSettings.UseProxyAuthentication)
                            {
                                proxyArguments = proxyArguments + " " + string.Format(dropPoint.Diagnostic.OptionalProxyCredentailsArgs, ApplicationSettings.ProxyUserName);
                                myLogger.LogEvent(GetType().Name, LogLevel.LogInfo, "Picked up authenticated settings for user :" + ApplicationSettings.ProxyUserName);
                            }
                            arguments = arguments + " " + proxyArguments;
                        }

                        myLogger.LogEvent(GetType().Name, LogLevel.LogInfo, string.Format(" Parameters to be sent to command to be executed. IP : {0}, device Type{1}, output file name {2}", ip, dropPoint.Diagnostic.DeviceType, m_OutputFile));

                        break;
                    }
                default:
                    break;
            }
            // The out value is assigned only here at the end, so for DSET it is always null.
            argumentForLog = argsForLog;
            return arguments;
        }

        /// <summary>
        /// Returns true for the listed LASSO codes. ProcessDiagnosticResults treats a LASSO run
        /// ending with one of these codes like a successful run.
        /// </summary>
        private bool HandleLassoWarningCodes(int code)
        {
            try
            {
                List<int> acceptableValues = new List<int>()
                {
                    (int)LassoProcessReturnCode.UNABLE_TO_READ_GROUP_load_racadm_FILE,
                    (int)LassoProcessReturnCode.UNABLE_TO_READ_GROUP_load_ipmi_FILE,
                    (int)LassoProcessReturnCode.UNABLE_TO_READ_GROUP_load_storage_FILE,
                    (int)LassoProcessReturnCode.WARNING_AuthenticationFailed,
                    (int)LassoProcessReturnCode.WARNING_ICMPPingFailed,
                    (int)LassoProcessReturnCode.WARNING_ConnectionTimedOut,
                    (int)LassoProcessReturnCode.WARNING_OnetimeSnmpError,
                    (int)LassoProcessReturnCode.WARNING_DatatypeNotSupportedForMetadata
                };
                return (acceptableValues.Contains(code));
            }
            catch(Exception)
            {
                return false;               
            }
          
        }

        /// <summary>
        /// Relies on m_ErrorCode, m_OutputFile, m_OutputDirectory and both buffers set by
        /// ExecuteDiagnostic on this instance. On success, an immediate queue only marks the report
        /// as uploaded, while a periodic queue first runs the upload. Other queue types, or a null
        /// asset, only log.
        /// </summary>
        public void ProcessDiagnosticResults(AssetOverview asset, DiagnosticTool tool, PendingQueue queueType)
        {
            // Success means exit code 0, or a LASSO warning code from HandleLassoWarningCodes.
            if (m_ErrorCode == 0 || (tool == DiagnosticTool.LASSO && HandleLassoWarningCodes(m_ErrorCode)))
            {
                myLogger.LogEvent(GetType().Name, LogLevel.LogInfo, "Error Code:\n" + m_ErrorCode);
                myLogger.LogEvent(GetType().Name, LogLevel.LogInfo, "STD Output of Execution:\n" + m_OutputBuffer.ToString());
                myLogger.LogEvent(GetType().Name, LogLevel.LogInfo, "STD Error of Execution:\n" + m_ErrorBuffer.ToString());

                if (asset != null)
                {                  
                    if (queueType == PendingQueue.IMMEDIATE_COLLECTION_QUEUE)
                    {
                        DiagnosticsUploadedForAsset(asset, tool, m_OutputFile);
                    }
                    else if (PendingQueue.PERIODIC_COLLECTION_QUEUE == queueType)
                    {
                        // A non-zero upload code goes to the upload-failure path with the upload
                        // message. The non-empty m_OutputFile makes that path report "didn't
                        // upload".
                        string uploadErrorMsg = string.Empty;
                        int uploadErrorCode = UploadDiagnosticReport(tool, out uploadErrorMsg);

                        if (uploadErrorCode != 0)
                        {
                            DiagnosticsUploadedFailedForAsset(asset, tool, queueType, uploadErrorMsg, m_OutputFile);
                        }
                        else
                        {
                            DiagnosticsUploadedForAsset(asset, tool, m_OutputFile);
                            myLogger.LogEvent(GetType().Name, LogLevel.LogEvent, "Periodic collection report uploaded successfully.");
                        }                       
                    }
                }
            }

            else
            {
                myLogger.LogEvent(GetType().Name, LogLevel.LogWarning, "Error Code:\n" + m_ErrorCode);
                myLogger.LogEvent(GetType().Name, LogLevel.LogWarning, "STD Output of Execution:\n" + m_OutputBuffer.ToString());
                myLogger.LogEvent(GetType().Name, LogLevel.LogWarning, "STD Error of Execution:\n" + m_ErrorBuffer.ToString());

                // The failure branch builds a reason and a file name. An empty file name makes
                // DiagnosticsUploadedFailedForAsset report that the run itself failed.
                if (asset != null)
                {                   
                    string reason = "";
                    string fileName = "";
                    switch (tool)
                    {
                        case DiagnosticTool.DSET:
                            // For DSET the reason always carries the code and both outputs. The
                            // file name is kept only when the zip exists in the working folder.
                            reason = string.Format("Error Code: {0}, STDOUT {1}, STDERR {2}", m_ErrorCode, m_OutputBuffer.ToString(), m_ErrorBuffer.ToString());
                            // The path is HTML-decoded, matching the decoding ExecuteCommand
                            // applies to commands and arguments, before the existence check.
                            fileName = System.Net.WebUtility.HtmlDecode(Path.Combine(m_OutputDirectory, m_OutputFile));
                           
                            if (!File.Exists(fileName))
                            {
                                fileName = "";
                            }
                            break;
                        case DiagnosticTool.LASSO:
                            // The LASSO zip is expected in "<parsed folder>\results\<name>.zip".
                            // If it exists, only the bare name is passed on, and the failure
                            // method later prefixes it with "<ReportsDir>\Lasso".
                            fileName = System.Net.WebUtility.HtmlDecode(Path.Combine(m_OutputDirectory, "results", m_OutputFile));

                            if (!File.Exists(fileName))
                            {
                                reason = string.Format("Error Code: {0}, STDOUT {1}, STDERR {2}", m_ErrorCode, m_OutputBuffer.ToString(), m_ErrorBuffer.ToString());
                                fileName = "";
                            }
                            else
                            {
                                reason = string.Format("Output File {0}.  If the file is not there, then it is located at {1} under archive. Error Code: {2}, STDOUT {3}, STDERR {4}", fileName, m_OutputDirectory,m_ErrorCode, m_OutputBuffer.ToString(), m_ErrorBuffer.ToString());
                                fileName = m_OutputFile;
                            }
                            break;
                    }
                    DiagnosticsUploadedFailedForAsset(asset, tool, queueType, reason, fileName);
                }
            }            
        }

        /// <summary>
        /// Uploads the periodic report by running rundll32 with FileUploadClient.dll's
        /// RunDllInterface. It returns that process's exit code, or -1 with an empty message when
        /// an exception is caught in the try block.
        /// </summary>
        private int UploadDiagnosticReport(DiagnosticTool tool, out string uploadErrorMsg)
        {
            // The SysWOW64 copy of rundll32 is tried first and the System32 copy second. If
            // neither exists, the method returns code 1 with an explanatory message.
            string command_x86 = @"C:\Windows\SysWOW64\rundll32.exe";
            string command_x64 = @"C:\Windows\System32\rundll32.exe";
            Settings settings = Settings.GetInstance();

            string toolType = null;
            string strFileName = null; // file name as string
            string reportDir = string.Empty;
            string errMsg = string.Empty;

            int uploadErrorCode = -1;

            switch (tool)
            {
                case DiagnosticTool.DSET:
                    {
                        // The tool type string is passed unchanged as the second comma-separated
                        // field after the file name.
                        toolType = "4";
                        strFileName = PathCombine(settings.ReportsDir + DSET_REPORT_PATH, m_OutputFile);
                        break;
                    }
                case DiagnosticTool.LASSO:
                    {
                        toolType = "5";                  

                        reportDir = string.Format("Lasso{0}results", Path.DirectorySeparatorChar.ToString());
                        // Searches "<ReportsDir>Lasso\results" recursively for the zip name and
                        // takes the first hit. An empty result makes [0] throw
                        // IndexOutOfRangeException here, before the try block, so the exception
                        // reaches ProcessDiagnosticResults' caller.
                        strFileName = Directory.GetFiles(settings.ReportsDir + reportDir, m_OutputFile, SearchOption.AllDirectories)[0];

                        // The upload file is derived from the zip path and is not checked for
                        // existence. With filtering on, "X.zip" becomes "X.zip.gpg"; with it off,
                        // it becomes "X_Output.xml.gpg" in the same folder.
                        if (settings.FilterPII)
                        {
                            strFileName += ".gpg";
                        }
                        else
                        {
                            strFileName = Path.Combine(Path.GetDirectoryName(strFileName), Path.GetFileNameWithoutExtension(strFileName)) + "_Output.xml.gpg";
                        }
                        break;

                    }
            }

            string parameters = string.Format(@"""{0}"",RunDllInterface {1},{2}", PathCombine(settings.InstallDir, "FileUploadClient.dll"), strFileName, toolType);

            if (ApplicationSettings.UseProxySettings)
            {
                // If this is a proxy environment, then we must supply url, port, username, password in the correct order.  If username and password are null, 
                // it then act as an anonymous proxy.  If username and password are null, we need to supply "NULL" too.
                string strProxy = ApplicationSettings.ProxyServerAddress + ":" + ApplicationSettings.ProxyPortNumber;

                if (ApplicationSettings.UseProxyAuthentication)
                {
                    // The SecureString proxy password is converted to a plain string and appended
                    // after the user name.
                    strProxy = strProxy + "," + ApplicationSettings.ProxyUserName + "," + ApplicationSettings.ProxyPassword.ConvertSecureStringToString();
                }
                else
                {
                    // There are always three fields after the type. Without authentication they
                    // are "host:port,null,null"; without a proxy they are "null,null,null".
                    strProxy = strProxy + ",null,null";
                }
                parameters = parameters + "," + strProxy;
            }
            else 
            { 
                parameters = parameters + ",null,null,null"; 
            }

            // Any exception inside this block, including a TimeoutException from ExecuteUpload, is
            // logged and leaves the code at -1 with an empty message.
            try
            {                
                if (File.Exists(command_x86))
                {
                    uploadErrorCode = ExecuteUpload(command_x86, parameters, strFileName, tool, out errMsg);
                }
                else if (File.Exists(command_x64))
                {
                    uploadErrorCode =  ExecuteUpload(command_x64, parameters, strFileName, tool, out errMsg);
                }
                else
                {
                    uploadErrorCode = 1;
                    errMsg = "rundll32.exe is missing.  Cannot upload periodic collection report.";
                    myLogger.LogEvent(GetType().Name, LogLevel.LogError, "rundll32.exe is missing.  Cannot upload periodic collection report.");
                }
            }
            catch (Exception e)
            {
                myLogger.LogEvent(GetType().Name, LogLevel.LogError, "Cannot upload periodic collection report :" + e.Message);
            }
            uploadErrorMsg = errMsg;
            return uploadErrorCode;
        }

        /// <summary>
        /// Runs the upload command with the tool's working directory and DefaultTimeout, writing
        /// nothing to stdin. A non-zero code is translated to a message for the log and the case
        /// update. The code itself is returned unchanged.
        /// </summary>
        private int ExecuteUpload(string command, string arguments, string filename, DiagnosticTool tool, out string uploadErrorMsg)
        {
            string errMsg = string.Empty;

            myLogger.LogEvent(GetType().Name, LogLevel.LogEvent, string.Format("Starting to upload periodic collection report {0}", filename));
            string workingDir = GetWorkingDirectory(tool);
            int errCode = ExecuteCommand(command, arguments, workingDir, DefaultTimeout);
            myLogger.LogEvent(GetType().Name, LogLevel.LogInfo, string.Format("Command executed {0} .  Finished with error code {1}", command, errCode));

            if (errCode != 0)
            {
                // Codes 20 to 31 have fixed texts; any other non-zero code becomes "Unknown
                // error".
                switch (errCode)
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
                myLogger.LogEvent(GetType().Name, LogLevel.LogError, string.Format("Periodic collection report upload failed with error code {0} due to: {1}", errCode, errMsg));
            }
            else
            {
                myLogger.LogEvent(GetType().Name, LogLevel.LogEvent, "Periodic collection report uploaded successfully.");
            }
            uploadErrorMsg = errMsg;

            return errCode;
        }

        private void DiagnosticsUploadedForAsset(AssetOverview asset, DiagnosticTool diagTool, string filename)
        {
            // Marks the asset D2000_3 and stamps the run time, which AssetDiagnosticsAllowed later
            // uses for rate limiting.
            asset.DiagnosticStatus = ProgressDetail.D2000_3.ToString();
            asset.LastDiagnosticRunTime = DateTime.Now;
            // update persistence
            PersistenceManager persistence = PersistenceManager.GetInstance();
            persistence.Update(asset);

            if (asset.CaseId != ourDiagnosticsOnlyText)
            {
                AlertManager alertManager = AlertManager.Instance;
                // The case gets DIAG_UPLOADED/Success with the tool name and the report file name
                // as the caller passed it, normally the bare m_OutputFile.
                alertManager.UpdateCaseWithDiagnosticInfo(asset.ServiceTag, asset.CaseId, "DIAG_UPLOADED", "Success", "Diagnostics uploaded", new List<PropertyType> { new PropertyType { Name = "DIAG_TOOL", Value = diagTool.ToString() }, new PropertyType { Name = "DIAG_FILENAME", Value = filename } });
            }

            myLogger.LogEvent(this.GetType().Name, LogLevel.LogEvent, "Uploaded diags for " + asset.ServiceTag);
        }

        /// <summary>
        /// Requires a non-null filename, because Equals is called on it. An empty name reports
        /// "failed while running" and a non-empty one "didn't upload". DiagnosticStatus is left
        /// unchanged; only the run time is stamped.
        /// </summary>
        private void DiagnosticsUploadedFailedForAsset(AssetOverview asset, DiagnosticTool diagTool, PendingQueue queueType, string message, string filename)
        {
            string logtype_message;
            Settings settings = Settings.GetInstance();
            if (!filename.Equals(""))
            {
                logtype_message = "Diagnostics didn't upload. ";
            }
            else
            {
                logtype_message = "Diagnostics failed while running. ";
            }

            // Stamping the run time on failure too keeps a failed asset under the
            // MaxDiagnosticRateHours limit.
            asset.LastDiagnosticRunTime = DateTime.Now;
            // update persistence
            PersistenceManager persistence = PersistenceManager.GetInstance();
            persistence.Update(asset);

            if (asset.CaseId != ourDiagnosticsOnlyText)
            {
                
                string logmessage = logtype_message + message;
                if (logmessage.Length > maxMessageLength)
                {
                    logmessage = logmessage.Substring(0, maxMessageLength);
                }
                string fileNameWithPath = "";

                if (!filename.Equals(""))
                {
                    switch (diagTool)
                    {
                        case DiagnosticTool.DSET:
                            {
                                // For DSET the Dset subfolder is added only for the periodic
                                // queue. An immediate-queue file is therefore reported as directly
                                // under ReportsDir, joined by PathCombine.
                                string reportRootDir = Settings.GetInstance().ReportsDir;

                                if (PendingQueue.PERIODIC_COLLECTION_QUEUE == queueType)
                                {
                                    reportRootDir += DSET_REPORT_PATH;
                                }
                                fileNameWithPath = PathCombine(reportRootDir, filename);
                            }
                            break;
                        case DiagnosticTool.LASSO:
                            {
                                // LASSO failures report the file as "<ReportsDir>\Lasso\<name>",
                                // whatever the queue type.
                                string reportRootDir = settings.GetValue("ReportsDir") + "\\Lasso";
                                fileNameWithPath = PathCombine(reportRootDir, filename);
                                break;
                            }
                    }
                }

                List<PropertyType> additionalInfo = new List<PropertyType> { new PropertyType { Name = "DIAG_TOOL", Value = diagTool.ToString() } };
                // DIAG_FILENAME is added only when a path was built, that is for a non-empty
                // filename and a DSET or LASSO tool.
                if (!string.IsNullOrWhiteSpace(fileNameWithPath))
                {
                    additionalInfo.Add(new PropertyType { Name = "DIAG_FILENAME", Value = fileNameWithPath });
                }
                // DIAG_ERRORCODE always comes from m_ErrorCode, the diagnostic run's code, never
                // from the upload code. After a failed periodic upload it is therefore 0 or a
                // LASSO warning code.
                additionalInfo.Add(new PropertyType { Name = "DIAG_ERRORCODE", Value = m_ErrorCode.ToString() });
                AlertManager alertManager = AlertManager.Instance;
                alertManager.UpdateCaseWithDiagnosticInfo(asset.ServiceTag, asset.CaseId, "DIAG_UPLOADED", "Fail", logmessage, additionalInfo);
            }

            myLogger.LogEvent(this.GetType().Name, LogLevel.LogWarning, logtype_message + "For Asset " + asset.ServiceTag);
        }

        public void DiagnosticsFailedDuringExecutionForAsset(AssetOverview asset, DiagnosticTool diagTool, string message)
        {
            // Marks the asset D4000_3 for a run that never completed. LastDiagnosticRunTime is not
            // touched, so the rate limit in AssetDiagnosticsAllowed is unaffected.
            asset.DiagnosticStatus = ProgressDetail.D4000_3.ToString();
            // update persistence
            PersistenceManager persistence = PersistenceManager.GetInstance();
            persistence.Update(asset);

            if (asset.CaseId != ourDiagnosticsOnlyText)
            {                
                string logmessage = "Diagnostics didn't run. " + message;
                if (logmessage.Length > maxMessageLength)
                {
                    logmessage = logmessage.Substring(0, maxMessageLength);
                }
                List<PropertyType> additionalInfo = new List<PropertyType> { new PropertyType { Name = "DIAG_TOOL", Value = diagTool.ToString() } };
                additionalInfo.Add(new PropertyType { Name = "DIAG_ERRORCODE", Value = m_ErrorCode.ToString() });
                AlertManager alertManager = AlertManager.Instance;
                // Failure is reported against the DIAG_STARTED step, not DIAG_UPLOADED, together
                // with the tool name and the current m_ErrorCode.
                alertManager.UpdateCaseWithDiagnosticInfo(asset.ServiceTag, asset.CaseId, "DIAG_STARTED", "Fail", logmessage, additionalInfo);
            }

            myLogger.LogEvent(this.GetType().Name, LogLevel.LogWarning, "Failed to run diags for " + asset.ServiceTag);
           
        }
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate"), SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]    
        public List<string> GetAllIPsOfLocalHost()
        {
            List<string> ipList = new List<string>();
            foreach (NetworkInterface allinterfaces in NetworkInterface.GetAllNetworkInterfaces())
            {
                UnicastIPAddressInformationCollection ipaddresses = allinterfaces.GetIPProperties().UnicastAddresses;
                foreach (UnicastIPAddressInformation ips in ipaddresses)
                {
                    if (ips.Address.AddressFamily == AddressFamily.InterNetwork && ips.Address.ToString() != "127.0.0.1")
                    {
                        ipList.Add(ips.Address.ToString());
                    }
                }
            }
            return ipList;
        }
        /// <summary>
        /// This method checks whether the input DNSName or IP Address is resolved the local host IPAddress
        /// </summary>
        /// <param name="serverNameOrURL"></param>
        /// <param name="ipList"></param>
        /// <returns>boolean true if this is a local host IP</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool GetResolvedConnectionIPAddress(string serverNameOrURL,List<string> ipList)
        {
            myLogger.LogEvent(this.GetType().Name, LogLevel.LogInfo, "Checking whether " + serverNameOrURL + " local host ip addresses");
            IPHostEntry hostAddress = null;
            IPAddress hostIPAddress = null;
            try
            {
                if (!IPAddress.TryParse(serverNameOrURL, out hostIPAddress))
                {
                    hostAddress = Dns.GetHostEntry(serverNameOrURL);
                    if (hostAddress != null && hostAddress.AddressList != null && hostAddress.AddressList.Length > 0)
                    {
                        if (hostAddress.AddressList.Length == 1)
                        {
                            hostIPAddress = hostAddress.AddressList[0];
                            if (ipList.Contains(hostIPAddress.ToString()))
                            {
                                return true;
                            }
                        }
                        else
                        {
                            foreach (IPAddress ipAddress in hostAddress.AddressList)
                            {
                                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    hostIPAddress = ipAddress;
                                    if (ipList.Contains(hostIPAddress.ToString()))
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
                    // The list holds only IPv4 strings, so an IPv6 literal never matches here.
                    if (ipList.Contains(hostIPAddress.ToString()))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                myLogger.LogEvent(this.GetType().Name, LogLevel.LogError, "Error while trying to resolve Local Host IPAddress: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Splits the model's OptionalArgs on '|' and checks each part with case-sensitive
        /// substring tests. A part containing "UN" gets the user name through {0}; parts containing
        /// "PD" or "EP" are added verbatim when the matching password is non-null. With "-UN
        /// {0}|-PD", user "admin" and a password set, the result is " -UN admin -PD".
        /// </summary>
        private string GetOptionalArgs(DeviceCredentials devCredentials, string model)
        {
            DevicesDevice dropPoint = DeviceFilter.Instance.GetDiagnosticForModel(model);
            if (dropPoint == null)
            {
                // The definition is looked up again by model, and a missing one throws.
                // GetArguments has already checked the same lookup before calling this method.
                throw new Exception("Device diagnostic not defined.");
            }
            string args = dropPoint.Diagnostic.OptionalArgs;
            StringBuilder usedArguments = new StringBuilder(" ");
            if (args != null && !"".Equals(args))
            {
                // split on | 
                string[] argsSplit = args.Split('|');
                // for each string in the individual part
                //         append string with value based on prefix
                foreach (string individualArg in argsSplit)
                {
                    // The "UN" test comes first, so a part containing both "UN" and "PD" is
                    // treated as the user part whenever a user name exists. The user part gets no
                    // leading space of its own; it relies on the separator before it.
                    if (individualArg.Contains("UN") && !string.IsNullOrWhiteSpace(devCredentials.userName))
                    {
                        myLogger.LogEvent(this.GetType().Name, LogLevel.LogWarning, string.Format("Configuring with user name {0}.", devCredentials.userName));
                        usedArguments.Append(string.Format(individualArg, devCredentials.userName));
                    }
                    else if (individualArg.Contains("PD") && devCredentials.password != null)
                    {
                        usedArguments.Append(" ");
                        usedArguments.Append(individualArg);
                    }
                    else if (individualArg.Contains("EP") && devCredentials.enablePassword != null)
                    {
                        usedArguments.Append(" ");
                        usedArguments.Append(individualArg);
                    }

                }
            }

            return usedArguments.ToString();
        }

        /// <summary>
        /// Runs the command with all three standard streams redirected, appends output and error
        /// lines to the instance buffers, writes the optional stdin lines and then waits. The
        /// command, the arguments and each stdin line are HTML-decoded first. Returns the exit
        /// code, or throws TimeoutException after killing a process that is still running.
        /// </summary>
        protected int ExecuteCommand(string command, string arguments, string workingDir, int timeout, string[] argsToInputStream = null)
        {
            int processExitCode = 0;
            using (Process process = new Process())
            {
                process.StartInfo.FileName = System.Net.WebUtility.HtmlDecode(command).Trim('"');
                process.StartInfo.Arguments = System.Net.WebUtility.HtmlDecode(arguments);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.CreateNoWindow = true;

                if (!string.IsNullOrEmpty(workingDir))
                {
                    process.StartInfo.WorkingDirectory = workingDir;
                }

                using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                {
                    process.OutputDataReceived += (sender, e) =>
                                                    {
                                                        // A null Data value marks the end of the stream.
                                                        // Waiting for it ensures every line is appended
                                                        // before the caller reads the buffers.
                                                        if (e.Data == null)
                                                        {
                                                            outputWaitHandle.Set();
                                                        }
                                                        else
                                                        {
                                                            m_OutputBuffer.AppendLine(e.Data);
                                                        }
                                                    };

                    process.ErrorDataReceived += (sender, e) =>
                                                {
                                                    if (e.Data == null)
                                                    {
                                                        errorWaitHandle.Set();
                                                    }
                                                    else
                                                    {
                                                        m_ErrorBuffer.AppendLine(e.Data);
                                                    }
                                                };

                    process.Start();

                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // Reading starts before stdin is written, so the child's output keeps draining
                    // while it consumes the passwords.
                    if (argsToInputStream != null && argsToInputStream.Length > 0)
                    {
                        StreamWriter sw = process.StandardInput;
                        foreach (string argsToInputStreamEntry in argsToInputStream)
                        {
                            sw.WriteLine(System.Net.WebUtility.HtmlDecode(argsToInputStreamEntry));
                        }
                        // Closing stdin gives the child end-of-input after the last password line.
                        sw.Close();
                    }
                    // The three waits are evaluated in sequence, each with the full timeout, so
                    // the total wait can reach three times timeout. If the exit wait fails, the
                    // stream waits are skipped.
                    if (process.WaitForExit(timeout) && outputWaitHandle.WaitOne(timeout) && errorWaitHandle.WaitOne(timeout))
                    {
                        // Process completed.
                        processExitCode = process.ExitCode;
                        process.Close();
                        process.Dispose();
                    }
                    else
                    {
                        // Timed out.
                        if (!process.HasExited)
                        {
                            // Kill followed by WaitForExit ensures the process is gone before the
                            // exception leaves. The buffers keep whatever partial output arrived.
                            process.Kill();
                            process.WaitForExit();
                        }
                        throw new TimeoutException("Excecution timeout.  Process taking longer than " + timeout);
                    }
                }
            }
            return processExitCode;
        }

        /// <summary>
        /// Removes earlier reports for a service tag before a new collection. For DSET, it deletes
        /// "*TAG*.zip" files at the top of the Dset folder. For LASSO, it finds such zips
        /// recursively under Lasso\results and deletes each containing folder with all its
        /// contents. Any exception is logged, so deletion can stop part way.
        /// </summary>
        public void DeleteLastCollectedReports(string serviceTag, DiagnosticTool diagTool)
        {
            try
            {
                Settings settings = Settings.GetInstance();
                switch (diagTool)
                {
                    case DiagnosticTool.DSET:
                        {
                            // The pattern matches names from GetOutputFileName, which embed the
                            // tag after "SvcTag_" with whitespace removed. A tag passed here with
                            // spaces would therefore find nothing.
                            string[] dsetGenFileName = Directory.GetFiles(settings.ReportsDir + DSET_REPORT_PATH, "*" + serviceTag + "*.zip");

                            foreach (string file in dsetGenFileName)
                            {
                                if (File.Exists(file))
                                {
                                    myLogger.LogEvent(GetType().Name, LogLevel.LogEvent, "Purging the " + file + " as part of scheduled collection");
                                    File.Delete(file);
                                }
                            }
                        }
                        break;

                    case DiagnosticTool.LASSO:
                        {
                            string reportDir = string.Format("Lasso{0}results", Path.DirectorySeparatorChar.ToString());
                            string[] lassoGenFileName = Directory.GetFiles(settings.ReportsDir + reportDir, "*" + serviceTag + "*.zip", SearchOption.AllDirectories);

                            string LassoReportDir = null;
                            if (lassoGenFileName.Count() > 0)
                            {
                                foreach (string dropFilePath in lassoGenFileName)
                                {
                                    LassoReportDir = Path.GetDirectoryName(dropFilePath);
                                    // Two zips in one folder lead to the same folder twice; this
                                    // check skips the folder already deleted on the earlier pass.
                                    if (Directory.Exists(LassoReportDir))
                                    {
                                        myLogger.LogEvent(GetType().Name, LogLevel.LogEvent, "Purging the " + LassoReportDir + " as part of scheduled collection");

                                        Directory.Delete(LassoReportDir, true);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                myLogger.LogEvent(GetType().Name, LogLevel.LogError, "Failed to purge: " + e.Message);
            }
        }

        /// <summary>
        /// An asset that has never run is always allowed. Otherwise it is allowed once the last run
        /// plus MaxDiagnosticRateHours has passed; for example, a last run at 10:00 with a 24-hour
        /// rate allows the next run from 10:00 the following day. Before then it is allowed only
        /// when DiagnosticStatus is one of the three listed codes.
        /// </summary>
        public bool AssetDiagnosticsAllowed(AssetOverview asset)
        {
            bool allowCollection = false;

            if (asset.LastDiagnosticRunTime != null)
            {
                DateTime lastCollectionTime = asset.LastDiagnosticRunTime.Value.AddHours(Settings.GetInstance().MaxDiagnosticRateHours);
                if (lastCollectionTime.CompareTo(DateTime.Now) <= 0)
                {
                    allowCollection = true;
                }
                else if (asset.DiagnosticStatus.Equals("D1000_0") || asset.DiagnosticStatus.Equals("L2000_0") || asset.DiagnosticStatus.Equals("SA_0"))
                {
                    allowCollection = true;
                }
            }
            else
            {
                allowCollection = true;
            }
            return allowCollection;
        }

        /// <summary>
        /// A tool counts as installed when its version setting is non-empty; tools other than DSET
        /// and LASSO always count as installed.
        /// </summary>
        public static bool CheckDiagnosticToolInstallation(DiagnosticTool tool)
        {
            if (tool == DiagnosticTool.DSET)
            {
                if (string.IsNullOrEmpty(Settings.GetInstance().DSETVersion))
                {
                    return false;
                }
            }
            else if (tool == DiagnosticTool.LASSO)
            {
                if (string.IsNullOrEmpty(Settings.GetInstance().LassoVersion))
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Shared static logger used by every instance and by the static ChkUpdateRunning.
        /// </summary>
        private static Logger myLogger = Logger.GetInstance();
        /// <summary>
        /// The executable names that GetCommand joins with the DSET bin folder and the LASSO
        /// install folder.
        /// </summary>
        private static string DSETCommand = "TorritixSystemInfo.exe";
        private static string LASSOCmd = "Lasso.cmd";
        
        /// <summary>
        /// Queries WMI's Win32_Process for the named auto-update executable and returns true when
        /// at least one instance is running. Any WMI error is logged and yields false.
        /// </summary>
        public static bool ChkUpdateRunning()
        {
            bool bExists = false;
            try
            {
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_Process Where Name='PhomePluginAutoUpdate.exe'");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

                if (searcher.Get().Count > 0)
                {
                    bExists = true;
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance().LogEvent(typeof(DiagnosticExecutionHelper).Name, LogLevel.LogError, "Error in Checking for Update running: " + e.Message);
            }

            return bExists;
        }

    }
}
