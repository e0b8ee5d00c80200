/*
 * Serves every database read and write of the service through one lazily created instance bound to
 * one SQLite file. Each public method hands a delegate to Run, which takes the instance lock,
 * opens a fresh PhomeDbContext, runs the delegate and, before disposing the context, records the
 * property values of each unchanged tracked entity in a weak table keyed by the entity object.
 * Update finds these snapshots on the detached objects passed back and marks only differing
 * columns modified. Methods that combine lookups, such as the group lookups, open one context per
 * lookup, so they are not one transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.ConnectorManager;

namespace Torritix.Services.Ph.Ome.Persistence
{
    /// <summary>
    /// The service's access to its database. Every call runs on its own short-lived context, one
    /// call at a time; what it returns is detached, with its navigations loaded. The values each
    /// entity was loaded with are kept, so that a save writes only what the caller changed.
    /// </summary>
    public class PersistenceManager
    {
        private static readonly object myInstanceLock = new object();
        private static PersistenceManager myInstance;
        /// <summary>
        /// Keyed by object reference and held weakly, so a snapshot never keeps its entity alive;
        /// each dictionary maps property names, shadow foreign keys included, to loaded values.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Dictionary<string, object>> myLoadedValues = new ConditionalWeakTable<object, Dictionary<string, object>>();
        /// <summary>
        /// Serializes every database call of this instance; it covers only this process.
        /// </summary>
        private readonly object myLock = new object();
        private readonly string myDatabaseFile;

        private PersistenceManager(string databaseFile)
        {
            myDatabaseFile = databaseFile;
            using (PhomeDbContext context = new PhomeDbContext(myDatabaseFile))
            {
                // EnsureCreated returns true only when it created the database from the model, so
                // seeding runs once on a new file; an existing file keeps whatever schema it
                // already has.
                if (context.Database.EnsureCreated())
                {
                    PhomeSeedData.Seed(context);
                }
            }
        }

        public static PersistenceManager GetInstance()
        {
            lock (myInstanceLock)
            {
                if (myInstance == null)
                {
                    string file = Settings.GetInstance().DatabaseFile;
                    // A relative or empty setting is resolved against the current working
                    // directory at the first call and then stays fixed for the process.
                    myInstance = new PersistenceManager(Path.GetFullPath(string.IsNullOrEmpty(file) ? "phome.db" : file));
                }
                return myInstance;
            }
        }

        /// <summary>
        /// The delegate must materialize its result, as the callers do with ToList, FirstOrDefault,
        /// Count or Any, because the context is disposed on return and the entities come back
        /// detached.
        /// </summary>
        private TResult Run<TResult>(Func<PhomeDbContext, TResult> work)
        {
            lock (myLock)
            {
                using (PhomeDbContext context = new PhomeDbContext(myDatabaseFile))
                {
                    TResult result = work(context);
                    // Rows written by SaveChanges also end Unchanged, so after an Update the
                    // snapshot holds the values just saved and a second Update writes only what
                    // changed since; deleted rows are detached and skipped.
                    foreach (EntityEntry entry in context.ChangeTracker.Entries().Where(e => e.State == EntityState.Unchanged))
                    {
                        myLoadedValues.AddOrUpdate(entry.Entity, entry.Properties.ToDictionary(p => p.Metadata.Name, p => p.CurrentValue));
                    }
                    return result;
                }
            }
        }

        private void Run(Action<PhomeDbContext> work)
        {
            Run(context => { work(context); return true; });
        }

        #region Generic entity access

        public List<T> Get<T>() where T : class
        {
            return Run(context => context.Set<T>().ToList());
        }

        public int Count<T>() where T : class
        {
            return Run(context => context.Set<T>().Count());
        }

        /// <summary>
        /// Saves the entity with the graph it holds: an entity whose key is unset is inserted; of one
        /// that was loaded here only the properties changed since are written; any other is updated whole.
        /// </summary>
        public void Update<T>(T entity) where T : class
        {
            Run(context =>
            {
                List<KeyValuePair<EntityEntry, Dictionary<string, object>>> loaded = new List<KeyValuePair<EntityEntry, Dictionary<string, object>>>();
                // TrackGraph visits the entity and then the navigations of each node whose
                // callback returns true; returning false leaves that node and everything under it
                // untracked.
                context.ChangeTracker.TrackGraph(entity, (object)null, node =>
                {
                    if (!node.Entry.IsKeySet)
                    {
                        // An unset key means a new row: an Asset built with Id 0 holding a new
                        // Credential is inserted together with that credential.
                        node.Entry.State = EntityState.Added;
                        return true;
                    }
                    // Another object with the same key may already be attached from elsewhere in
                    // the graph; attaching a second would make EF throw, so this copy and its
                    // children are skipped.
                    if (IsTracked(context, node.Entry))
                    {
                        return false;
                    }
                    Dictionary<string, object> values;
                    if (myLoadedValues.TryGetValue(node.Entry.Entity, out values))
                    {
                        // Attached as Unchanged for now; comparison waits until the whole graph is
                        // attached, because foreign-key values are set from navigations as nodes
                        // are attached.
                        node.Entry.State = EntityState.Unchanged;
                        loaded.Add(new KeyValuePair<EntityEntry, Dictionary<string, object>>(node.Entry, values));
                        return true;
                    }
                    // Without a snapshot nothing tells what changed, so every column is written.
                    node.Entry.State = EntityState.Modified;
                    return true;
                });
                foreach (KeyValuePair<EntityEntry, Dictionary<string, object>> entry in loaded)
                {
                    // Example: an Asset loaded with NotificationStatus false and set to true by
                    // the caller gets only NotificationStatus marked, so the UPDATE sets that one
                    // column; pointing its DeviceModel at another model changes the shadow
                    // DeviceModelId, which is written too.
                    foreach (PropertyEntry property in entry.Key.Properties.Where(p => !p.Metadata.IsPrimaryKey()))
                    {
                        object value;
                        // A name missing from the snapshot leaves value null, so that property
                        // counts as changed unless it is null now.
                        entry.Value.TryGetValue(property.Metadata.Name, out value);
                        property.OriginalValue = value;
                        // The model's value comparer compares the way EF itself does for change
                        // detection.
                        property.IsModified = !property.Metadata.GetValueComparer().Equals(property.CurrentValue, value);
                    }
                }
                context.SaveChanges();
            });
        }

        private static bool IsTracked(PhomeDbContext context, EntityEntry entry)
        {
            var key = entry.Metadata.FindPrimaryKey().Properties;
            return context.ChangeTracker.Entries().Any(e => e.Entity != entry.Entity && e.Metadata == entry.Metadata
                && key.All(p => Equals(e.Property(p.Name).CurrentValue, entry.Property(p.Name).CurrentValue)));
        }

        public void Delete<T>(T entity) where T : class
        {
            Run(context =>
            {
                // Only this entity is attached, as Deleted; rows that refer to it are handled by
                // the delete rules configured in PhomeDbContext.
                context.Entry(entity).State = EntityState.Deleted;
                context.SaveChanges();
            });
        }

        #endregion

        #region Assets

        public Asset GetAssetForServiceTag(string serviceTag)
        {
            // Null when no overview has the tag; the tag is unique, but several assets may refer
            // to one overview, and then any one of them is returned.
            return Run(context => context.Assets.FirstOrDefault(a => a.AssetOverview.ServiceTag == serviceTag));
        }

        public AssetOverview GetAssetOverviewForServiceTag(string serviceTag)
        {
            return Run(context => context.AssetOverviews.FirstOrDefault(o => o.ServiceTag == serviceTag));
        }

        public Asset GetAssetForAssetOverview(AssetOverview overview)
        {
            return Run(context => context.Assets.FirstOrDefault(a => a.AssetOverview.Id == overview.Id));
        }

        public List<Asset> GetAssetsForDeviceModel(string modelName)
        {
            return Run(context => context.Assets.Where(a => a.DeviceModel.Name == modelName).ToList());
        }

        public string GetServiceTagByDeviceName(string deviceName)
        {
            return Run(context => context.SerialNumberServiceTagMappers.Where(m => m.DeviceName == deviceName).Select(m => m.ServiceTag).FirstOrDefault());
        }

        /// <summary>Removes the asset, its overview, the property given, its group mappings and its own credentials.</summary>
        public void RemoveUnwantedDeviceFromDB(Asset asset, AssetOverview overview, DeviceProperties property)
        {
            Run(context =>
            {
                // A given overview takes precedence; otherwise the asset with its loaded overview
                // is required.
                int overviewId = overview != null ? overview.Id : asset.AssetOverview.Id;
                // Matches each asset on the overview as well as the given asset by id, so
                // duplicate assets of one device are removed too.
                foreach (Asset stored in context.Assets.AsTracking().Where(a => a.AssetOverview.Id == overviewId || (asset != null && a.Id == asset.Id)).ToList())
                {
                    context.GroupAssetMappers.RemoveRange(context.GroupAssetMappers.AsTracking().Where(m => m.Asset.Id == stored.Id));
                    context.DeviceProperties.RemoveRange(context.DeviceProperties.AsTracking().Where(p => p.AssetId == stored.Id));
                    if (stored.Credentials != null)
                    {
                        // The credential row the asset refers to is deleted along with it.
                        context.Credentials.Remove(stored.Credentials);
                    }
                    context.Assets.Remove(stored);
                }
                if (property != null)
                {
                    // Matched by id alone; the property's name is not checked.
                    context.DeviceProperties.RemoveRange(context.DeviceProperties.AsTracking().Where(p => p.DevicePropertyID == property.DevicePropertyID));
                }
                // All removals go out in one SaveChanges, which EF orders so that dependents are
                // deleted before the rows they refer to.
                context.AssetOverviews.RemoveRange(context.AssetOverviews.AsTracking().Where(o => o.Id == overviewId));
                context.SaveChanges();
            });
        }

        #endregion

        #region Device models and properties

        public DeviceModel FindDevicModelByName(string name)
        {
            // Case-insensitive: both sides are upper-cased, so "windows" finds WINDOWS.
            return Run(context => context.DeviceModels.FirstOrDefault(m => m.Name.ToUpper() == name.ToUpper()));
        }

        /// <summary>
        /// The device model a newly seen device belongs to, from its OS text, its model text and its
        /// OME device type; null when none fits.
        /// </summary>
        public DeviceModel GetDeviceModelForAsset(string os, AssetOverview overview, bool idracOnly, DeviceType deviceType)
        {
            string name = DeviceModelNameFor(os, overview, idracOnly, deviceType);
            return name == null ? null : FindDevicModelByName(name);
        }

        /// <summary>
        /// Rules are tried in order and the first match wins: idracOnly beats all, model text and
        /// device type come before the OS, the iDRAC fallback last. Model "PowerEdge M1000e" gives
        /// CMC whatever the OS, "MD3200" gives MDSERIES by its "md" prefix, and "PowerEdge R740"
        /// with OS "Microsoft Windows Server" gives WINDOWS.
        /// </summary>
        private static string DeviceModelNameFor(string os, AssetOverview overview, bool idracOnly, DeviceType deviceType)
        {
            string osText = (os ?? "").ToLowerInvariant();
            string model = (overview.Model ?? "").ToLowerInvariant();
            if (idracOnly)
                return "IDRAC7";
            if (model.Contains("m1000e") || model.Contains("vrtx") || model.Contains("fx2"))
                return "CMC";
            if (model.Contains("equallogic") || deviceType == DeviceType.EquallogicStorageArray)
                return "EQUALLOGIC";
            if (model.Contains("compellent") || model.Contains("scv2000") || deviceType == DeviceType.Compellent)
                return "COMPELLENT";
            if (model.Contains("nasappliance"))
                return "NASAPPLIANCE";
            if (deviceType == DeviceType.MDSTORAGEENCLOSURE || model.StartsWith("md"))
                return "MDSERIES";
            // "switch" must be the whole model text, while the overview's own DeviceType "Switch"
            // matches in any case.
            if (deviceType == DeviceType.Force10Router || model.Contains("force10") || model.Contains("networking") || model == "switch"
                || string.Equals(overview.DeviceType, "Switch", StringComparison.OrdinalIgnoreCase))
                return "DELLNETWORKING";
            if (osText.Contains("windows"))
                return "WINDOWS";
            if (osText.Contains("linux"))
                return "LINUX";
            if (osText.Contains("esx") || osText.Contains("vmware"))
                return "VM";
            if (deviceType == DeviceType.ClassicIdracDevice || model.Contains("idrac"))
                return "IDRAC7";
            return null;
        }

        public DeviceProperties GetAssetProperty(Asset asset, string propertyName)
        {
            return Run(context => context.DeviceProperties.FirstOrDefault(p => p.AssetId == asset.Id && p.Name == propertyName));
        }

        public DeviceProperties GetDeviceModelProperty(DeviceModel model, string propertyName)
        {
            return Run(context => context.DeviceProperties.FirstOrDefault(p => p.DeviceModelId == model.Id && p.Name == propertyName));
        }

        public DeviceProperties FindDeviceProperty(string propertyName, string devicePropertyId)
        {
            int id;
            // An unparseable id leaves id at 0, so the query then looks for a property with id 0.
            int.TryParse(devicePropertyId, out id);
            return Run(context => context.DeviceProperties.FirstOrDefault(p => p.DevicePropertyID == id && p.Name == propertyName));
        }

        #endregion

        #region Groups and credentials

        public GroupInformation GetDefaultGroup()
        {
            return Run(context => context.Groups.FirstOrDefault(g => g.IsDefault));
        }

        /// <summary>The group of the asset; an asset without a group mapping belongs to the default group.</summary>
        public GroupInformation GetGroupForAsset(Asset asset)
        {
            // The projected Group is still tracked and snapshotted like any other entity; with
            // several mappings any one of them is returned.
            GroupInformation group = Run(context => context.GroupAssetMappers.Where(m => m.Asset.Id == asset.Id).Select(m => m.Group).FirstOrDefault());
            // The fallback may itself be null when no group is marked default.
            return group ?? GetDefaultGroup();
        }

        public GroupInformation GetGroupForAssetOverview(AssetOverview overview)
        {
            Asset asset = GetAssetForAssetOverview(overview);
            return asset == null ? GetDefaultGroup() : GetGroupForAsset(asset);
        }

        public GroupInformation GetGroupForServiceTag(string serviceTag)
        {
            Asset asset = GetAssetForServiceTag(serviceTag);
            return asset == null ? GetDefaultGroup() : GetGroupForAsset(asset);
        }

        public GroupCredentialMapper GetGroupCredentailsByDeviceModel(string groupId, string deviceModelName)
        {
            int id;
            // As in FindDeviceProperty, an unparseable group id becomes 0; the model name is
            // matched case-insensitively.
            int.TryParse(groupId, out id);
            return Run(context => context.GroupCredentialMappers.FirstOrDefault(m => m.Group.GroupId == id && m.DeviceModel.Name.ToUpper() == deviceModelName.ToUpper()));
        }

        public CredentialFailure GetCredentialFailedCount(string userName)
        {
            return Run(context => context.CredentialFailures.FirstOrDefault(f => f.UserName == userName));
        }

        public SerialNumberServiceTagMapper GetSerialNumberServicetagMapper(string serialNumber)
        {
            return Run(context => context.SerialNumberServiceTagMappers.FirstOrDefault(m => m.SerialNumber == serialNumber));
        }

        #endregion

        #region Pending diagnostics

        /// <summary>Saves a pending diagnostic once per service tag, tool and priority.</summary>
        public void SavePendingDiagnostic(string serviceTag, string diagnosticTool, int priority)
        {
            Run(context =>
            {
                // Check and insert run under the instance lock; the unique index on the three
                // columns is what holds against another process.
                if (!context.PendingDiagnostics.Any(p => p.ServiceTag == serviceTag && p.DiagnosticTool == diagnosticTool && p.Priority == priority))
                {
                    context.PendingDiagnostics.Add(new PendingDiagnostics { ServiceTag = serviceTag, DiagnosticTool = diagnosticTool, Priority = priority });
                    context.SaveChanges();
                }
            });
        }

        public void DeleteProcessedDiagnostic(string serviceTag, string diagnosticTool, int priority)
        {
            Run(context =>
            {
                // Removes every matching row, which the unique index limits to one; no match is
                // not an error.
                context.PendingDiagnostics.RemoveRange(context.PendingDiagnostics.AsTracking().Where(p => p.ServiceTag == serviceTag && p.DiagnosticTool == diagnosticTool && p.Priority == priority));
                context.SaveChanges();
            });
        }

        public List<PendingDiagnostics> GetPendingDiagnosticQueue(string diagnosticTool, int priority)
        {
            return Run(context => context.PendingDiagnostics.Where(p => p.DiagnosticTool == diagnosticTool && p.Priority == priority).ToList());
        }

        #endregion

        #region Statuses and alert history

        /// <summary>The stored row for a diagnostic status text; null when there is none.</summary>
        public CollectionToolErrorCode GetCollectionValidationStatus(string diagnosticStatus)
        {
            string status = diagnosticStatus ?? "";
            return Run(context => context.CollectionToolErrorCodes.FirstOrDefault(c => c.Status == status));
        }

        public void DeleteAllAlertHistories()
        {
            // ExecuteDelete issues one DELETE without loading rows, so nothing is tracked or
            // snapshotted.
            Run(context => context.AlertHistories.ExecuteDelete());
        }

        public void DeleteAlertHistories(List<AlertHistory> histories)
        {
            Run(context =>
            {
                // The given objects are attached as Deleted by their Id, so they must carry the
                // keys of stored rows.
                context.AlertHistories.RemoveRange(histories);
                context.SaveChanges();
            });
        }

        public void UpdateAlertHistories(List<AlertHistory> histories)
        {
            Run(context =>
            {
                // UpdateRange writes every column of each history with a set key and inserts any
                // with an unset key, without using the snapshots.
                context.AlertHistories.UpdateRange(histories);
                context.SaveChanges();
            });
        }

        #endregion
    }
}
