/*
 * Resets the cached case fields of assets that meet three conditions: basic warranty, no case id,
 * and no case update for at least ApplicationSettings.CaseExpireDays days. Their warranty and case
 * data are then fetched again. Selection and reset both go through PersistenceManager, with one
 * Update call per matching AssetOverview.
 */
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Scheduler;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using System;
using System.Linq;

namespace Torritix.Services.PHome.Jobs
{
    [Serializable]
    public class CleanBasicWarrantyCaseJob: ISchedulerJob
    {
        private static Logger myLogger = Logger.GetInstance();
        private string m_Name = "CleanBasicWarrantyCaseJob";
        private string m_Description = "Cleans the basic warranty case from local db periodically.";

        public CleanBasicWarrantyCaseJob()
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
            DeleteOldBasicWarrantyCase();
        }

        public bool IsAborted()
        {
            return false;
        }

        private void DeleteOldBasicWarrantyCase()
        {
            Torritix.Services.PHome.Log.Logger.GetInstance().LogEvent(typeof(CleanBasicWarrantyCaseJob), LogLevel.INFO, $@"Triggered clean basic warranty case job.");
            try
            {

                var pm = PersistenceManager.GetInstance();
                int days = ApplicationSettings.CaseExpireDays;
                TimeSpan ts = new TimeSpan(days, 0, 0, 0);
                // Example: with 7 expiry days, a record last updated 8 days ago gives a span of 8
                // days and is selected if its other conditions hold. A null
                // LastTimeCaseOverviewUpdated yields a null span, the lifted comparison is false,
                // and the record is left alone.
                var itemList = pm.Get<AssetOverview>().FindAll(item =>
                {
                    DateTime now = DateTime.Now;
                    TimeSpan? span = now - item.LastTimeCaseOverviewUpdated;
                    return span >= ts &&
                            string.IsNullOrEmpty(item.CaseId) && item.WarrantyStatus== EntitlementType.Basic.ToString();
                });



                // An exception partway through stops the loop. Records already updated keep their
                // reset values, and the error is logged, not rethrown.
                foreach (var item in itemList)
                {
                    //reset the case values so the warranty information is fetched again for each asset.
                    item.CaseCreationDate = null;
                    item.CaseId = String.Empty;
                    item.CaseOverviewCaseStatus = String.Empty;
                    item.CaseStatus = "NoCaseExists";
                    item.CaseTitle = String.Empty;
                    // Clearing WarrantyStatus also means the record no longer matches this job's
                    // Basic filter on later runs until the status is set again.
                    item.WarrantyStatus = null;
                    pm.Update(item);
                    Torritix.Services.PHome.Log.Logger.GetInstance().LogEvent(typeof(CleanBasicWarrantyCaseJob), LogLevel.INFO, $@"Cleaned the basic warranty case for servicetag : {item.ServiceTag}");
                }

            }
            catch (Exception e)
            {
                myLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error getting CaseExpireDays or cases", e);
            }

        }
    }
}
