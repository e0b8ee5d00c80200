/*
 * Drives two jobs against data written into the fixture's JSON file. GetInventoryJob runs first on
 * a device list that mixes supported, unsupported and switch-stack devices, then on a shorter
 * list. This shows which assets it stores with which DeviceModel, and that assets missing from the
 * next list are removed. CollectAssetInventoryJob is expected to write each inventory as its own
 * XML entry in a dated zip under the reports folder and to leave no unzipped folder behind.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.PhomePluginWindowsService.Jobs;
using Xunit;

namespace PhomeService.Tests
{
    [Collection("Service")]
    public class OmeJobsTests
    {
        private readonly ServiceFixture myFixture;

        public OmeJobsTests(ServiceFixture fixture)
        {
            myFixture = fixture;
        }

        /// <summary>
        /// Builds an anonymous object that serializes to one device with the address
        /// 10.1.0.&lt;id&gt;, the same number in deviceTypeId and deviceType, and a single agent
        /// id.
        /// </summary>
        internal static object Device(string id, string tag, string model, string os, int type, int agent)
        {
            return new { deviceId = id, name = "10.1.0." + id, serviceTag = tag, model, os, deviceTypeId = type, deviceType = type, isIDrac = false, agents = new[] { agent } };
        }

        private static string ModelOf(string serviceTag)
        {
            Asset asset = PersistenceManager.GetInstance().GetAssetForServiceTag(serviceTag);
            // Yields null when no asset has the tag, so the asserts can tell a device that was not
            // stored from one with a wrong model.
            return asset == null ? null : asset.DeviceModel.Name;
        }

        [Fact]
        public void GetInventoryJobAddsOmeDevicesAndRemovesVanishedOnes()
        {
            object server = Device("11", "INV0011", "PowerEdge R730", "Windows Server 2016", 1, 1);
            object array = Device("12", "INV0012", "EqualLogic PS6210", "", 5, 3);
            // An unsupported model, whose asset is expected not to be stored.
            object toaster = Device("13", "INV0013", "Toaster 3000", "", 1, 1);
            // Switches report "N/A" as their service tag; the tag comes instead from
            // serialNumbers, which maps each unit's serial to a tag, e.g. SNINV14 to INV0014.
            object sw = new { deviceId = "14", name = "10.1.0.14", serviceTag = "N/A", model = "Dell Networking S4048", os = "", deviceTypeId = 8, deviceType = 8, isIDrac = false, agents = new[] { 35 },
                switchSerialNumbers = new[] { new { switchRole = "8", switchIndex = 1, switchSerialNumber = "SNINV14" } } };
            // a stack with neither a master unit (role 8) nor a unit 1, and a unit without a role
            object stack = new { deviceId = "15", name = "10.1.0.15", serviceTag = "N/A", model = "Dell Networking S6000", os = "", deviceTypeId = 8, deviceType = 8, isIDrac = false, agents = new[] { 35 },
                switchSerialNumbers = new[] { new { switchRole = "32", switchIndex = 2, switchSerialNumber = "SNINV15" } } };
            // A unit with a null role but index 1 is still expected to be stored, under INV0016.
            object noRole = new { deviceId = "16", name = "10.1.0.16", serviceTag = "N/A", model = "Dell Networking S4048", os = "", deviceTypeId = 8, deviceType = 8, isIDrac = false, agents = new[] { 35 },
                switchSerialNumbers = new[] { new { switchRole = (string)null, switchIndex = 1, switchSerialNumber = "SNINV16" } } };
            // Written before Execute, because the job reads its devices from the fixture's server
            // at OMEUrl, and that server serves this file.
            myFixture.WriteData(new { devices = new[] { server, array, toaster, sw, stack, noRole }, serialNumbers = new { SNINV14 = "INV0014", SNINV15 = "INV0015", SNINV16 = "INV0016" } });

            new GetInventoryJob().Execute();

            Assert.Equal("WINDOWS", ModelOf("INV0011"));
            Assert.Equal("EQUALLOGIC", ModelOf("INV0012"));
            Assert.Null(ModelOf("INV0013"));
            Assert.Equal("DELLNETWORKING", ModelOf("INV0014"));
            Assert.Equal("INV0014", PersistenceManager.GetInstance().GetSerialNumberServicetagMapper("SNINV14").ServiceTag);
            Assert.Equal("DELLNETWORKING", ModelOf("INV0016"));
            // The stack with only a role-32 unit at index 2 is expected to yield no asset.
            Assert.Null(ModelOf("INV0015"));
            Assert.Equal("LASSO", PersistenceManager.GetInstance().GetAssetOverviewForServiceTag("INV0012").DiagsToolType);

            // The second run lists only the server and the first switch, so the array has vanished
            // from OME.
            myFixture.WriteData(new { devices = new[] { server, sw }, serialNumbers = new { SNINV14 = "INV0014" } });
            new GetInventoryJob().Execute();

            // The vanished array's overview is removed, while the server that is still listed
            // keeps its model.
            Assert.Null(PersistenceManager.GetInstance().GetAssetOverviewForServiceTag("INV0012"));
            Assert.Equal("WINDOWS", ModelOf("INV0011"));
        }

        [Fact]
        public void CollectAssetInventoryJobZipsOneFilePerInventory()
        {
            ServiceFixture.AddAsset("COL0001", "PowerEdge R720", "Windows", "WINDOWS", "Server", "DSET", "10.0.0.9");
            myFixture.WriteData(new { inventories = new { Devices = "<Devices count=\"1\"/>", Hardware = "<Hardware/>", Software = "<Software/>", Firmware = "<Firmware/>", Warranty = "<Warranty/>" } });
            // Name is OME_, the installation ID, an underscore and today's date as MMddyyyy in the
            // en-US culture.
            string name = "OME_" + Settings.GetInstance().ID + "_" + DateTime.Now.ToString("MMddyyyy", CultureInfo.GetCultureInfo("en-US"));
            string zip = Path.Combine(Settings.GetInstance().ReportsDir, "PhoneHome", name + ".zip");
            // Deleting first ensures that the zip opened below was written by this run.
            File.Delete(zip);

            new CollectAssetInventoryJob().Execute();

            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                // Names are sorted before comparing, so the order the job adds entries in does not
                // matter; each key of inventories becomes <key>.xml.
                Assert.Equal(new[] { "Devices.xml", "Firmware.xml", "Hardware.xml", "Software.xml", "Warranty.xml" }, archive.Entries.Select(e => e.Name).OrderBy(n => n));
                Assert.Equal("<Devices count=\"1\"/>", new StreamReader(archive.GetEntry("Devices.xml").Open()).ReadToEnd());
            }
            // No folder named like the zip may remain under PhoneHome after the job.
            Assert.False(Directory.Exists(Path.Combine(Settings.GetInstance().ReportsDir, "PhoneHome", name)));
            File.Delete(zip);
        }
    }
}
