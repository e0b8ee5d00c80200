/*
 * Tests device validation end to end. New DSET and LASSO assets are added through the shared
 * fixture and passed to the validation singleton, and the test then polls each asset's diagnostic
 * status until it shows the expected result. A failed-login test runs the DSET job directly and
 * checks that the per-user failure count stops further attempts. A theory checks which status
 * codes may be overwritten.
 */
using System.Collections.Generic;
using PhoneHomeCapability;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Jobs.Jobs;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.Ph.Ome.Persistence;
using Xunit;

namespace PhomeService.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so these tests cannot race each other
    /// on the shared persistence state.
    /// </summary>
    [Collection("Service")]
    public class ValidationTests
    {
        private readonly PersistenceManager myPm = PersistenceManager.GetInstance();

        public ValidationTests()
        {
            // xUnit builds a fresh instance for each test method, so the monitor is initialized
            // before every test.
            DeviceValidationMonitor.Initialize();
        }

        /// <summary>
        /// Reads the diagnostic status from the persisted asset overview, so each call returns
        /// whatever was last written.
        /// </summary>
        private string Status(string serviceTag)
        {
            return myPm.GetAssetOverviewForServiceTag(serviceTag).DiagnosticStatus;
        }

        [Fact]
        public void NewDsetDevicesAreValidatedThroughTheMonitor()
        {
            Asset configured = ServiceFixture.AddAsset("VAL0001", "PowerEdge R720", "Windows Server 2019", "WINDOWS", "Server", "DSET", "10.7.0.1",
                new Credential { UserName = "valadmin", Password = ServiceFixture.Encrypt("secret") });
            Asset bare = ServiceFixture.AddAsset("VAL0002", "PowerEdge R720", "Windows Server 2019", "WINDOWS", "Server", "DSET", "10.7.0.2");

            DeviceValidation.Instance.ValidateNewAddedDevices(new List<Asset> { configured, bare });

            // The status is polled rather than read once, because the result is written later
            // through the monitor and not by the call above.
            Assert.True(ServiceFixture.WaitFor(() => Status("VAL0001") == "CredentialsConfigured"));
            Assert.True(ServiceFixture.WaitFor(() => Status("VAL0002") == "CredentialNotConfigured"));
        }

        [Fact]
        public void NewLassoDevicesAreValidatedThroughTheLassoPool()
        {
            Asset configured = ServiceFixture.AddAsset("VAL0003", "Dell Networking S4810", "", "DELLNETWORKING", "Switch", "LASSO", "10.7.0.3",
                new Credential { UserName = "swadmin", Password = ServiceFixture.Encrypt("secret") });
            Asset bare = ServiceFixture.AddAsset("VAL0004", "Dell Networking S4810", "", "DELLNETWORKING", "Switch", "LASSO", "10.7.0.4");

            DeviceValidation.Instance.ValidateNewAddedDevices(new List<Asset> { configured, bare });

            Assert.True(ServiceFixture.WaitFor(() => Status("VAL0003") == "Success"));
            Assert.True(ServiceFixture.WaitFor(() => Status("VAL0004") == "MissingCredential"));
        }

        [Fact]
        public void FailedLoginsAreCountedAndValidationStopsAfterTwo()
        {
            // The empty password makes every login for user lockme fail.
            ServiceFixture.AddAsset("VAL0005", "PowerEdge R720", "Windows Server 2019", "WINDOWS", "Server", "DSET", "10.7.0.5",
                new Credential { UserName = "lockme", Password = "" });
            DeviceValidationProperty property = new DeviceValidationProperty { ServiceTag = "VAL0005", DeviceHostName = "10.7.0.5", ToolType = "DSET", DeviceType = "WINDOWS", RequestInitiatedFrom = RequestInitiator.NewDevice };

            new DsetDeviceValidationJob { DeviceProperty = property }.Execute();
            // A single failed run leaves the status D1000_2 and counts one failure.
            Assert.Equal("D1000_2", Status("VAL0005"));
            new DsetDeviceValidationJob { DeviceProperty = property }.Execute();
            Assert.Equal(2, myPm.GetCredentialFailedCount("lockme").Failurecount);

            AssetOverview overview = myPm.GetAssetOverviewForServiceTag("VAL0005");
            // Clearing the status means the status check cannot be what blocks the third run.
            overview.DiagnosticStatus = "";
            myPm.Update(overview);
            new DsetDeviceValidationJob { DeviceProperty = property }.Execute();

            // The status stays empty and the count stays at 2, so the third run was refused
            // because of the two earlier failures.
            Assert.Equal("", Status("VAL0005"));
            Assert.Equal(2, myPm.GetCredentialFailedCount("lockme").Failurecount);
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("PENDING", true)]
        [InlineData("CredentialNotConfigured", true)]
        [InlineData("D1000_2", true)]
        [InlineData("L2000_5", true)]
        [InlineData("DIAGNOSTIC_RUN_IN_PROGRESS", false)]
        [InlineData("RUNNING", false)]
        [InlineData("COMPLETE", false)]
        [InlineData("D1000_0", false)]
        [InlineData("SA_25", false)]
        public void StatusOverrideOnlyReplacesValidationResults(string status, bool expected)
        {
            // Empty, pending, not-configured and failed-validation codes can be replaced, while
            // in-progress, running and complete states cannot. For example, D1000_2 can be
            // replaced but D1000_0 cannot.
            Assert.Equal(expected, DeviceValidation.CheckStatusCodeToOverride(status));
        }
    }
}
