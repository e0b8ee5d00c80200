/*
 * Emails each device group's contacts about assets whose validation status maps to an error and
 * that have not yet been notified. For every group it filters assets with a predicate that looks
 * the status up through PersistenceManager, sends one mail per group that has failures, and after
 * a successful send marks those assets notified and persists them so later runs skip them. The
 * validation job in this document clears NotificationStatus after a clean run, which makes an
 * asset eligible again if it fails later.
 */
using System;
using System.Collections.Generic;
using Torritix.Services.Ph.Ome.Persistence;
using System.Linq;
using PhoneHomeCapability;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Scheduler;
using Torritix.Services.PHome.EmailManager;
using PhoneHomeCapability.DataContracts;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.Ph.Ome.Device;
using Torritix.Services.PHome.SharedLibrary;
using Torritix.Services.PHome.Common;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    [Serializable]
    public class EmailNotificationForFailedDevices : ISchedulerJob
    {
        private string m_Name = "EmailNotificationForFailedDevices";
        private string m_Description = "Send email to client for failed device validation.";

        private static Logger logger = Logger.GetInstance();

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

            logger.LogEvent(GetType().Name, LogLevel.DevMessage, string.Format("EmailNotificationForFailedDevices job is  started."));
            PersistenceManager pm = PersistenceManager.GetInstance();
            
            //validated group-wise assets
            List<DeviceGrouping.GroupAssetsInfo> vGroupAssets = new DeviceGrouping().GetAssetsListPerGroup();

            foreach (DeviceGrouping.GroupAssetsInfo vGroup in vGroupAssets)
            {
                List<Asset> allAsset = vGroup.AssetsIntheGroup;

                // Besides filtering, the predicate has a side effect: an asset whose status has no
                // known mapping gets its DiagnosticStatus replaced in memory with UnknownError,
                // and the second lookup then uses that replaced value. The change reaches storage
                // only if the asset is updated after a sent mail.
                Predicate<Asset> fn_MailTimeEqualMailTrigger = delegate (Asset item)
                    {
                        CollectionToolErrorCode vCollectionToolErrorCode = pm.GetCollectionValidationStatus(item.AssetOverview.DiagnosticStatus);
                        item.AssetOverview.DiagnosticStatus = (vCollectionToolErrorCode != null) ? item.AssetOverview.DiagnosticStatus : ProgressDetail.UnknownError.ToString();
                        return !item.NotificationStatus && pm.GetCollectionValidationStatus((item.AssetOverview.DiagnosticStatus)).ErrorStatus == "Error";
                    };


                List<Asset> failedAsset = allAsset.FindAll(fn_MailTimeEqualMailTrigger);

                if (failedAsset.Count > 0 )
                {
                    logger.LogEvent(GetType().Name, LogLevel.DevMessage, string.Format("Sending mail for {0} failed validated device of Group {1}.", failedAsset.Count, vGroup.GroupId));
                    DeviceGrouping.GroupAssetsInfo failedGroupAssetInfo = new DeviceGrouping.GroupAssetsInfo { GroupId = vGroup.GroupId, GroupName = vGroup.GroupName, AssetsIntheGroup = failedAsset };

                    // If sending fails, NotificationStatus stays false and nothing is persisted,
                    // so the same assets are picked up and mailed again on the next run.
                    bool isEmailSent = SendMail(failedGroupAssetInfo, vGroup.GroupPrimaryContacEmail, vGroup.GroupSecondaryContacEmail);
                    if(isEmailSent)
                    failedGroupAssetInfo.AssetsIntheGroup.ForEach(delegate (Asset item)
                    {
                        item.NotificationStatus = true;
                        pm.Update<Asset>(item);
                    }
                    );

                }

            }
            logger.LogEvent(GetType().Name, LogLevel.DevMessage, string.Format("EmailNotificationForFailedDevices job is  ended."));

        }

        public bool IsAborted()
        {
            return false;
        }

        private bool SendMail(DeviceGrouping.GroupAssetsInfo failedGroupAssetInfo, string groupPrimaryContactEmailAddress, string secondaryContactEmailAddress)
        {
            EmailManager.EmailManager emailMgr = new EmailManager.EmailManager();
            // More than ten failed assets switch to a summary mail that carries only the count.
            // For example, 11 failures send the summary, while 10 send the detailed template with
            // the whole filtered group info.
            if (failedGroupAssetInfo.AssetsIntheGroup.Count>10)
                {
                return emailMgr.SendEmail(EmailSetupTemplate.FailedValidationSummarymail, failedGroupAssetInfo.AssetsIntheGroup.Count, groupPrimaryContactEmailAddress, secondaryContactEmailAddress);
                }
            else
                {
                return emailMgr.SendEmail(EmailSetupTemplate.EmailNotificationForFailedDevices, failedGroupAssetInfo, groupPrimaryContactEmailAddress, secondaryContactEmailAddress);
                }
        }

    }
}
