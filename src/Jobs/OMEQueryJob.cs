/*
 * Polls the OME connector for alerts newer than a stored last-alert id, filters them, updates the
 * local asset database from their content, and forwards supported ones in pages of ten to
 * AlertManager for case creation. Execute serializes runs through a static lock, then QueryAlerts
 * drives the pass: last-id lookup, fetch, alert filter, device updates, event-storm maintenance
 * decision, paged send, and, only on success, the stored last id, the case and warranty cache,
 * diagnostics scheduling and alert history. The same alert objects flow through every step and are
 * changed along the way, so service tags and models rewritten early are what later steps see.
 * State that spans runs lives in Settings, PersistenceManager and AlertManager's static mode
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Jobs.JobBases;
using Torritix.Services.PHome.Jobs.PeriodicCollection;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Scheduler;
using Torritix.Services.PHome.SharedLibrary;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.AlertFiltering;
using Torritix.Services.Ph.Ome.ConnectorManager;
using Torritix.Services.Ph.Ome.DeviceFiltering;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using Torritix.Services.Ph.Ome.PhomePluginWindowsService.Jobs;
using Torritix.Services.Ph.Ome.WebCaseGenerationETorritix;
using PhoneHomeCapability.DataContracts;

namespace Torritix.Services.PHome.Jobs
{
    /// <summary>
    /// Scheduler job whose cross-run state sits in static members and singletons, so separate
    /// instances of this class coordinate through the same lock and stores.
    /// </summary>
    [Serializable]
    public class OMEQueryJob : OMEInteractionJobBase
    {
        #region Members

        /// <summary>
        /// Static, so every instance shares it; Execute holds it for a whole pass so two passes
        /// never read and advance the stored last alert id at the same time.
        /// </summary>
        private static object ourQueryLock = new object();

        private static DeviceFilter ourDeviceFilter = DeviceFilter.Instance;

        private static Logger ourLogger = Logger.GetInstance();

        private string myName = "OMEQueryJob";

        private string myDescription = "Queries the OME library for new alerts";

        /// <summary>
        /// SendAlerts cuts any longer alert message to its first 256 characters before the request
        /// is built.
        /// </summary>
        private const int MAX_ALERT_MESSAGE_LENGTH = 256;

        #endregion // Members

        #region Lifecycle

        public OMEQueryJob()
        {
        }

        #endregion // Lifecycle

        #region ISchedulerJob implementation

        public override string GetName()
        {
            return myName;
        }

        public override string GetDescription()
        {
            return myDescription;
        }

        /// <summary>
        /// Always false; Execute has no cancellation check, so a pass runs to the end once it has
        /// started.
        /// </summary>
        public override bool IsAborted() { return false; }

        public override void Execute()
        {
            // Waits up to one second for the lock; if an earlier pass still holds it, this run is
            // skipped with a warning instead of queuing behind it.
            if (Monitor.TryEnter(ourQueryLock, 1000))
            {
                try
                {
                    
                    // Without a client id nothing is queried; this return still passes through the
                    // finally block, so the lock is released.
                    if (string.IsNullOrEmpty(Settings.GetInstance().ID))
                    {
                        ourLogger.LogEvent(this.GetName(), LogLevel.INFO, "There is no Client ID.So stopping the alert qury job to OME");
                        return;
                    }
                    

                    ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Querying OME for alerts...");
                    this.QueryAlerts();
                    ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Done querying OME for alerts...");
                }
                catch (Exception e)
                {
                    // Exceptions are logged and swallowed, so the scheduler keeps running the job
                    // on later ticks.
                    ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, e.Message + "\n" + e.StackTrace);
                }
                finally
                {
                    Monitor.Exit(ourQueryLock);
                }
            }
            else
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "Cannot query OME for alerts because a previous instance of this job is still running.");
            }
        }
        
        #endregion // ISchedulerJob implementation

        private void QueryAlerts()
        {
            IConnector connector = ConsoleConnector.Connector;
            ourLogger.LogEvent(GetType().Name, LogLevel.DEBUG, "OME REST service connected.");

            int? lastAlertId;

            // A false result means the lookup threw; the pass stops before fetching, so no stored
            // value is changed.
            if (!TryGetLastAlertId(connector, out lastAlertId))
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Couldn't get last alert id!");
                return;
            }

            ourLogger.LogEvent(GetType().Name, LogLevel.DEBUG, "Getting alerts...");

            List<PhoneHomeAlertsResult> alerts = null;
            // Null and 0 are both treated as having no usable starting point, so the connector is
            // called without an id.
            if (lastAlertId == 0 || !lastAlertId.HasValue)
            {
                alerts = GetRawAlerts(connector, null);
            }
            else
            {
                alerts = GetRawAlerts(connector, lastAlertId);
            }

            // A null list (the fetch threw) and an empty one are handled alike: nothing is
            // processed and the stored id stays, so the same range is requested again on the next
            // run.
            if (alerts != null && alerts.Count > 0)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Retrieved " + alerts.Count + " raw alerts from OME.");

                // Taken from the last raw alert before filtering, so alerts the filter removes
                // still count as read once the id is saved; the order in which the connector
                // returns alerts therefore matters here.
                lastAlertId = alerts[alerts.Count - 1].AlertId;

                // The count is read again on the same list afterwards, because filtering can leave
                // it empty.
                AlertFilter.Instance.FilterAlerts(alerts);

                if (alerts.Count > 0)
                {
                    List<CaseResponseDataType> cases = new List<CaseResponseDataType>();

                    bool sentAlertsToServer = false;

                    // update the asset persistence db based on alert content.
                    this.UpdateDevicesBasedOnAlerts(alerts);

                    // Now we evaluate if we're in event storm mode (and by that I mean receiving X events within Y time)
                    List<PhoneHomeAlertsResult> sendAlerts = null;
                    // The action decides both what is sent and how the maintenance flags change;
                    // sendAlerts is filled by reference only for some actions, so it may still be
                    // null here.
                    MaintenanceModeAction action = AlertManager.DetermineMaintenanceModeAction(alerts, ref sendAlerts);

                    // UPDATE_HISTORY sends the whole filtered list, whatever sendAlerts was set
                    // to.
                    if (action == MaintenanceModeAction.UPDATE_HISTORY)
                    {
                        sendAlerts = alerts;
                    }
                    else if (action == MaintenanceModeAction.RECEIVE_END || action == MaintenanceModeAction.RECEIVE_REINFORCE)
                    {
                        // RECEIVE_END and RECEIVE_REINFORCE both clear the storm flag here; for
                        // RECEIVE_REINFORCE it is set again further down, but only if sending
                        // succeeds, and that also wipes the stored alert history.
                        AlertManager.InEventStormMaintenanceMode = false;
                    }

                    if (sendAlerts != null && sendAlerts.Count > 0)
                    {
                        // Returns false if any page fails; cases then holds at most one merged
                        // response per service tag across all pages.
                        sentAlertsToServer = this.SendPagedAlerts(sendAlerts, out cases);
                    }
                    else
                    {
                        ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "No alerts to send after event storm filtering");
                        // we're still OK. we had alerts but we filtered them all out due to maintenance mode.
                        sentAlertsToServer = true;
                    }

                    // Only on success are the last alert id, asset caches, diagnostics and history
                    // advanced; on failure the stored id stays, so the same alerts are fetched and
                    // sent again next run.
                    if (sentAlertsToServer)
                    {
                        if (action == MaintenanceModeAction.RECEIVE_START || action == MaintenanceModeAction.RECEIVE_REINFORCE)
                        {
                            this.EnterEventStormMaintenanceMode();
                        }

                        this.UpdateAlertInfoInRegistry(lastAlertId.Value);

                        // update the asset persistence db based on case response content.
                        this.UpdateServiceTagCache(cases);

                        // Gets sendAlerts rather than the full list, so FM120 tag expansion there
                        // only covers alerts that were sent; when storm filtering left sendAlerts
                        // null, cases is still the empty list created above and nothing is
                        // scheduled.
                        this.HandleDiagnostics(cases, sendAlerts);

                        // if we're not in maintenance mode, update the alert history
                        if (!AlertManager.InMaintenanceMode)
                        {
                            // History is fed from the filtered list, not only from the alerts
                            // sent, and is skipped entirely while AlertManager reports maintenance
                            // mode.
                            this.UpdateAlertHistory(alerts);
                        }
                    }
                    else
                    {
                        ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error sending alerts to Torritix Integrated Support server!");
                    }
                }
                else // we had alerts originally but the filter file we have is empty...let's just assume the filter got messed up somehow.
                {
                    ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Nothing to send to server after filtering.");
                    // The id is advanced even though nothing was sent, so alerts removed by the
                    // filter are not fetched again.
                    this.UpdateAlertInfoInRegistry(lastAlertId.Value);
                }

            }
            else
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.DEBUG, "No alerts received.");
            }
        }

        private void EnterEventStormMaintenanceMode()
        {
            ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Now entering Maintenance Mode due to receiving at least " + Settings.GetInstance().EventStormEventCount + " events within " + Settings.GetInstance().EventStormTimeSpanMinutes + " minutes!");

            // The flag is static on AlertManager, so it stays set across runs until a later
            // RECEIVE_END or RECEIVE_REINFORCE action clears it in QueryAlerts.
            AlertManager.InEventStormMaintenanceMode = true;

            // clear our history
            PersistenceManager.GetInstance().DeleteAllAlertHistories();
        }

        /// <summary>
        /// Splits sendAlerts into consecutive pages of ten, sends each through SendAlerts and
        /// merges the returned case responses into one list keyed by service tag. Every page is
        /// tried even after an earlier one fails, and the result is true only if all pages reported
        /// success. Example: 23 alerts give pages of 10, 10 and 3.
        /// </summary>
        private bool SendPagedAlerts(List<PhoneHomeAlertsResult> sendAlerts, out List<CaseResponseDataType> cases)
        {
            cases = new List<CaseResponseDataType>();
            bool sentToServer = true;
            int pageSize = 10;

            // let's handle our paging...
            for (int i = 0; i < sendAlerts.Count; i += pageSize)
            {
                List<CaseResponseDataType> tempCases = null;
                List<PhoneHomeAlertsResult> alertsToSend = new List<PhoneHomeAlertsResult>();

                bool sendPageToServer = false;

                // send a page only if we have more than that to send. otherwise send the rest
                if (sendAlerts.Count - i > pageSize)
                {
                    ourLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Paging alerts into groups of " + pageSize);
                    // The test above is strictly greater than pageSize: with exactly 20 alerts, i
                    // = 10 leaves 10, which takes the else branch and sends those 10 as the
                    // remainder.
                    alertsToSend = sendAlerts.GetRange(i, pageSize);
                }                
                else 
                {
                    ourLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Sending all remaining alerts since <= " + pageSize);
                    alertsToSend = sendAlerts.GetRange(i, sendAlerts.Count - i);
                }

                // attempt to send to server
                sendPageToServer = SendAlerts(alertsToSend, out tempCases);

                // if we successfully sent, let's deal with our cases response...
                if (tempCases != null)
                {
                    // Responses are merged per service tag by priority: CASE_ERROR replaces any
                    // earlier entry, EXISTING_CASE replaces anything but CASE_ERROR,
                    // WARRANTY_STATUS_ERROR replaces anything but those two, and any other status
                    // never replaces an existing entry, so the first one kept wins.
                    foreach (CaseResponseDataType tempCase in tempCases)
                    {
                        CaseResponseDataType oldCase = cases.Find(test => test.ServiceTag == tempCase.ServiceTag);
                        if (oldCase != null)
                        {
                                if (tempCase.CaseStatus == CaseStatusType.CASE_ERROR)
                                {
                                    // Remove followed by Add moves the replacing entry to the end,
                                    // so the list order follows the latest replacement, not the
                                    // page where the tag first appeared.
                                    cases.Remove(oldCase);
                                    cases.Add(tempCase);
                                }
                                else if (tempCase.CaseStatus == CaseStatusType.EXISTING_CASE && oldCase.CaseStatus != CaseStatusType.CASE_ERROR)
                                {
                                    cases.Remove(oldCase);
                                    cases.Add(tempCase);
                                }
                                else if (tempCase.CaseStatus == CaseStatusType.WARRANTY_STATUS_ERROR && oldCase.CaseStatus != CaseStatusType.CASE_ERROR && oldCase.CaseStatus != CaseStatusType.EXISTING_CASE)
                                {
                                    cases.Remove(oldCase);
                                    cases.Add(tempCase);
                                }
                        }
                        else // otherwise add it
                        {
                            cases.Add(tempCase);
                        }
                    }
                }

                // a page that failed fails the batch, so that its alerts are sent again
                if (!sendPageToServer)
                {
                    sentToServer = false;
                }
            }

            return sentToServer;
        }

        /// <summary>
        /// Writes through Settings, not to anything in this class; the read time is stored as
        /// DateTime.Now.ToString(), a culture-dependent string that TryGetLastAlertId only checks
        /// for blankness and never parses.
        /// </summary>
        private void UpdateAlertInfoInRegistry(int lastAlertId)
        {
            Settings.GetInstance().LastAlertID = lastAlertId;
            Settings.GetInstance().LastAlertReadTime = DateTime.Now.ToString();
        }
        
        /// <summary>
        /// A blank LastAlertReadTime marks the first run: the connector is asked for its latest
        /// event id, which is stored with the current time and passed on as the starting point.
        /// Later runs read LastAlertID from Settings. Returns false only when something throws; a
        /// null id from the connector still returns true.
        /// </summary>
        private bool TryGetLastAlertId(IConnector connector, out int? lastAlertId)
        {
            bool success = true;

            string strLastAlertReadTime = Settings.GetInstance().LastAlertReadTime;
            lastAlertId = null;

            try
            {
                if (string.IsNullOrWhiteSpace(strLastAlertReadTime))
                {
                    lastAlertId = connector.GetLastEventId();
                    // If the connector has no id, nothing is stored, so the next run again behaves
                    // as a first run.
                    if (lastAlertId.HasValue)
                    {
                        Settings.GetInstance().LastAlertID = lastAlertId.Value;
                        Settings.GetInstance().LastAlertReadTime = DateTime.Now.ToString();
                    }
                }
                else
                {
                    lastAlertId = Settings.GetInstance().LastAlertID;
                }
            }
            catch (Exception e)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error getting last event id. Error: " + e.Message);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Returns null when the connector throws; QueryAlerts treats that the same as receiving no
        /// alerts.
        /// </summary>
        private List<PhoneHomeAlertsResult> GetRawAlerts(IConnector connector, int? lastAlertId)
        {
            ourLogger.LogEvent(GetType().Name, LogLevel.DEBUG, "Using LastAlertID: " + (lastAlertId.HasValue ? lastAlertId.Value.ToString() : "None Found"));

            List<PhoneHomeAlertsResult> rawAlerts = null;

            try
            {
                rawAlerts = connector.GetPhoneHomeAlerts(lastAlertId);
            }
            catch (Exception e)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error trying to get alerts from OME: " + e.Message);
            }

            return rawAlerts;
        }

        /// <summary>
        /// Runs before any send, so that assets exist in the database for the later case, warranty
        /// and diagnostics steps. Each alert is handled in its own try block, so one failing alert
        /// is logged and the rest continue.
        /// </summary>
        private void UpdateDevicesBasedOnAlerts(List<PhoneHomeAlertsResult> alerts)
        {
            ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Updating database from alerts...");
            // Must run before existingAssets is read below, so the assets it deletes are missing
            // from that lookup and the matching alert is added again as a new device with its
            // current address.
            this.RemoveIdracWithServerHavingSameServicetag(alerts);
            IConnector connector = ConsoleConnector.Connector;
            PersistenceManager pm = PersistenceManager.GetInstance();

            List<AssetOverview> existingAssets = pm.Get<AssetOverview>(); 
            // Despite its name, this list also receives alerts that were just added as assets; it
            // acts as the set of service tags already handled in this batch, so later alerts with
            // such a tag skip the add.
            List<PhoneHomeAlertsResult> unsupportedOsAssets = new List<PhoneHomeAlertsResult>();
            List<Asset> assetToProcess = new List<Asset>();            

            #region Trim VRTX model names
            foreach (PhoneHomeAlertsResult alert in alerts)
            {
                // Only VRTX alerts of the iDRAC kinds are trimmed: everything from the first '('
                // is dropped, so 'VRTX (A)' becomes 'VRTX ' with its trailing space. The change is
                // on the shared alert, so lookups and the sent request see the trimmed model.
                if (alert.Model.Contains("VRTX"))
                {
                    if (alert.DeviceTypeId == (int)DeviceType.ClassicIdracDevice || alert.isIDrac)
                    {
                        alert.Model = alert.Model.Split('(')[0];
                    }
                }
            }
            #endregion // Trim VRTX model names


            foreach (PhoneHomeAlertsResult alert in alerts)
            {
                try
                {

                    // MD storage alerts may get their service tag and model replaced by those of
                    // the enclosure named in the message; such alerts never create assets or fill
                    // in IPs below.
                    if (alert.DeviceType == DeviceType.MDSTORAGEENCLOSURE)
                    {
                        ProcessMDStorageAlert(alert);
                    }

                    Boolean isNewEnclosure = true;

                    // For Force10Router alerts with one of the three listed agent ids and a
                    // missing tag ('N/A', 'NA' or empty), no new asset is created; the tag of a
                    // stored asset whose IP equals alert.Device, ignoring case, is borrowed and
                    // stays on the alert for sending.
                    if (alert.DeviceTypeId == (int)DeviceType.Force10Router)
                    {
                        IConnector iConnector = ConsoleConnector.Connector;
                        string agentId = iConnector.GetAgentIdForDevice(alert.DeviceId);
                        if (!string.IsNullOrEmpty(agentId))
                        {
                            if ((agentId == "35") || (agentId == "36") || (agentId == "38"))
                            {
                                if (string.Equals("N/A", alert.ServiceTag) || string.Equals("NA", alert.ServiceTag) || String.IsNullOrEmpty(alert.ServiceTag))
                                {
                                    isNewEnclosure = false;
                                    AssetOverview existingIpAssets = existingAssets.Find(test => test.IPAddress?.ToUpper() == alert.Device.ToUpper());
                                    if (existingIpAssets != null)
                                    {
                                        alert.ServiceTag = existingIpAssets.ServiceTag;
                                    }
                                }
                            }
                        }
                    }
                    
                    // see if we already know about this device.
                    AssetOverview matchingTag = existingAssets.Find(test => test.ServiceTag == alert.ServiceTag);

                    // FM120 assets are stored under a composite tag of service tag, '-' and node
                    // id, so 'TAG1' on node 2 is stored as 'TAG1-2'; a miss on the plain tag is
                    // retried in that form.
                    if (matchingTag == null && alert.Model.Contains("FM120"))
                    {
                        matchingTag = existingAssets.Find(test => (test.ServiceTag == (alert.ServiceTag + "-" + alert.NodeId)));
                    }
                    
                    if (matchingTag != null)
                    {
                        // A known device only has its event source changed in memory here; it
                        // reaches the database only if the IP branch below runs.
                        matchingTag.EventSource = alert.EnterpriseOID;
                    }

                    // add a new object if it doesn't contain the service tag and the OS is supported.
                    if(matchingTag == null && isNewEnclosure != false && alert.DeviceType != DeviceType.MDSTORAGEENCLOSURE)
                    {
                        // Skips a tag that was already added or rejected earlier in this batch.
                        if (unsupportedOsAssets.Find(testc => testc.ServiceTag == alert.ServiceTag) == null)
                        {
                            ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Adding new service tag: " + alert.ServiceTag);
                            //Evaluate device type and set as an attribute of this device's AssetOverview
                            ourDeviceFilter.IsSupported(alert);
                            AssetOverview newAssetOverview = new AssetOverview
                            {
                                IPAddress = alert.IPAddress,
                                ServiceTag = alert.ServiceTag,
                                Model = alert.Model,
                                OSName = alert.OS,
                                EventSource = alert.EnterpriseOID
                            };
                            if (alert.Model.Contains("FM120"))
                            {
                                newAssetOverview.ServiceTag = (alert.ServiceTag + "-" + alert.NodeId);
                            }
                            
                            // The filter entry supplies device type, description and diagnostic
                            // tool type; with no entry these stay unset, but the asset can still
                            // be created if a device model is found.
                            DevicesDevice devicesAsset = ourDeviceFilter.IsSupported(alert);
                            if (devicesAsset != null)
                            {
                                newAssetOverview.DeviceType = devicesAsset.Type;
                                newAssetOverview.DeviceTypeDescription = devicesAsset.Description;
                                newAssetOverview.DiagsToolType = devicesAsset.Diagnostic.Type;
                            }

                            Logger.GetInstance().LogEvent("OMEQueryJob.UpdateDevicesBasedOnAlerts", LogLevel.DEBUG,
                                                             string.Format(
                                                                 "Generating Device Model for servicetag:{0}, OS: {1}, Model: {2}, EventShource: {3} ",
                                                                 alert.ServiceTag, alert.OS,
                                                                 newAssetOverview.Model,
                                                                 newAssetOverview.EventSource));

                            //For the bug DE85282
                            bool isSystemCenterConsoleDevice = false;
                            // For iDRAC alerts whose generation digit from getGeneration occurs
                            // anywhere in the SupportedIdracModelSecondLastNumber string (a
                            // Contains on the whole setting, not on the split list), the device is
                            // flagged when its agent ids are exactly {17} or exactly {17, 44}; the
                            // flag feeds the device-model lookup. A missing setting makes Split
                            // throw, and the per-alert catch logs it and skips the alert.
                            if (alert.isIDrac)
                            {
                                string strIdracModelSecondLastNumber = ConfigurationManager.AppSettings["SupportedIdracModelSecondLastNumber"];

                                var lst = strIdracModelSecondLastNumber.Split('|').ToList();
                                if (strIdracModelSecondLastNumber.Contains(this.getGeneration(newAssetOverview.Model)))
                                {
                                    IConnector iConnector = ConsoleConnector.Connector;
                                    if (iConnector != null)
                                    {
                                        List<int> m_AgentList = iConnector.GetAllAgentIdForDevice(alert.DeviceId);
                                        if ((m_AgentList.Count == 1 && m_AgentList.Contains(17)) || (m_AgentList.Count == 2 && m_AgentList.Contains(17) && m_AgentList.Contains(44)))
                                        {
                                            isSystemCenterConsoleDevice = true;
                                        }
                                    }
                                }
                            }

                            // GetDeviceModelForAsset decides whether the device is supported at
                            // all; nothing is written before this point, so a rejected device
                            // leaves no rows behind.
                            Asset asset = new Asset
                            {
                                DeviceModel =
                                    pm.GetDeviceModelForAsset(alert.OS, newAssetOverview, isSystemCenterConsoleDevice, alert.DeviceType),
                                AssetOverview = newAssetOverview
                            };


                            // No model means unsupported: the alert is remembered so later alerts
                            // with the same tag skip the lookup, and the loop moves on to the next
                            // alert.
                            if (asset.DeviceModel == null || string.IsNullOrEmpty(asset.DeviceModel.Name))
                            {
                                Logger.GetInstance().LogEvent("OMEQueryJob.UpdateDevicesBasedOnAlerts",
                                                           LogLevel.DEBUG, "Did not found any device model");
                                unsupportedOsAssets.Add(alert);
                                continue;
                            }
                            else
                            {
                                Logger.GetInstance().LogEvent("OMEQueryJob.UpdateDevicesBasedOnAlerts",
                                                          LogLevel.DEBUG,
                                                          string.Format("Device model is {0}", asset.DeviceModel.Name));
                            }


                            try
                            {
                                // A unique-key violation on the service tag is logged and
                                // processing goes on to save the Asset; any other exception is
                                // rethrown to the per-alert catch, which skips the remaining steps
                                // for this alert.
                                pm.Update(newAssetOverview);
                            }
                            catch (Exception e)
                            {
                                if (e.InnerException != null && e.InnerException.Message.Contains("Abort due to constraint violation"))
                                {
                                    ourLogger.LogEvent(
                                        "Unique key constraint violation for Column: ServiceTag, Table: AssetOverview",
                                        LogLevel.ERROR, e.Message);
                                }
                                else
                                {
                                    throw e;
                                }
                            }

                            pm.Update(asset);

                            // Queued for background validation after the loop, and the alert is
                            // marked as handled so a repeated tag in this batch is not added
                            // twice.
                            assetToProcess.Add(asset);
                            unsupportedOsAssets.Add(alert);
                            // A  newly added asset should be added to peroodic jobs for which periodic tasks are enabled
                            SchedulePeriodicCollectionJobs.UpdatePeriodicCollectionStausForNewDevice(newAssetOverview);
                     }
                    }
                    else if (string.IsNullOrWhiteSpace(matchingTag.IPAddress))
                    {
                        // Existing devices stored without an IP get the alert's IP, except in the
                        // Force10 case above and for MD storage alerts.
                        if (isNewEnclosure && alert.DeviceType != DeviceType.MDSTORAGEENCLOSURE)
                        {
                            ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Adding IP for previously discovered service tag: " + alert.ServiceTag + " IP: " + alert.IPAddress);
                            matchingTag.IPAddress = alert.IPAddress;
                            pm.Update(matchingTag);
                        }
                    }
                }
                catch (Exception e)
                {
                    ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error updating device based on alerts: " + e.Message);
                }

            }

            // Validation of the new assets runs on a thread-pool task that is not awaited, so this
            // pass does not wait for it; an exception from starting it is ignored, and failures
            // inside the task are not observed here.
            try
            {
                if (assetToProcess.Count > 0)
                {
                    DelegateDeviceValidation deviceValidation = PhoneHomeCapability.DeviceValidation.Instance.ValidateNewAddedDevices;
                    System.Threading.Tasks.Task.Run(() => deviceValidation(assetToProcess));                    
                }
            }
            catch { }
             

            ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Done updating database from alerts.");
        }

        /// <summary>
        /// Writes warranty and case data from the merged responses back onto stored assets.
        /// Matching uses Contains, so an FM120 asset stored as 'TAG1-2' matches a response for
        /// 'TAG1', and only the first match found is updated. RETRY responses change nothing.
        /// </summary>
        private void UpdateServiceTagCache(List<CaseResponseDataType> cases)
        {
            ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Updating device cache data from case responses...");

            PersistenceManager pm = PersistenceManager.GetInstance();

            List<AssetOverview> assetLookup = pm.Get<AssetOverview>();
            
            foreach (CaseResponseDataType caseResponse in cases)
            {
                bool changedCaseStatus = false;
                AssetOverview asset = assetLookup.Find(test => test.ServiceTag.Contains(caseResponse.ServiceTag));
                if (asset != null && caseResponse.CaseStatus != CaseStatusType.RETRY)
                {
                    // Every warranty value overwrites the stored one; WARRANTY_ERROR and any
                    // unlisted value both become NONE.
                    switch (caseResponse.WarrantyStatus)
                    {
                        case WarrantyStatusType.WARRANTY_EXPIRED:
                            asset.WarrantyStatus = EntitlementType.EXPIRED.ToString();
                            break;
                        case WarrantyStatusType.WARRANTY_IN_GRACE:
                            asset.WarrantyStatus = EntitlementType.GRACE.ToString();
                            break;
                        case WarrantyStatusType.WARRANTY_NOT_ENTITLED:
                            asset.WarrantyStatus = EntitlementType.NOTENTITLED.ToString();
                            break;
                        case WarrantyStatusType.WARRANTY_OUT_OF_COVERAGE:
                            asset.WarrantyStatus = EntitlementType.OUTOFCOVERAGE.ToString();
                            break;
                        case WarrantyStatusType.WARRANTY_ACTIVE:
                            asset.WarrantyStatus = EntitlementType.VALID.ToString();
                            break;
                        case WarrantyStatusType.WARRANTY_ERROR:
                            //There was no warranty status returned in case resoponse recieved by Open, default to NONE
                            asset.WarrantyStatus = EntitlementType.NONE.ToString();
                            ourLogger.LogEvent(typeof(AlertManager).Name, LogLevel.INFO, "got Warranty Access Exception for "+caseResponse.ServiceTag);
                            break;
                        default:
                            asset.WarrantyStatus = EntitlementType.NONE.ToString(); //This sets the warranty to 0, the default.
                            break;
                    }

                    // Only these four statuses are stored as the case status and stamp the update
                    // time; others such as WARRANTY_STATUS_ERROR leave CaseStatus unchanged.
                    if (caseResponse.CaseStatus == CaseStatusType.FAILED_CASE ||
                        caseResponse.CaseStatus == CaseStatusType.FOUND_CASE ||
                        caseResponse.CaseStatus == CaseStatusType.EXISTING_CASE ||
                        caseResponse.CaseStatus == CaseStatusType.CASE_ERROR)
                    {
                        asset.CaseStatus = caseResponse.CaseStatus.ToString();
                        changedCaseStatus = true;
                    }

                    // An empty status matches none of the four blocking values in
                    // AssetDiagnosticsAllowed, so after a CASE_ERROR diagnostics are allowed again
                    // even inside the rate window; HandleDiagnostics runs after this method and
                    // re-reads the assets, so this applies in the same pass.
                    if (caseResponse.CaseStatus == CaseStatusType.CASE_ERROR) 
                    {
                        asset.DiagnosticStatus = "";
                    }

                    // update the AssetOverview table with any case data we might have
                    if (caseResponse.CaseInfos != null && caseResponse.CaseInfos.Length > 0)
                    {
                        // Only the first case info is used; an unparsable CreatedOn leaves
                        // caseCreationDate at DateTime.MinValue, and that value is still stored.
                        DateTime caseCreationDate;
                        DateTime.TryParse(caseResponse.CaseInfos[0].CreatedOn, out caseCreationDate);

                        asset.CaseId = caseResponse.CaseInfos[0].CaseId;
                        asset.CaseTitle = caseResponse.CaseInfos[0].Title;
                        asset.CaseCreationDate = caseCreationDate;
                        asset.CaseOverviewCaseStatus = caseResponse.CaseInfos[0].Status;
                    }

                    if (changedCaseStatus)
                    {
                        asset.LastTimeCaseOverviewUpdated = DateTime.Now;
                    }
                    
                    pm.Update(asset);
                }
            }

            ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Done updating device case and warranty status from case responses.");
        }
        
        /// <summary>
        /// Converts one page of alerts into AlertDataType requests, sends them through
        /// AlertManager.ProcessAlerts and post-processes the responses in cases. Alerts without a
        /// device-filter entry or without a service tag are dropped with a log entry. If nothing is
        /// left to send, the result stays true, so such a page does not fail the batch.
        /// </summary>
        private bool SendAlerts(List<PhoneHomeAlertsResult> alerts, out List<CaseResponseDataType> cases)
        {
            bool success = true;
            int? ownershipActiveContractsCount = 0;
            
            ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Translating alerts to send to server...");

            cases = new List<CaseResponseDataType>();
            List<AlertDataType> alertsToSend = new List<AlertDataType>();

            bool runDiagnostics = false;
            if (Settings.GetInstance().RunDiagnostics)
            {
                runDiagnostics = true;
            }

            if (alerts != null)
            {
                foreach(PhoneHomeAlertsResult alert in alerts)
                {
                    // dont' add the alert if we don't have a device type for it in our filter list.
                    // service has to be able to identify the alert with the device properties filter file
                    DevicesDevice deviceFilterEntry = ourDeviceFilter.IsSupported(alert);
                    if (deviceFilterEntry != null)
                    {
                        // The request carries the filter entry's SystemTypeDelta and EventSource
                        // rather than the raw alert values.
                        string eventId = AlertFilter.ExtractEventId(alert);
                        // Quoted parts are literal and K on the local DateTime.Now appends the
                        // local UTC offset, so the text ends like T14:05:00GMT+02:00 on a machine
                        // two hours ahead; it is the send time, not the alert's own time.
                        string zFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'GMT'K";
                        string relativeType = string.Empty;
                        DateTime currentTime = DateTime.Now;
                        relativeType = deviceFilterEntry.SystemTypeDelta;

                        AlertDataType tempAlertData = new AlertDataType()
                        {
                            ServiceTag = alert.ServiceTag,
                            DeviceIP = alert.IPAddress,
                            DeviceModel = alert.Model,
                            DeviceName = alert.Device,
                            DeviceType = relativeType,
                            EventSource = deviceFilterEntry.EventSource,
                            DiagnosticsOptIn = runDiagnostics,
                            EventId = eventId.ToUpper(),
                            TrapId = alert.SpecificOID != null ? alert.SpecificOID.Value.ToString() : "",
                            Message = alert.Message.Length > MAX_ALERT_MESSAGE_LENGTH ? alert.Message.Substring(0, MAX_ALERT_MESSAGE_LENGTH) : alert.Message,
                            OS = alert.OS,
                            Severity = !string.IsNullOrEmpty(alert.Severity) ? alert.Severity : "",
                            Timestamp = currentTime.ToString(zFormat)
                        };

                        // attach the device group information (topology data) to the alert
                        try
                        {
                            // FM120 groups are looked up under the composite tag, matching how the
                            // asset was stored; any failure, including a null group, is logged and
                            // the alert is sent without group info.
                            string serviceTag = alert.ServiceTag;
                            if (alert.Model.Contains("FM120"))
                            {
                                serviceTag = alert.ServiceTag + "-" + alert.NodeId;
                            }
                            GroupInformation groupInfo = PersistenceManager.GetInstance().GetGroupForServiceTag(serviceTag);
                            tempAlertData.DeviceGroupInfo = new DeviceGroupRequestType[1] { new DeviceGroupRequestType() { GroupDescription = groupInfo.Description, GroupName = groupInfo.Name }};
                        }
                        catch (Exception ex)
                        {
                            ourLogger.LogEvent(typeof(DeviceUploadJob), LogLevel.ERROR, "Some error occurred while fetching/assigning group info for the device : " + ex.Message);
                        }

                        // remove alerts that don't have a service tag first!
                        if (!string.IsNullOrWhiteSpace(tempAlertData.ServiceTag))
                        {
                            alertsToSend.Add(tempAlertData);
                            ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Preparing alert:\n\tID: " + alert.AlertId + "\n\tService Tag: " + tempAlertData.ServiceTag + "\n\tIP: " + tempAlertData.DeviceIP + "\n\tModel: " + tempAlertData.DeviceModel + "\n\tDeviceName: " + tempAlertData.DeviceName +  "\n\tDeviceType: " + tempAlertData.DeviceType + "\n\tEventSource: " + tempAlertData.EventSource + "\n\tDiagnostics: " + tempAlertData.DiagnosticsOptIn + "\n\tEventId: " + tempAlertData.EventId + "\n\tTrapId: " + tempAlertData.TrapId + "\n\tMessage: " + tempAlertData.Message + "\n\tOS: " + tempAlertData.OS + "\n\tSeverity: " + tempAlertData.Severity + "\n\tTimestamp: " + tempAlertData.Timestamp);
                        }
                        else
                        {
                            ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "Not sending alert id " + alert.AlertId + " because it doesn't have a service tag.");
                        }
                    }
                    else // log a message to the user...not supported devices won't be sent
                    {
                        ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Device " + alert.Model + " with OID " + alert.EnterpriseOID + " not found in filter file.");
                    }
                }
            }

            if (alertsToSend.Count > 0)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Preparing to send " + alertsToSend.Count + " alert(s) to server...");

                // ProcessAlerts fills cases by reference, and its return value becomes this
                // method's result.
                success = AlertManager.Instance.ProcessAlerts(alertsToSend, ref cases);

                List<CaseResponseDataType> erroredCases = new List<CaseResponseDataType>();

                // ownershipActiveContractsCount only counts CASE_ERROR and EXISTING_CASE
                // responses, for the log line below.
                foreach (CaseResponseDataType caseResponse in cases)
                {
                    // add to our active count if needed
                    if (caseResponse.CaseStatus == CaseStatusType.CASE_ERROR || caseResponse.CaseStatus == CaseStatusType.EXISTING_CASE)
                    {
                        ownershipActiveContractsCount = ownershipActiveContractsCount + 1;
                    }

                    //For DE85126
                    if (caseResponse.WarrantyStatus == WarrantyStatusType.WARRANTY_NOT_ENTITLED)
                    {
                        // For not-entitled responses with WARRANTY_STATUS_ERROR and no case info,
                        // a case info is built locally so later steps have a title; model 'M', OS
                        // 'L' and policy description 'D' give 'WCG: OME |M | L | D'. The first
                        // alert with the response's service tag is used.
                        if (caseResponse.CaseStatus == CaseStatusType.WARRANTY_STATUS_ERROR)
                        {
                            if (caseResponse.CaseInfos == null)
                            {
                                PhoneHomeAlertsResult tempAlert = alerts.Find(ta => ta.ServiceTag == caseResponse.ServiceTag);
                                if (tempAlert != null)
                                {
                                    PoliciesPolicy alertPolicy = AlertFilter.Instance.GetAlertPolicy(tempAlert);
                                    if (alertPolicy != null && alertPolicy.Description != null)
                                    {
                                        CaseInfoType[] newCaseInfo = new CaseInfoType[1];
                                        CaseInfoType newCaseInfoType = new CaseInfoType();
                                        newCaseInfoType.Title = "WCG: OME |" + (tempAlert.Model == null ? "" : tempAlert.Model + " | ")
                                        + (tempAlert.OS == null ? "" : tempAlert.OS + " | ") + alertPolicy.Description;
                                        newCaseInfo[0] = newCaseInfoType;
                                        caseResponse.CaseInfos = newCaseInfo;
                                    }
                                }
                            }
                        }
                        else if (caseResponse.CaseStatus == CaseStatusType.RETRY)
                        {
                            // Not-entitled RETRY responses are collected and removed after the
                            // loop, since the list cannot change while foreach runs over it; they
                            // then reach no later step.
                            erroredCases.Add(caseResponse);
                        }
                    }
                }

                if (erroredCases.Count > 0)
                {
                    for (int i = 0; i < erroredCases.Count; i++)
                    {
                        cases.Remove(erroredCases[i]);
                    }
                }

                ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Done sending alerts to server.");
                ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Received " + (ownershipActiveContractsCount.HasValue ? ownershipActiveContractsCount.ToString() : "0") + " case(s).");
            }
            else
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "No alerts to send! Likely due to not being supported devices.");
            }

            return success;
        }

        /// <summary>
        /// Keeps the history used for event-storm detection to a sliding window: entries older than
        /// EventStormTimeSpanMinutes are deleted, then one entry per alert is added with the
        /// alert's own time. Example: a 10-minute window at 12:00 deletes every entry fired before
        /// 11:50.
        /// </summary>
        private void UpdateAlertHistory(List<PhoneHomeAlertsResult> rawAlerts)
        {
            PersistenceManager pm = PersistenceManager.GetInstance();

            // get all the history
            List<AlertHistory> allHistorical = pm.Get<AlertHistory>();

            // get only those that have timed out first.
            DateTime currentTime = DateTime.Now;
            int eventStormTimeMinutes = Settings.GetInstance().EventStormTimeSpanMinutes;

            // prune any band-aid events outside the eventstorm timespan.
            List<AlertHistory> timedOutAlertHistory = new List<AlertHistory>(allHistorical.Where(historicalAlert => historicalAlert.FireTime < currentTime.AddMinutes(-1 * eventStormTimeMinutes)));
            pm.DeleteAlertHistories(timedOutAlertHistory);

            // add all new alert times to the history.
            pm.UpdateAlertHistories(rawAlerts.ConvertAll(test => new AlertHistory() { FireTime = test.DateTime.Value }));
        }

        /// <summary>
        /// For the merged case responses, decides per matching asset whether to schedule
        /// diagnostics. FM120 alerts first get their service tag rewritten in place to the
        /// composite tag-node form and are kept once each per AlertComparer, so a response for the
        /// plain tag can be traced to each node's stored asset.
        /// </summary>
        private void HandleDiagnostics(List<CaseResponseDataType> cases, List<PhoneHomeAlertsResult> alerts)
        {
            PersistenceManager pm = PersistenceManager.GetInstance();

            List<AssetOverview> cachedAssetData = pm.Get<AssetOverview>();

            // get list of service tags that were scheduled for diagnostics this round, in order to evaluate enclosures afterwards
            List<AssetOverview> diagnosticsScheduledAssets = new List<AssetOverview>();

            List<PhoneHomeAlertsResult> newAlerts = new List<PhoneHomeAlertsResult>();
            try
            {
                List<PhoneHomeAlertsResult> pmdList = alerts.FindAll(delegate(PhoneHomeAlertsResult t) { return t.Model.Contains("FM120"); });
                foreach (PhoneHomeAlertsResult tempPHAR in pmdList)
                {
                    // This changes the shared alert objects; it runs after the send, so the server
                    // received the plain tag.
                    tempPHAR.ServiceTag = tempPHAR.ServiceTag + "-" + tempPHAR.NodeId;
                    if (!newAlerts.Contains(tempPHAR, new AlertComparer()))
                    {
                        newAlerts.Add(tempPHAR);
                    }

                }
            }
            catch (Exception) { }

            foreach (CaseResponseDataType rawCase in cases)
            {
                try
                {
                    ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Case data for service tag: " + rawCase.ServiceTag + " CaseStatus:" + rawCase.CaseStatus + " WarrantyStatus:" + rawCase.WarrantyStatus);

                    // Only these three statuses lead to diagnostics; others, such as FOUND_CASE or
                    // FAILED_CASE, are only logged.
                    if (rawCase.CaseStatus == CaseStatusType.EXISTING_CASE || rawCase.CaseStatus == CaseStatusType.CASE_ERROR || rawCase.CaseStatus == CaseStatusType.WARRANTY_STATUS_ERROR)
                    {
                        AssetOverview asset = cachedAssetData.Find(test => test.ServiceTag == rawCase.ServiceTag);
                        if (asset != null)
                        {
                            PerformDiagnosis(pm, diagnosticsScheduledAssets, rawCase, asset);
                        }
                        else
                        {
                            // With no asset under the plain tag, each FM120 node whose composite
                            // tag starts with the case tag and a dash is tried instead.
                            foreach (PhoneHomeAlertsResult item in newAlerts.FindAll(node => node.ServiceTag.StartsWith(rawCase.ServiceTag + "-")))
                            {
                                asset = cachedAssetData.Find(test => test.ServiceTag == item.ServiceTag);
                                if (asset != null)
                                {
                                    PerformDiagnosis(pm, diagnosticsScheduledAssets, rawCase, asset);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Encountered exception while handling diagnostic determination for service tag: " + rawCase.ServiceTag + " Error: " + e.Message + "\n" + e.StackTrace);
                }
            }

        }


        /// <summary>
        /// Has three outcomes: diagnostics on and allowed may schedule a run; on but rate-limited
        /// logs and notes the case; off only logs or re-saves the asset. diagnosticsScheduledAssets
        /// is shared across the calls of one HandleDiagnostics pass, so a tag is scheduled once.
        /// </summary>
        private void PerformDiagnosis(PersistenceManager pm, List<AssetOverview> diagnosticsScheduledAssets, CaseResponseDataType rawCase, AssetOverview asset)
        {
            if (asset != null)
            {
                ProgressDetail currentProgress;
                Enum.TryParse(asset.DiagnosticStatus, out currentProgress);

                // are diagnostics in this case enabled
                bool runDiagnostics = Settings.GetInstance().RunDiagnostics;

                // is this asset allowed to have diagnostics run
                bool assetDiagnosticsAllowed = AssetDiagnosticsAllowed(asset);

                // assetDiagnosticsAllowed being false implies LastDiagnosticRunTime is set,
                // because AssetDiagnosticsAllowed returns true when it is null; the .Value reads
                // in the branches below rely on this.
                if (runDiagnostics && assetDiagnosticsAllowed != false)
                {
                    // A run already IN_PROGRESS is never started twice, whatever the warranty
                    // status.
                    if (ISAssetDiagnosticsRunning(asset))
                    {
                        string logMessage = "Not running diagnostics for service tag " + asset.ServiceTag + " because it is currently running.";
                        ourLogger.LogEvent(GetType().Name, LogLevel.WARN, logMessage);
                        return;
                    }

                    // Scheduling only happens for out-of-coverage or not-entitled warranty
                    // responses; other warranty states do nothing in this branch.
                    if (rawCase.WarrantyStatus == WarrantyStatusType.WARRANTY_OUT_OF_COVERAGE || rawCase.WarrantyStatus == WarrantyStatusType.WARRANTY_NOT_ENTITLED)
                    {
                        // make sure we're not rescheduling for diagnostics for the same tag
                        if (diagnosticsScheduledAssets.Find(test => test.ServiceTag == asset.ServiceTag) == null)
                        {
                            DiagnosticTool tool = DetermineDiagnosticTool(asset);
                            if (tool != DiagnosticTool.NOT_APPLICABLE)
                            {
                                // Without case info the job gets
                                // RunDiagnosticsJob.DiagnosticsOnlyText in place of a case id.
                                string caseId = RunDiagnosticsJob.DiagnosticsOnlyText;

                                if (rawCase.CaseInfos != null && rawCase.CaseInfos.Length > 0)
                                {
                                    caseId = rawCase.CaseInfos[0].CaseId;
                                }

                                this.ScheduleDiagnostics(asset, caseId, tool);
                                diagnosticsScheduledAssets.Add(asset);
                            }
                            else
                            {
                                this.DiagnosticsNotSupported(asset);
                            }
                        }
                    }
                }
                else if (runDiagnostics && assetDiagnosticsAllowed == false)
                {
                    // we didn't run them because they were already run to recently...if they're opted in, log this and update the case
                    string logMessage = "" +
                    "Not running diagnostics for service tag " + asset.ServiceTag +
                    " because they were last run at " + asset.LastDiagnosticRunTime.Value.ToString() +
                    " (diagnostics are configured to run at most every " + Settings.GetInstance().MaxDiagnosticRateHours + " hours).";
                    ourLogger.LogEvent(GetType().Name, LogLevel.WARN, logMessage);

                    string caseId = "";

                    if (rawCase.CaseInfos != null && rawCase.CaseInfos.Length > 0)
                    {
                        caseId = rawCase.CaseInfos[0].CaseId;
                        // The rate-limit note is added to the case only when a case id exists;
                        // otherwise it is just logged.
                        AlertManager.Instance.UpdateCaseWithDiagnosticInfo(asset.ServiceTag, caseId, "ADD_NOTES", "Fail", logMessage, null);
                    }
                }
                else
                {
                    if (!runDiagnostics)
                    {
                        if (assetDiagnosticsAllowed)
                        {
                            ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "User preferences not set to run diagnostics. Not running for service tag:" + rawCase.ServiceTag);
                            // Re-saves the asset without changes made in this method.
                            pm.Update(asset);
                        }
                    }
                    if (!runDiagnostics && !assetDiagnosticsAllowed)
                    {
                        string logMessage = "Not running diagnostics for service tag " + asset.ServiceTag +
                        " because the user has opted out and they were last run at " + asset.LastDiagnosticRunTime.Value.ToString() +
                        " (diagnostics are configured to run at most every " + Settings.GetInstance().MaxDiagnosticRateHours + " hours).";
                        ourLogger.LogEvent(GetType().Name, LogLevel.WARN, logMessage);
                    }

                    // the user doesn't want to run them...nothing to do.
                }
            }
        }

        /// <summary>
        /// Returns true when the asset was never diagnosed or when the MaxDiagnosticRateHours
        /// window since the last run has passed. Inside the window it is still true unless
        /// DiagnosticStatus is one of the four listed values, so only those statuses rate-limit.
        /// Example: with a 24-hour limit and a last run 20 hours ago, dt is 4 hours ahead and the
        /// answer depends on the status.
        /// </summary>
        private bool AssetDiagnosticsAllowed(AssetOverview asset)
        {
            bool didRun = false;

            if (asset.LastDiagnosticRunTime != null)
            {
                DateTime dt = asset.LastDiagnosticRunTime.Value.AddHours(Settings.GetInstance().MaxDiagnosticRateHours);
                if (dt.CompareTo(DateTime.Now) <= 0)
                {
                    didRun = true;
                }
                else if (!asset.DiagnosticStatus.Equals("D1000_0")
                         && !asset.DiagnosticStatus.Equals("L2000_0")
                         && !asset.DiagnosticStatus.Equals("SA_0")
                    // For scenario listed in use case #18468
                         && !asset.DiagnosticStatus.Equals("Troubleshooting_Uploaded")
                         ) // For scenario listed in DE85968
                {
                    didRun = true;
                }
            }
            else // if we were NEVER run, always say it's OK
            {
                didRun = true;
            }

            return didRun;
        }

        private bool ISAssetDiagnosticsRunning(AssetOverview asset)
        {
            // Compares against the enum's name text, the same form DiagnosticsNotSupported writes
            // for N_A.
            return asset.DiagnosticStatus == ProgressDetail.IN_PROGRESS.ToString();
        }

        /// <summary>
        /// Looks up a diagnostic entry by event source and model, using the model 'Switch' for any
        /// asset whose device type is Switch; if none is found, the general filter entry is
        /// accepted only when its diagnostic type is DSET. LASSO or DSET, compared ignoring case,
        /// pick the tool; anything else gives NOT_APPLICABLE, which makes the caller mark the asset
        /// as not supported.
        /// </summary>
        private DiagnosticTool DetermineDiagnosticTool(AssetOverview asset)
        {
            DiagnosticTool tool = DiagnosticTool.NOT_APPLICABLE;

            DevicesDevice device = null;
            if (String.Equals(asset.DeviceType, "Switch", StringComparison.InvariantCultureIgnoreCase))
            {
                device = DeviceFilter.Instance.GetDiagnosticForEventSourceAndModel(asset.EventSource, "Switch");
            }
            else
            {
                device = DeviceFilter.Instance.GetDiagnosticForEventSourceAndModel(asset.EventSource, asset.Model);
            }
            if (device == null)
            {
                device = DeviceFilter.Instance.IsSupported(asset);
                if (device != null && !device.Diagnostic.Type.Equals("DSET", StringComparison.CurrentCultureIgnoreCase))
                {
                    device = null;
                }
            }

            if (device != null)
            {
                if (device.Diagnostic.Type.Equals("LASSO", StringComparison.CurrentCultureIgnoreCase))
                {
                    tool = DiagnosticTool.LASSO;
                }
                else if (device.Diagnostic.Type.Equals("DSET", StringComparison.CurrentCultureIgnoreCase))
                {
                    tool = DiagnosticTool.DSET;
                }
            }

            if (tool == DiagnosticTool.NOT_APPLICABLE)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "Could not determine which diagnostic to run for service tag:" + asset.ServiceTag + ", event source:" + asset.EventSource + ", and model:" + asset.Model + ". Check device filter config file.");
            }
            return tool;
        }

        /// <summary>
        /// Saves the asset first, then builds RunDiagnosticsJob with the OS name and revision of
        /// the first supported device whose service tag equals the asset's exactly (empty strings
        /// if there is none) and the IP from DiagnosticHelper.
        /// </summary>
        private void ScheduleDiagnostics(AssetOverview asset, string caseId, DiagnosticTool tool)
        {
            ScheduleManager sm = ScheduleManager.GetInstance();
            if (sm != null)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.INFO, "Scheduling " + tool.ToString() + " for service tag " + asset.ServiceTag + " and model " + asset.Model);

                PersistenceManager pm = PersistenceManager.GetInstance();
                pm.Update(asset);

                string osname = "", osrevision = "";
                PhomePluginWCFService api = PhomePluginWCFService.Instance;
                List<Device> hostList = api.GetAllSupportedDevices();
                if (hostList != null && hostList.Count > 0)
                {
                    foreach (Device host in hostList)
                    {
                        if (asset.ServiceTag.Equals(host.ServiceTag))
                        {
                            osname = host.OSName;
                            osrevision = host.OSRevision;
                            break;
                        }
                    }
                }

                string ip = PhomePluginWindowsService.DiagnosticHelper.diagnosticHelper.GetIpAddressForDevice(asset);
                RunDiagnosticsJob diagJob = new RunDiagnosticsJob(asset.ServiceTag, caseId, asset.Model, ip, tool, osname, osrevision, "");
                sm.ScheduleTask(diagJob);
            }
            else
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Couldn't schedule diagnostics run, no scheduler!");
            }
        }

        private void DiagnosticsNotSupported(AssetOverview asset)
        {
            asset.DiagnosticStatus = ProgressDetail.N_A.ToString();
            PersistenceManager pm = PersistenceManager.GetInstance();
            pm.Update(asset);

            ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "Diagnostics not supported for " + asset.ServiceTag);
        }

        /// <summary>
        /// Resolves an MD storage alert to one enclosure of its device by reading the digit after
        /// 'Enclosure' in the message, and copies that enclosure's service tag and model onto the
        /// alert. Any failure, including a message too short for the read, is logged and the alert
        /// keeps its values.
        /// </summary>
        private void ProcessMDStorageAlert(PhoneHomeAlertsResult alert)
        {
            List<Enclosure> enclosureList = null;
            try
            {

                IConnector connector = ConsoleConnector.Connector;
                enclosureList = connector.GetEnclosures(alert.DeviceId);

                // enclosure event
                int enclosureId;
                // 'Enclosure' is nine characters, so +10 skips the word and one separator: in
                // 'Enclosure 3 failed' the character read is '3'. Only one character is read, so
                // 'Enclosure 12' yields 1.
                if (enclosureList != null && alert.Message.IndexOf("Enclosure") >= 0 && int.TryParse(alert.Message.Substring(alert.Message.IndexOf("Enclosure") + 10, 1), out enclosureId))
                {
                    enclosureList = enclosureList.FindAll(item => item.EnclosureId == Convert.ToString(enclosureId));

                    // Tag and model are replaced only when exactly one enclosure has that id, and
                    // only with non-blank values.
                    if (enclosureList.Count == 1)
                    {
                        if (!string.IsNullOrEmpty(enclosureList[0].EnclosureServiceTag))
                        {
                            string tmpServiceTag = enclosureList[0].EnclosureServiceTag;

                            if (!string.IsNullOrWhiteSpace(tmpServiceTag))
                            {
                                alert.ServiceTag = tmpServiceTag;
                            }
                        }

                        if (!string.IsNullOrEmpty(enclosureList[0].EnclosureProductId))
                        {
                            string tmpEnclosureProductId = enclosureList[0].EnclosureProductId;

                            if (!string.IsNullOrWhiteSpace(tmpEnclosureProductId))
                            {
                                alert.Model = tmpEnclosureProductId;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.ERROR, "Problem occured while getting enclosures from Ome Connector :" + e.Message);
            }
        }

        /// <summary>
        /// For classic iDRAC alerts flagged isIDrac whose service tag belongs to a stored IDRAC7,
        /// WINDOWS, LINUX or VM asset, the first such asset is deleted with its credentials and
        /// overview when its stored IP differs from alert.Device. UpdateDevicesBasedOnAlerts then
        /// adds the device again from the alert.
        /// </summary>
        private void RemoveIdracWithServerHavingSameServicetag(List<PhoneHomeAlertsResult> alerts)
        {
            List<PhoneHomeAlertsResult> listOfIdracAlerts = alerts.FindAll(item => item.DeviceTypeId == (int)DeviceType.ClassicIdracDevice);
            PersistenceManager pm = PersistenceManager.GetInstance();
            List<string> listOfService = new List<string>();

            List<Asset> listOfIDracSAndServerInDb = pm.GetAssetsForDeviceModel("IDRAC7");
            listOfIDracSAndServerInDb.AddRange(pm.GetAssetsForDeviceModel("WINDOWS"));
            listOfIDracSAndServerInDb.AddRange(pm.GetAssetsForDeviceModel("LINUX"));
            listOfIDracSAndServerInDb.AddRange(pm.GetAssetsForDeviceModel("VM"));

            foreach (Asset item in listOfIDracSAndServerInDb)
            {
                listOfService.Add(item.AssetOverview.ServiceTag);
            }

            foreach (PhoneHomeAlertsResult phomeServer in listOfIdracAlerts)
            {
                if (listOfService.Contains(phomeServer.ServiceTag) && phomeServer.isIDrac)
                {
                    Asset item = listOfIDracSAndServerInDb.Find(delegate(Asset test) { return test.AssetOverview.ServiceTag == phomeServer.ServiceTag; });
                    if (item.AssetOverview.IPAddress != phomeServer.Device)
                    {
                        if (item.Credentials != null)
                        {
                            pm.Delete(item.Credentials);
                        }
                        pm.Delete(item);
                        pm.Delete(item.AssetOverview);
                    }
                }
            }
        }

        /// <summary>
        /// When the device's agent id is "29", the alert's model becomes "NASAppliance" and its IP
        /// is taken from Device; errors are logged and the alert is left as it was.
        /// </summary>
        private void DetermineEqlFluidFSDevice(PhoneHomeAlertsResult alert)
        {
            try
            {
                IConnector connector = ConsoleConnector.Connector;
                string agentId = connector.GetAgentIdForDevice(alert.DeviceId);
                if (!string.IsNullOrEmpty(agentId) && agentId == "29")
                {
                    alert.Model = "NASAppliance";
                    alert.IPAddress = alert.Device;
                }
            }
            catch (Exception e)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Problem occured while quering OME db :" + e.Message);
            }
        }

        /// <summary>
        /// Extracts the generation digit from the second word of the model name.
        /// This is used to identify idrac model for bug DE85282.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private string getGeneration(string model)
        {
            // Returns "0" when the model has no second word or neither pattern matches. With the
            // default first pattern, 'R730' matches 'R', then group 1 '7' and group 2 '3', so "3"
            // is returned; a numeric word like '630' fails it and the second pattern also gives
            // "3". Pattern1 and Pattern2 settings replace the defaults, and a pattern with fewer
            // than two groups cannot supply the result.
            string strIdracGeneration = "0";
            string[] arrStr = model.Split(' ');
            if (arrStr.Length > 1)
            {
                string modelMatch = arrStr[1];
                string modelloc = ConfigurationManager.AppSettings["Pattern1"];
                if (string.IsNullOrEmpty(modelloc))
                {
                    modelloc = @"^[A-Z]+([0-9])([0-9])[0-9]+";
                }
                Regex r = new Regex(modelloc);

                string modelloc2 = ConfigurationManager.AppSettings["Pattern2"];
                if (string.IsNullOrEmpty(modelloc2))
                {
                    modelloc2 = @"^([0-9])([0-9])[0-9]+";
                }
                Regex r2 = new Regex(modelloc2);

                Match m = r.Match(modelMatch);
                if (m.Success && m.Groups.Count > 2)
                {
                    strIdracGeneration = m.Groups[2].Value;
                }
                else
                {
                    Match m2 = r2.Match(modelMatch);
                    if (m2.Success)
                    {
                        if (m2.Groups.Count > 2) strIdracGeneration = m2.Groups[2].Value;
                    }
                }
            }
            return strIdracGeneration;
        }

        #region Delegates
        /// <summary>
        /// Matches ValidateNewAddedDevices, so that method can be captured and invoked from the
        /// background task in UpdateDevicesBasedOnAlerts.
        /// </summary>
        private delegate void DelegateDeviceValidation(List<Asset> assets);
        #endregion
    }
}
