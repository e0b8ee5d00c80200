/*
 * Synchronizes the local device database with the inventory an OME console connector reports.
 * Execute pulls the asset list, rewrites some models and service tags, and drops unsupported or
 * incomplete devices. For certain switches it resolves missing service tags through AlertManager
 * in batches of ten. It then adds devices the database lacks and deletes database devices that OME
 * no longer reports. A run starts either through the Execute override or from the WCF service's
 * TriggerGetInventoryJob event. The helpers share no per-run fields; they use the
 * PersistenceManager and ConsoleConnector singletons and the one asset list that Execute changes
 * in place, so their call order decides what later steps see.
 */
using Torritix.Services.Ph.Ome.ConnectorManager;
using Torritix.Services.Ph.Ome.DeviceFiltering;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Jobs.JobBases;
using Torritix.Services.PHome.Jobs.PeriodicCollection;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Torritix.Services.PHome.SharedLibrary;
using PhoneHomeCapability;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService.Jobs
{
    /// <summary>
    /// Static fields such as the logger and filter below belong to the type, so instance
    /// serialization does not carry them.
    /// </summary>
    [Serializable]
    public class GetInventoryJob : OMEInteractionJobBase
    {
        /// <summary>
        /// Singletons shared by every instance of this job; the filter decides which OME assets are
        /// supported and holds the supported system id list.
        /// </summary>
        private static Logger myLogger = Logger.GetInstance();
        private static DeviceFilter myDeviceFilter = DeviceFilter.Instance;
        private string myName = "GetInventoryJob";
        private string myDescription = "This will Query OME and populate DB with the discovered devices.";
        /// <summary>
        /// Model name written onto Compellent and EqualLogic storage array assets in Execute,
        /// before the support filter sees them.
        /// </summary>
        private const string EQUALLOGIC_DEVICE_MODEL = "EqualLogic";
        private delegate void DelegateDeviceUpload();
        /// <summary>
        /// Matches DeviceValidation.ValidateNewAddedDevices so that validation of newly stored
        /// devices can be queued on a background Task.
        /// </summary>
        private delegate void DelegateDeviceValidation(List<Asset> assets);
        public GetInventoryJob()
        {
            // Each constructed instance adds its own handler to the WCF service singleton's event,
            // so every live instance runs Execute when the event fires.
            PhomePluginWCFService.PhomePluginWCFService.Instance.TriggerGetInventoryJob += new EventHandler(TriggerGetInventoryJob);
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
        /// Always reports not aborted.
        /// </summary>
        public override bool IsAborted() { return false; }

        /// <summary>
        /// Query OME and populate DB with the dicoverd devices.
        /// </summary>
        public override void Execute()
        {
            try
            {
                // Without a client ID the job returns at once: OME is not queried, the database is
                // untouched and the end-of-job log line is not written.
                if (String.IsNullOrEmpty(Settings.GetInstance().ID))
                {
                    myLogger.LogEvent(GetName(), LogLevel.Normal, "There is no Client ID.So stopping the device inventory job to OME");
                    return;
                }
                myLogger.LogEvent(GetType().Name, LogLevel.Normal, "Getting inventory Job from OME Job invoked start");
                // When the connector is null, all sync work is skipped and only the start and end
                // log lines are written.
                IConnector omeReference = ConsoleConnector.Connector;
                if (omeReference != null)
                {
                    List<PhoneHomeAssetsResult> assets = omeReference.GetPhoneHomeAssets();                   

                    if (assets != null)
                    {
                        foreach (PhoneHomeAssetsResult phoneHomeAssetResult in assets)
                        {
                            if (phoneHomeAssetResult.Model.Contains("VRTX"))
                            {
                                if ((phoneHomeAssetResult.DeviceTypeId == (int)DeviceType.ClassicIdracDevice) || phoneHomeAssetResult.isIDrac)
                                {
                                    // Keeps the text before the first '(' including any trailing
                                    // space, e.g. "Chassis VRTX (A)" becomes "Chassis VRTX "; a
                                    // model with no '(' is left unchanged.
                                    phoneHomeAssetResult.Model = phoneHomeAssetResult.Model.Split('(')[0];
                                }
                            }
                            
                        }
                    }

                    // A null list skips the database entirely, while an empty list still goes to
                    // the removal step in the else branch.
                    if (assets != null && assets.Count > 0)
                    {                      
                        myLogger.LogEvent(GetName(), LogLevel.Normal, string.Format("OME returned {0} assets", assets.Count));
                        // Assets without a device type id are dropped first, so
                        // UpdateDevicesWithNullDeviceId cannot match DB rows against them.
                        assets.RemoveAll(item => item.DeviceTypeId == null);
                        // Runs before the support filter below, so an asset that is later filtered
                        // out can still give its DeviceId to a DB row that lacks one.
                        UpdateDevicesWithNullDeviceId(assets);
                        assets.ForEach(delegate(PhoneHomeAssetsResult phoneHomeAsset)
                        {
                            if (phoneHomeAsset.DeviceType == DeviceType.Compellent || phoneHomeAsset.DeviceType == DeviceType.EquallogicStorageArray)
                            {
                                phoneHomeAsset.Model = EQUALLOGIC_DEVICE_MODEL;
                            }
                        });
                        // IsSupported returns null for unsupported assets. Those are dropped from
                        // the list used by every later step, including RemoveOldDeviceFromDB, so a
                        // stored device that is now unsupported gets deleted from the DB.
                        assets.RemoveAll(test => myDeviceFilter.IsSupported(test) == null);

                        // Aqua Node level nesting code        
                        CombineAquaServiceTagNodeId(assets);
                        // Removes plain-iDRAC devices whose system id is not in the supported list
                        // and whose only agent id is 17.
                        RemoveUnsupportedIdracDevices(assets);
                        Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.Verbose, "Removing All CMC devices where Service Tag is Null or Empty");
                        // A Force10Chassis asset with no service tag cannot be matched or stored
                        // by tag, so it is removed before the add and remove steps.
                        assets.RemoveAll(item => item.DeviceTypeId == (int)DeviceType.Force10Chassis && string.IsNullOrEmpty(item.ServiceTag));
                        myLogger.LogEvent(GetName(), LogLevel.Normal, string.Format("Filtered down to {0} Torritix Integrated Support supportable assets.", assets.Count));

                        // The predicate calls the connector once for each Force10Router asset; any
                        // asset whose lookup throws counts as having a tag.
                        List<PhoneHomeAssetsResult> assetsWithNoServiceTag = assets.FindAll(item => DetermineForce10DeviceWithNoServiceTag(item));
                        if (assetsWithNoServiceTag != null && assetsWithNoServiceTag.Count > 0)
                        {
                            IConnector connector = ConsoleConnector.Connector;
                            List<SwitchDeviceSerialNumber> myList = new List<SwitchDeviceSerialNumber>();
                            foreach (PhoneHomeAssetsResult asset in assetsWithNoServiceTag)
                            {
                                List<SwitchDeviceSerialNumber> switchDeviceSerialNumber = connector.GetSwitchDeviceSerialNumber(asset.DeviceId);
                                if (switchDeviceSerialNumber != null && switchDeviceSerialNumber.Count > 0)
                                {
                                     // Selection per device: if any entry has SwitchRole "32",
                                     // take the entry with role "8", else the one with SwitchIndex
                                     // 1, else none. Otherwise take the first entry. E.g. entries
                                     // [{role "32", index 1}, {role "8", index 2}] pick the index
                                     // 2 entry.
                                     int vlt = switchDeviceSerialNumber.FindAll(item => item.SwitchRole == "32").Count;
                                     if (vlt > 0)
                                     {
                                        SwitchDeviceSerialNumber switchDeviceSerialNumberObj = switchDeviceSerialNumber.Find(item => !string.IsNullOrEmpty(item.SwitchRole) && item.SwitchRole.Equals("8"));

                                        if (switchDeviceSerialNumberObj != null)
                                        {
                                            myList.Add(switchDeviceSerialNumberObj);

                                        }
                                        else if (switchDeviceSerialNumber.Exists(item => item.SwitchIndex.Equals(1)))
                                        {
                                            myList.Add(switchDeviceSerialNumber.Find(item => item.SwitchIndex.Equals(1)));
                                        }
                                     }
                                     else
                                     {
                                         myList.Add(switchDeviceSerialNumber[0]);
                                     }
                                }
                            }
                            if (myList != null)
                            {
                                // Serial numbers that already have a stored mapping are dropped
                                // here, so AlertManager is only asked for unmapped ones.
                                myList.RemoveAll(test => IsSerialNoToServiceTagAvialable(test.SwitchSerialNumber, assetsWithNoServiceTag));
                                if (myList != null && myList.Count > 0)
                                {
                                    PersistenceManager persistenceManager = PersistenceManager.GetInstance();
                                    int pageCount = 10;
                                    // Sends the serial list in slices of up to ten. E.g. 23
                                    // serials give GetRange(0,10), GetRange(10,10) and
                                    // GetRange(20,3). Exactly 10 remaining go through the else
                                    // branch as one slice.
                                    for (int itemCount = 0; itemCount < myList.Count; itemCount = itemCount + pageCount)
                                    {
                                        try
                                        {
                                            List<SwitchDeviceSerialNumber> serialNoList = new List<SwitchDeviceSerialNumber>();
                                            if ((myList.Count - itemCount) > pageCount)
                                            {
                                                myLogger.LogEvent(this.GetType().Name, LogLevel.Normal, "Paging service tags into groups of " + pageCount);
                                                serialNoList = myList.GetRange(itemCount, pageCount);
                                            }
                                            else
                                            {
                                                myLogger.LogEvent(this.GetType().Name, LogLevel.Normal, "Sending all remaining service tags since <= "+pageCount);
                                                serialNoList = myList.GetRange(itemCount, (myList.Count - itemCount));
                                            }

                                            Dictionary<string, string> serialNumberServiceTag = new Dictionary<string, string>();
                                            // Fills the dictionary, keyed by switch serial number
                                            // with the service tag as value, for this slice only;
                                            // a false return skips the slice.
                                            bool returnStatus = AlertManager.Instance.GetServiceTag(serialNoList, ref serialNumberServiceTag);

                                            if (returnStatus && serialNumberServiceTag != null)
                                            {
                                                try
                                                {
                                                    // An asset gets a tag only when a serial in this
                                                    // slice has its DeviceId and the dictionary holds
                                                    // that serial; other assets keep their missing tag
                                                    // for this run.
                                                    foreach (PhoneHomeAssetsResult assetWitoutServiceTag in assetsWithNoServiceTag)
                                                    {
                                                        foreach (SwitchDeviceSerialNumber serialNumber in serialNoList)
                                                        {
                                                            if (assetWitoutServiceTag.DeviceId == serialNumber.DeviceId && serialNumberServiceTag.ContainsKey(serialNumber.SwitchSerialNumber))
                                                            {
                                                                // Any existing mapping for the serial is deleted
                                                                // before the new one is written, leaving at most one
                                                                // mapping per serial number from this path.
                                                                SerialNumberServiceTagMapper serialNumberServiceTagMapperDelete = persistenceManager.GetSerialNumberServicetagMapper(serialNumber.SwitchSerialNumber);
                                                                if (serialNumberServiceTagMapperDelete != null)
                                                                {
                                                                    persistenceManager.Delete<SerialNumberServiceTagMapper>(serialNumberServiceTagMapperDelete);
                                                                }

                                                                SerialNumberServiceTagMapper serviceTagMapper = new SerialNumberServiceTagMapper();

                                                                // The resolved tag goes onto the in-memory asset, so
                                                                // AddNewDevicesToDB and RemoveOldDeviceFromDB match
                                                                // this switch by its resolved tag.
                                                                assetWitoutServiceTag.ServiceTag = serialNumberServiceTag[serialNumber.SwitchSerialNumber];
                                                                serviceTagMapper.DeviceName = assetWitoutServiceTag.Name;
                                                                serviceTagMapper.ServiceTag = serialNumberServiceTag[serialNumber.SwitchSerialNumber];
                                                                serviceTagMapper.DeviceModel = persistenceManager.FindDevicModelByName("DELLNETWORKING");
                                                                serviceTagMapper.SerialNumber = serialNumber.SwitchSerialNumber;
                                                                persistenceManager.Update<SerialNumberServiceTagMapper>(serviceTagMapper);
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex5)
                                                {
                                                    // A failure here stops mapping for the rest of this
                                                    // slice, but later slices are still processed.
                                                    myLogger.LogEvent(this.GetType().Name, LogLevel.Warning, "Error updating the SerialNumberServiceTagMapper : " + ex5.Message);
                                                }

                                                

                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failure in one slice is logged and the loop moves
                                            // on to the next ten.
                                            string errorMessage = "Error getting service tag info for list of serial numbers: " + ex.Message;
                                            myLogger.LogEvent(this.GetType().Name, LogLevel.Warning, errorMessage);
                                            continue;
                                        }

                                    }
                                }
                            }

                        }


                        // Runs before the add step so that duplicate iDRAC records for servers
                        // already stored under the same tag are cleared first.
                        RemoveIdracWithServerHavingSameServicetag(assets);
                       
                        // New devices are added before removal runs; RemoveOldDeviceFromDB then
                        // reloads the DB and deletes rows whose tag is not in the final asset
                        // list. An exception from the add step reaches the outer catch, so removal
                        // is skipped for that run.
                        AddNewDevicesToDB(assets);
                        RemoveOldDeviceFromDB(assets);                        
                    }
                    else
                    {
                        if (assets != null)
                        {
                            // An empty OME result removes every DB device, except storage assets
                            // that still have exactly one OME enclosure with their tag.
                            RemoveOldDeviceFromDB(assets);
                        }
                        myLogger.LogEvent(GetName(), LogLevel.Normal, "No assets returned from OME.");
                    }
                }
                myLogger.LogEvent(GetType().Name, LogLevel.Normal, "Getting inventory Job from OME Job invoked End");
            }
            catch (Exception ex)
            {
                // Any exception not handled further down ends the run here with a warning; nothing
                // is rethrown to the caller.
                myLogger.LogEvent(GetType().Name, LogLevel.Warning, "Error Getting Inventory JOb : " + ex.Message);
            }
        }

        /// <summary>
        /// Only assets that have the ClassicIdracDevice type id and the isIDrac flag are
        /// candidates. A candidate is removed when its SystemId is missing from the filter's
        /// supported list and its agent list is exactly one id, 17. E.g. agents [17] remove it,
        /// while [17, 44] keep it. An exception is logged and the method returns.
        /// </summary>
        private void RemoveUnsupportedIdracDevices(List<PhoneHomeAssetsResult> assets)
        {
            // Remove unsupported IDRAC devices from the assets:
            // A non-server is represented as an iDRAC if the OS is not providing system health (GetAllAgentIdForDevice == 17)
            IConnector omeReference = Torritix.Services.Ph.Ome.ConnectorManager.ConsoleConnector.Connector;
            {
                try
                {
                    assets.RemoveAll(item =>
                    {
                        var removeThis = false;
                        if (item.DeviceTypeId == (int)DeviceType.ClassicIdracDevice && item.isIDrac)
                        {
                            var supportedIDRACWithRegistry = DeviceFilter.Instance.sysIdGenMapper;
                            // Invariant: Supported IDRAC is on the List GenTrapsystemIdOIDMapper
                            if (supportedIDRACWithRegistry.Find(t => t.SystemId == item.SystemId) == null)
                            {
                                // This devices may be unsupported, check for Server health only:
                                // If device contains only server health, it is an unsupported device
                                List<int> agentList = omeReference.GetAllAgentIdForDevice(item.DeviceId);
                                if (agentList.Count == 1 && agentList.Contains(17))
                                {
                                    removeThis = true;
                                }
                            }
                        }
                        return removeThis;
                    });
                }
                catch (Exception ex)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.Warning, "Error thrown while removing unsupported IDRAC devices" + ex.Message);
                }
            }
        }

        

        /// <summary>
        /// Returns true when a stored mapping with a non-empty tag exists for the serial, which
        /// removes that serial from the lookup list. As a side effect, every asset in
        /// assetsWithNoServiceTag gets its ServiceTag reassigned from the tag stored under its
        /// device name, not only the asset owning this serial.
        /// </summary>
        private bool IsSerialNoToServiceTagAvialable(string serialNumber, List<PhoneHomeAssetsResult> assetsWithNoServiceTag)
        {
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            SerialNumberServiceTagMapper  asset = persistenceManager.GetSerialNumberServicetagMapper(serialNumber);
            if (asset != null && !string.IsNullOrEmpty(asset.ServiceTag))
            {
                foreach (PhoneHomeAssetsResult assetWitoutServiceTag in assetsWithNoServiceTag)
                {
                    assetWitoutServiceTag.ServiceTag = PersistenceManager.GetInstance().GetServiceTagByDeviceName(assetWitoutServiceTag.Name);
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        private static DataTable deviceTable = null;
        private static DataTable nicTable = null;

        /// <summary>
        /// Gathers stored assets whose device models are IDRAC7, WINDOWS, LINUX or VM. For each OME
        /// ClassicIdracDevice asset flagged isIDrac whose tag matches one of them, the first stored
        /// asset with that tag is deleted when its stored IPAddress differs from the OME Name.
        /// Errors are logged, not thrown.
        /// </summary>
        private void RemoveIdracWithServerHavingSameServicetag(List<PhoneHomeAssetsResult> assets)
        {
            try
            {
                List<PhoneHomeAssetsResult> idracAssetsResult = assets.FindAll(item => item.DeviceTypeId == (int)DeviceType.ClassicIdracDevice);
                PersistenceManager persistenceManager = PersistenceManager.GetInstance();
                List<Asset> asset = persistenceManager.GetAssetsForDeviceModel("IDRAC7");                
                asset.AddRange(persistenceManager.GetAssetsForDeviceModel("WINDOWS"));
                asset.AddRange(persistenceManager.GetAssetsForDeviceModel("LINUX"));
                asset.AddRange(persistenceManager.GetAssetsForDeviceModel("VM"));
                List<string> serviceTagList = asset.Select(iasset => iasset.AssetOverview.ServiceTag).ToList();                               
                foreach (PhoneHomeAssetsResult phomeServer in idracAssetsResult)
                {
                    if (serviceTagList.Contains(phomeServer.ServiceTag) && phomeServer.isIDrac)
                    {                        
                        Asset dbAsset = asset.Find(item => item.AssetOverview.ServiceTag == phomeServer.ServiceTag);
                        // once the device is asset OverView is updated the device will show up in OME agina with Name field being updated with servicetag. In that case we need to delete the one whose OS is IDRAC
                        if (dbAsset.AssetOverview.IPAddress != phomeServer.Name)
                        {
                            persistenceManager.RemoveUnwantedDeviceFromDB(dbAsset, dbAsset.AssetOverview, null);
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                myLogger.LogEvent(this.GetType().Name, LogLevel.Warning, "Error Getting RemoveIdracWithServer : " + ex.Message);
            }

        }

        /// <summary>
        /// Walks distinct service tags. For each one it adds the first OME asset with that tag when
        /// no DB row has it. For a ModularSystem asset that is already stored, it adds each
        /// enclosure whose tag is not yet stored. Every newly stored Asset is then validated on a
        /// background Task that this method does not wait for.
        /// </summary>
        private void AddNewDevicesToDB(List<PhoneHomeAssetsResult> omeAssets)
        {
            List<Asset> deviceForValidation = new List<Asset>();
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            List<AssetOverview> dbAssets = persistenceManager.Get<AssetOverview>();
            List<string> serviceTags = GetServiceTags(omeAssets);

            foreach (string serviceTag in serviceTags)
            {
                if (serviceTag != null && !String.IsNullOrEmpty(serviceTag))
                {
                    // Find returns the first match, so when several OME assets share a tag only
                    // the first one is considered.
                    PhoneHomeAssetsResult omeAsset = omeAssets.Find(test => test.ServiceTag == serviceTag);
                    AssetOverview dbAsset = dbAssets.Find(test => test.ServiceTag == serviceTag);

                    // Server or other physical device (e.g. Switch)
                    if (omeAsset != null && dbAsset == null)
                    {
                        AddNewDevicesToDB(omeAsset, dbAsset, dbAssets, deviceForValidation);
                    }

                    // Server Chasis, PowerEdgeC, MX7000
                    else if (omeAsset != null && dbAsset != null && omeAsset.DeviceType == DeviceType.ModularSystem)
                    {
                        // A null result means the enclosure lookup failed and was logged; no
                        // enclosures are added then.
                        List<Enclosure> enclosures = GetEnclosuresForDevice(omeAsset.DeviceId);
                        if (enclosures != null)
                        {
                            foreach (var enclosure in enclosures)
                            {
                                string enclosureServiceTag = enclosure.EnclosureServiceTag;
                                if (!String.IsNullOrEmpty(enclosureServiceTag))
                                {
                                    AssetOverview enclosureAssetOverview = dbAssets.Find(test => test.ServiceTag == enclosureServiceTag);
                                    if (enclosureAssetOverview == null)
                                    {
                                        // The enclosure's product id becomes the model and its own
                                        // tag the service tag, while DeviceId, name and OS come
                                        // from the chassis asset.
                                        AddNewDevicesToDB(omeAsset, dbAsset, dbAssets, deviceForValidation, enclosure.EnclosureProductId, enclosureServiceTag);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (deviceForValidation.Count > 0)
            {
                DelegateDeviceValidation deviceValidation = PhoneHomeCapability.DeviceValidation.Instance.ValidateNewAddedDevices;
                System.Threading.Tasks.Task.Run(() => deviceValidation(deviceForValidation));
            }
        }

        /// <summary>
        /// Builds and stores one device. The empty-string defaults for model and serviceTag mean
        /// the OME asset's own values are used. It stops without storing anything when no device
        /// model is found. Otherwise it writes the AssetOverview, the Asset and a mapping to the
        /// default group, and updates periodic collection status. Finally it appends to dbAssets,
        /// so later tags in the caller see this row, and to deviceForValidation.
        /// </summary>
        private void AddNewDevicesToDB(PhoneHomeAssetsResult omeAsset, AssetOverview dbAsset, List<AssetOverview> dbAssets, List<Asset> deviceForValidation, string model = "", string serviceTag = "")
        {
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            DevicesDevice device = DeviceFilter.Instance.IsSupported(omeAsset);

            CaseQueryJob caseQueryJob = new CaseQueryJob();
                       
            // A null device definition leaves the type, description, event source and diagnostics
            // fields as empty strings.
            dbAsset = new AssetOverview()
            {
                Model = (model != "") ? model : omeAsset.Model,
                DeviceId = omeAsset.DeviceId,
                IPAddress = omeAsset.Name,
                DeviceType = device == null ? "" : device.Type,
                DeviceTypeDescription = device == null ? "" : device.Description,
                EventSource = device == null ? "" : device.EventSource,
                ServiceTag = (serviceTag != "") ? serviceTag : omeAsset.ServiceTag,
                DiagsToolType = device == null ? "" : device.Diagnostic.Type,
                OSName = omeAsset.OS
            };

            Logger.GetInstance().LogEvent(GetName() + ".AddNewDevicesToDB", LogLevel.Verbose, String.Format("Generating Device Model for servicetag:{0}, OS: {1}, Model: {2}, EventShource: {3} ", omeAsset.ServiceTag, omeAsset.OS, dbAsset.Model, dbAsset.EventSource));
            Logger.GetInstance().LogEvent(GetName() + ".AddNewDevicesToDB", LogLevel.Verbose, String.Format("Generating Device Model for DB asset servicetag:{0}, OS: {1}, Model: {2}, EventShource: {3} ", dbAsset.ServiceTag, omeAsset.OS, dbAsset.Model, dbAsset.EventSource));
            bool isESXiServer = false;
            if (omeAsset.DeviceTypeId == (int)DeviceType.ClassicIdracDevice || omeAsset.DeviceTypeId == (int)DeviceType.Force10Chassis)
            {
                List<SysIdGenMapper> supportedIDRACWithRegistry = DeviceFilter.Instance.sysIdGenMapper;
                // Invariant: Supported IDRAC is on the List GenTrapsystemIdOIDMapper
                if (supportedIDRACWithRegistry.Find(t => t.SystemId == omeAsset.SystemId) != null)
                {
                    IConnector omeReference = ConsoleConnector.Connector;
                    if (omeReference != null)
                    {
                        List<int> agentIds = omeReference.GetAllAgentIdForDevice(omeAsset.DeviceId);
                        // isESXiServer is set only for an iDRAC or Force10Chassis type whose
                        // SystemId is supported and whose agent ids are exactly {17} or exactly
                        // {17, 44}. E.g. [44, 17] qualifies, while [17, 44, 5] does not.
                        if ((agentIds.Count == 1 && agentIds.Contains(17)) || (agentIds.Count == 2 && agentIds.Contains(17) && agentIds.Contains(44)))
                        {
                            isESXiServer = true;
                        }
                    }
                }
            }

            Asset asset = new Asset()
            {
                DeviceModel = persistenceManager.GetDeviceModelForAsset(omeAsset.OS, dbAsset, isESXiServer, omeAsset.DeviceType),
                AssetOverview = dbAsset
            };

            // Without a device model name the device is not stored at all, so it will be offered
            // again on the next run.
            if (asset.DeviceModel == null || String.IsNullOrEmpty(asset.DeviceModel.Name))
            {
                Logger.GetInstance().LogEvent(GetName() + ".AddNewDevicesToDB", LogLevel.Verbose, "Did not found any device model. Hence not adding in SupportAssist.");
                return;
            }
            Logger.GetInstance().LogEvent(GetName() + ".AddNewDevicesToDB", LogLevel.Verbose, string.Format("Device model is {0}", asset.DeviceModel.Name));

            try
            {
                persistenceManager.Update<AssetOverview>(dbAsset);
            }
            catch (Exception ex)
            {
                // A constraint violation on the inner exception, such as a duplicate ServiceTag
                // row, is only logged, and the Asset and group mapping below are still written.
                // Any other failure propagates to Execute's outer catch.
                if (ex.InnerException != null && ex.InnerException.Message.Contains("Abort due to constraint violation"))
                {
                    myLogger.LogEvent("Unique key constraint violation for Column: ServiceTag, Table: AssetOverview", LogLevel.Warning, ex.Message);
                }
                else
                {
                    throw ex;
                }
            }

            persistenceManager.Update<Asset>(asset);

            GroupAssetMapper groupAssetMapper = new GroupAssetMapper()
            {
                Group = persistenceManager.GetDefaultGroup(),
                Asset = asset
            };
            persistenceManager.Update<GroupAssetMapper>(groupAssetMapper);

            SchedulePeriodicCollectionJobs.UpdatePeriodicCollectionStausForNewDevice(dbAsset);
            dbAssets.Add(dbAsset);
            deviceForValidation.Add(asset);
        }

        /// <summary>
        /// Deletes each stored AssetOverview whose ServiceTag is not found among the OME assets
        /// passed in, together with its Asset and its "INTERVAL" property. A failure on one device
        /// is logged and the loop goes on with the next.
        /// </summary>
        private void RemoveOldDeviceFromDB(List<PhoneHomeAssetsResult> omeAssets)
        {
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            List<AssetOverview> dbAssets = persistenceManager.Get<AssetOverview>();
            List<DeviceModel> deviceModel = persistenceManager.Get<DeviceModel>();
            DeviceModel storageDeviceModel = null;
            IConnector omeReference = ConsoleConnector.Connector;
            if (dbAssets != null)
            {
                if (deviceModel != null)
                {
                    // The storage model is found by its device type name compared
                    // case-insensitively with "STORAGE"; when none exists, storage assets get no
                    // enclosure exemption.
                    storageDeviceModel = deviceModel.Find(model => model.DeviceType.Name.ToUpper() == "STORAGE");
                }


                foreach (AssetOverview dbAsset in dbAssets)
                {
                    PhoneHomeAssetsResult asset = omeAssets.Find(test => test.ServiceTag == dbAsset.ServiceTag);
                    if (asset == null)
                    {                        
                        // A storage asset missing from the OME list is kept only when OME's
                        // enclosure list for its DeviceId holds exactly one enclosure with its
                        // trimmed tag; zero or several matches, or a failed lookup, lead to
                        // deletion.
                        if (storageDeviceModel != null && dbAsset.DeviceType.ToUpper() == storageDeviceModel.DeviceType.Name.ToUpper())
                        {
                            List<Enclosure> enclosure = GetEnclosuresForDevice(dbAsset.DeviceId);
                            if (enclosure != null)
                            {
                                int enclosureCount = enclosure.FindAll(item => item.EnclosureServiceTag == dbAsset.ServiceTag.Trim()).Count;

                                if (enclosureCount == 1) // If enclosure is listed according to ome, should not remove from SA DB.
                                {
                                    continue;
                                }
                            }
                        }

                        try
                        {
                            myLogger.LogEvent(GetName() + ".RemoveOldDeviceFromDB", LogLevel.Normal, string.Format("Removing the device from DB having service tag {0}", dbAsset.ServiceTag));
                            Asset deleteAsset = persistenceManager.GetAssetForAssetOverview(dbAsset);

                            // Adding cleanup for the device properties
                            DeviceProperties deviceProperty = persistenceManager.GetAssetProperty(deleteAsset, "INTERVAL");

                            persistenceManager.RemoveUnwantedDeviceFromDB(deleteAsset, dbAsset, deviceProperty);
                        }
                        catch (Exception ex)
                        {
                            myLogger.LogEvent(GetName(), LogLevel.Warning, string.Format("Error removing device from DB: {0}", ex.Message));
                        }
                        
                    }
                    
                }
            }
        }

        /// <summary>
        /// Keeps the first occurrence of each tag, nulls included. E.g. ["A", "B", "A", null] gives
        /// ["A", "B", null]; the caller skips null and empty entries.
        /// </summary>
        private List<string> GetServiceTags(List<PhoneHomeAssetsResult> omeAssets)
        {
            return new List<string>(omeAssets.ConvertAll<string>(test => test.ServiceTag).Distinct());
        }

        /// <summary>
        /// Runs the full sync on the thread that raised the WCF event, so the caller waits until
        /// Execute returns.
        /// </summary>
        void TriggerGetInventoryJob(object sender, EventArgs e)
        {
            Execute();
        }

        #region  utitlities

        #region variables

        /// <summary>
        /// Sets the model to "NASAppliance" when the connector reports agent id "29" for the
        /// device. Connector errors are logged and the model is left unchanged.
        /// </summary>
        private void DetermineEqlFluidFSDevice(PhoneHomeAssetsResult asset)
        {
            try
            {
                IConnector omeReference = ConsoleConnector.Connector;
                string agentId = omeReference.GetAgentIdForDevice(asset.DeviceId);
                if (!String.IsNullOrEmpty(agentId) && agentId == "29")
                {
                    asset.Model = "NASAppliance";
                }
            }
            catch (Exception ex)
            {
                Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.Warning, "Problem occured while getting Agnet info from Ome Connector :" + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only for a Force10Router asset whose agent id is "35", "36" or "38" and
        /// whose tag is "N/A", "NA", null or empty. Any connector exception returns false, so that
        /// asset is not sent for serial number lookup.
        /// </summary>
        private bool DetermineForce10DeviceWithNoServiceTag(PhoneHomeAssetsResult asset)
        {
            try
            {
                if (asset.DeviceTypeId == (int)DeviceType.Force10Router)
                {

                    IConnector omeReference = ConsoleConnector.Connector;
                    string agentId = omeReference.GetAgentIdForDevice(asset.DeviceId);
                    if (!String.IsNullOrEmpty(agentId))
                    {
                        // Switch 
                        if (agentId == "35" || agentId == "36" || agentId == "38")
                        {
                            if (String.Equals("N/A", asset.ServiceTag) ||
                               String.Equals("NA", asset.ServiceTag) ||
                               String.IsNullOrEmpty(asset.ServiceTag))
                            {
                                return true;
                            }

                        }
                    }
                    return false;
                    
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.Warning, "Problem occured while getting Agnet info from Ome Connector :" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the connector fails; callers treat null as having
        /// no enclosure information.
        /// </summary>
        private List<Enclosure> GetEnclosuresForDevice(string deviceId)
        {
            try
            {
                IConnector omeReference = ConsoleConnector.Connector;
                return omeReference.GetEnclosures(deviceId);
            }
            catch (Exception ex)
            {
                Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.Warning, "Problem occured while getting enclosures from Ome Connector :" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Fills in DeviceId on stored rows where it is null or empty, taking it from the first OME
        /// asset that matches either the same ServiceTag or a Name equal to the stored IPAddress.
        /// Each row is saved on its own, and a failed save is logged without stopping the rest.
        /// </summary>
        private void UpdateDevicesWithNullDeviceId(List<PhoneHomeAssetsResult> assets)
        {
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            List<AssetOverview> dbAssets = persistenceManager.Get<AssetOverview>();
            if (dbAssets != null)
            {
                List<AssetOverview> list = dbAssets.FindAll(delegate(AssetOverview devices) { return String.IsNullOrEmpty(devices.DeviceId); });
                foreach (AssetOverview assetOverview in list)
                {
                    PhoneHomeAssetsResult asset = assets.Find(test => test.ServiceTag == assetOverview.ServiceTag || test.Name == assetOverview.IPAddress);
                    if (asset != null && !String.IsNullOrEmpty(asset.DeviceId))
                    {
                        assetOverview.DeviceId = asset.DeviceId;
                        try
                        {
                            Logger.GetInstance().LogEvent(GetName() + ".UpdateDevicesWithNullDeviceId", LogLevel.Normal, string.Format("Updating Device Id for device having service tag {0}", assetOverview.ServiceTag));
                            persistenceManager.Update<AssetOverview>(assetOverview);
                        }
                        catch (Exception ex)
                        {
                            myLogger.LogEvent(GetName(), LogLevel.Warning, string.Format("Error Updating Device Id devices having NULL device Id in DB: {0}", ex.Message));
                        }
                    }
                }
            }
        }

        private void CombineAquaServiceTagNodeId(List<PhoneHomeAssetsResult> assets)
        {
            // MX740 has model names set and VRTX model names have an issue (remove ()), only FM120 needs combined node id and service tag below            
            List<PhoneHomeAssetsResult> fm120AssetoResults = assets.FindAll(item => item.Model.Contains("FM120"));
            foreach (PhoneHomeAssetsResult asset in fm120AssetoResults)
            {
                // E.g. tag "ABC1234" with NodeId "2" becomes "ABC1234-2". This combined form is
                // what gets stored and matched later in the run.
                asset.ServiceTag = asset.ServiceTag + "-" + asset.NodeId;
            }
        }

        #endregion

        #endregion
    }
}
