/*
 * Exposes named keys of the service's Settings as static properties; every get asks Settings
 * again, so nothing is cached and a changed setting shows on the next read, and only
 * EnableScheduleCollection writes back.
 */
using System.Security;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.Ph.Ome.Persistence
{
    /// <summary>
    /// The application settings the console sets (proxy, company, periodic collection, case expiry),
    /// read from the service's settings. The proxy password is stored encrypted.
    /// </summary>
    public static class ApplicationSettings
    {
        public static bool UseProxySettings { get { return Settings.GetInstance().GetBool("UseProxySettings"); } }
        public static bool UseProxyAuthentication { get { return Settings.GetInstance().GetBool("UseProxyAuthentication"); } }
        public static string ProxyServerAddress { get { return Settings.GetInstance().GetValue("ProxyServerAddress"); } }
        public static string ProxyPortNumber { get { return Settings.GetInstance().GetValue("ProxyPortNumber"); } }
        public static string ProxyUserName { get { return Settings.GetInstance().GetValue("ProxyUserName"); } }
        public static string CompanyName { get { return Settings.GetInstance().GetValue("CompanyName"); } }
        public static int CaseExpireDays { get { return Settings.GetInstance().GetInt("CaseExpireDays"); } }

        public static bool EnableScheduleCollection
        {
            get { return Settings.GetInstance().GetBool("EnableScheduleCollection"); }
            // Stored as bool.ToString(), that is "True" or "False".
            set { Settings.GetInstance().SetValue("EnableScheduleCollection", value.ToString()); }
        }

        public static SecureString ProxyPassword
        {
            get
            {
                // Each call builds a new SecureString that the caller owns; when no password is
                // stored it comes back empty but still read-only.
                SecureString password = new SecureString();
                string stored = Settings.GetInstance().GetValue("ProxyPassword");
                if (!string.IsNullOrEmpty(stored))
                {
                    // The decrypted text is copied character by character into the SecureString.
                    foreach (char c in PHomeEncryption.getInstance(Settings.DATA01).GetDecryptedString(stored))
                    {
                        password.AppendChar(c);
                    }
                }
                // Made read-only so that a receiver cannot append to or change the password.
                password.MakeReadOnly();
                return password;
            }
        }
    }
}
