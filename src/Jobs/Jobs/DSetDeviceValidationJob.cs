 /*
  * Checks whether the stored credentials for one device work by running the system information
  * tool in validation mode, and records the outcome on the persisted asset. The DeviceProperty
  * setter must run first: it loads the asset by service tag and reads the timeout, both of which
  * Execute uses. Execute fills in the device address and credentials and skips the run when no
  * user name is set or when repeated failures could lock the account. It then builds the command
  * line, runs the tool and maps the exit code to a diagnostic status. Invalid-credential exits are
  * counted per user name in persisted failure records, which a later successful run clears.
  */
 using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Setting;
using Torritix.Services.PHome.Jobs.JobBases;
using PhoneHomeCapability;
using PhoneHomeCapability.DataContracts;
using System;
using Torritix.Services.Ph.Ome.Persistence;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    public class DsetDeviceValidationJob : ProcessExceuctionJobBase
    {
        private static Logger logger = Logger.GetInstance();
        PhoneHomeCapability.DeviceValidationProperty _deviceProperty;
        PersistenceManager pm = PersistenceManager.GetInstance();
        readonly PHomeEncryption _dataProtection = PHomeEncryption.getInstance(Settings.DATA01,null);
        Asset device;
        int Timeout;
        /// <summary>
        /// Setting this property is what prepares the job. Besides storing the value, it sets
        /// myServiceTag, loads the matching asset into device and reads DsetTimeout from
        /// configuration; a missing key gives a timeout of 0 through Convert.ToInt32. Execute has
        /// no other source for these fields.
        /// </summary>
        public PhoneHomeCapability.DeviceValidationProperty DeviceProperty
        {
            get { return _deviceProperty; }
            set
            {
                _deviceProperty = value;
                myServiceTag = _deviceProperty.ServiceTag;
                device = pm.GetAssetForServiceTag(_deviceProperty.ServiceTag);
                Timeout = Convert.ToInt32(ConfigurationManager.AppSettings["DsetTimeout"]);
            }
        }

        #region Overrides of JobBase

        public override string GetName()
        {
            return "DsetDeviceValidationJob";
        }

        public override string GetDescription()
        {
            return "Dset Device Validation Job";
        }

        public override void Execute()
        {
            try
            {
                logger.LogEvent(GetType().Name, LogLevel.Debug, string.Format("Device validation of {0} started ", _deviceProperty.DeviceHostName));
                // Later steps read DeviceIp, DeviceUserName, DevicePassword and Credential from
                // the same property object that these two calls receive.
                PhoneHomeCapability.DeviceValidation.GetIpAddressForDevice(DeviceProperty);
                PhoneHomeCapability.DeviceValidation.DetermineCredential(_deviceProperty, device); //Getting credentials for a device with assetconfiguration data
                // The password is decrypted here only when the tool is not told to handle the
                // encrypted form. When EncryptDsetPwd is set, the stored form is passed on
                // unchanged and "-e yes" is added to the arguments instead.
                if (!Settings.GetInstance().EncryptDsetPwd)
                {
                    _deviceProperty.DevicePassword = PHomeEncryption.getInstance(Settings.DATA01, null).GetDecryptedString(_deviceProperty.DevicePassword);
                }
                // With no user name the tool is not run; the asset is marked
                // CredentialNotConfigured and saved.
                if (string.IsNullOrEmpty(DeviceProperty.DeviceUserName))
                {
                    logger.LogEvent(GetType().Name, LogLevel.Debug, string.Format("Device validation is not triggered for {0} since credential is not configured", _deviceProperty.DeviceHostName));
                    device.AssetOverview.DiagnosticStatus = ProgressDetail.CredentialNotConfigured.ToString();
                    pm.Update(device.AssetOverview);
                    return;
                }
                //Check for account lockout
                CredentialFailure credentialInfo = null;
                if (_deviceProperty.Credential != null)
                {
                    credentialInfo = pm.GetCredentialFailedCount(_deviceProperty.Credential.UserName);
                    // Two or more recorded failures for the same user name stop the run to avoid
                    // locking the account, unless the request comes from an existing device.
                    // Nothing is saved on this path, so the asset keeps its previous status. After
                    // two invalid-credential runs the count is 2, and a new-device request returns
                    // here.
                    if (credentialInfo != null && credentialInfo.Failurecount >= 2 && _deviceProperty.RequestInitiatedFrom != RequestInitiator.ExistingDevice)
                    {
                        logger.LogEvent(GetType().Name, LogLevel.Debug, string.Format("Device validation of {0} is stopped to avoid account lockout ", _deviceProperty.DeviceHostName));
                        return;
                    }
                }

                // Double quotes are stripped from the address so it cannot close the quoted -s
                // value early; a null address yields -s "".
                string arg = string.Format("-s \"{0}\" --validate 1", DeviceProperty.DeviceIp == null ? string.Empty : DeviceProperty.DeviceIp.Replace("\"", string.Empty));
                // For device-type credentials, a bare or dot-prefixed user name is qualified with
                // localhost. ".\admin" and "admin" both become "localhost\admin", while
                // "DOMAIN\admin" is left as it is.
                if (DeviceProperty.DeviceType == CredentialType.FromDevice.ToString().ToUpper())
                {
                    if (DeviceProperty.DeviceUserName.StartsWith(".\\"))
                    {
                        DeviceProperty.DeviceUserName = DeviceProperty.DeviceUserName.Replace(".\\", "localhost\\");
                    }
                    else if (!DeviceProperty.DeviceUserName.Contains("\\"))
                    {
                        DeviceProperty.DeviceUserName = "localhost\\" + DeviceProperty.DeviceUserName;
                    }
                }
                if (!string.IsNullOrEmpty(DeviceProperty.DeviceUserName))
                {
                    arg = arg + " -u \"" + DeviceProperty.DeviceUserName.Replace("\"", string.Empty) + "\"";
                }
                // When the address belongs to this machine, the whole argument string is replaced
                // and both the -s host and the -u user are dropped, so the tool validates locally.
                // The -e flag below is still appended.
                if (GetResolvedConnectionIpAddress(DeviceProperty.DeviceIp)) // for same server deployment or nested deployment
                {
                    arg = "--validate 1";
                }

                if (Settings.GetInstance().EncryptDsetPwd)
                {
                    arg += " -e yes";
                }
                // The password is handed to ExecuteCommand apart from the arguments, so the
                // argument string logged below never contains it.
                string[] input = new[] { DeviceProperty.DevicePassword };

                // The executable path is wrapped in quotes so that a directory containing spaces
                // stays one token.
                string exe = string.Format("\"{0}\"", PathCombine(Settings.GetInstance().DSETBinDir, "Dellsysteminfo.exe"));
                string output = Settings.GetInstance().ReportsDir + "Dset";
                logger.LogEvent(GetType().Name, LogLevel.Debug, string.Format("DSET Argument passed for device validation of {0} is {1}", _deviceProperty.DeviceHostName, arg));
                int validationResult = ExecuteCommand(exe, arg, output, Timeout, input);
                logger.LogEvent(GetType().Name, LogLevel.Debug, string.Format("Device validation error code of {0} is {1}", _deviceProperty.DeviceHostName, validationResult));
                // Exit code 0 means the credentials worked, and notifications are cleared. The
                // status moves to CredentialsConfigured only when CheckStatusCodeToOverride allows
                // replacing the current one. Any failure record is removed for requests that do
                // not come from an existing device.
                if (validationResult == 0)
                {
                    device.NotificationStatus = false;
                    if (PhoneHomeCapability.DeviceValidation.CheckStatusCodeToOverride(device.AssetOverview.DiagnosticStatus))
                        device.AssetOverview.DiagnosticStatus = ProgressDetail.CredentialsConfigured.ToString();

                    if (credentialInfo != null && _deviceProperty.RequestInitiatedFrom != RequestInitiator.ExistingDevice)
                        pm.Delete<CredentialFailure>(credentialInfo);
                }
                else
                {
                    // Any other exit code is stored with a D1000_ prefix, so exit code 5 becomes
                    // D1000_5.
                    device.AssetOverview.DiagnosticStatus = string.Format("D1000_{0}", validationResult);
                }
                // Both the overview and the asset are saved for success and failure alike.
                PersistenceManager.GetInstance().Update(device.AssetOverview);
                PersistenceManager.GetInstance().Update(device);

                //Maintain failed credential details for checking account lockout
                if (validationResult == (int)DeviceValidationExitCode.InValidCredential)
                {
                    // The first invalid-credential exit creates a record with count 1, but only
                    // when a Credential object is present. Later ones increment the stored count,
                    // which feeds the lockout check above.
                    if (credentialInfo == null)
                    {
                        if (_deviceProperty.Credential != null)
                        {
                            CredentialFailure item = new CredentialFailure()
                            {
                                UserName = _deviceProperty.Credential.UserName,
                                Failurecount = 1,
                                FailedTimeStamp = DateTime.Now
                            };
                            pm.Update(item);
                        }
                    }
                    else
                    {
                        credentialInfo.Failurecount += 1;
                        pm.Update<CredentialFailure>(credentialInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception marks the asset InternalProcessInvalidExitCode and is logged at
                // Debug level only.
                logger.LogEvent(GetType().Name, LogLevel.Debug, string.Format("Device validation error of {0} : {1}", _deviceProperty.DeviceHostName, ex.Message));
                device.AssetOverview.DiagnosticStatus = ProgressDetail.InternalProcessInvalidExitCode.ToString();
                pm.Update(device.AssetOverview);
            }
        }

        public override bool IsAborted()
        {
            return false;
        }

        #endregion

        #region Methods
        /// <summary>
        /// To find the service is deployed on the same server or nth-deployment
        /// </summary>
        /// <param name="serverNameOrUrl">server IP</param>
        /// <returns></returns>
        public bool GetResolvedConnectionIpAddress(string serverNameOrUrl)
        {
            logger.LogEvent(GetType().Name, LogLevel.Debug, "Checking whether " + serverNameOrUrl + " local host ip addresses");
            try
            {
                //Create list of ipaddress of the current openmanage host system               
                List<string> localHostIpAddressesList = new List<string>();
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    UnicastIPAddressInformationCollection uniAddresses = ni.GetIPProperties().UnicastAddresses;
                    localHostIpAddressesList.AddRange(from ip in uniAddresses
                                                      where ip.Address.AddressFamily == AddressFamily.InterNetwork
                                                            && ip.Address.ToString() != "127.0.0.1"
                                                      select ip.Address.ToString());
                }

                //parse the given serveraddress to ipaddress
                IPAddress serverIpAddress = null;
                // A string that is not an IP literal is resolved through DNS; a lookup failure
                // throws, and the catch turns it into false.
                if (!IPAddress.TryParse(serverNameOrUrl, out serverIpAddress))
                {
                    IPHostEntry ipHostEntry = Dns.GetHostEntry(serverNameOrUrl);
                    if (ipHostEntry != null && ipHostEntry.AddressList != null && ipHostEntry.AddressList.Length > 0)
                    {
                        /*
                         * As previous version code , we must check only one ip is available if it is the given url host ip is the actual server ip
                         * otherwise it would be some web url based ip.comparing with socket info just for safer side for unexpected behaviour.
                         */
                        if (ipHostEntry.AddressList.Length == 1)
                        {
                            // A single resolved address is compared whatever its family, so an
                            // IPv6 result cannot match the IPv4-only list.
                            serverIpAddress = ipHostEntry.AddressList[0];
                            if (localHostIpAddressesList.Contains(serverIpAddress.ToString()))
                            {
                                return true;
                            }
                        }
                        else
                        {
                            // With several resolved addresses only the IPv4 ones are compared, and
                            // the first local match returns true.
                            foreach (IPAddress address in ipHostEntry.AddressList)
                            {
                                if (address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    serverIpAddress = address;
                                    if (localHostIpAddressesList.Contains(serverIpAddress.ToString()))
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
                    if (localHostIpAddressesList.Contains(serverIpAddress.ToString()))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors, including a null argument reaching Dns.GetHostEntry, are logged and
                // treated as not local. The tool is then run with the remote host arguments.
                logger.LogEvent(GetType().Name, LogLevel.Error, string.Format("Some Exception happened while deciding if the given IP is local server : {0}", ex.Message));
            }

            return false;
        }
        #endregion
    }
}
