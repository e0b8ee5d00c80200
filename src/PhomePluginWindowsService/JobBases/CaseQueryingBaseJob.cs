/*
 * Asks the remote case service for the case status of the stored assets and writes the replies
 * onto their overview records. GetAllCaseOverviews is the entry point for derived jobs and logs
 * any error that escapes. Service tags are reduced to base tags, deduplicated and sent in pages of
 * the configured size. Each page's tags are marked in a shared dictionary with that page's
 * success. After a successful page, open cases are copied onto matching assets, and assets
 * reported as having no open case have their case fields cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amib.Threading;
using Torritix.Services.Ph.Ome.DeviceFiltering;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Jobs.JobBases;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.WebCaseGenerationETorritix;
using Torritix.Services.PHome.Setting;
using CaseStatus = Torritix.Services.Ph.Ome.PhomePluginWCFService.CaseStatus;


namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService.JobBases
{
    /// <summary>
    /// Base class for all jobs which query for the status of
    /// existing Case IDs for the corresponding Service Tags.
    /// This class inherits from OMEInteractionJobBase so
    /// that the job SchedulerService can serialize this class
    /// and call the Execute() method. 
    /// </summary>
    [Serializable]
    public abstract class CaseQueryJobBase : OMEInteractionJobBase
    {
        private static Logger myLogger = Logger.GetInstance();
        private static DeviceFilter myDeviceFilter = DeviceFilter.Instance;
        
        public abstract override string GetName();

        public abstract override string GetDescription();
        
        public abstract override bool IsAborted();

        public abstract override void Execute();

        public CaseQueryJobBase()
        {
        }

        /// <summary>
        /// Queries the case server for all of the "Other OEMs" for the environment.
        /// Gets multiple case overviews for an asset if multiple are returned from server.
        /// </summary>
        public void GetAllCaseOverviews()
        {
            // Any exception from the query run is logged, with its message at ERROR and its stack
            // trace at EXTENSIVE, and is not rethrown, so the calling Execute carries on.
            try { GetCaseOverviews(); }
            catch (Exception ex) {
                myLogger.LogEvent(GetName(), LogLevel.ERROR, string.Format("Error getting cases from server: {0}", ex.Message));
                myLogger.LogEvent(GetName(), LogLevel.EXTENSIVE, ex.StackTrace);
            }
        }

        /// <summary>
        /// Gets the caseOverviews for the case id given and updates the assetOverview tables accordingly
        /// </summary>
        private void GetCaseOverviews()
        {
            var alertManager = AlertManager.Instance;
            // Keyed by base service tag. The value records whether the page holding that tag was
            // queried successfully, and PersistCasesIntoAssetOverview reads it to decide whether a
            // no-open-case reply may clear an asset.
            var queryTags = new Dictionary<string, bool>();
            var successful = false;
            // Without a client ID in Settings nothing is queried; the run only logs an error.
            if (! string.IsNullOrEmpty(Settings.GetInstance().ID))
            {
                if (alertManager != null)
                {
                    // The paging loop below steps by this value, so it needs to be positive.
                    var pageSize = Settings.GetInstance().CaseQuerySize;
                    var rawCases = new List<AlertManager.RawCaseData>();
                    var pm = Ph.Ome.Persistence.PersistenceManager.GetInstance();
                    var queriableAssets = pm.Get<AssetOverview>();
                    // Derived classes can override GetQueryableServiceTags to change this list;
                    // the default takes every stored asset's tag.
                    var tagsList = GetQueryableServiceTags(queriableAssets);
                    var serviceTags = new List<string>();
                    //remove service tag iterations, use base service tag for query
                    
                    foreach (var item in tagsList)
                    {
                        string tag = item;
                        // Tags longer than seven characters are cut at the first hyphen, so
                        // "ABC1234-2" becomes "ABC1234" and all iterations of one machine share a
                        // single query. Tags of seven or fewer characters are used whole, and
                        // duplicates are dropped.
                        if (!String.IsNullOrEmpty(item) && ( item.Length > 7))
                        {
                            var tagParts = item.Split('-');
                            tag = tagParts[0];
                        }
                        if (!String.IsNullOrEmpty(tag) && !serviceTags.Contains(tag))
                        {
                            serviceTags.Add(tag);
                        }
                    }

                    myLogger.LogEvent(GetName(), LogLevel.VERBOSE, "Need to query " + serviceTags.Count + " assets.");
                    //just in case we have any that skipped detection
                    foreach (var item in serviceTags)
                    {
                        // The entries are already base tags, so this pass repeats the same
                        // reduction and seeds each one in queryTags as not yet successfully
                        // queried.
                        string tag = item;
                        if (!String.IsNullOrEmpty(item) && (item.Length > 7))
                        {
                            var tagParts = item.Split('-');
                            tag = tagParts[0];
                        }
                        if (!String.IsNullOrEmpty(tag) && !queryTags.ContainsKey(tag))
                        {
                            queryTags.Add(tag, false);
                        }
                    }

                    if (serviceTags.Count > 0)
                    {
                        // Paging example: with 25 tags and a page size of 10, i takes 0, 10 and
                        // 20. The first two pages use GetRange(i, 10). The last has 5 left, which
                        // is not above 10, so it uses GetRange(20, 5).
                        for (int i = 0; i < serviceTags.Count; i += pageSize)
                        {
                            // Reset for each page, so only the current page's outcome is recorded
                            // for its tags.
                            successful = false;
                            UpdateProgress(i,serviceTags.Count);
                            try
                            {
                                var listToQueryCases = new List<string>();

                                if (serviceTags.Count - i > pageSize)
                                {
                                    myLogger.LogEvent(GetType().Name, LogLevel.VERBOSE, "Paging case queries into groups of " + pageSize);       //This is to page the remaining tags
                                    listToQueryCases = serviceTags.GetRange(i, pageSize);
                                }
                                else
                                {
                                    myLogger.LogEvent(GetType().Name, LogLevel.VERBOSE, "Sending all remaining case queries since <= " + pageSize);
                                    listToQueryCases = serviceTags.GetRange(i, serviceTags.Count - i);
                                }

                                // rawCases is passed by ref, and its contents after this call are
                                // what get persisted for this page.
                                successful = alertManager.GetCases(listToQueryCases, ref rawCases);
                                

                                // Empty or null results are only logged; whether anything is
                                // persisted still depends on successful.
                                if (rawCases == null || rawCases.Count == 0)
                                {
                                    myLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Could not get list of cases from server");
                                }
                            }
                            catch (CaseServiceException e)
                            {
                                string msg = "Error getting case info for list of service tags due to Case Service error: " + e.Message;
                                myLogger.LogEvent(GetType().Name, LogLevel.ERROR, msg);
                            }
                            catch (Exception oops)
                            {
                                string msg = "Error getting case info for list of service tags: " + oops.Message;
                                myLogger.LogEvent(GetType().Name, LogLevel.ERROR, msg);
                            }
                            //ok run completed, mark these as queried
                            finally
                            {
                                // Runs even when the request threw, so each tag of this page gets
                                // the page's outcome. Math.Min gives the last, shorter page its
                                // true size, 5 in the example above.
                                foreach (var item in serviceTags.GetRange(i, Math.Min(pageSize, serviceTags.Count - i)))
                                {
                                    if (!String.IsNullOrEmpty(item))
                                    {
                                        queryTags[item] = successful;
                                    }
                                }
                            }
                            //if query was successful, add it to the database
                            if (successful)
                            {
                                // Only a successful page is persisted, and its assets can be
                                // cleared only because their tags were just marked true.
                                PersistCasesIntoAssetOverview(rawCases, queryTags);
                            }
                        }
                        // A final call reports completion, with both counts equal.
                        UpdateProgress(serviceTags.Count, serviceTags.Count);
                    }
                }
                else
                {
                    var msg = "Error getting case overviews for assets. No Alert Manager to handle request!";
                    myLogger.LogEvent(GetType().Name, LogLevel.ERROR, msg);
                }
            }
            else
            {
                myLogger.LogEvent(GetType().Name, LogLevel.ERROR, "There is no Client ID.So stopping the case query to server");
            }
        }

        /// <summary>
        /// This is an override point to provide dynamic sets of query service tags based on an asset list
        /// </summary>
        protected virtual List<String> GetQueryableServiceTags(List<AssetOverview> dbAssets)
        {
            // One entry per stored asset, in store order; null or empty tags are skipped by the
            // caller.
            return dbAssets.ConvertAll((test) => { return test.ServiceTag; });
        }

        /// <summary>
        /// Empty by default. It is called before each page with the number of tags sent so far and
        /// the total, and once more at the end.
        /// </summary>
        protected virtual void UpdateProgress(int queriedAssets, int totalAssets)
        { }

        /// <summary>
        /// Persist the given CaseOverview objects from the Case Service into the AssetOverview table as associated case data
        /// </summary>
        /// <param name="rawCases">The AlertManager.RawCaseData objects to persist into the manager.  Null objects will be ignored</param>
        protected void PersistCasesIntoAssetOverview(List<AlertManager.RawCaseData> rawCases, Dictionary<String,bool> queriedtags)
        {
            var pm = PersistenceManager.GetInstance();
            var dbAssets = pm.Get<AssetOverview>();

            foreach (var rawCase in rawCases)
            {
                // Open cases are copied onto the asset. NO_CASE and NOT_SUPPORTED are only logged.
                // Other statuses are left alone unless they match the no-open-case branch.
                if (rawCase.CaseStatus == CaseStatusType.CASE_OPEN)
                {
                    PersistAssetCaseInfo(rawCase);
                }
                else if (rawCase.CaseStatus == CaseStatusType.NO_CASE || rawCase.CaseStatus == CaseStatusType.NOT_SUPPORTED)
                {
                    myLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Couldn't update cache due to case status of " + rawCase.CaseStatus);
                }
                else if (rawCase.CaseStatus == CaseStatusType.NO_OPEN_CASE_FOUND && rawCase.CaseInfo != null && queriedtags[rawCase.CaseInfo.ServiceTag]==true)
                {
                    // A no-open-case reply clears the first asset whose tag contains the replied
                    // tag, but only if that tag's page was marked successful. Substring matching
                    // lets "ABC1234" match an asset tagged "ABC1234-2".
                    AssetOverview asset = dbAssets.Find((test) => { return test.ServiceTag.Contains(rawCase.CaseInfo.ServiceTag); });
                    if (asset != null)
                    {
                        // The case fields are blanked, the reported status is kept, and the update
                        // time is set to local now before the record is persisted.
                        asset.CaseCreationDate = null;
                        asset.CaseId = "";
                        asset.CaseOverviewCaseStatus = "";
                        asset.CaseStatus = rawCase.CaseStatus.ToString();
                        asset.CaseTitle = "";
                        asset.LastTimeCaseOverviewUpdated = DateTime.Now;
                        
                        pm.Update(asset);
                    }    
                }
            }
        }

        /// <summary>
        /// Persist the retrieved case information into a dbAsset
        /// </summary>
        /// <param name="rawCase">The AlertManager.RawCaseData which contains the CaseOverview to persist</param>
        protected static void PersistAssetCaseInfo(AlertManager.RawCaseData rawCase)
        {
            var pm = Ph.Ome.Persistence.PersistenceManager.GetInstance();
            var dbAssets = pm.Get<AssetOverview>();
            // Same substring match as above: the first stored asset whose tag contains the case's
            // tag receives the data. With no such asset, the case is dropped.
            var assetDevice = dbAssets.Find((test) => { return test.ServiceTag.Contains(rawCase.CaseInfo.ServiceTag); });
            if (assetDevice == null)
            {
                return;
            }
            CaseStatus result;
            string status = rawCase.CaseInfo.Status;
            // Spaces are removed so a multi-word status such as "In Progress" becomes "InProgress"
            // for parsing as a CaseStatus member name.
            string[] statusSplit = status.Split(' ');
            if(statusSplit !=null)
            {
                status = "";
                foreach (string item in statusSplit)
                {
                    status += item;
                }
            }
            // If parsing fails, result holds the enum's default value, and that value is stored as
            // the overview status.
            Enum.TryParse(status, out result);
            DateTime casecreation;
            // A creation date that cannot be parsed leaves DateTime.MinValue, which is then stored
            // as the case creation date.
            DateTime.TryParse(rawCase.CaseInfo.CreatedOn, out casecreation);
            // CaseStatus holds the service's reply type, while CaseOverviewCaseStatus holds the
            // parsed status of the case itself.
            assetDevice.CaseStatus = rawCase.CaseStatus.ToString();
            assetDevice.CaseId = rawCase.CaseInfo.CaseId;
            assetDevice.CaseTitle = rawCase.CaseInfo.Title;
            assetDevice.CaseCreationDate = casecreation;
            assetDevice.CaseOverviewCaseStatus = result.ToString();
            assetDevice.LastTimeCaseOverviewUpdated = DateTime.Now;
            
            Ph.Ome.Persistence.PersistenceManager.GetInstance().Update<AssetOverview>(assetDevice);
        }
    }
}
