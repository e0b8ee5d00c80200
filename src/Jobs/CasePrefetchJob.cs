/*
 * Runs one fetch of every case overview through the inherited GetAllCaseOverviews. It raises the
 * shared Settings.IsPreFetching flag for the whole fetch, so the periodic CaseQueryJob skips its
 * own fetch meanwhile. Progress counts reported during the fetch are copied to the static
 * QueriedAssets and TotalAssets values on PhomePluginWCFService.
 */
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using Torritix.Services.Ph.Ome.PhomePluginWindowsService.JobBases;
using System;
using System.Linq;

namespace Torritix.Services.PHome.Jobs
{
    [Serializable]
    public class CasePreFetchJob : CaseQueryJobBase
    {
        private string myName = "CasePreFetchJob";
        private string myDescription = "Queries the server for cases upon startup.";
        private static Logger myLogger = Logger.GetInstance();

        public CasePreFetchJob()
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
                myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Pre-fetching cases from the server");
                // Set before the fetch starts, so any CaseQueryJob run that overlaps it sees the
                // flag and logs a skip instead of fetching in parallel.
                Settings.GetInstance().IsPreFetching = true;
                GetAllCaseOverviews();
                myLogger.LogEvent(GetType().Name, LogLevel.INFO, "Case info stored to the cache");
            }
            catch (System.Exception e)
            {
                myLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error pre-fetching cases from the server", e);
            }
            finally
            {
                // Cleared in finally so that a failed fetch still lets later CaseQueryJob runs
                // proceed.
                Settings.GetInstance().IsPreFetching = false;
            }
        }

        protected override void UpdateProgress(int queriedAssets, int totalAssets)
        {
            PhomePluginWCFService.QueriedAssets = queriedAssets;
            PhomePluginWCFService.TotalAssets = totalAssets;
        }
    }
}
