/*
 * Reads the OME console over REST. Each IConnector member builds a path under the base URL and
 * hands it to one generic GET helper, which blocks until the JSON answer is deserialized. All
 * instances share one HttpClient and one set of JSON options, and failures are not caught here but
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.Services.PHome.Common;

namespace Torritix.Services.Ph.Ome.ConnectorManager
{
    /// <summary>
    /// HTTP/JSON client of the OME REST service: one GET request per <see cref="IConnector"/> member.
    /// </summary>
    public class OmeRestConnector : IConnector
    {
        private static readonly HttpClient myClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Property names match regardless of case, and numbers sent as JSON strings, such as "42",
        /// still read into int fields.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowReadingFromString };
        private readonly string myBaseUrl;

        public OmeRestConnector(string baseUrl)
        {
            // Trailing slashes are dropped so that the leading slash of each path is not doubled:
            // a base of host/api/ plus /devices gives host/api/devices.
            myBaseUrl = (baseUrl ?? "").TrimEnd('/');
        }

        private T Get<T>(string path)
        {
            using (HttpResponseMessage response = myClient.GetAsync(myBaseUrl + path).GetAwaiter().GetResult())
            {
                // A non-success status throws HttpRequestException instead of deserializing an
                // error body.
                response.EnsureSuccessStatusCode();
                return JsonSerializer.Deserialize<T>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), JsonOptions);
            }
        }

        private static string Id(string deviceId)
        {
            // Escapes the id for a path segment, so a/b becomes a%2Fb; a null id gives an empty
            // segment.
            return Uri.EscapeDataString(deviceId ?? "");
        }

        public int? GetLastEventId()
        {
            return Get<int?>("/alerts/last-id");
        }

        public List<PhoneHomeAlertsResult> GetPhoneHomeAlerts(int? lastAlertId)
        {
            // With last id 17 the path is /alerts?after=17; with null the whole list is asked for.
            return Get<List<PhoneHomeAlertsResult>>(lastAlertId.HasValue ? "/alerts?after=" + lastAlertId.Value : "/alerts");
        }

        public List<PhoneHomeAssetsResult> GetPhoneHomeAssets()
        {
            return Get<List<PhoneHomeAssetsResult>>("/devices");
        }

        public string GetAgentIdForDevice(string deviceId)
        {
            List<int> agents = GetAllAgentIdForDevice(deviceId);
            return agents.Count > 0 ? agents[0].ToString() : null;
        }

        public List<int> GetAllAgentIdForDevice(string deviceId)
        {
            return Get<List<int>>("/devices/" + Id(deviceId) + "/agents");
        }

        public List<Enclosure> GetEnclosures(string deviceId)
        {
            return Get<List<Enclosure>>("/devices/" + Id(deviceId) + "/enclosures");
        }

        public List<SwitchDeviceSerialNumber> GetSwitchDeviceSerialNumber(string deviceId)
        {
            return Get<List<SwitchDeviceSerialNumber>>("/devices/" + Id(deviceId) + "/switch-serial-numbers");
        }

        public string GetPingableIPforEQL(string deviceId)
        {
            return Get<string>("/devices/" + Id(deviceId) + "/pingable-ip");
        }

        public string GetIpAddressForDevice(string deviceId)
        {
            return Get<string>("/devices/" + Id(deviceId) + "/ip");
        }

        public string GetInventory(InventoryType type)
        {
            // The enum's name, not its number, goes into the path: Warranty gives
            // /inventories/Warranty.
            return Get<string>("/inventories/" + type);
        }
    }
}
