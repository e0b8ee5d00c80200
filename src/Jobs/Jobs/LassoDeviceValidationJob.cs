/*
 * Validates one device by running Lasso.cmd in validate mode and recording the outcome on the
 * device's stored asset. DeviceProperty must be set first: its setter loads the asset by service
 * tag and reads the timeout, and QueuedExecution relies on both. QueuedExecution resolves the
 * address and credentials, normalises the device type, builds the command line, runs it through
 * the base class ExecuteCommand, and maps the exit code to a DiagnosticStatus that the email job
 * later reads. Execute is empty, so the work happens only through QueuedExecution.
 */
using Torritix.Services.PHome.Jobs.JobBases;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Scheduler;
using System;
using System.Collections.Generic;
using System.Configuration;
using Torritix.Services.PHome.Common;
using PhoneHomeCapability;
using PhoneHomeCapability.DataContracts;
using Torritix.Services.PHome.Setting;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Services.PHome.Objects.Persistable;
using System.Text.RegularExpressions;
using Torritix.Services.Ph.Ome.Persistence;
namespace Torritix.Services.PHome.Jobs.Jobs
{
    [Serializable]
    public class LassoDeviceValidationJob : ProcessExceuctionJobBase
    {
        DeviceValidationProperty _deviceProperty;
        Asset device;
        int Timeout;
        /// <summary>
        /// Contains Device details used for validation process
        /// </summary>
        public DeviceValidationProperty DeviceProperty
        {
            get { return _deviceProperty; }
            // The setter has side effects: it copies the service tag into the base myServiceTag
            // field, fetches the matching asset through pm, and re-reads the LassoTimeout app
            // setting, where a missing setting converts to 0. pm is a field initializer, so it is
            // already set when the setter runs.
            set
            {
                _deviceProperty = value;
                myServiceTag = _deviceProperty.ServiceTag;              
                device = pm.GetAssetForServiceTag(_deviceProperty.ServiceTag);
                Timeout = Convert.ToInt32(ConfigurationManager.AppSettings["LassoTimeout"]);
            }
        }


        PersistenceManager pm = PersistenceManager.GetInstance();

        readonly PHomeEncryption _dataProtection = PHomeEncryption.getInstance(Settings.DATA01, null);

        static new Logger logger = Logger.GetInstance();

        readonly List<string> failedErrorCode = new List<string> { "L2000_199", "L2000_499", "L2000_805" };

        /// <summary>
        /// Get job name
        /// </summary>
        /// <returns></returns>
        public override string GetName()
        {
            return "DeviceValidationJob";
        }

        /// <summary>
        /// Get job description
        /// </summary>
        /// <returns></returns>
        public override string GetDescription()
        {
            return "Validate Lasso supported devices";
        }
     


        /// <summary>
        /// Override job QueuedExecution
        /// </summary>
        /// <param name="state"></param>
        public override object QueuedExecution(object state)
        {
            try
            {
                logger.LogEvent(GetType().Name, LogLevel.DevMessage, string.Format("Device validation of {0} started", DeviceProperty.DeviceHostName));
                DeviceValidation.GetIpAddressForDevice(DeviceProperty);
                DeviceValidation.DetermineCredential(_deviceProperty, device);
                // When this setting is off, the stored password and enable or community string are
                // decrypted here before use; when it is on, they are left as they are.
                if (!Settings.GetInstance().EncryptDsetPwd)
                {
                    _deviceProperty.DevicePassword = PHomeEncryption.getInstance(Settings.DATA01, null).GetDecryptedString(_deviceProperty.DevicePassword);
                    _deviceProperty.EnablePwdOrCommunityString = PHomeEncryption.getInstance(Settings.DATA01, null).GetDecryptedString(_deviceProperty.EnablePwdOrCommunityString);                    
                }
                // A missing user name ends validation with MissingCredential, except for the
                // VMWARE and SCVMM types, which proceed without one and then get no -UN argument.
                if (string.IsNullOrEmpty(DeviceProperty.DeviceUserName) && DeviceProperty.DeviceType != CredentialType.VMWARE.ToString().ToUpper() &&  DeviceProperty.DeviceType != CredentialType.SCVMM.ToString().ToUpper())
                {
                    logger.LogEvent(GetType().Name, LogLevel.DevMessage, string.Format("Device validation is not triggered for {0} since credential is not configured", DeviceProperty.DeviceHostName));
                    device.AssetOverview.DiagnosticStatus = ProgressDetail.MissingCredential.ToString();
                    pm.Update<AssetOverview>(device.AssetOverview);
                    return null;
                }
                // CMC devices are narrowed by model text, case-insensitively, with VRTX tested
                // first: a model containing VRTX becomes VRTX, one containing M1000e becomes
                // M1000e, and any other model becomes FX2.
                if (DeviceProperty.DeviceType == "CMC")
                {
                    DeviceProperty.DeviceType = Regex.IsMatch(device.AssetOverview.Model, "^.*VRTX.*$", RegexOptions.IgnoreCase) ? "VRTX"
                        : Regex.IsMatch(device.AssetOverview.Model, "^.*M1000e.*$", RegexOptions.IgnoreCase) ? "M1000e"
                        : "FX2";
                }
                // Mapping NASAPPLIANCE to EQUALLOGIC before the community string check lets these
                // devices pass a -CS argument as well.
                if (DeviceProperty.DeviceType == CredentialType.NASAPPLIANCE.ToString())
                {
                    DeviceProperty.DeviceType = CredentialType.EQUALLOGIC.ToString();
                }
                string reportDir = Settings.GetInstance().ReportsDir + "Lasso";
                string arguments = string.Format("-Q -IP {0} -DT \"{1}\" -RD \"{2}\" -VALIDATE", DeviceProperty.DeviceIp, DeviceProperty.DeviceType, reportDir);
                if (Settings.GetInstance().EncryptLassoPwd)
                {
                    arguments += " -ENCR";
                }
                if (!string.IsNullOrEmpty(DeviceProperty.DeviceUserName))
                {
                    // Double quotes are stripped from the user name so it cannot close the quoted
                    // argument early.
                    arguments = arguments + " -UN \"" + DeviceProperty.DeviceUserName.Replace("\"", string.Empty) + "\"";
                }
                string communityString = null;
                if (DeviceProperty.DeviceType == CredentialType.EQUALLOGIC.ToString() &&
                     !string.IsNullOrEmpty(DeviceProperty.EnablePwdOrCommunityString))
                {
                    communityString = DeviceProperty.EnablePwdOrCommunityString.Replace("\"", string.Empty);
                    arguments = arguments + " -CS \"" + communityString + "\"";
                    // Clearing the property after use means detailsToMask below holds only the
                    // password on this path; the community string is hidden in the log line
                    // instead through loggedArguments.
                    DeviceProperty.EnablePwdOrCommunityString = null;
                }
                string[] detailsToMask = null;
                if (string.IsNullOrEmpty(DeviceProperty.EnablePwdOrCommunityString))
                {
                    detailsToMask = new string[1] { DeviceProperty.DevicePassword };
                }
                else
                {
                    detailsToMask = new string[2] { DeviceProperty.DevicePassword, DeviceProperty.EnablePwdOrCommunityString };
                }
                string processName = string.Format("\"{0}\"", PathCombine(Settings.GetInstance().LASSOInstallDir, "Lasso.cmd"));
                // Only the logged copy has the community string replaced by ****; the real
                // arguments passed to ExecuteCommand keep it.
                string loggedArguments = communityString == null ? arguments : arguments.Replace(" -CS \"" + communityString + "\"", " -CS \"****\"");
                logger.LogEvent(GetType().Name, LogLevel.DevMessage, string.Format("Lasso Argument passed for device validation of {0} is {1}", DeviceProperty.DeviceHostName, loggedArguments));
                int errorCode = ExecuteCommand(processName, arguments, Settings.GetInstance().LASSOInstallDir, Timeout, detailsToMask);
                // Exit codes listed in LassoWarningCode count as success, so a run that ends with,
                // say, WARNING_ICMPPingFailed records success rather than an L2000 code.
                if (LassoWarningCode(errorCode))
                    errorCode = 0;

                logger.LogEvent(GetType().Name, LogLevel.DevMessage, string.Format("Device validation error code of {0} is {1}", DeviceProperty.DeviceHostName, errorCode));

                if (errorCode == 0)
                {

                    // Resetting NotificationStatus lets the email job notify again if this device
                    // fails a later validation. Success is written only when
                    // CheckStatusCodeToOverride allows the current status to be replaced.
                    this.device.NotificationStatus = false;
                    if(DeviceValidation.CheckStatusCodeToOverride(this.device.AssetOverview.DiagnosticStatus))
                    this.device.AssetOverview.DiagnosticStatus = ProgressDetail.Success.ToString();
                }
                else
                {
                    // Non-zero codes are stored as L2000_ plus the number; for example, exit code
                    // 199 becomes L2000_199, which the email job maps through
                    // GetCollectionValidationStatus.
                    device.AssetOverview.DiagnosticStatus = string.Format("L2000_{0}", errorCode);
                }

                // Both the overview and the asset are updated so that the new status and the reset
                // NotificationStatus are saved.
                PersistenceManager.GetInstance().Update<AssetOverview>(this.device.AssetOverview);
                PersistenceManager.GetInstance().Update<Asset>(this.device);

            }

            catch (Exception ex)
            {
                logger.LogEvent(GetType().Name, LogLevel.DevMessage, string.Format("Device validation error of {0} : {1}", DeviceProperty.DeviceHostName, ex.Message));
                // On any exception only the overview is saved, with UnknownError, so
                // NotificationStatus keeps its previous value.
                device.AssetOverview.DiagnosticStatus = ProgressDetail.UnknownError.ToString();
                pm.Update<AssetOverview>(device.AssetOverview);
            }
            return null;
        }

        /// <summary>
        /// To Check IsAborted Task
        /// </summary>
        /// <returns></returns>
        public override bool IsAborted()
        {
            return false;
        }
        
        /// <summary>
        /// To Execute job
        /// </summary>
        public override void Execute()
        {
        }
        /// <summary>
        /// Builds the eight warning codes fresh on each call and checks whether the exit code is
        /// one of them.
        /// </summary>
        private bool LassoWarningCode(int errorCode)
        {
            List<int> lassoWarningErrorCodes = new List<int>()
                {
                    (int)LassoProcessReturnCode.UNABLE_TO_READ_GROUP_load_racadm_FILE,
                    (int)LassoProcessReturnCode.UNABLE_TO_READ_GROUP_load_ipmi_FILE,
                    (int)LassoProcessReturnCode.UNABLE_TO_READ_GROUP_load_storage_FILE,
                    (int)LassoProcessReturnCode.WARNING_AuthenticationFailed,
                    (int)LassoProcessReturnCode.WARNING_ICMPPingFailed,
                    (int)LassoProcessReturnCode.WARNING_ConnectionTimedOut,
                    (int)LassoProcessReturnCode.WARNING_DatatypeNotSupportedForMetadata,
                    (int)LassoProcessReturnCode.WARNING_OnetimeSnmpError
                };

            return lassoWarningErrorCodes.Contains(errorCode);
        }

    }
}
