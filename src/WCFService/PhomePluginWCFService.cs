using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.Persistence;

namespace Torritix.Services.Ph.Ome.PhomePluginWCFService
{
    /// <summary>
    /// The operations the OME console's UI asks of the service. Each raises the event the jobs
    /// subscribe to. (On Windows a WCF service; here the program reads the requests from standard input.)
    /// </summary>
    public class PhomePluginWCFService
    {
        private static readonly PhomePluginWCFService myInstance = new PhomePluginWCFService();
        private static readonly HttpClient myClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static PhomePluginWCFService Instance
        {
            get { return myInstance; }
        }

        /// <summary>Progress of the case pre-fetch: the devices queried so far.</summary>
        public static int QueriedAssets { get; set; }

        /// <summary>Progress of the case pre-fetch: the devices to query.</summary>
        public static int TotalAssets { get; set; }

        public event EventHandler TriggerGetInventoryJob;
        public event EventHandler TriggerRunDiagnosticsJob;
        public event EventHandler TriggerScheduledDiags;
        public event EventHandler TriggerLogFrequency;
        public event EventHandler TriggerAutoUpdateExe;

        public List<Device> GetAllSupportedDevices()
        {
            return PersistenceManager.GetInstance().Get<AssetOverview>().ConvertAll(o => new Device { ServiceTag = o.ServiceTag, DeviceName = o.IPAddress, Model = o.Model, OSName = o.OSName, OSRevision = "" });
        }

        /// <summary>Runs diagnostics now for one device.</summary>
        public void RunDiagnostics(string serviceTag)
        {
            Raise(TriggerRunDiagnosticsJob, new AssetOverviewEventArgs { deviceServiceTag = serviceTag });
        }

        /// <summary>Switches periodic collection on or off.</summary>
        public void EnableScheduledCollection(bool enable)
        {
            ApplicationSettings.EnableScheduleCollection = enable;
            Raise(TriggerScheduledDiags, EventArgs.Empty);
        }

        /// <summary>Sets one device model's collection schedule (a Quartz cron string; empty stops it).</summary>
        public bool SetCollectionSchedule(string modelType, string cronString)
        {
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            DeviceModel model = persistenceManager.FindDevicModelByName(modelType);
            if (model == null)
            {
                return false;
            }
            if (model.SchedulePolicy == null)
            {
                model.SchedulePolicy = new SchedulePolicy();
            }
            model.SchedulePolicy.CronString = cronString ?? "";
            persistenceManager.Update(model);
            Raise(TriggerLogFrequency, new ModelTypeEventArgs { modelType = model.Name });
            return true;
        }

        /// <summary>Synchronises the device list with OME.</summary>
        public void SynchronizeInventory()
        {
            Raise(TriggerGetInventoryJob, EventArgs.Empty);
        }

        /// <summary>Starts the software auto-update.</summary>
        public void StartAutoUpdate()
        {
            Raise(TriggerAutoUpdateExe, EventArgs.Empty);
        }

        /// <summary>
        /// Requests the URL that the setting named after each test holds and stores pass or fail with the time.
        /// </summary>
        public void ExecuteNetworkValidationTest(List<NetworkValidationType> tests, bool isScheduledRun)
        {
            Settings settings = Settings.GetInstance();
            foreach (NetworkValidationType test in tests)
            {
                bool passed;
                try
                {
                    using (HttpResponseMessage response = myClient.GetAsync(settings.GetValue(test.ToString())).GetAwaiter().GetResult())
                    {
                        passed = response.IsSuccessStatusCode;
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.WARN, test + " failed: " + ex.Message);
                    passed = false;
                }
                settings.SetValue(NetworkValidation.ResultKeyPrefix + test, (passed ? "Pass " : "Fail ") + DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
            }
            settings.SetValue(NetworkValidation.LastRunKey, string.Join(",", tests));
        }

        private void Raise(EventHandler handler, EventArgs e)
        {
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
