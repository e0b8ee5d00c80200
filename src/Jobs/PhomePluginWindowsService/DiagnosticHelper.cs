/*
 * Resolves the credentials a diagnostic run needs for an asset, builds the password array fed to a
 * tool's input stream, finds the address to reach the device at, and records the outcome of a run.
 * GetDeviceCredentials tries per-device credentials stored on the asset first, then group-level
 * credentials mapped to the asset's group and device model, then model-wide defaults: chassis and
 * storage models through GetCredentialsByDeviceModel, switch and idrac7 defaults inline, and
 * finally OS-level defaults chosen from the OS name. Windows user names without a domain get a
 * "localhost\" prefix on the per-device server path, the Windows group case and the Windows OS
 * case. Every lookup goes through the PersistenceManager singleton; the class holds no
 * per-instance state, only constants, a shared logger and a shared static instance.
 */
using System;
using System.Runtime;
using System.Runtime.Remoting;
using System.Security;
using System.Text.RegularExpressions;
using Torritix.Services.Ph.Ome.ConnectorManager;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using PhoneHomeCapability.DataContracts;
using Torritix.Services.PHome.Scheduler;


namespace Torritix.Services.PHome.Jobs.PhomePluginWindowsService
{
    /// <summary>
    /// This is a helper class for Diagnostic Executors to get the device credentials and IP address
    /// and to update the diagnostic status to DB
    /// </summary>
    public class DiagnosticHelper
    {
        /// <summary>
        /// Model substrings are matched case-insensitively against the asset's model text in
        /// GetDeviceCredentials, GetPasswordsforInputStream and GetCredentialsByDeviceModel; the
        /// three chassis names are compared after TrimEnd so trailing spaces in the stored model do
        /// not stop a match.
        /// </summary>
        private const string EQUALLOGIC_DEVICE_MODEL = "EqualLogic";
        private const string NASAPPLIANCE_DEVICE_MODEL = "NASAppliance";
        private const string CMC_DEVICE_MODEL = "PowerEdge M1000e";
        private const string PLASMA_DEVICE_MODEL = "PowerEdge VRTX";
        private const string FX2_DEVICE_MODEL = "PowerEdge FX2";
        /// <summary>
        /// These type and model names are compared with the ignore-case overload of string.Compare,
        /// whereas PerDeviceCredsAvailable and GetPasswordsforInputStream compare DeviceType to the
        /// literal "Switch" with ==, so only that exact casing matches in those two methods.
        /// </summary>
        private const string SERVER_DEVICETYPE = "Server";
        private const string WINDOWS_OS = "windows";
        private const string SWITCH_DEVICETYPE = "switch";
        private const string STORAGE_DEVICETYPE = "storage";
        private const string IDRAC7_DEVICEMODEL = "idrac7";
        private const string COMPELLENT_DEVICE_MODEL = "Scv2000";

        /// <summary>
        /// One logger shared by all instances; every message is tagged with the runtime type name.
        /// </summary>
        private static Logger myLogger = Logger.GetInstance();

        /// <summary>
        /// Shared instance; since the class keeps no instance state, all callers can use this one
        /// object.
        /// </summary>
        public static readonly DiagnosticHelper diagnosticHelper = new DiagnosticHelper();

        /// <summary>
        /// Success is 0 and OtherUploadError is 20; each later member takes the next value, so
        /// InvalidParams is 21, IOError 22, and so on up to InvalidProxyCreds at 31.
        /// </summary>
        public enum StatusCollectionUpload { Success = 0, OtherUploadError = 20, InvalidParams, IOError, InvalidCert, ConfigError, ServerError, InvalidServiceTag, TimeLimitExceeded, InitFailure, ProxyAuthRequired, ProxyAuthTypeNotSupported, InvalidProxyCreds }

        /// <summary>
        /// Returns the first credential level that applies, in the order per-device, group,
        /// model-wide. The ref arguments are only read here and passed through to the helpers, none
        /// of which assigns them, so callers see them unchanged.
        /// </summary>
        public DeviceCredentials GetDeviceCredentials(AssetOverview asset, ref string myOSName, ref string myModel, ref DiagnosticTool myTool, ref string myIP)
        {
            // Stays as null user name and password if the per-device branch below matches none of
            // its device types.
            DeviceCredentials deviceCredential = new DeviceCredentials(null, null);
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            // The asset is re-read by service tag; its Credentials object holds the per-device
            // user name and password checked next.
            Asset assetOut = persistenceManager.GetAssetForServiceTag(asset.ServiceTag);
            Credential crendtialOut = assetOut.Credentials;

            //To Get Per Device Credentials
            if (PerDeviceCredsAvailable(asset, assetOut, crendtialOut))
            {
                PHomeEncryption ph = PHomeEncryption.getInstance(Settings.DATA01, null);
                // Once per-device credentials are judged present, the method returns from this
                // block whatever the device type, so a type outside server, switch and storage
                // returns the null credentials set above and group or model defaults are never
                // tried.
                myLogger.LogEvent(GetType().Name, LogLevel.VERBOSE, "Going in to fetch device level credentials of " + myModel);
                if (string.Compare(asset.DeviceType, SERVER_DEVICETYPE, true) == 0)
                {
                    string userName = crendtialOut.UserName;

                    // The prefix is added only when the OS name contains "windows" in any case,
                    // the model is not idrac7 and the user name is not blank. Example: ".\admin"
                    // becomes "localhost\admin", "admin" becomes "localhost\admin", and
                    // "CORP\admin" stays as it is.
                    if ((myOSName.ToLower().Contains(WINDOWS_OS) && string.Compare(assetOut.DeviceModel.Name, IDRAC7_DEVICEMODEL, true) != 0) && (!String.IsNullOrEmpty(userName)) && (!String.IsNullOrWhiteSpace(userName)))
                    {
                        if (userName.StartsWith(".\\"))
                        {
                            userName = userName.Replace(".\\", "localhost\\");
                        }
                        else if (!userName.Contains("\\"))
                        {
                            userName = "localhost\\" + userName;
                        }
                    }

                    // The password is passed on exactly as read from the stored credential.
                    string password = crendtialOut.Password;

                    deviceCredential = new DeviceCredentials(userName, password);
                }
                else if (string.Compare(asset.DeviceType, SWITCH_DEVICETYPE, true) == 0)
                {
                    string userName = crendtialOut.UserName;
                    string password = crendtialOut.Password;
                    // Switches also need an enable password, read from the asset's own properties;
                    // a missing property or empty value becomes string.Empty rather than null.
                    DeviceProperties enablePassword = persistenceManager.GetAssetProperty(assetOut, "EnablePassword");
                    string enablePwd = (enablePassword == null || string.IsNullOrEmpty(enablePassword.Value)) ? string.Empty : enablePassword.Value;
                    deviceCredential = new DeviceCredentials(userName, password, enablePwd);
                }
                else if (string.Compare(asset.DeviceType, STORAGE_DEVICETYPE, true) == 0 && string.Compare(assetOut.DeviceModel.Name, CredentialType.SNMP.ToString(), true) != 0)
                {
                    string userName = crendtialOut.UserName;
                    string password = crendtialOut.Password;
                    deviceCredential = new DeviceCredentials(userName, password);
                    // The community string is attached after construction; a missing or empty
                    // property again becomes string.Empty.
                    DeviceProperties deviceCommunityString = persistenceManager.GetAssetProperty(assetOut, "CommunityString");
                    string communityString = (deviceCommunityString == null || string.IsNullOrEmpty(deviceCommunityString.Value)) ? string.Empty : deviceCommunityString.Value;
                    deviceCredential.communityString = communityString;
                }
                return deviceCredential;
            }
            // To get group level creds
            DeviceCredentials grpLevelCredentials = GetGroupLevelCredentialforAsset(asset);
            // GetGroupLevelCredentialforAsset fills in credentials only when the group mapping has
            // both a user name and a password, so an empty user name here means no usable group
            // credential and the search falls through to model-wide defaults.
            if (!string.IsNullOrEmpty(grpLevelCredentials.userName))
            {
                return grpLevelCredentials;
            }
            // Same six model checks as GetPasswordsforInputStream and GetCredentialsByDeviceModel;
            // keeping the lists in step ensures a model routed here is also handled there.
            if (myModel.ToLower().Contains(EQUALLOGIC_DEVICE_MODEL.ToLower()) ||
            myModel.ToLower().Contains(NASAPPLIANCE_DEVICE_MODEL.ToLower()) ||
            myModel.TrimEnd().ToLower().Contains(CMC_DEVICE_MODEL.ToLower()) ||
            myModel.TrimEnd().ToLower().Contains(PLASMA_DEVICE_MODEL.ToLower()) ||
            myModel.TrimEnd().ToLower().Contains(FX2_DEVICE_MODEL.ToLower()) ||
            myModel.ToLower().Contains(COMPELLENT_DEVICE_MODEL.ToLower()))
            {
                myLogger.LogEvent(GetType().Name, LogLevel.VERBOSE, "Going in to fetch credentials of" + myModel);

                deviceCredential = GetCredentialsByDeviceModel(asset, ref myModel, ref myTool, ref myIP, ref myOSName);
            }
            else
            {
                // A switch with no per-device or group credential falls back to the credentials
                // stored on the Switch device model.
                if (string.Compare(asset.DeviceType, SWITCH_DEVICETYPE, true) == 0)
                {
                    //This is added for switch , in case group level credential do not exist
                    DeviceModel sw = persistenceManager.FindDevicModelByName(CredentialType.Switch.ToString());
                    PHomeEncryption ph = PHomeEncryption.getInstance(Settings.DATA01, null);
                    string swUsrName = null;
                    string swPassword = null;
                    string swEnaPass = null;
                    // If the model, its Credentials or the EnablePassword property is null, the
                    // dereference throws; the exception is logged as a warning and whatever was
                    // read before it is still returned, with the remaining fields null.
                    try
                    {
                        swUsrName = sw.Credentials.UserName;
                        swPassword = sw.Credentials.Password;
                        swEnaPass = persistenceManager.GetDeviceModelProperty(sw, "EnablePassword").Value;
                    }
                    catch (Exception ex)
                    {
                        myLogger.LogEvent(GetType().Name, LogLevel.WARNING, myModel.Trim() + ex.Message + "Username or password or enablePassword might be null");
                    }
                    deviceCredential = new DeviceCredentials(swUsrName, swPassword, swEnaPass);
                    return deviceCredential;
                }
                // idrac7 assets take the credentials stored on the iDRAC7 device model; no
                // "localhost\" prefix is applied to this user name.
                if (string.Compare(assetOut.DeviceModel.Name, IDRAC7_DEVICEMODEL, true) == 0)
                {
                    myLogger.LogEvent(GetType().Name, LogLevel.VERBOSE, "Going in to fetch credentials of iDrac");

                    PHomeEncryption ph = PHomeEncryption.getInstance(Settings.DATA01, null);
                    DeviceModel idrac = persistenceManager.FindDevicModelByName(CredentialType.iDRAC7.ToString());
                    Settings setting = Settings.GetInstance();
                    string idracUserName = null;
                    string idracPassword = null;
                    // As in the switch case, a failure while reading is logged and the partly
                    // filled or null values are returned.
                    try
                    {
                        idracUserName = idrac.Credentials.UserName;
                        myLogger.LogEvent(GetType().Name, LogLevel.VERBOSE, "username " + idracUserName);
                        idracPassword = idrac.Credentials.Password;
                    }
                    catch (Exception ex)
                    {
                        myLogger.LogEvent(GetType().Name, LogLevel.WARNING, assetOut.DeviceModel.Name.Trim() + " : " + ex.Message + "Username or password might be null");
                    }
                    deviceCredential = new DeviceCredentials(idracUserName, idracPassword);
                    return deviceCredential;
                }
                // Last resort for all other assets: OS-level defaults chosen by matching the OS
                // name.
                deviceCredential = GetOSLevelCredentials(asset, ref myOSName, ref myModel, ref myTool, ref myIP);
            }
            return deviceCredential;
        }

        /// <summary>
        /// Maps the asset's device model name to a CredentialType and looks up the credential
        /// mapped to the asset's group for that model. Enum.Parse ignores case but throws
        /// ArgumentException when the name is not a member of CredentialType, and that exception is
        /// not caught here.
        /// </summary>
        private DeviceCredentials GetGroupLevelCredentialforAsset(AssetOverview assetOverview)
        {
            DeviceCredentials grpCred = new DeviceCredentials(null, null);

            DeviceProperties devProperty = null;
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            
            Asset assetPersist = persistenceManager.GetAssetForAssetOverview(assetOverview);

            CredentialType credentialType = (CredentialType)Enum.Parse(typeof(CredentialType), assetPersist.DeviceModel.Name, true);
            
            // The device model is reloaded by the enum member's canonical name, and its Name is
            // the key used for the group credential lookup.
            Torritix.Services.PHome.Objects.Persistable.DeviceModel deviceModel = persistenceManager.FindDevicModelByName(credentialType.ToString());

            Torritix.Services.PHome.Objects.Persistable.GroupInformation grpInfo = persistenceManager.GetGroupForAsset(assetPersist);
            // The group mapping is keyed by the group id as a string together with the device
            // model name.
            GroupCredentialMapper grpMapper = persistenceManager.GetGroupCredentailsByDeviceModel(grpInfo.GroupId.ToString(), deviceModel.Name);

            // Both user name and password must be non-empty; otherwise the empty credentials
            // created above are returned and the caller treats them as absent.
            if (grpMapper != null && grpMapper.Credential != null && !string.IsNullOrEmpty(grpMapper.Credential.UserName) && !string.IsNullOrEmpty(grpMapper.Credential.Password))
            {
                PHomeEncryption ph = PHomeEncryption.getInstance(Settings.DATA01, null);
                string password = grpMapper.Credential.Password;
                grpCred = new DeviceCredentials
                {
                    userName = grpMapper.Credential.UserName,
                    password = password
                };

                if (grpMapper.DeviceProperty != null)
                {
                    devProperty = grpMapper.DeviceProperty;
                }
                string devPropName = "";
                string propertyValue = null;
                // Picks which extra property a credential type carries: storage types use a
                // community string, switches an enable password. Windows instead normalizes the
                // user name with the same "localhost\" rule used elsewhere, and other types carry
                // nothing extra.
                switch (credentialType)
                {
                    case CredentialType.EQL:
                    case CredentialType.NAS:
                    case CredentialType.Scv2000:
                        devPropName = "CommunityString";
                        break;
                    case CredentialType.Switch:
                        devPropName = "EnablePassword";
                        break;
                    case CredentialType.Windows:
                        if (grpCred.userName.StartsWith(".\\"))
                        {
                            grpCred.userName = grpCred.userName.Replace(".\\", "localhost\\");
                        }
                        else if (!grpCred.userName.Contains("\\"))
                        {
                            grpCred.userName = "localhost\\" + grpCred.userName;
                        }
                        break;
                    default:
                        break;
                }

                // For types with a property name, the property is re-read by that name and the
                // mapping's property id; for other types the mapping's property is kept, but its
                // value is never stored because the switch below handles only the two named
                // properties.
                if (devProperty != null)
                {
                    if (!string.IsNullOrEmpty(devPropName))
                    {
                        devProperty = PersistenceManager.GetInstance().FindDeviceProperty(devPropName, Convert.ToString(devProperty.DevicePropertyID));
                    }
                    if (devProperty != null && !String.IsNullOrEmpty(devProperty.Value))
                    {
                        propertyValue = devProperty.Value;
                    }
                }
                // Only a non-empty property value is stored; otherwise the field stays null.
                switch (devPropName)
                {
                    case "CommunityString":
                        grpCred.communityString = propertyValue;
                        break;
                    case "EnablePassword":
                        grpCred.enablePassword = propertyValue;
                        break;
                }
            }
            return grpCred;
        }

        /// <summary>
        /// Builds the array of secrets a tool reads from its input stream, with the slot order
        /// fixed by device kind. For a switch: [0] password, [1] enable password, and, with proxy
        /// settings on, [2] the encrypted proxy password. For the chassis and storage models: [0]
        /// password and, with proxy on, [1] the encrypted proxy password. Any other asset gets
        /// null.
        /// </summary>
        public string[] GetPasswordsforInputStream(DeviceCredentials deviceCredentials, AssetOverview asset, ref string myModel)
        {
            string[] inputStream = null;
            Settings settings = Settings.GetInstance();

            // Exact, case-sensitive match on "Switch", unlike the ignore-case comparisons in
            // GetDeviceCredentials.
            if (asset.DeviceType == "Switch")
            {
                if (ApplicationSettings.UseProxySettings)
                {
                    inputStream = new string[3];
                }
                else
                {
                    inputStream = new string[2];
                }

                // Null or empty secrets are written as string.Empty, so both switch slots are
                // always non-null.
                if (deviceCredentials.password != null && deviceCredentials.password.Length > 0)
                {
                    inputStream[0] = deviceCredentials.password;
                }
                else
                {
                    inputStream[0] = string.Empty;
                }

                if (deviceCredentials.enablePassword != null && deviceCredentials.enablePassword.Length > 0)
                {
                    inputStream[1] = deviceCredentials.enablePassword;
                }
                else
                {
                    inputStream[1] = string.Empty;
                }

                // The proxy slot is filled only when proxy authentication is also on and the proxy
                // password is non-empty; otherwise that last slot stays null. The SecureString is
                // converted to plain text and then encrypted before being placed in the array.
                if (ApplicationSettings.UseProxySettings && ApplicationSettings.UseProxyAuthentication && ApplicationSettings.ProxyPassword.Length > 0)
                {
                    inputStream[2] = Torritix.Services.PHome.Setting.PHomeEncryption.getInstance(Torritix.Services.PHome.Setting.Settings.DATA01, null).GetEncryptedString(PluginExtension.ConvertSecureStringToString(ApplicationSettings.ProxyPassword));
                }
            }
            else if (myModel.ToLower().Contains(EQUALLOGIC_DEVICE_MODEL.ToLower()) ||
                myModel.TrimEnd().ToLower().Contains(CMC_DEVICE_MODEL.ToLower()) ||
                myModel.TrimEnd().ToLower().Contains(PLASMA_DEVICE_MODEL.ToLower()) ||
                myModel.TrimEnd().ToLower().Contains(FX2_DEVICE_MODEL.ToLower()) ||
                myModel.ToLower().Contains(NASAPPLIANCE_DEVICE_MODEL.ToLower()) ||
                myModel.ToLower().Contains(COMPELLENT_DEVICE_MODEL.ToLower()))
            {
                if (ApplicationSettings.UseProxySettings)
                {
                    inputStream = new string[2];
                }
                else
                {
                    inputStream = new string[1];
                }

                // Unlike the switch case, a null password leaves slot 0 null rather than empty.
                if (deviceCredentials.password != null)
                {
                    inputStream[0] = deviceCredentials.password;
                }

                if (ApplicationSettings.UseProxySettings && ApplicationSettings.UseProxyAuthentication && ApplicationSettings.ProxyPassword.Length > 0)
                {
                    inputStream[1] = Torritix.Services.PHome.Setting.PHomeEncryption.getInstance(Torritix.Services.PHome.Setting.Settings.DATA01, null).GetEncryptedString(PluginExtension.ConvertSecureStringToString(ApplicationSettings.ProxyPassword));
                }
            }
            // Null when the asset is neither a switch nor one of the listed models.
            return inputStream;
        }

        #region Private Methods

        /// <summary>
        /// To check whether per device creds are available or not.
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="device"></param>
        /// <param name="credential"></param>
        /// <returns></returns>
        private bool PerDeviceCredsAvailable(AssetOverview asset, Asset device, Credential credential)
        {
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            bool perDeviceCredFlag = false;
            if (asset.DeviceType == "Switch")
            {
                DeviceProperties enablePassword = persistenceManager.GetAssetProperty(device, "EnablePassword");

                if ((credential != null && !String.IsNullOrEmpty(credential.UserName)) || (credential != null && !String.IsNullOrEmpty(credential.Password)) ||
                     (enablePassword != null && !String.IsNullOrEmpty(enablePassword.Value)))
                {
                    perDeviceCredFlag = true;
                }
            }
            else if (credential != null && !String.IsNullOrEmpty(credential.UserName))
            {
                perDeviceCredFlag = true;
            }

            return perDeviceCredFlag;
        }



        /// <summary>
        /// To get OS Level Credentials
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="myOSName"></param>
        /// <param name="myModel"></param>
        /// <param name="myTool"></param>
        /// <param name="myIP"></param>
        /// <returns></returns>
        private DeviceCredentials GetOSLevelCredentials(AssetOverview asset, ref string myOSName, ref string myModel, ref DiagnosticTool myTool, ref string myIP)
        {
            Settings setting = Settings.GetInstance();


            string matchedString = "";
            string osType = null;
            Regex reWin = new Regex(".*Windows.*");
            Match mWin = reWin.Match(myOSName);
            Regex reEsx = new Regex(".*ESX.*");
            Match mEsx = reEsx.Match(myOSName);
            Regex reLinux = new Regex(".*Linux.*");
            Match mLinux = reLinux.Match(myOSName);
            DSETDiagnosticCredentialType dsetCredType = DSETDiagnosticCredentialType.UNKNOWN;
            if (mWin.Success)
            {
                dsetCredType = DSETDiagnosticCredentialType.WINDOWS;
            }
            if (mEsx.Success)
            {
                dsetCredType = DSETDiagnosticCredentialType.ESX;
            }
            if (mLinux.Success)
            {
                dsetCredType = DSETDiagnosticCredentialType.LINUX;
            }

            DeviceCredentials deviceCredentials = new DeviceCredentials(null, null);
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();

            PHomeEncryption ph = PHomeEncryption.getInstance(Settings.DATA01, null);

            // Each case loads the credentials stored on the matching OS device model; a blank user
            // name or password becomes null, so the result can carry one value without the other.
            switch (dsetCredType)
            {
                case DSETDiagnosticCredentialType.WINDOWS:
                    Torritix.Services.PHome.Objects.Persistable.DeviceModel windows = persistenceManager.FindDevicModelByName(CredentialType.Windows.ToString());
                    // No credential object on the Windows model means no OS-level credentials;
                    // this is logged at verbose level and both values are left null.
                    if (windows.Credentials == null)
                    {
                        string log = String.Format("No username/passwords defined at OS Level for Tool {0} IP {1} Model {2} OS {3}.", myTool.ToString(), myIP, myModel, myOSName);
                        myLogger.LogEvent(GetType().Name, LogLevel.VERBOSE, log);
                        matchedString = null;
                        osType = null;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(windows.Credentials.UserName) || string.IsNullOrWhiteSpace(windows.Credentials.UserName))
                        {
                            matchedString = null;
                        }
                        else
                        {
                            matchedString = windows.Credentials.UserName;
                            if (!String.IsNullOrEmpty(matchedString) && !String.IsNullOrWhiteSpace(matchedString))
                            {
                                // Same "localhost\" rule as the per-device and group paths, so
                                // Windows user names look alike whichever level supplies them.
                                if (matchedString.StartsWith(".\\"))
                                {
                                    matchedString = matchedString.Replace(".\\", "localhost\\");
                                }
                                else if (!matchedString.Contains("\\"))
                                {
                                    matchedString = "localhost\\" + matchedString;
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(windows.Credentials.Password) || string.IsNullOrWhiteSpace(windows.Credentials.Password))
                        {
                            osType = null;
                        }
                        else
                        {
                            osType = windows.Credentials.Password;
                        }
                    }
                    break;

                // ESX and Linux user names are used exactly as stored, with no prefix added.
                case DSETDiagnosticCredentialType.ESX:
                    Torritix.Services.PHome.Objects.Persistable.DeviceModel esx = persistenceManager.FindDevicModelByName(CredentialType.ESX.ToString());
                    if (esx.Credentials == null)
                    {
                        string log = String.Format("No username/passwords defined at OS Level for Tool {0} IP {1} Model {2} OS {3}.", myTool.ToString(), myIP, myModel, myOSName);
                        myLogger.LogEvent(GetType().Name, LogLevel.VERBOSE, log);

                        matchedString = null;
                        osType = null;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(esx.Credentials.UserName) || string.IsNullOrWhiteSpace(esx.Credentials.UserName))
                        {
                            matchedString = null;
                        }
                        else
                        {
                            matchedString = esx.Credentials.UserName;
                        }

                        if (string.IsNullOrEmpty(esx.Credentials.Password) || string.IsNullOrWhiteSpace(esx.Credentials.Password))
                        {
                            osType = null;
                        }
                        else
                        {
                            osType = esx.Credentials.Password;
                        }
                    }
                    break;

                case DSETDiagnosticCredentialType.LINUX:
                    Torritix.Services.PHome.Objects.Persistable.DeviceModel linux = persistenceManager.FindDevicModelByName(CredentialType.Linux.ToString());
                    if (linux.Credentials == null)
                    {
                        string log = String.Format("No username/passwords defined at OS Level for Tool {0} IP {1} Model {2} OS {3}.", myTool.ToString(), myIP, myModel, myOSName);
                        myLogger.LogEvent(GetType().Name, LogLevel.VERBOSE, log);

                        matchedString = null;
                        osType = null;
                    }
                    else
                    {
                        if (String.IsNullOrEmpty(linux.Credentials.UserName) || String.IsNullOrWhiteSpace(linux.Credentials.UserName))
                        {
                            matchedString = null;
                        }
                        else
                        {
                            matchedString = linux.Credentials.UserName;
                        }

                        if (String.IsNullOrEmpty(linux.Credentials.Password) || String.IsNullOrWhiteSpace(linux.Credentials.Password))
                        {
                            osType = null;
                        }
                        else
                        {
                            osType = linux.Credentials.Password;
                        }
                    }
                    break;
                // An OS name that matched no pattern yields null credentials and a verbose log
                // entry.
                default:
                    {
                        string log = String.Format("No username/passwords defined at OS Level for Tool {0} IP {1} Model {2} OS {3}.", myTool.ToString(), myIP, myModel, myOSName);
                        myLogger.LogEvent(GetType().Name, LogLevel.VERBOSE, log);

                        matchedString = null;
                        osType = null;
                    }
                    break;
            }

            // The blank-to-null mapping above means callers can test the user name and password
            // individually for null.
            deviceCredentials.userName = matchedString;
            deviceCredentials.password = osType;

            return deviceCredentials;
        }

        /// <summary>
        /// To get device model level credentials
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="myModel"></param>
        /// <param name="myTool"></param>
        /// <param name="myIP"></param>
        /// <param name="myOSName"></param>
        /// <returns></returns>
        private DeviceCredentials GetCredentialsByDeviceModel(AssetOverview asset, ref string myModel, ref DiagnosticTool myTool, ref string myIP, ref string myOSName)
        {
            Settings setting = Settings.GetInstance();
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            PHomeEncryption ph = PHomeEncryption.getInstance(Settings.DATA01, null);

            if (myModel.ToLower().Contains(EQUALLOGIC_DEVICE_MODEL.ToLower()))
            {
                DeviceModel eql = persistenceManager.FindDevicModelByName(CredentialType.EQL.ToString());

                string eqlUsrName = null;
                string eqlPassword = null;
                string eqlCommunityString = null;
                // A null model, credential or CommunityString property throws inside the try; the
                // warning is logged and the credentials are returned with whatever was read before
                // the failure.
                try
                {
                    eqlUsrName = eql.Credentials.UserName;
                    eqlPassword = eql.Credentials.Password;
                    eqlCommunityString = persistenceManager.GetDeviceModelProperty(eql, "CommunityString").Value;
                }
                catch (Exception ex)
                {
                    myLogger.LogEvent(GetType().Name, LogLevel.WARNING, "EqualLogic : " + ex.Message + "Username or password or communitystring might be null");
                }
                return new DeviceCredentials(eqlUsrName, eqlPassword) { communityString = eqlCommunityString };
            }
            if (myModel.ToLower().Contains(COMPELLENT_DEVICE_MODEL.ToLower()))
            {
                DeviceModel compellent = persistenceManager.FindDevicModelByName(CredentialType.Scv2000.ToString());

                string compellentUsrName = null;
                string compellentPassword = null;
                string compellentCommunityString = null;
                try
                {
                    compellentUsrName = compellent.Credentials.UserName;
                    compellentPassword = compellent.Credentials.Password;
                    compellentCommunityString = persistenceManager.GetDeviceModelProperty(compellent, "CommunityString").Value;
                }
                catch (Exception ex)
                {
                    myLogger.LogEvent(GetType().Name, LogLevel.WARNING, "Compellent : " + ex.Message + "Username or password or communitystring might be null");
                }
                return new DeviceCredentials(compellentUsrName, compellentPassword) { communityString = compellentCommunityString };
            }
            if (myModel.ToLower().Contains(NASAPPLIANCE_DEVICE_MODEL.ToLower()))
            {
                DeviceModel nas = persistenceManager.FindDevicModelByName(CredentialType.NAS.ToString());

                string nasUsrName = null;
                string nasPassword = null;
                string nasCommunityString = null;
                try
                {
                    nasUsrName = nas.Credentials.UserName;
                    nasPassword = nas.Credentials.Password;
                    nasCommunityString = persistenceManager.GetDeviceModelProperty(nas, "CommunityString").Value;
                }
                catch (Exception ex)
                {
                    myLogger.LogEvent(GetType().Name, LogLevel.WARNING, "NASAppliance : " + ex.Message + "Username or password or communitystring might be null");
                }
                return new DeviceCredentials(nasUsrName, nasPassword) { communityString = nasCommunityString };
            }

            // Chassis credentials carry no community string, unlike the three storage families
            // above.
            if (myModel.TrimEnd().ToLower().Contains(CMC_DEVICE_MODEL.ToLower()) || myModel.TrimEnd().ToLower().Contains(FX2_DEVICE_MODEL.ToLower()) || myModel.TrimEnd().ToLower().Contains(PLASMA_DEVICE_MODEL.ToLower()))
            {
                DeviceModel chassi = persistenceManager.FindDevicModelByName(CredentialType.Chassis.ToString());

                string cmcUsrName = null;
                string cmcPassword = null;
                try
                {
                    cmcUsrName = chassi.Credentials.UserName;
                    cmcPassword = chassi.Credentials.Password;
                }
                catch (Exception ex)
                {
                    myLogger.LogEvent(GetType().Name, LogLevel.WARNING, "CMC : " + ex.Message + "Username or password might be null");
                }
                return new DeviceCredentials(cmcUsrName, cmcPassword);
            }
            // GetDeviceCredentials calls this method only after the same six model checks succeed,
            // so from there this fallback is not reached; it logs and returns empty credentials.
            string log = String.Format("No username/passwords defined for Device Model for Tool {0} IP {1} Model {2} OS {3}.", myTool.ToString(), myIP, myModel, myOSName);
            myLogger.LogEvent(GetType().Name, LogLevel.VERBOSE, log);
            return new DeviceCredentials(null, null);
        }

        /// <summary>
        /// To get IPaddress for device
        /// </summary>
        /// <param name="asset"></param>
        /// <returns></returns>
        public string GetIpAddressForDevice(AssetOverview asset)
        {
            string responseAsset = null;
            // We will try to get IP address from the connector; if it is not available we will get it from Asset

            IConnector connector = ConsoleConnector.Connector;
            // Without a connector the asset's stored address is returned directly.
            if (connector != null)
            {

                // This check uses ToUpper where the other methods use ToLower; either way the test
                // is case-insensitive for these ASCII names.
                if (asset.Model.ToUpper().Contains(EQUALLOGIC_DEVICE_MODEL.ToUpper()))
                {
                    responseAsset = connector.GetPingableIPforEQL(asset.DeviceId);
                }
                if (string.IsNullOrEmpty(responseAsset))
                {
                    responseAsset = connector.GetIpAddressForDevice(asset.DeviceId);
                }
            }

            if (!string.IsNullOrEmpty(responseAsset))
            {
                return responseAsset;
            }
            return asset.IPAddress;
        }

        /// <summary>
        /// Records a run's result on the asset identified by service tag. Success clears the
        /// asset's notification flag. The custom authentication error increments a failure counter
        /// kept per user name, creating it with count 1 and the current time when none exists. Any
        /// other code changes nothing, and the credentials are read only in the
        /// authentication-error branch.
        /// </summary>
        public static void UpdateDiagnosticStatusToDb(int errorCode, string serviceTag, DeviceCredentials deviceCredentials)
        {
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            Asset asset = PersistenceManager.GetInstance().GetAssetForServiceTag(serviceTag);
            if (errorCode == (int)DeviceConnectionState.SUCCESS)
            {
                asset.NotificationStatus = false;
                PersistenceManager.GetInstance().Update<Asset>(asset);
            }
            else if (errorCode == (int)DeviceConnectionState.R720_CUSTOM_AUTH_ERROR)
            {
                // The failure record is looked up by user name alone, so assets sharing a user
                // name share one counter.
                CredentialFailure credentialFailure = persistenceManager.GetCredentialFailedCount(deviceCredentials.userName);
                if (credentialFailure == null)
                {
                    CredentialFailure failureCredential = new CredentialFailure
                    {
                        UserName = deviceCredentials.userName,
                        Failurecount = 1,
                        FailedTimeStamp = DateTime.Now
                    };

                    persistenceManager.Update<CredentialFailure>(failureCredential);
                }
                else
                {
                    // Only the count is advanced; the failure timestamp keeps the time of the
                    // first recorded failure.
                    credentialFailure.Failurecount += 1;
                    persistenceManager.Update<CredentialFailure>(credentialFailure);
                }
            }
        }

        #endregion Private Methods


    }
}
