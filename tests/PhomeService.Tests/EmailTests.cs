/*
 * Exercises the two mail-sending jobs by comparing the .eml files in the data directory's mail
 * folder before and after a job runs. The network check runs once with every endpoint answering,
 * then once with the OME ping path made unreachable on the fixture's server. The failed-device job
 * runs twice over two freshly stored assets, to show that a group gets a single mail listing only
 * the failing asset.
 */
using System.IO;
using System.Linq;
using Torritix.Services.PHome.Jobs.Jobs;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.Ph.Ome.Persistence;
using Xunit;

namespace PhomeService.Tests
{
    [Collection("Service")]
    public class EmailTests
    {
        private readonly ServiceFixture myFixture;
        private readonly PersistenceManager myPm = PersistenceManager.GetInstance();

        public EmailTests(ServiceFixture fixture)
        {
            myFixture = fixture;
        }

        /// <summary>
        /// Returns an empty array while no mail has been written yet, so the first snapshot does
        /// not throw on a missing folder.
        /// </summary>
        private string[] MailFiles()
        {
            string folder = Path.Combine(myFixture.DataDir, "mail");
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.eml") : new string[0];
        }

        private string[] NewMails(string[] before)
        {
            // Paths in before count as already seen and only files that appeared since are read,
            // so mails left by other tests in the shared collection are ignored.
            return MailFiles().Except(before).Select(File.ReadAllText).ToArray();
        }

        [Fact]
        public void NetworkValidationJobMailsOnlyWhenAServiceIsUnreachable()
        {
            string[] before = MailFiles();
            new NetworkValidationJob().Execute();
            Assert.Empty(NewMails(before));

            // Only the path that CheckOmeeTorritix points at fails (the fixture points the other
            // checks at /case/ping), so the mail should hold one Fail and Pass for the rest.
            myFixture.Server.Unavailable = new[] { "/ome/ping" };
            try
            {
                new NetworkValidationJob().Execute();
            }
            finally
            {
                // Restored in finally so a throwing job cannot leave the shared server refusing
                // requests for later tests.
                myFixture.Server.Unavailable = new string[0];
            }

            string mail = Assert.Single(NewMails(before));
            Assert.Contains("CheckOmeeTorritix: Fail", mail);
            Assert.Contains("CheckTechDirect: Pass", mail);
        }

        [Fact]
        public void FailedDevicesAreMailedToTheirGroupOnce()
        {
            GroupInformation group = new GroupInformation { Name = "Lab", Description = "lab racks", PrimaryContactEmail = "lab-primary@example.com", SecondaryContactEmail = "lab-second@example.com" };
            myPm.Update(group);
            group = myPm.Get<GroupInformation>().Single(g => g.Name == "Lab");
            foreach (string tag in new[] { "MAIL001", "MAIL002" })
            {
                // The last character of the tag becomes the last octet of the address, e.g.
                // MAIL001 gives 10.9.0.1.
                Asset asset = ServiceFixture.AddAsset(tag, "PowerEdge R720", "Windows Server 2019", "WINDOWS", "Server", "DSET", "10.9.0." + tag.Substring(6));
                // Only MAIL001 gets the failed diagnostic status; MAIL002 keeps a status that is
                // expected not to be mailed.
                asset.AssetOverview.DiagnosticStatus = tag == "MAIL001" ? "D1000_2" : "CredentialsConfigured";
                myPm.Update(asset.AssetOverview);
                myPm.Update(new GroupAssetMapper { Group = group, Asset = asset });
            }
            string[] before = MailFiles();

            new EmailNotificationForFailedDevices().Execute();
            // The second run must add no mail for the group, or the single-mail assertion below
            // fails.
            new EmailNotificationForFailedDevices().Execute();

            // The predicate counts only mails naming the group's primary contact, so mails sent to
            // other groups do not disturb the count.
            string mail = Assert.Single(NewMails(before), m => m.Contains("lab-primary@example.com"));
            Assert.Contains("lab-second@example.com", mail);
            Assert.Contains("MAIL001, PowerEdge R720, 10.9.0.1, UnknownError", mail);
            Assert.DoesNotContain("MAIL002", mail);
            // After the mail, the failing asset's NotificationStatus is expected to be set.
            Assert.True(myPm.GetAssetForServiceTag("MAIL001").NotificationStatus);
        }
    }
}
