using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.Ph.Ome.PhomePluginWCFService
{
    /// <summary>
    /// Reads the stored results of the last connectivity test run.
    /// </summary>
    public class NetworkValidation
    {
        public const string LastRunKey = "NetworkValidationLastRun";
        public const string ResultKeyPrefix = "NetworkValidationResult.";

        /// <summary>Each test of the last run with its result: "Pass" or "Fail", a space and the time.</summary>
        public Dictionary<string, string> GetNetworkValidationTestResults()
        {
            Settings settings = Settings.GetInstance();
            // The stored list is comma-separated test names, empty entries dropped, so an unset
            // list gives no tests. A name listed twice makes ToDictionary throw. A test with no
            // stored result maps to "".
            return (settings.GetValue(LastRunKey) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .ToDictionary(test => test, test => settings.GetValue(ResultKeyPrefix + test) ?? "");
        }

        public bool IsNetworkTestSuccessful()
        {
            Dictionary<string, string> results = GetNetworkValidationTestResults();
            // A run with no tests counts as unsuccessful, and so does a test whose result is "",
            // since it does not start with "Pass".
            return results.Count > 0 && results.Values.All(result => result.StartsWith("Pass"));
        }
    }
}
