/*
 * Tests PersistenceManager, a single shared instance, against the database file in the fixture's
 * data directory. Each test inserts rows through Update, runs a job or query method, and reads the
 * result back by service tag. Distinct tag prefixes per test keep the tests apart in the shared
 * database. One test opens a second PhomeDbContext on phome.db to show that both test rows and
 * seeded device models reach the file.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.Ph.Ome.ConnectorManager;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using Xunit;

namespace PhomeService.Tests
{
    [Collection("Service")]
    public class PersistenceTests
    {
        private readonly PersistenceManager myPm = PersistenceManager.GetInstance();

        [Fact]
        public void CleanBasicWarrantyCaseJobResetsOnlyOldCaselessBasicRows()
        {
            // Forty days back, against two days for CBW0003, so the job's age cut-off is expected
            // to lie between the two.
            DateTime old = DateTime.Now.AddDays(-40);
            // Each later row differs from CBW0001 in one condition: CBW0002 has a case id, CBW0003
            // is recent, and CBW0004's warranty is not Basic. Only CBW0001 is expected to be
            // reset.
            myPm.Update(new AssetOverview { DeviceType = "Server", Model = "PowerEdge R720", ServiceTag = "CBW0001", WarrantyStatus = "Basic", CaseId = "", LastTimeCaseOverviewUpdated = old, CaseStatus = "NO_CASE" });
            myPm.Update(new AssetOverview { DeviceType = "Server", Model = "PowerEdge R720", ServiceTag = "CBW0002", WarrantyStatus = "Basic", CaseId = "77", LastTimeCaseOverviewUpdated = old });
            myPm.Update(new AssetOverview { DeviceType = "Server", Model = "PowerEdge R720", ServiceTag = "CBW0003", WarrantyStatus = "Basic", CaseId = "", LastTimeCaseOverviewUpdated = DateTime.Now.AddDays(-2) });
            myPm.Update(new AssetOverview { DeviceType = "Server", Model = "PowerEdge R720", ServiceTag = "CBW0004", WarrantyStatus = "VALID", CaseId = "", LastTimeCaseOverviewUpdated = old });

            new CleanBasicWarrantyCaseJob().Execute();

            // Reset means CaseStatus becomes "NoCaseExists" and WarrantyStatus becomes null.
            Assert.Equal("NoCaseExists", myPm.GetAssetOverviewForServiceTag("CBW0001").CaseStatus);
            Assert.Null(myPm.GetAssetOverviewForServiceTag("CBW0001").WarrantyStatus);
            Assert.Equal("Basic", myPm.GetAssetOverviewForServiceTag("CBW0002").WarrantyStatus);
            Assert.Equal("Basic", myPm.GetAssetOverviewForServiceTag("CBW0003").WarrantyStatus);
            Assert.Equal("VALID", myPm.GetAssetOverviewForServiceTag("CBW0004").WarrantyStatus);
        }

        [Fact]
        public void UpdateInsertsThenUpdatesTheSameRowAndServiceTagIsUnique()
        {
            AssetOverview overview = new AssetOverview { DeviceType = "Server", ServiceTag = "UPD0001", Model = "PowerEdge R630" };
            myPm.Update(overview);
            AssetOverview stored = myPm.GetAssetOverviewForServiceTag("UPD0001");
            stored.Model = "PowerEdge R640";
            // Updating the object read back changes the existing row instead of adding a second
            // one, as the count below checks.
            myPm.Update(stored);

            Assert.Equal(1, myPm.Get<AssetOverview>().Count(o => o.ServiceTag == "UPD0001"));
            Assert.Equal("PowerEdge R640", myPm.GetAssetOverviewForServiceTag("UPD0001").Model);
            // A new object with an already stored tag is inserted again and hits the unique
            // constraint on ServiceTag; ThrowsAny also accepts subclasses of DbUpdateException,
            // and the message checked is the database provider's inner one.
            Exception ex = Assert.ThrowsAny<DbUpdateException>(() => myPm.Update(new AssetOverview { DeviceType = "Server", ServiceTag = "UPD0001" }));
            Assert.Contains("constraint", ex.InnerException.Message);
        }

        /// <summary>
        /// Rows expect the OS name to pick the family for type 1, and type 4 to give IDRAC7 even
        /// when an OS is set with the iDRAC-only flag. Non-server families are expected to come
        /// from model and type, and a model matching nothing gives null.
        /// </summary>
        [Theory]
        [InlineData("Windows Server 2019", "PowerEdge R720", false, 1, "WINDOWS")]
        [InlineData("Red Hat Enterprise Linux 8", "PowerEdge R720", false, 1, "LINUX")]
        [InlineData("VMware ESXi 7.0", "PowerEdge R720", false, 1, "VM")]
        [InlineData("", "PowerEdge R720", false, 4, "IDRAC7")]
        [InlineData("Windows Server 2019", "PowerEdge R720", true, 4, "IDRAC7")]
        [InlineData("", "PowerEdge M1000e", false, 2, "CMC")]
        [InlineData("", "PowerEdge VRTX", false, 2, "CMC")]
        [InlineData("", "EqualLogic", false, 5, "EQUALLOGIC")]
        [InlineData("", "MD3200", false, 6, "MDSERIES")]
        [InlineData("", "Dell Networking S4810", false, 8, "DELLNETWORKING")]
        [InlineData("", "Compellent SCv2000", false, 7, "COMPELLENT")]
        [InlineData("", "NASAppliance", false, 0, "NASAPPLIANCE")]
        [InlineData("", "Unknown Box", false, 0, null)]
        public void DeviceModelForEachFamily(string os, string model, bool idracOnly, int deviceType, string expected)
        {
            // The int from the row is cast to DeviceType, so type 0 reaches the lookup as the
            // enum's zero value.
            DeviceModel found = myPm.GetDeviceModelForAsset(os, new AssetOverview { Model = model }, idracOnly, (DeviceType)deviceType);

            Assert.Equal(expected, found == null ? null : found.Name);
        }

        [Fact]
        public void PendingDiagnosticIsSavedOnceAndDeleted()
        {
            myPm.SavePendingDiagnostic("PEN0001", "DSET", 1);
            // Saving the same tag, tool and task twice must leave one queue entry, as the Single
            // below requires.
            myPm.SavePendingDiagnostic("PEN0001", "DSET", 1);

            // The queue is read for DiagnosticTask.AUTO, so the task 1 saved above is expected to
            // be that value.
            Assert.Single(myPm.GetPendingDiagnosticQueue("DSET", (int)DiagnosticTask.AUTO), p => p.ServiceTag == "PEN0001");
            myPm.DeleteProcessedDiagnostic("PEN0001", "DSET", 1);
            Assert.DoesNotContain(myPm.GetPendingDiagnosticQueue("DSET", (int)DiagnosticTask.AUTO), p => p.ServiceTag == "PEN0001");
        }

        [Fact]
        public void RemoveUnwantedDeviceLeavesNoRowOfTheDevice()
        {
            // The asset gets a credential, a group mapping and a property, so that removal can be
            // checked on each related table.
            Asset asset = ServiceFixture.AddAsset("REM0001", "PowerEdge R720", "Windows", "WINDOWS", "Server", "DSET", "10.0.0.1", new Credential { UserName = "rem", Password = "x" });
            myPm.Update(new GroupAssetMapper { Group = myPm.GetDefaultGroup(), Asset = asset });
            myPm.Update(new DeviceProperties { Name = "INTERVAL", Value = "1", AssetId = asset.Id });

            // The property is fetched by its name INTERVAL and passed in together with the asset
            // and its overview.
            myPm.RemoveUnwantedDeviceFromDB(asset, asset.AssetOverview, myPm.GetAssetProperty(asset, "INTERVAL"));

            Assert.Null(myPm.GetAssetOverviewForServiceTag("REM0001"));
            Assert.Null(myPm.GetAssetForServiceTag("REM0001"));
            // Mappers whose Asset is null are skipped by the predicate instead of being
            // dereferenced.
            Assert.DoesNotContain(myPm.Get<GroupAssetMapper>(), m => m.Asset != null && m.Asset.Id == asset.Id);
            Assert.DoesNotContain(myPm.Get<Credential>(), c => c.UserName == "rem");
            Assert.DoesNotContain(myPm.Get<DeviceProperties>(), p => p.AssetId == asset.Id);
        }

        [Fact]
        public void DatabaseKeepsItsRowsWhenReopened()
        {
            myPm.Update(new AssetOverview { DeviceType = "Server", Model = "PowerEdge R720", ServiceTag = "KEEP001" });

            // The path resolves against the working directory, which the fixture set to its data
            // directory.
            using (PhomeDbContext reopened = new PhomeDbContext(System.IO.Path.GetFullPath("phome.db")))
            {
                Assert.True(reopened.AssetOverviews.Any(o => o.ServiceTag == "KEEP001"));
                // NASAPPLIANCE is a seeded device model, so the file is expected to hold seed data
                // as well as test rows.
                Assert.True(reopened.DeviceModels.Any(m => m.Name == "NASAPPLIANCE"));
            }
        }
    }
}
