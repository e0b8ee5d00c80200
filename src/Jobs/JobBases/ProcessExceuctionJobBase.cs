using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Torritix.Services.PHome.Scheduler;
using System.Diagnostics;
using System.IO;
using Torritix.Services.PHome.Log;
using System.Net;
using PhoneHomeCapability.DataContracts;


namespace Torritix.Services.PHome.Jobs.JobBases
{
    /// <summary>
    /// Base class for all jobs which are responsible for executing an external
    /// executable. This className is Serializable since this is the type of
    /// object that will be passed to the Job Scheduler service to add a Job. 
    /// </summary>
    [Serializable]
    public abstract class ProcessExceuctionJobBase : OMEInteractionJobBase
    {
        /// <summary>
        /// Shared logger instance; it is static, so it is not part of the serialized job state.
        /// </summary>
        private static Logger myLogger = Logger.GetInstance();

        /// <summary>
        /// Executes a command. Which is mostly used for Torritix Support usage.
        /// </summary>
        /// <param name="command">The Torritix Support utility executable</param>
        /// <param name="arguments">Additional argument for the Torritix support utility</param>
        /// <param name="timeout">As the process progresses we're checking the amount of time it's taken.</param>
        /// <param name="argsToInputStream">The collection of arguements to pass into the input stream.</param>
        /// <returns>Returns -1 if the process did not exit, otherwise it returns the exit code.</returns>
        protected int ExecuteCommand(string command,string arguments,string workingDir,int timeout,string[] argsToInputStream = null)        
        {                    
            // Stays 0 unless the process finishes within the timeout; a timeout throws instead of
            // returning a value.
            int exitCode = 0;            
            using (Process processObj = new Process())
            {
                // Start the process associated                            
                processObj.StartInfo.FileName = WebUtility.HtmlDecode(command).Trim('"');                
                processObj.StartInfo.Arguments = WebUtility.HtmlDecode(arguments);
                // Redirecting stdout, stderr and stdin requires UseShellExecute to be false.
                processObj.StartInfo.UseShellExecute = false;
                processObj.StartInfo.RedirectStandardOutput = true;
                processObj.StartInfo.RedirectStandardError = true;
                processObj.StartInfo.RedirectStandardInput = true;
                //Do not start a new window when opening the .exe - this will eventually get placed into the background
                processObj.StartInfo.CreateNoWindow = true;
                //We need to set the cwd for the directory where the executable will be run. Otherwise it's the path of the service - which is not an acceptable path to add output/log files.
                if (!string.IsNullOrEmpty(workingDir))
                {
                    processObj.StartInfo.WorkingDirectory = workingDir;
                }

                // Handle the output stream asynchronously.
                // http://msdn.microsoft.com/en-us/library/System.Diagnostics.process.beginoutputreadline.aspx
                using(AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                {                                                                                                 
                    // A null Data marks the end of stdout. Signalling the handle lets the final
                    // wait know that every output line has been appended.
                    processObj.OutputDataReceived += (sender, e) => {                    
                        if (e.Data == null)
                            {                                                                           
                                // Set only once stdout is exhausted, so WaitOne below cannot
                                // return before the last line is buffered.
                                outputWaitHandle.Set();  //We want to set the null flag so we don't keep the handle open.                                                     
                            }                        
                        else
                            {                                                                
                            //Use an external buffer to add the output. This will be written after all the other standard out/error strings. We'll handle it accordingly.
                                m_OutputBuffer.AppendLine(e.Data);                                
                            }
                        };       

                    // Handle the error stream asynchronously
                    // http://msdn.microsoft.com/en-us/library/System.Diagnostics.Process.BeginErrorReadLine.aspx
                    using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                    {
                        // Same end-of-stream handling as stdout, so that stderr is fully drained
                        // before the method returns.
                        processObj.ErrorDataReceived += (sender, e) => {
                            // Example from http://msdn.microsoft.com/en-us/library/System.Diagnostics.Process.BeginErrorReadLine.aspx
                            if (e.Data == null)
                            {                                                                            
                                errorWaitHandle.Set();        //We want to set the null flag so we don't keep the handle open.                                                      
                            }                        
                            else
                            {                                                                                                                  
                            //Use an external buffer to add the output. This will be written after all the other standard out/error strings. We'll handle it accordingly.
                                m_ErrorBuffer.AppendLine(e.Data);                                
                            }
                        };                                                              
                        // Both handlers are attached before Start so that no early output line is
                        // missed.
                        processObj.Start();     

                                           
                        // Start async IO                                    
                        processObj.BeginOutputReadLine();
                        // Asynchronous reads start before stdin is written and before waiting, so
                        // a child that fills its output pipes does not block while the parent is
                        // still writing or waiting.
                        processObj.BeginErrorReadLine();                        
                        // Handle the input stream synchronously.
                        // Example http://msdn.microsoft.com/en-us/library/system.diagnostics.process.standardinput.aspx
                        // Decode any HTML encoded input arguements.
                        //also, a note on lasso inputs... keep the .log at the end so it doesn't try to thread this and lose the file!
                        if (argsToInputStream != null && argsToInputStream.Length > 0)
                        {
                            // Each argument is sent as its own line, HTML-decoded the same way as
                            // the command and its arguments. Order is preserved, so the last array
                            // entry is the last line the child reads.
                            StreamWriter sw = processObj.StandardInput;
                            foreach (string arg in argsToInputStream)
                            {
                                sw.WriteLine(WebUtility.HtmlDecode(arg));                                
                            }                                                        
                            // Closing stdin gives the child end-of-input. A child that reads until
                            // EOF would otherwise wait until the timeout.
                            sw.Close(); // This may be unnecessary...                            
                        }

                        // Taken from http://msdn.microsoft.com/en-us/library/System.Diagnostics.Process.WaitForExit.aspx
                        // The call to WaitForExit for the process should return as well.
                        // When both the output and error handles are closed we are complete with this process.

                        if (processObj.WaitForExit(timeout) && outputWaitHandle.WaitOne(timeout) && errorWaitHandle.WaitOne(timeout))
                        {
                            // ExitCode is read before Close, which releases the process
                            // information it depends on. The buffers are not cleared here, so
                            // output from earlier calls on the same job stays ahead of this one.
                            exitCode = processObj.ExitCode; //end of process so we can call for exit                            
                            processObj.Close();
                            processObj.Dispose();
                        }
                        else
                        {
                            // Timed Out?  Then kill
                            if (!processObj.HasExited) //kill it so it doesn't keep the file locked or lock it when this is all over.
                            {
                                // Waiting after Kill ensures the child is gone, and its files
                                // released, before the exception leaves the method.
                                processObj.Kill();
                                processObj.WaitForExit();
                            }
                            // The timeout is in milliseconds and is applied separately to the exit
                            // wait and to each stream wait.
                            throw new TimeoutException("Excecution timeout.  Process taking longer than " + timeout);
                        }                        
                    }
                }
            }            
            
            return exitCode;
        }

        protected string myServiceTag;

        private Amib.Threading.WorkItemPriority jobPriority = Amib.Threading.WorkItemPriority.Normal;
        protected int m_ErrorCode;
        protected string m_OutputFile;
        protected string m_OutputDirectory;
        /// <summary>
        /// Filled by the ExecuteCommand handlers from thread-pool threads and never cleared here,
        /// so the buffers accumulate across calls.
        /// </summary>
        protected StringBuilder m_OutputBuffer = new StringBuilder();
        protected StringBuilder m_ErrorBuffer = new StringBuilder();

        protected string[] IDRAC_EVENT_SOURCE_LIST = { ".1.3.6.1.4.1.674.10892.5.3.2.1", ".1.3.6.1.4.1.674.10892.5.3.2.2", ".1.3.6.1.4.1.674.10892.5.3.2.4", ".1.3.6.1.4.1.3183.1.1" };

        /// <summary>
        /// One minute in milliseconds, the unit ExecuteCommand's timeout uses. For example, 5 *
        /// minute is 300000.
        /// </summary>
        protected const int minute = 60000;

        public ProcessExceuctionJobBase()
        {            
        }

        /// <summary>
        /// Gets the service tag from a job.
        /// </summary>
        /// <returns>The service tag for the job.</returns>
        public string GetServiceTag()
        {
            return myServiceTag;
        }

        /// <summary>
        /// Gets the job priority.
        /// </summary>
        public Amib.Threading.WorkItemPriority JobPriority
        {
            get
            {
                return jobPriority;
            }
            set
            {
                jobPriority = value;
            }
        }

        /// <summary>
        /// Executes the job in the Job Scheduler.
        /// </summary>
        public virtual object QueuedExecution(object state)
        {
            return null;
        }

        private static char GetDirectorySeparator()
        {
            return Path.DirectorySeparatorChar;
        }

        private static bool IsDirectorySeparator(char aChar)
        {
            bool isDirectorySeparator = false;
            if (aChar.Equals(Path.DirectorySeparatorChar) || aChar.Equals(Path.AltDirectorySeparatorChar))
                isDirectorySeparator = true;
            return isDirectorySeparator;
        }

        /// <summary>
        /// Joins two paths with a single separator. An empty or null side returns the other side,
        /// and a rooted path2 replaces path1 entirely. Examples: ("C:\logs", "a.txt") gives
        /// "C:\logs\a.txt", and ("C:\logs\", "a.txt") gives the same result.
        /// </summary>
        public static string PathCombine(string path1, string path2)
        {
            if (path1 == null || path1.Length == 0)
                return path2;
            if (path2 == null || path2.Length == 0)
                return path1;

            if (Path.IsPathRooted(path2))
                return path2;

            char ch = path1[path1.Length - 1];

            StringBuilder sb = new StringBuilder();

            sb.Append(path1);

            if (path2 != null && path2.Length > 0)
            {
                // Either / or \ at the end of path1 counts as a separator, so a separator is never
                // doubled.
                if (!IsDirectorySeparator(ch))
                    sb.Append(GetDirectorySeparator());
                
                sb.Append(path2);
            }
            return sb.ToString();
        }

        /// <summary>
        /// True when a tool exit code is one of the listed warning codes, so callers can treat it
        /// as non-fatal. Any other code gives false.
        /// </summary>
        protected static bool HandleLassoWarningCodes(int code)
        {
            try
            {
                List<int> warningCodes = new List<int>
                {
                    (int)LassoProcessReturnCode.UNABLE_TO_READ_GROUP_load_racadm_FILE,
                    (int)LassoProcessReturnCode.UNABLE_TO_READ_GROUP_load_ipmi_FILE,
                    (int)LassoProcessReturnCode.UNABLE_TO_READ_GROUP_load_storage_FILE,
                    (int)LassoProcessReturnCode.WARNING_AuthenticationFailed,
                    (int)LassoProcessReturnCode.WARNING_ICMPPingFailed,
                    (int)LassoProcessReturnCode.WARNING_ConnectionTimedOut,
                    (int)LassoProcessReturnCode.WARNING_OnetimeSnmpError,
                    (int)LassoProcessReturnCode.WARNING_DatatypeNotSupportedForMetadata
                };

                return warningCodes.Contains(code);
            }
            catch (Exception )
            {
                return false;
            }
        }
    }
}
