/*
 * Fills an empty database with its starting rows and writes them in one SaveChanges call. It adds
 * sixteen device models, each linked to one of four shared categories and given its own schedule
 * policy. It also adds one default group and a table that marks each diagnostic status text as
 * "Success" or "Error". Seed adds rows without first checking what the database already holds.
 */
using System.Linq;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.Ph.Ome.Persistence
{
    /// <summary>
    /// The rows a new database starts with: the device models periodic collection knows, the
    /// credential profiles, the default group and the diagnostic status texts.
    /// </summary>
    public static class PhomeSeedData
    {
        /// <summary>The weekly periodic collection every device model starts with: Sundays at 01:00.</summary>
        public const string DefaultCollectionCron = "0 0 1 ? * SUN";

        /// <summary>
        /// Each row holds a model name, a category name and a cron string. The first ten rows get
        /// the weekly default and the last six get an empty cron string. A new category needs only
        /// a new name in the second column, because Seed builds the categories from these names.
        /// </summary>
        private static readonly string[][] DeviceModels =
        {
            new[] { "WINDOWS", "Server", DefaultCollectionCron },
            new[] { "LINUX", "Server", DefaultCollectionCron },
            new[] { "VM", "Server", DefaultCollectionCron },
            new[] { "IDRAC7", "Server", DefaultCollectionCron },
            new[] { "CMC", "Chassis", DefaultCollectionCron },
            new[] { "EQUALLOGIC", "Storage", DefaultCollectionCron },
            new[] { "MDSERIES", "Storage", DefaultCollectionCron },
            new[] { "DELLNETWORKING", "Switch", DefaultCollectionCron },
            new[] { "COMPELLENT", "Storage", DefaultCollectionCron },
            new[] { "NASAPPLIANCE", "Storage", DefaultCollectionCron },
            new[] { "ESX", "Server", "" },
            new[] { "Chassis", "Chassis", "" },
            new[] { "EQL", "Storage", "" },
            new[] { "NAS", "Storage", "" },
            new[] { "Scv2000", "Storage", "" },
            new[] { "Switch", "Switch", "" }
        };

        /// <summary>
        /// Seeded with ErrorStatus "Success". Each ProgressDetail name appears in exactly one of
        /// these two arrays. The extra texts, such as "D1000_0" and "SA_0", cover codes that are
        /// not enum members.
        /// </summary>
        private static readonly string[] SuccessStatuses =
        {
            "", "D1000_0", "L2000_0", "SA_0", "Troubleshooting_Uploaded", "COMPLETE", "CredentialsConfigured", "Success",
            "successfulCollection", "startedCollection", "RUNNING", "IN_PROGRESS", "DIAGNOSTIC_RUN_IN_PROGRESS",
            "PENDING", "RETRY_IN_PROGRESS", "isApplicable", "N_A", "DIAGNOSTIC_NOT_COLLECTED_UPDATEINPROCESS"
        };

        /// <summary>
        /// Seeded with ErrorStatus "Error". No text appears in both arrays, so each status maps to
        /// a single row.
        /// </summary>
        private static readonly string[] ErrorStatuses =
        {
            "UnknownError", "CredentialNotConfigured", "MissingCredential", "InternalProcessInvalidExitCode", "FAILURE",
            "FAILURE_PERIODIC_COLLECTION", "failedCollection", "COMPLETED_WITH_ERRORS", "NoDiagForDevice", "NOT_SUPPORTED",
            "Diag_Not_Supported", "DIAGNOSTIC_NOT_COLLECTED_TOOL_NOT_INSTALLED", "D1000_3", "D2000_3", "D4000_3"
        };

        public static void Seed(PhomeDbContext context)
        {
            // Distinct is required because ToDictionary throws on duplicate keys, and category
            // names repeat ("Server" appears five times). The result is four DeviceCategory
            // objects, one per name, shared by every model of that category.
            var categories = DeviceModels.Select(m => m[1]).Distinct().ToDictionary(n => n, n => new DeviceCategory { Name = n });
            // Each model gets its own SchedulePolicy. For example, WINDOWS maps to
            // categories["Server"] with the weekly cron, and ESX maps to that same category object
            // with an empty cron string.
            context.DeviceModels.AddRange(DeviceModels.Select(m => new DeviceModel { Name = m[0], DeviceType = categories[m[1]], SchedulePolicy = new SchedulePolicy { CronString = m[2] } }));
            // This is the only group the seed creates, and it is flagged IsDefault.
            context.Groups.Add(new GroupInformation { Name = "Default", Description = "Devices not in another group", IsDefault = true });
            context.CollectionToolErrorCodes.AddRange(SuccessStatuses.Select(s => new CollectionToolErrorCode { Status = s, ErrorStatus = "Success" }));
            context.CollectionToolErrorCodes.AddRange(ErrorStatuses.Select(s => new CollectionToolErrorCode { Status = s, ErrorStatus = "Error" }));
            // Nothing added above reaches the database until this single save runs.
            context.SaveChanges();
        }
    }
}
