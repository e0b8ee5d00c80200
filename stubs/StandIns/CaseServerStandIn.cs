// Stand-in for the vendor's case server: opens and tracks cases, answers warranty from the
// "warranties" of the JSON data file (service tag -> WarrantyStatusType name) and maps switch
// serial numbers to service tags from its "serialNumbers" (serial -> service tag).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace PhomeStandIns
{
    /// <summary>
    /// The case server requests: POST /alerts, /cases/query, /cases/{id}/notes, /devices,
    /// /service-tags, /cloud-ui/registrations; GET /cases, /devices, /cloud-ui/registrations
    /// (what it keeps) and /ping.
    /// </summary>
    public class CaseServerStandIn
    {
        private readonly StandInServer myServer;
        private readonly object myLock = new object();
        private readonly List<JsonObject> myCases = new List<JsonObject>();
        private readonly JsonArray myDevices = new JsonArray();
        private readonly JsonArray myRegistrations = new JsonArray();

        public CaseServerStandIn(StandInServer server)
        {
            myServer = server;
        }

        /// <summary>The cases opened so far, each with its notes.</summary>
        public JsonArray Cases
        {
            get { lock (myLock) { return new JsonArray(myCases.Select(c => c.DeepClone()).ToArray()); } }
        }

        public JsonNode Handle(string method, string path, string body)
        {
            lock (myLock)
            {
                JsonObject data = myServer.ReadData();
                string[] parts = path.Trim('/').Split('/');
                if (method == "GET")
                {
                    switch (path)
                    {
                        case "/ping": return JsonValue.Create("case server");
                        case "/cases": return Cases;
                        case "/devices": return myDevices.DeepClone();
                        case "/cloud-ui/registrations": return myRegistrations.DeepClone();
                    }
                }
                else if (path == "/alerts")
                {
                    return new JsonArray(JsonNode.Parse(body).AsArray().Select(alert => Alert(data, alert)).ToArray());
                }
                else if (path == "/cases/query")
                {
                    return new JsonArray(JsonNode.Parse(body).AsArray().Select(tag => Query((string)tag)).ToArray());
                }
                else if (parts.Length == 3 && parts[0] == "cases" && parts[2] == "notes")
                {
                    JsonObject found = myCases.FirstOrDefault(c => (string)c["CaseId"] == parts[1]);
                    if (found == null)
                    {
                        throw new StandInException(404, "No case " + parts[1]);
                    }
                    JsonObject note = JsonNode.Parse(body).AsObject();
                    note["Time"] = DateTime.Now.ToString("s");
                    found["Notes"].AsArray().Add(note);
                    return new JsonObject { ["CaseId"] = parts[1] };
                }
                else if (path == "/devices")
                {
                    // a device is kept only with a service tag and a device type; any other answers status code 1
                    return new JsonArray(JsonNode.Parse(body).AsArray().Select(device =>
                    {
                        bool complete = !string.IsNullOrEmpty((string)device["ServiceTag"]) && !string.IsNullOrEmpty((string)device["DeviceType"]);
                        if (complete)
                        {
                            myDevices.Add(device.DeepClone());
                        }
                        return (JsonNode)new JsonObject { ["ServiceTag"] = (string)device["ServiceTag"], ["StatusCode"] = complete ? "0" : "1" };
                    }).ToArray());
                }
                else if (path == "/service-tags")
                {
                    JsonObject known = data["serialNumbers"] as JsonObject ?? new JsonObject();
                    JsonObject answer = new JsonObject();
                    foreach (JsonNode serial in JsonNode.Parse(body).AsArray())
                    {
                        if (known[(string)serial] != null)
                        {
                            answer[(string)serial] = (string)known[(string)serial];
                        }
                    }
                    return answer;
                }
                else if (path == "/cloud-ui/registrations")
                {
                    JsonObject registration = JsonNode.Parse(body).AsObject();
                    registration["Time"] = DateTime.Now.ToString("s");
                    myRegistrations.Add(registration);
                    return new JsonObject { ["Registered"] = true };
                }
                throw new StandInException(404, "Unknown case server request " + method + " " + path);
            }
        }

        private JsonObject OpenCase(string serviceTag)
        {
            return myCases.FirstOrDefault(c => (string)c["ServiceTag"] == serviceTag && (string)c["Status"] == "Open");
        }

        private static JsonObject Info(JsonObject found)
        {
            return new JsonObject { ["CaseId"] = (string)found["CaseId"], ["Title"] = (string)found["Title"], ["CreatedOn"] = (string)found["CreatedOn"], ["Status"] = (string)found["Status"], ["ServiceTag"] = (string)found["ServiceTag"] };
        }

        /// <summary>
        /// An alert for a device with an open case answers EXISTING_CASE; one for a device whose
        /// warranty entitles it opens a case; otherwise no case, with the warranty status.
        /// </summary>
        private JsonNode Alert(JsonObject data, JsonNode alert)
        {
            string serviceTag = (string)alert["ServiceTag"];
            string warranty = (string)data["warranties"]?[serviceTag] ?? "WARRANTY_NOT_ENTITLED";
            JsonObject answer = new JsonObject { ["ServiceTag"] = serviceTag, ["WarrantyStatus"] = warranty };
            JsonObject open = OpenCase(serviceTag);
            if (open != null)
            {
                answer["CaseStatus"] = "EXISTING_CASE";
                answer["CaseInfos"] = new JsonArray(Info(open));
            }
            else if (warranty == "WARRANTY_ACTIVE" || warranty == "WARRANTY_IN_GRACE")
            {
                open = new JsonObject
                {
                    ["CaseId"] = (1000 + myCases.Count + 1).ToString(),
                    ["Title"] = string.Format("{0} {1}: {2}", alert["DeviceModel"], alert["EventId"], alert["Message"]),
                    ["CreatedOn"] = DateTime.Now.ToString("s"),
                    ["Status"] = "Open",
                    ["ServiceTag"] = serviceTag,
                    ["Notes"] = new JsonArray()
                };
                myCases.Add(open);
                answer["CaseStatus"] = "FOUND_CASE";
                answer["CaseInfos"] = new JsonArray(Info(open));
            }
            else
            {
                answer["CaseStatus"] = "WARRANTY_STATUS_ERROR";
            }
            return answer;
        }

        private JsonNode Query(string serviceTag)
        {
            JsonObject open = OpenCase(serviceTag);
            return open == null
                ? new JsonObject { ["CaseStatus"] = "NO_OPEN_CASE_FOUND", ["CaseInfo"] = new JsonObject { ["ServiceTag"] = serviceTag } }
                : new JsonObject { ["CaseStatus"] = "CASE_OPEN", ["CaseInfo"] = Info(open) };
        }
    }
}
