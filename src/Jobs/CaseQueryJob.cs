/*
 * Periodically refreshes cached case overviews from the server, choosing which assets to ask about
 * by how long their open or submitted case has gone without an update. Each run first handles a
 * one-time post-upgrade step: when Settings.IsFreshInstall is "2" it launches an auto-update
 * executable and resets the flag to "0". The fetch itself is skipped while CasePreFetchJob has
 * Settings.IsPreFetching set. GetQueryableServiceTags overrides the base selection and reads both
 * the live asset list and the persisted AssetOverview records.
 */
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using Torritix.Services.Ph.Ome.PhomePluginWindowsService.JobBases;
using System;
using System.Collections.Generic;
using Torritix.Services.PHome.Setting;
using Torritix.Services.PHome.Common;

namespace Torritix.Services.PHome.Jobs
{
    [Serializable]
    public class CaseQueryJob : CaseQueryJobBase
    {
        private string myName = "CaseQueryJob";
        private string myDescription = "Queries the server for cases periodically.";
       
        private static Logger myLogger = Logger.GetInstance();

        public CaseQueryJob()
            : base()
        { }

        public override string GetName()
        {
            return myName;
        }

        public override string GetDescription()
        {
            return myDescription;
        }

        public override bool IsAborted() { return false; }

        public override void Execute()
        {
            try
            {
                // The flag is a string, and only the exact value "2" triggers the step; resetting
                // it to "0" makes the step run once. TriggerAutoUpdate catches its own errors, so
                // the flag is reset even when the process could not be started.
                if (Settings.GetInstance().IsFreshInstall == "2")
                {
                    myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Started AutoUpdate after upgrade");
                    TriggerAutoUpdate();
                    Settings.GetInstance().IsFreshInstall = "0";
                }
               
            }
            catch (Exception ex)
            {
                myLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error during upgrade from plugin 2.0 to 2.0.1 : " + ex.Message);
            }
            
            // Kept in a separate try so that a failure in the upgrade step never prevents the case
            // refresh.
            try
            {
                myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Updating cases from the Server");
                if (!Settings.GetInstance().IsPreFetching)
                {
                    GetAllCaseOverviews();
                    myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Case info stored to the cache");
                }
                else
                {
                    myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Not running this job due to pre-fetch still running");
                }
            } 
            catch (Exception e)
            {
                myLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error getting cases from the Server", e);
            }

        }

        /// <summary>
        /// Starts the executable in Settings.InstallDir through
        /// ProcessUtil.CreateProcessAsAdminUser, passing the install folder as the second argument.
        /// A false return or an exception is only logged, at INFO level, and never rethrown.
        /// </summary>
        private void TriggerAutoUpdate()
        {
            string autoUpdateExeName = "SupportAssistTriggerAutoUpdate.exe";
            bool isProcessCreated = true;

            try
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.INFO, "Triggering AutoUpdate Exe");
                ProcessUtil processUtil = new ProcessUtil();
                // Prepare argument
                var installFolder = Settings.GetInstance().InstallDir;
                myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Application Path :" + installFolder + @"\" + autoUpdateExeName);
                isProcessCreated = processUtil.CreateProcessAsAdminUser(System.IO.Path.Combine(installFolder, autoUpdateExeName), installFolder);
                if (isProcessCreated)
                {
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.INFO, "AutoUpdate Exe successfully triggered");
                }
                else
                {
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.INFO, "Could not create process for AutoUpdate Exe... It cannot be triggered");
                }
            }
            catch (Exception winErr)
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.INFO, "Error in TriggerAutoUpdate Method :" +winErr.Message);
            }
        }

        protected override List<string> GetQueryableServiceTags(List<AssetOverview> omeAssets)
        {
            // Looks ahead by one job interval, so a case whose timeout falls before the next
            // scheduled run is queried now rather than a whole interval later. Example: a case
            // updated at 10:00 with a 60-minute submitted timeout gives 11:00. A run at 10:50 with
            // a 15-minute rate compares against 11:05, so the tag is included.
            var now = DateTime.Now.AddMinutes(Settings.GetInstance().CaseQueryRateMinutes);
            var omeAssetTags = omeAssets.ConvertAll(test => { return test.ServiceTag; });

            var openCaseTimeout = Settings.GetInstance().OpenCaseTimeout;
            var submittedCaseTimeout = Settings.GetInstance().SubmittedCaseTimeout;

            List<string> serviceTags = new List<string>();
            var pm = PersistenceManager.GetInstance();
            var assetInDb = pm.Get<AssetOverview>();

            myLogger.LogEvent(GetType().Name, LogLevel.INFO, $@"Total {omeAssetTags.Count} asset tags for potential case query");

            // Tags with no persisted record are skipped, and only the first persisted record with
            // a matching tag is considered. A tag that appears twice in the live list is added
            // twice.
            foreach (string serviceTag in omeAssetTags)
            {
                var found = assetInDb.Find((test) =>
                    {
                        return test.ServiceTag == serviceTag;
                    }
                );

                if(found != null) 
                {
                    bool exceed = false;
                    var status = found.CaseOverviewCaseStatus;
                    //if asset has a case that is not closed
                    if (!string.IsNullOrWhiteSpace(status) && !status.Equals(CaseStatus.Closed.ToString(), StringComparison.CurrentCultureIgnoreCase))
                    {
                        // A record that was never updated counts as DateTime.MinValue. That puts
                        // its check time in the distant past, so the tag is due immediately.
                        var lastQuery = found.LastTimeCaseOverviewUpdated ?? DateTime.MinValue;
                        var exceedCheckTime = DateTime.Now;

                        // Submitted cases use SubmittedCaseTimeout and every other non-closed
                        // status uses OpenCaseTimeout. Blank or Closed statuses leave exceed false
                        // and are never queried.
                        if (status.Equals(CaseStatus.Submitted.ToString(), StringComparison.CurrentCultureIgnoreCase))
                        {
                            exceedCheckTime = lastQuery.AddMinutes(submittedCaseTimeout);
                        }
                        else
                        {
                            exceedCheckTime = lastQuery.AddMinutes(openCaseTimeout);
                        }
                        //if query time time exceed timeout
                        exceed = exceedCheckTime <= now;
                    }
                    if (exceed)
                    {
                        serviceTags.Add(serviceTag);
                    }
                }
            }

            return serviceTags;
        }
    }
}
