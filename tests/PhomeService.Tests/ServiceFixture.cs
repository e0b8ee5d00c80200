/*
 * A single xUnit collection fixture shared by every class marked [Collection("Service")], created
 * before the first and disposed after the last. It makes the process's working directory a fresh
 * temp folder and copies the tool executables into it. It writes the JSON data file that
 * StandInServer reads, starts that server on a free loopback port, and points the Settings
 * singleton's URLs and tool versions at it. Tests then change the server's answers through
 * WriteData and Server.Unavailable.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using PhomeStandIns;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.Persistence;
using Xunit;

namespace PhomeService.Tests
{
    /// <summary>
    /// Lays out a fresh data directory under the temp folder (the working directory of the
    /// service's singletons), puts the tool stand-ins where the settings look for them, starts
    /// the OME and case server stand-ins on a free loopback port and points the settings at them.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public string DataDir { get; }
        public string DataFile { get; }
        public StandInServer Server { get; }

        public ServiceFixture()
        {
            // A GUID in the name keeps concurrent or earlier runs from sharing a folder.
            DataDir = Path.Combine(Path.GetTempPath(), "phome-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            // Set before Settings and PersistenceManager are first used, because they resolve
            // their files against the working directory.
            Directory.SetCurrentDirectory(DataDir);

            string tools = Path.Combine(RepositoryRoot(), "stubs", "tools");
            Directory.CreateDirectory(Path.Combine(DataDir, "tools"));
            foreach (string tool in Directory.GetFiles(tools))
            {
                CopyExecutable(tool, Path.Combine(DataDir, "tools", Path.GetFileName(tool)));
            }
            // On Unix the second part is not rooted, so Path.Combine appends it and the file gets
            // that whole backslashed text as its name inside DataDir; UploadsTests builds the same
            // path to move the client away.
            CopyExecutable(Path.Combine(tools, "rundll32.exe"), Path.Combine(DataDir, @"C:\Windows\System32\rundll32.exe"));

            DataFile = Path.Combine(DataDir, "standins.json");
            // Starts the server with an empty JSON object as its data.
            WriteData(new { });
            // Binding port 0 lets the system pick an unused port, which is released again before
            // the server takes it.
            int port = FreePort();
            Server = new StandInServer(port, DataFile);
            Server.Start();

            Settings settings = Settings.GetInstance();
            string url = "http://127.0.0.1:" + port;
            settings.SetValue("OMEUrl", url + "/ome");
            settings.SetValue("CaseServerUrl", url + "/case");
            // All connectivity checks except CheckOmeeTorritix point at /case/ping, so making
            // /ome/ping unavailable fails only that one.
            foreach (string test in new[] { "CheckConnectivityToACM", "CheckConnectivityToFileUploadServer", "CheckOlaHyperLink", "CheckSupportAssistOmeeTorritix", "CheckTechDirect" })
            {
                settings.SetValue(test, url + "/case/ping");
            }
            settings.SetValue("CheckOmeeTorritix", url + "/ome/ping");
            settings.SetValue("DSETVersion", "4.0");
            settings.SetValue("LassoVersion", "4.0");
            foreach (string folder in new[] { "PhoneHome", "Dset", "Lasso/results" })
            {
                // ReportsDir ends with a separator (SettingsTests checks the trailing slash), so
                // plain concatenation yields reports/PhoneHome and the others.
                Directory.CreateDirectory(settings.ReportsDir + folder);
            }
        }

        private static void CopyExecutable(string from, string to)
        {
            File.Copy(from, to, true);
            // The copy gets owner read, write and execute so it can be started as a process.
            File.SetUnixFileMode(to, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        private static string RepositoryRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries, one parent at a time, until a folder containing
            // stubs/tools is found.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "tools")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Writes the stand-ins' data file (OME devices, alerts, inventories; warranties, serial numbers).</summary>
        public void WriteData(object data)
        {
            // Replaces the whole file, so the server's next read sees only this object.
            File.WriteAllText(DataFile, JsonSerializer.Serialize(data));
        }

        public static string Encrypt(string password)
        {
            // Uses the key selected by Settings.DATA01, the same as SettingsTests uses for its
            // round trip.
            return PHomeEncryption.getInstance(Settings.DATA01).GetEncryptedString(password);
        }

        /// <summary>Stores a device as OME and the validation would have left it.</summary>
        public static Asset AddAsset(string serviceTag, string model, string os, string deviceModel, string deviceType, string tool, string ip, Credential credential = null)
        {
            Asset asset = new Asset
            {
                AssetOverview = new AssetOverview { ServiceTag = serviceTag, Model = model, OSName = os, DeviceType = deviceType, DiagsToolType = tool, IPAddress = ip, DiagnosticStatus = "" },
                DeviceModel = PersistenceManager.GetInstance().FindDevicModelByName(deviceModel),
                Credentials = credential
            };
            PersistenceManager.GetInstance().Update(asset);
            // Read back by service tag so the caller gets the stored asset with its ids.
            return PersistenceManager.GetInstance().GetAssetForServiceTag(serviceTag);
        }

        /// <summary>Waits up to <paramref name="seconds"/> for the condition.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Polls every 200 ms; with seconds = 10 that is about fifty checks before false is
            // returned.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        public void Dispose()
        {
            Server.Dispose();
            // Leaves DataDir as the working directory before deleting it.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            try
            {
                Directory.Delete(DataDir, true);
            }
            catch (IOException)
            {
                // a background job may still write its log; the temp folder is cleaned by the system
            }
        }
    }

    /// <summary>
    /// Binds the name "Service" to ServiceFixture; xUnit runs the classes of one collection one
    /// after another, never in parallel.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
