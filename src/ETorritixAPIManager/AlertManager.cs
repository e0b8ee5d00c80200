/*
 * Talks to the case server with blocking JSON POSTs. Most calls go through one helper that logs
 * and swallows failures and returns false, while the case query throws on an error status. A
 * static decision on event storms compares recent alert history plus the new batch with the
 * configured threshold and picks which alerts to send; it reads the maintenance flag from the
 * settings without changing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.ConnectorManager;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.WebCaseGenerationETorritix;

namespace Torritix.Services.PHome.ETorritixAPIManager
{
    /// <summary>
    /// HTTP/JSON client of the vendor's case server at the CaseServerUrl setting: sends alerts,
    /// asks for cases, notes diagnostic progress on a case, uploads the device list, maps switch
    /// serial numbers to service tags and registers for the cloud UI. Also decides the event-storm mode.
    /// </summary>
    public class AlertManager
    {
        /// <summary>The case server's answer for one service tag of a case query.</summary>
        public class RawCaseData
        {
            public CaseStatusType CaseStatus { get; set; }
            public CaseInfoType CaseInfo { get; set; }
        }

        private static readonly Lazy<AlertManager> myInstance = new Lazy<AlertManager>(() => new AlertManager());
        private static readonly HttpClient myClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Enums travel as their names in both directions, and property names match regardless of
        /// case.
        /// </summary>
        private static readonly JsonSerializerOptions myJsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };

        public static AlertManager Instance
        {
            get { return myInstance.Value; }
        }

        /// <summary>Kept in the settings, so that a restart keeps the mode.</summary>
        public static bool InEventStormMaintenanceMode
        {
            get { return Settings.GetInstance().InEventStormMaintenanceMode; }
            set { Settings.GetInstance().InEventStormMaintenanceMode = value; }
        }

        public static bool InMaintenanceMode
        {
            // Reports exactly the event-storm flag.
            get { return InEventStormMaintenanceMode; }
        }

        /// <summary>
        /// Counts the stored alert history within EventStormTimeSpanMinutes plus the new alerts
        /// against EventStormEventCount and decides what to send.
        /// </summary>
        public static MaintenanceModeAction DetermineMaintenanceModeAction(List<PhoneHomeAlertsResult> alerts, ref List<PhoneHomeAlertsResult> sendAlerts)
        {
            Settings settings = Settings.GetInstance();
            DateTime cutOff = DateTime.Now.AddMinutes(-settings.EventStormTimeSpanMinutes);
            // History entries fired at or after the cut-off count together with the whole new
            // batch: 45 recent history entries and 10 new alerts give 55.
            int count = PersistenceManager.GetInstance().Get<AlertHistory>().Count(h => h.FireTime >= cutOff) + alerts.Count;
            // Reaching the threshold counts as a storm: with EventStormEventCount 55, a count of
            // 55 is a storm and 54 is not.
            bool storm = count >= settings.EventStormEventCount;
            if (!InEventStormMaintenanceMode)
            {
                if (!storm)
                {
                    // sendAlerts is left as the caller passed it.
                    return MaintenanceModeAction.UPDATE_HISTORY;
                }
                // A storm begins, so only the first alert of each service tag goes out, in
                // first-seen order; alerts with a null tag share one group.
                sendAlerts = alerts.GroupBy(a => a.ServiceTag).Select(g => g.First()).ToList();
                return MaintenanceModeAction.RECEIVE_START;
            }
            if (storm)
            {
                // The storm continues, so nothing is sent.
                sendAlerts = new List<PhoneHomeAlertsResult>();
                return MaintenanceModeAction.RECEIVE_REINFORCE;
            }
            // The storm has ended and the whole batch is sent, as the same list object.
            sendAlerts = alerts;
            return MaintenanceModeAction.RECEIVE_END;
        }

        private static string Url(string path)
        {
            // A trailing slash on the setting is dropped so that paths starting with a slash join
            // cleanly.
            return (Settings.GetInstance().CaseServerUrl ?? "").TrimEnd('/') + path;
        }

        private static bool TryPost<TResult>(string path, object body, out TResult result)
        {
            // Callers get the default value whenever false is returned.
            result = default(TResult);
            try
            {
                using (HttpResponseMessage response = myClient.PostAsJsonAsync(Url(path), body, myJsonOptions).GetAwaiter().GetResult())
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.GetInstance().LogEvent(typeof(AlertManager).Name, LogLevel.ERROR, string.Format("Case server answered {0} to {1}", (int)response.StatusCode, path));
                        return false;
                    }
                    // Deserialization errors are also caught by the handler below, so a bad body
                    // gives false as well.
                    result = response.Content.ReadFromJsonAsync<TResult>(myJsonOptions).GetAwaiter().GetResult();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.GetInstance().LogEvent(typeof(AlertManager).Name, LogLevel.ERROR, "Case server request " + path + " failed: " + ex.Message);
                return false;
            }
        }

        public bool ProcessAlerts(List<AlertDataType> alerts, ref List<CaseResponseDataType> cases)
        {
            List<CaseResponseDataType> answer;
            // On failure the caller's list is left untouched.
            if (!TryPost("/alerts", alerts, out answer))
            {
                return false;
            }
            cases = answer;
            return true;
        }

        /// <summary>Adds a diagnostic note to the case; a device without a case id has no case to note on.</summary>
        public void UpdateCaseWithDiagnosticInfo(string serviceTag, string caseId, string action, string status, string message, List<PropertyType> properties)
        {
            if (string.IsNullOrEmpty(caseId))
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.INFO, string.Format("{0} {1} for {2}: no case to note on", action, status, serviceTag));
                return;
            }
            object ignored;
            // The answer is discarded; a failed note is only logged by the helper.
            TryPost("/cases/" + Uri.EscapeDataString(caseId ?? "") + "/notes", new { ServiceTag = serviceTag, Action = action, Status = status, Message = message, Properties = properties }, out ignored);
        }

        /// <summary>Asks for the cases of the service tags; throws <see cref="CaseServiceException"/> when the server answers an error.</summary>
        public bool GetCases(List<string> serviceTags, ref List<RawCaseData> rawCases)
        {
            HttpResponseMessage response;
            try
            {
                // Only transport failures, such as a timeout or a refused connection, are logged
                // and turned into false.
                response = myClient.PostAsJsonAsync(Url("/cases/query"), serviceTags, myJsonOptions).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.ERROR, "Case query failed: " + ex.Message);
                return false;
            }
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    // The error body goes into the exception message so that the caller sees the
                    // server's reason.
                    throw new CaseServiceException(string.Format("Case server answered {0}: {1}", (int)response.StatusCode, response.Content.ReadAsStringAsync().GetAwaiter().GetResult()));
                }
                // A body that fails to deserialize is not caught here and propagates.
                rawCases = response.Content.ReadFromJsonAsync<List<RawCaseData>>(myJsonOptions).GetAwaiter().GetResult();
                return true;
            }
        }

        public bool DeviceUpload(List<DeviceRequestDataType> devices, ref List<DeviceResponseDataType> status)
        {
            List<DeviceResponseDataType> answer;
            if (!TryPost("/devices", devices, out answer))
            {
                return false;
            }
            status = answer;
            return true;
        }

        public bool GetServiceTag(List<SwitchDeviceSerialNumber> serialNumbers, ref Dictionary<string, string> serialToServiceTag)
        {
            Dictionary<string, string> answer;
            // Only the serial number strings are sent; the answer maps serial numbers to service
            // tags.
            if (!TryPost("/service-tags", serialNumbers.Select(s => s.SwitchSerialNumber).ToList(), out answer))
            {
                return false;
            }
            serialToServiceTag = answer;
            return true;
        }

        public void RegisterForCloudUI()
        {
            object ignored;
            // Registers with the client id and version from the settings; the result is ignored.
            TryPost("/cloud-ui/registrations", new { ClientId = Settings.GetInstance().ID, Version = Settings.GetInstance().Version }, out ignored);
        }
    }
}
