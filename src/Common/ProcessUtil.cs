using System;
using System.Diagnostics;
using Torritix.Services.PHome.Log;

namespace Torritix.Services.PHome.Common
{
    /// <summary>
    /// Starts programs for the service. On Windows the program ran as the logged-on
    /// administrator; here it runs as the service's own user.
    /// </summary>
    public class ProcessUtil
    {
        public bool CreateProcessAsAdminUser(string exePath, string workingDirectory)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(exePath) { WorkingDirectory = workingDirectory, UseShellExecute = false };
                using (Process process = Process.Start(startInfo))
                {
                    return process != null;
                }
            }
            catch (Exception ex)
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.ERROR, "Cannot start " + exePath + ": " + ex.Message);
                return false;
            }
        }
    }
}
