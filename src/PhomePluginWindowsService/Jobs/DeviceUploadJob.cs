 /*
  * Uploads every persisted asset overview to the server in batches and stamps the assets the
  * server accepted with the upload time. DeviceUpload runs only when an instance ID is set. It
  * cuts the overview list into batches sized by the BatchOfDevices setting, maps each asset to a
  * request item with its group information, and sends each batch through AlertManager. When a
  * batch call returns false, the remaining batches are not sent. Otherwise, response entries with
  * status code 0 are matched back to overviews by shortened service tag, and their LastUploadTime
  * is saved.
  */
 using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.SharedLibrary;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Linq;
using System.Net.Sockets;
using Torritix.Services.PHome.Scheduler;
using Torritix.Services.Ph.Ome.WebCaseGenerationETorritix;
using Torritix.Services.Ph.Ome.DeviceFiltering;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService.Jobs
{
   [Serializable]
    public class DeviceUploadJob : ISchedulerJob
    {
        private static Logger myLogger = Logger.GetInstance();
        /// <summary>
        /// The persistence and filter instances are static, so every job instance shares them.
        /// </summary>
        private static PersistenceManager pm = PersistenceManager.GetInstance();
        private static DeviceFilter deviceFilter = DeviceFilter.Instance;
        private string m_Name = "DeviceUploadJob";
        private string m_Description = "Upload the devices to the server periodically.";

        #region ISchedulerJob Members

        public DeviceUploadJob()
        {

        }

        public string GetName()
        {
            return m_Name;
        }

        public string GetDescription()
        {
            return m_Description;
        }

        public void Execute()
        {
            DeviceUpload();               
        }

        public bool IsAborted()
        {
            return false;
        }

        #endregion

        /// <summary>
        /// To upload devices to server periodically
        /// </summary>

        public void DeviceUpload()
        {
            myLogger.LogEvent(typeof(DeviceUploadJob), LogLevel.Information, "Device Upload Job is Started.");
            try
            {
                AlertManager alertMgr = AlertManager.Instance;
                Settings settings = Settings.GetInstance();
                if (!string.IsNullOrEmpty(Settings.GetInstance().ID))
                {
                    List<AssetOverview> assetOverviews = pm.Get<AssetOverview>();
                    List<AssetOverview> bulkAssets = new List<AssetOverview>();
                    List<DeviceRequestDataType> deviceData = new List<DeviceRequestDataType>();
                    List<DeviceResponseDataType> deviceUploadStatus = new List<DeviceResponseDataType>();
                    int Paging = Convert.ToInt32(ConfigurationManager.AppSettings["BatchOfDevices"]);
                    // The index advances by the batch size. For 250 overviews and a batch size of
                    // 100, the ranges are 0-99, 100-199 and finally the remaining 50 from 200.
                    for (int index = 0; index < assetOverviews.Count; index = index + Paging)
                    {
                        // GetRange returns a new list, so clearing the previous batch does not
                        // touch assetOverviews.
                        bulkAssets.Clear();
                        deviceData.Clear();
                        deviceUploadStatus.Clear();

                        bool isDeviceUploadFailed = false;
                        if ((assetOverviews.Count - index) > Paging)
                        {
                            myLogger.LogEvent(GetType().Name, LogLevel.Information, "Paging devices for upload into groups of " + Paging);
                            bulkAssets = assetOverviews.GetRange(index,Paging);
                        }
                        else
                        {
                            myLogger.LogEvent(GetType().Name, LogLevel.Information, "Sending all remaining devices for upload since <= " + Paging);
                            bulkAssets = assetOverviews.GetRange(index,(assetOverviews.Count-index));
                        }

                        foreach (AssetOverview asset in bulkAssets)
                        {
                            IPAddress IPAddrs = null;

                            // An asset for which the filter returns no device is still uploaded,
                            // with an empty DeviceType.
                            DevicesDevice filteredDevice = deviceFilter.IsSupported(asset);
                            string serviceTag = asset.ServiceTag;
                            // Tags longer than seven characters keep only the text before the
                            // first '-', so "ABCDEFG-1" is sent as "ABCDEFG", and a long tag
                            // without '-' is sent whole. GetAssetsWithServiceTag applies the same
                            // rule when matching responses.
                            if (!String.IsNullOrEmpty(asset.ServiceTag) && asset.ServiceTag.Length > 7)
                            {
                                char[] charSeparators = new char[] { '-' };
                                string[] result = asset.ServiceTag.Split(charSeparators);
                                serviceTag = result[0];
                            }
                            // DeviceIP carries the address only when it parses as an IP, while
                            // DeviceName takes the raw IPAddress text, or empty when it is null.
                            // Both opt-in fields mirror RunDiagnostics.
                            DeviceRequestDataType eachAsset = new DeviceRequestDataType()
                            {
                                ServiceTag = serviceTag,
                                DeviceIP = IPAddress.TryParse(asset.IPAddress, out IPAddrs) ? asset.IPAddress : string.Empty,
                                DeviceModel = asset.Model,
                                DeviceName = asset.IPAddress == null ? string.Empty : asset.IPAddress,
                                DeviceType = filteredDevice == null ? string.Empty : filteredDevice.SystemTypeDelta,
                                DiagnosticsOptIn = settings.RunDiagnostics,
                                DiagnosticsOptInSpecified = settings.RunDiagnostics,
                                OS = asset.OSName
                            };

                            try
                            {
                                // If the group cannot be fetched or read, the error is logged and
                                // the asset is still added, only without group information.
                                GroupInformation group = PersistenceManager.GetInstance().GetGroupForAssetOverview(asset);

                                eachAsset.DeviceGroupInfo = new DeviceGroupRequestType[1];
                                eachAsset.DeviceGroupInfo[0] = new DeviceGroupRequestType { GroupDescription = group.Description, GroupName = group.Name };
                            }
                            catch (Exception ex)
                            {
                                myLogger.LogEvent(typeof(DeviceUploadJob), LogLevel.Error, "Some error occurred while fetching/assigning group info for the device : " + ex.Message);                                    
                            }

                            deviceData.Add(eachAsset);
                        }

                        // The call fills deviceUploadStatus through ref with per-device results. A
                        // false return ends the loop so later batches are not sent, while a true
                        // return leads to the timestamp update.
                        isDeviceUploadFailed = alertMgr.DeviceUpload(deviceData, ref deviceUploadStatus);


                        if (!isDeviceUploadFailed)
                        {
                            myLogger.LogEvent(typeof(DeviceUploadJob), LogLevel.Information, "Aborting the device upload operation for further batches since previous batch failed to upload.");
                            break;
                        }
                        else
                        {
                            myLogger.LogEvent(typeof(DeviceUploadJob), LogLevel.Information, "Updating the last uploaded time in AssetOverview");
                            // Only entries whose status code is "0" count as uploaded and get
                            // their time updated.
                            List<DeviceResponseDataType> deviceUploadStatusSuccess = deviceUploadStatus.FindAll(delegate(DeviceResponseDataType status) { return status.StatusCode.Equals("0"); });
                            UpdateLastUpdatedTime(deviceUploadStatusSuccess);
                            myLogger.LogEvent(typeof(DeviceUploadJob), LogLevel.Information, "Updated the last uploaded time in AssetOverview for the uploaded devices");
                            myLogger.LogEvent(typeof(DeviceUploadJob), LogLevel.Information, deviceUploadStatusSuccess.Count + " devices got uploaded successfully to the server out of " + deviceData.Count);
                        }
                        
                    }
                }
                else
                {
                    myLogger.LogEvent(typeof(DeviceUploadJob), LogLevel.Information, "There is no Client ID.So stopping the Device Upload");
                }
                myLogger.LogEvent(typeof(DeviceUploadJob), LogLevel.Information, "Device Upload Job is Ended.");
            }
            catch (Exception ex)
            {
                myLogger.LogEvent(GetType().Name, LogLevel.Error, "Error while uploading the devices to the server", ex);
            }
        }

        /// <summary>
        /// To update the last uploaded time in AssetOverview
        /// </summary>
        /// <param name="deviceUploadStatus"></param>
        private void UpdateLastUpdatedTime(List<DeviceResponseDataType> deviceUploadStatus)
        {
            // Every overview matched by a response entry gets the current time and is saved one at
            // a time.
            GetAssetsWithServiceTag(deviceUploadStatus).ForEach(assetOverview =>
                {
                    assetOverview.LastUploadTime = DateTime.Now;
                    pm.Update(assetOverview);
                }
            );
        }

        public List<AssetOverview> GetAssetsWithServiceTag(List<DeviceResponseDataType> deviceUploadStatus)
        {
            // Overviews are reloaded from persistence rather than taken from the batch, and each
            // one is paired with every response entry. An overview whose shortened tag matches two
            // entries is returned twice and so updated twice.
            List<AssetOverview> assetOverviews = pm.Get<AssetOverview>();

            var assetMatchingServiceTag = from asset in assetOverviews
                                          from status in deviceUploadStatus
                                          where (asset.ServiceTag.Length > 7 ? asset.ServiceTag.Split('-')[0] : asset.ServiceTag).Equals(status.ServiceTag)
                                          select new { asset, status };

            return assetMatchingServiceTag.Select(e => e.asset).ToList();
        }
    }
}
