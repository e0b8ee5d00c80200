/*
 * Builds, for each stored group, the list of stored assets that belong to it, reading groups,
 * assets, group mappings and the default group from the persistence manager once per call.
 */
using System.Collections.Generic;
using System.Linq;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.Ph.Ome.Persistence;

namespace Torritix.Services.Ph.Ome.Device
{
    /// <summary>
    /// The device groups with their contacts and their devices; a device without a group
    /// mapping belongs to the default group.
    /// </summary>
    public class DeviceGrouping
    {
        /// <summary>A group, its contacts and its devices.</summary>
        public class GroupAssetsInfo
        {
            public int GroupId { get; set; }
            public string GroupName { get; set; }
            public string GroupPrimaryContacEmail { get; set; }
            public string GroupSecondaryContacEmail { get; set; }
            public List<Asset> AssetsIntheGroup { get; set; }
        }

        public List<GroupAssetsInfo> GetAssetsListPerGroup()
        {
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            List<GroupAssetMapper> mappings = persistenceManager.Get<GroupAssetMapper>();
            List<Asset> assets = persistenceManager.Get<Asset>();
            GroupInformation defaultGroup = persistenceManager.GetDefaultGroup();
            // Groups keep the order the persistence manager returns them in; a group with no
            // assets gets an empty list, not null.
            return persistenceManager.Get<GroupInformation>().ConvertAll(group => new GroupAssetsInfo
            {
                GroupId = group.GroupId,
                GroupName = group.Name,
                GroupPrimaryContacEmail = group.PrimaryContactEmail,
                GroupSecondaryContacEmail = group.SecondaryContactEmail,
                AssetsIntheGroup = assets.FindAll(asset =>
                {
                    // Only the first mapping for an asset counts, so an asset mapped twice lands
                    // in the first mapping's group alone; mappings without an asset are ignored.
                    GroupAssetMapper mapping = mappings.FirstOrDefault(m => m.Asset != null && m.Asset.Id == asset.Id);
                    // An unmapped asset goes to the default group; when there is no default group,
                    // it appears in no group at all.
                    return mapping == null ? defaultGroup != null && group.GroupId == defaultGroup.GroupId : mapping.Group.GroupId == group.GroupId;
                })
            });
        }
    }
}
