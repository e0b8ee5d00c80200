/*
 * Runs the service as a console process with a fixed startup order. The data directory becomes the
 * working directory before any singleton starts. Then the output folders are created, the
 * recurring jobs and a one-off inventory run are scheduled, and saved diagnostics are requeued. A
 * background thread passes each standard-input line to the WCF service singleton and prints the
 * answer, while the main thread waits on a reset event. When the event is set, Main saves pending
 * diagnostics and shuts the scheduler down.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Jobs.Jobs;
using Torritix.Services.PHome.Jobs.PhomePluginWindowsService;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Scheduler;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.PhomePluginWindowsService.Jobs;
using WCFService = Torritix.Services.Ph.Ome.PhomePluginWCFService.PhomePluginWCFService;

namespace Torritix.Services.PHome.Service
{
    /// <summary>
    /// The start of the PHome service: PhomeService [dataDir]. Opens the settings, the log and the
    /// database in the data directory, schedules the jobs, resumes the pending diagnostics, then
    /// reads the console's requests from standard input until Ctrl+C or SIGTERM.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returned as the help text for an unknown request or a missing or invalid argument.
        /// </summary>
        public const string Requests = "Requests: run-diagnostics <serviceTag> | scheduled-collection on|off | collection-schedule <model> [<cron>] | sync-inventory | auto-update | devices";

        /// <summary>
        /// Starts unsignalled and is set by Ctrl+C or SIGTERM, which releases Main to run its stop
        /// steps.
        /// </summary>
        private static readonly ManualResetEvent myStop = new ManualResetEvent(false);

        public static int Main(string[] args)
        {
            // The directory is made absolute and current before any singleton is created, so
            // relative paths used afterwards resolve inside it. Without an argument, the current
            // directory is kept.
            string dataDir = Path.GetFullPath(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
            Directory.CreateDirectory(dataDir);
            Directory.SetCurrentDirectory(dataDir);

            Settings settings = Settings.GetInstance();
            Logger logger = Logger.GetInstance();
            logger.LogEvent(typeof(Program).Name, LogLevel.INFO, "PHome service starting in " + dataDir);
            // Called only to create the persistence singleton here, before the jobs below are
            // built.
            PersistenceManager.GetInstance();
            // When the ElmahLogFolder setting is missing, Path.Combine with an empty string yields
            // LogDir itself, so that entry only repeats the first one.
            foreach (string folder in new[] { settings.LogDir, Path.Combine(settings.LogDir, ConfigurationManager.AppSettings["ElmahLogFolder"] ?? ""),
                settings.ReportsDir, settings.ReportsDir + "Dset", Path.Combine(settings.ReportsDir, "Lasso", "results"), settings.ReportsDir + "PhoneHome" })
            {
                // CreateDirectory does nothing for a folder that already exists, so restarts do
                // not fail here.
                Directory.CreateDirectory(folder);
            }

            DeviceValidationMonitor.Initialize();
            // The inventory job is queued below with a start-now trigger, so it runs once as soon
            // as the scheduler runs.
            GetInventoryJob inventoryJob = new GetInventoryJob();
            // The object is not kept; only its construction matters here.
            new DSAUpdateJob();
            new JobScheduler().ScheduleTasks();
            ScheduleManager.GetInstance().ScheduleTask(inventoryJob);
            // Resumed only after the jobs are scheduled.
            ResumePendingDiagnostics();

            // Setting e.Cancel stops the runtime from ending the process at once, so the stop
            // steps after WaitOne still run.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; myStop.Set(); };
            // SIGTERM is handled the same way. Disposing the registration after the wait removes
            // the handler before shutdown begins.
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; myStop.Set(); }))
            {
                // A background thread, so a ReadLine still blocked at exit does not keep the
                // process alive.
                new Thread(ReadRequests) { IsBackground = true }.Start();
                myStop.WaitOne();
            }

            logger.LogEvent(typeof(Program).Name, LogLevel.INFO, "PHome service stopping");
            DiagnosticThreadPoolManager.Instance.SavePendingDiagnosticsList();
            ScheduleManager.GetInstance().Shutdown();
            logger.LogEvent(typeof(Program).Name, LogLevel.INFO, "PHome service stopped");
            // Environment.Exit ends the process even if foreground threads remain, so the return
            // after it is not reached.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>Queues the diagnostics left pending in the database.</summary>
        private static void ResumePendingDiagnostics()
        {
            PendingDiagnosticQueue queue = PendingDiagnosticQueue.GetInstance();
            // Both DSET and Lasso auto sets go to AUTO_QUEUE, and both periodic sets go to
            // PERIODIC_COLLECTION_QUEUE. The tool comes from each entry itself.
            var lists = new List<KeyValuePair<List<PendingDiagnostics>, string>>
            {
                new KeyValuePair<List<PendingDiagnostics>, string>(queue.DSETAutoDiagnosticSet, "AUTO_QUEUE"),
                new KeyValuePair<List<PendingDiagnostics>, string>(queue.LassoAutoDiagnosticSet, "AUTO_QUEUE"),
                new KeyValuePair<List<PendingDiagnostics>, string>(queue.DSETPeriodicCollectionSet, "PERIODIC_COLLECTION_QUEUE"),
                new KeyValuePair<List<PendingDiagnostics>, string>(queue.LassoPeriodicCollectionSet, "PERIODIC_COLLECTION_QUEUE")
            };
            foreach (var list in lists)
            {
                // A null set is treated as empty.
                foreach (PendingDiagnostics pending in list.Key ?? new List<PendingDiagnostics>())
                {
                    DiagnosticThreadPoolManager.Instance.ExecutePendingDiagnostic(pending.ServiceTag, pending.DiagnosticTool, list.Value);
                }
            }
        }

        private static string PeriodicCollectionJobs()
        {
            // Matches by substring, because scheduled job names are GetName() plus a unique suffix
            // unless a name is given.
            return string.Join(", ", ScheduleManager.GetInstance().GetJobNames().FindAll(n => n.Contains("PeriodicCollectionJob")));
        }

        private static void ReadRequests()
        {
            string line;
            // ReadLine returns null when standard input closes. That ends this thread, but the
            // service keeps running until it is signalled.
            while ((line = Console.ReadLine()) != null)
            {
                // Blank lines get no answer.
                if (line.Trim().Length > 0)
                {
                    Console.WriteLine(HandleRequest(line));
                }
            }
        }

        /// <summary>
        /// Calls the console operation a request line names; answers with what it did, or, as the
        /// console's WCF fault did, with the message of the operation's exception.
        /// </summary>
        public static string HandleRequest(string line)
        {
            try
            {
                return CallOperation(line);
            }
            catch (Exception e)
            {
                Logger.GetInstance().LogEvent(typeof(Program).Name, LogLevel.ERROR, "Request '" + line.Trim() + "' failed: " + e);
                return "Request failed: " + e.Message;
            }
        }

        private static string CallOperation(string line)
        {
            // Splits on whitespace into at most three words, so a cron expression keeps its
            // spaces. For example, "collection-schedule WINDOWS 0 0 1 ? * SUN" gives words[1] =
            // "WINDOWS" and words[2] = "0 0 1 ? * SUN". An empty line leaves no words[0], and
            // HandleRequest reports the resulting exception.
            string[] words = line.Trim().Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
            WCFService service = WCFService.Instance;
            // Commands are case-sensitive. Any break falls through to the help text.
            switch (words[0])
            {
                case "run-diagnostics":
                    if (words.Length < 2) break;
                    service.RunDiagnostics(words[1]);
                    return "Diagnostics requested for " + words[1];
                case "scheduled-collection":
                    if (words.Length < 2 || (words[1] != "on" && words[1] != "off")) break;
                    service.EnableScheduledCollection(words[1] == "on");
                    return "Scheduled collection " + words[1] + "; jobs: " + PeriodicCollectionJobs();
                case "collection-schedule":
                    // Without a third word, the model's schedule is set to an empty string.
                    if (words.Length < 2) break;
                    return service.SetCollectionSchedule(words[1], words.Length > 2 ? words[2] : "")
                        ? "Schedule of " + words[1] + " set; jobs: " + PeriodicCollectionJobs()
                        : "Unknown device model " + words[1];
                case "sync-inventory":
                    service.SynchronizeInventory();
                    return "Inventory synchronised: " + service.GetAllSupportedDevices().Count + " devices";
                case "auto-update":
                    service.StartAutoUpdate();
                    return "Auto-update requested";
                case "devices":
                    // Returns one line per device, with tag, name, model and OS joined by spaces.
                    // With no devices the answer is empty.
                    return string.Join(Environment.NewLine, service.GetAllSupportedDevices().ConvertAll(d => string.Join(" ", d.ServiceTag, d.DeviceName, d.Model, d.OSName)));
            }
            return Requests;
        }
    }
}
