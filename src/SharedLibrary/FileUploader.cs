/*
 * Uploads a file by running the upload client DLL through rundll32 in a child process. It reports
 * success only when that process exits with code 0 within the timeout. The 32-bit rundll32 under
 * SysWOW64 is tried first, then the one in System32. If neither exists, the method logs and
 * returns false without starting anything.
 */
using System.Diagnostics;
using System.IO;
using Torritix.Services.PHome.Log;

namespace Torritix.Services.PHome.SharedLibrary.Common
{
    /// <summary>
    /// Uploads a file with the vendor's upload client:
    /// rundll32.exe "&lt;installDir&gt;/FileUploadClient.dll",RunDllInterface &lt;file&gt;,3,&lt;proxy&gt;.
    /// </summary>
    public class FileUploader
    {
        private const string Rundll32 = @"C:\Windows\SysWOW64\rundll32.exe";
        private const string Rundll64 = @"C:\Windows\System32\rundll32.exe";

        public bool UploadFile(string filePath, string installDir, string reportsDir, int timeoutMs, string proxyInfo)
        {
            // Falls back to System32 when SysWOW64 has no rundll32, for example on a system
            // without that folder.
            string command = File.Exists(Rundll32) ? Rundll32 : Rundll64;
            if (!File.Exists(command))
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.ERROR, "rundll32.exe is missing. Cannot upload " + filePath);
                return false;
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.GetFullPath(command))
            {
                Arguments = string.Format("\"{0}\",RunDllInterface {1},3,{2}", Path.Combine(installDir, "FileUploadClient.dll"), Path.GetFullPath(filePath), proxyInfo),
                WorkingDirectory = reportsDir,
                UseShellExecute = false
            };
            using (Process process = Process.Start(startInfo))
            {
                // A timeoutMs of -1 makes WaitForExit wait without limit.
                if (!process.WaitForExit(timeoutMs))
                {
                    // Kill(true) ends the whole process tree, including anything the client
                    // started.
                    process.Kill(true);
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.ERROR, "Upload of " + filePath + " timed out");
                    return false;
                }
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.INFO, string.Format("Upload of {0} finished with code {1}", filePath, process.ExitCode));
                // The exit code is logged as a number, and only 0 counts as success.
                return process.ExitCode == 0;
            }
        }
    }
}
