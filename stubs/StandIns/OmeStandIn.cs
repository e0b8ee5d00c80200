// Stand-in for the OME console's REST service: answers the PHome service's requests from the
// "devices", "alerts" and "inventories" of the JSON data file.
using System.Collections.Specialized;
using System.Linq;
using System.Text.Json.Nodes;

namespace PhomeStandIns
{
    /// <summary>
    /// The OME requests: /alerts[?after=id], /alerts/last-id, /devices, /devices/{id}/agents,
    /// /devices/{id}/enclosures, /devices/{id}/switch-serial-numbers, /devices/{id}/ip,
    /// /devices/{id}/pingable-ip, /inventories/{type}, /ping.
    /// </summary>
    public class OmeStandIn
    {
        private readonly StandInServer myServer;

        public OmeStandIn(StandInServer server)
        {
            myServer = server;
        }

        public JsonNode Handle(string path, NameValueCollection query)
        {
            JsonObject data = myServer.ReadData();
            JsonArray devices = data["devices"] as JsonArray ?? new JsonArray();
            JsonArray alerts = data["alerts"] as JsonArray ?? new JsonArray();
            string[] parts = path.Trim('/').Split('/');
            switch (parts[0])
            {
                case "ping":
                    return JsonValue.Create("OME");
                case "alerts":
                    if (parts.Length > 1 && parts[1] == "last-id")
                    {
                        return alerts.Count == 0 ? null : JsonValue.Create(alerts.Max(a => (int)a["alertId"]));
                    }
                    int after = query["after"] == null ? int.MinValue : int.Parse(query["after"]);
                    return new JsonArray(alerts.Where(a => (int)a["alertId"] > after).OrderBy(a => (int)a["alertId"]).Select(a => a.DeepClone()).ToArray());
                case "devices":
                    if (parts.Length == 1)
                    {
                        return devices.DeepClone();
                    }
                    JsonNode device = devices.FirstOrDefault(d => (string)d["deviceId"] == parts[1]);
                    if (device == null)
                    {
                        return parts.Length > 2 && parts[2].EndsWith("ip") ? JsonValue.Create("") : new JsonArray();
                    }
                    switch (parts.Length > 2 ? parts[2] : "")
                    {
                        case "agents": return (device["agents"] ?? new JsonArray()).DeepClone();
                        case "enclosures": return (device["enclosures"] ?? new JsonArray()).DeepClone();
                        case "switch-serial-numbers":
                            return new JsonArray(((device["switchSerialNumbers"] as JsonArray) ?? new JsonArray()).Select(s => { JsonNode copy = s.DeepClone(); copy["deviceId"] = parts[1]; return copy; }).ToArray());
                        case "ip": return (device["ipAddress"] ?? device["name"]).DeepClone();
                        case "pingable-ip": return device["pingableIp"] == null ? JsonValue.Create("") : device["pingableIp"].DeepClone();
                    }
                    break;
                case "inventories":
                    JsonNode inventory = parts.Length > 1 ? data["inventories"]?[parts[1]] : null;
                    if (inventory == null)
                    {
                        throw new StandInException(404, "No inventory " + (parts.Length > 1 ? parts[1] : ""));
                    }
                    return inventory.DeepClone();
            }
            throw new StandInException(404, "Unknown OME request " + path);
        }
    }
}
