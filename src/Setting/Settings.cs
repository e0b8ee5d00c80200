/*
 * Keeps the service's key/value settings in memory, loaded once from settings.xml in the current
 * directory. If that file is missing, the default shipped beside the program is copied in first.
 * GetInstance creates one shared instance under a static lock. Reads and writes take that same
 * lock, and every write saves the whole dictionary back to the file. Typed getters all go through
 * GetValue, so folder keys come back as absolute paths. An unparsable or missing number reads as
 * 0, and a missing flag reads as false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Torritix.Services.PHome.Setting
{
    /// <summary>
    /// The service's settings (the registry of the Windows service): key/value pairs kept in
    /// settings.xml in the data directory, the working directory of the program. When the file
    /// is missing the default settings.xml shipped beside the program is copied there.
    /// Every setter saves the file.
    /// </summary>
    public class Settings
    {
        public const string FileName = "settings.xml";

        /// <summary>The key material of <see cref="PHomeEncryption"/>, joined with the installation's own secret.</summary>
        public const string DATA01 = "PHome-Data01-Torritix";

        private static readonly object myLock = new object();
        private static Settings myInstance;
        /// <summary>
        /// Keys ignore case, so "logdir" and "LogDir" are the same entry, both here and in
        /// FolderKeys.
        /// </summary>
        private readonly Dictionary<string, string> myValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly string myFile;

        private Settings(string file)
        {
            myFile = file;
            // The copy happens only when no file exists yet, so a saved settings.xml is never
            // replaced by the shipped default.
            if (!File.Exists(myFile))
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, FileName), myFile);
            }
            // Only child elements named "setting" are read. If a key repeats, the later element
            // wins, and a missing value attribute is stored as an empty string.
            foreach (XElement setting in XDocument.Load(myFile).Root.Elements("setting"))
            {
                myValues[(string)setting.Attribute("key")] = (string)setting.Attribute("value") ?? "";
            }
        }

        public static Settings GetInstance()
        {
            lock (myLock)
            {
                if (myInstance == null)
                {
                    // The path is fixed at the first call, so later changes of the current
                    // directory do not move the file.
                    myInstance = new Settings(Path.Combine(Directory.GetCurrentDirectory(), FileName));
                }
                return myInstance;
            }
        }

        /// <summary>The settings that name folders; see <see cref="GetFolder"/>.</summary>
        private static readonly HashSet<string> FolderKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "DSETBinDir", "InstallDir", "LASSOInstallDir", "LogDir", "ReportsDir" };

        /// <summary>A setting's value; a folder setting comes as an absolute path ending with a separator.</summary>
        public string GetValue(string key)
        {
            // Folder keys go through GetFolder, which reads the raw value under the lock but
            // builds the path outside it.
            return FolderKeys.Contains(key) ? GetFolder(key) : GetRawValue(key);
        }

        private string GetRawValue(string key)
        {
            lock (myLock)
            {
                string value;
                // An unknown key gives null, which GetInt and GetDouble turn into 0 and GetBool
                // into false.
                return myValues.TryGetValue(key, out value) ? value : null;
            }
        }

        public void SetValue(string key, string value)
        {
            lock (myLock)
            {
                // A null value is stored as an empty string, so a key set to null later reads back
                // as "" rather than null.
                myValues[key] = value ?? "";
                // The file is rewritten while the lock is held, so two setters cannot interleave
                // their saves. The root element is named "settings", but the constructor reads
                // whatever the root is.
                new XDocument(new XElement("settings", myValues.Select(v => new XElement("setting", new XAttribute("key", v.Key), new XAttribute("value", v.Value))))).Save(myFile);
            }
        }

        /// <summary>A folder setting as an absolute path ending with a separator; relative values are relative to the data directory.</summary>
        private string GetFolder(string key)
        {
            string value = GetRawValue(key);
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // The path is resolved against the process's current directory. For example, "logs"
            // with /var/phome current gives "/var/phome/logs/"; an absolute path only gets the
            // trailing "/" added.
            value = Path.GetFullPath(value);
            return value.EndsWith("/") ? value : value + "/";
        }

        public int GetInt(string key)
        {
            int value;
            // Parsing uses the invariant culture and plain integers only. "12abc", "" or null all
            // give 0, so a stored 0 cannot be told from a missing or bad value.
            return int.TryParse(GetValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public double GetDouble(string key)
        {
            double value;
            // NumberStyles.Float allows a decimal point but not thousands separators. So "1.5"
            // gives 1.5 in any locale, while "1,5" fails and gives 0.
            return double.TryParse(GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public bool GetBool(string key)
        {
            string value = GetValue(key);
            // Only "1" or "true" in any case count as true, and anything else, such as "yes", is
            // false. This reading matches the "True"/"False" text the bool setters write.
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        public int AssetInventoryRateDays { get { return GetInt("AssetInventoryRateDays"); } }
        public int CaseQueryRateMinutes { get { return GetInt("CaseQueryRateMinutes"); } }
        public int CaseQuerySize { get { return GetInt("CaseQuerySize"); } }
        public bool CollectInventory { get { return GetBool("CollectInventory"); } }
        public int DiagnosticTimeout { get { return GetInt("DiagnosticTimeout"); } }
        public string DSETBinDir { get { return GetValue("DSETBinDir"); } }
        public string DSETVersion { get { return GetValue("DSETVersion"); } }
        public bool EncryptDsetPwd { get { return GetBool("EncryptDsetPwd"); } }
        public bool EncryptLassoPwd { get { return GetBool("EncryptLassoPwd"); } }
        public int EventStormEventCount { get { return GetInt("EventStormEventCount"); } }
        public int EventStormTimeSpanMinutes { get { return GetInt("EventStormTimeSpanMinutes"); } }
        public bool FilterPII { get { return GetBool("FilterPII"); } }
        public string ID { get { return GetValue("ID"); } }
        public string InstallDir { get { return GetValue("InstallDir"); } }
        public string IsFreshInstall { get { return GetValue("IsFreshInstall"); } set { SetValue("IsFreshInstall", value); } }
        /// <summary>
        /// bool.ToString writes "True" or "False", which GetBool reads back because it ignores
        /// case.
        /// </summary>
        public bool IsPreFetching { get { return GetBool("IsPreFetching"); } set { SetValue("IsPreFetching", value.ToString()); } }
        public string LASSOInstallDir { get { return GetValue("LASSOInstallDir"); } }
        public string LassoVersion { get { return GetValue("LassoVersion"); } }
        /// <summary>
        /// The id is written in the invariant culture so that GetInt, which also parses
        /// invariantly, reads the same number back.
        /// </summary>
        public int LastAlertID { get { return GetInt("LastAlertID"); } set { SetValue("LastAlertID", value.ToString(CultureInfo.InvariantCulture)); } }
        public string LastAlertReadTime { get { return GetValue("LastAlertReadTime"); } set { SetValue("LastAlertReadTime", value); } }
        public string LastAssetInventory { get { return GetValue("LastAssetInventory"); } set { SetValue("LastAssetInventory", value); } }
        public string LogDir { get { return GetValue("LogDir"); } }
        public double MaxDiagnosticRateHours { get { return GetDouble("MaxDiagnosticRateHours"); } }
        public double MaxLogDays { get { return GetDouble("MaxLogDays"); } }
        public int OMEQueryRateMinutes { get { return GetInt("OMEQueryRateMinutes"); } }
        public double OpenCaseTimeout { get { return GetDouble("OpenCaseTimeout"); } }
        public string ReportsDir { get { return GetValue("ReportsDir"); } }
        public bool RunDiagnostics { get { return GetBool("RunDiagnostics"); } }
        public bool RunUploadLogFileJob { get { return GetBool("RunUploadLogFileJob"); } }
        public double SubmittedCaseTimeout { get { return GetDouble("SubmittedCaseTimeout"); } }
        public string Version { get { return GetValue("Version"); } }
        public string DatabaseFile { get { return GetValue("DatabaseFile"); } }
        public string OMEUrl { get { return GetValue("OMEUrl"); } }
        public string CaseServerUrl { get { return GetValue("CaseServerUrl"); } }
        public bool InEventStormMaintenanceMode { get { return GetBool("InEventStormMaintenanceMode"); } set { SetValue("InEventStormMaintenanceMode", value.ToString()); } }
    }
}
