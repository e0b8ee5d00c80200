/*
 * Runs a fixed set of six connectivity checks through the shared plugin WCF service and sends an
 * email when any of them fails. Execute does nothing without a client ID. Otherwise it starts the
 * tests, then asks a NetworkValidation object whether they all passed. Only when one failed does
 * it fetch the result list and hand it to the email manager with the network-validation template.
 * Exceptions from the test run, the checks or the email are logged and swallowed rather than
 * passed to the caller.
 */
using System;
using System.Collections.Generic;
using Torritix.Services.PHome.Common;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.EmailManager;
using Torritix.Services.PHome.Jobs.JobBases;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.SharedLibrary;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using PhoneHomeCapability;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    [Serializable]
    public class NetworkValidationJob : ProcessExceuctionJobBase
    {
        private static Logger myLogger = Logger.GetInstance();
        string myName = "NetworkValidationJob";
        string myDescription = "Network Validation Job";
        public NetworkValidationJob()
        { }

        public override string GetName()
        {
            return myName;
        }

        public override string GetDescription()
        {
            return myDescription;
        }

        public override bool IsAborted()
        {
            // Returns a constant false, so this job gives no abort signal.
            return false;
        }

        public override void Execute()
        {

            if (String.IsNullOrEmpty(Torritix.Services.PHome.Setting.Settings.GetInstance().ID))
            {
                // Returning here skips the Start and End log lines, so a run without an ID logs
                // only this message.
                myLogger.LogEvent(GetName(), LogLevel.Info, "There is no Client ID.So stopping the network connectivity test");
                return;
            }
            myLogger.LogEvent(GetType().Name, LogLevel.Info, "Start : NetworkValidationJob");

            try
            {
                // This is the full set of checks passed to the service; adding a check means
                // adding its enum value to this list.
                List<NetworkValidationType> testNames = new List<NetworkValidationType>() { NetworkValidationType.CheckOmeeTorritix, NetworkValidationType.CheckSupportAssistOmeeTorritix, NetworkValidationType.CheckTechDirect, NetworkValidationType.CheckConnectivityToACM, NetworkValidationType.CheckConnectivityToFileUploadServer, NetworkValidationType.CheckOlaHyperLink };

                //Excecute the connectivity test
                var wcfService = PhomePluginWCFService.Instance;
                wcfService.ExecuteNetworkValidationTest(testNames, true);
                myLogger.LogEvent(GetType().Name, LogLevel.Info, "Network Validation Test Complete...Checking if any test failed");
                //Check if some test failed
                bool result = new NetworkValidation().IsNetworkTestSuccessful();

                // The pass/fail check runs only after the test call has returned. When a test
                // failed, the results are fetched from a separate NetworkValidation instance. A
                // full pass only writes a log line.
                if (!result)
                {
                    myLogger.LogEvent(GetType().Name, LogLevel.Info, "One or More network validation test failed.. Sending email");

                    //get results
                    var lstConResults = new NetworkValidation().GetNetworkValidationTestResults();

                    var emailManager = new EmailManager.EmailManager();
                    emailManager.SendEmail(EmailSetupTemplate.NetworkValidation, lstConResults);
                }
                else
                {
                    myLogger.LogEvent(GetType().Name, LogLevel.Info, "All Network Validation test passed");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at Info level with the message only, not the stack, and
                // control then falls through to the End log line.
                myLogger.LogEvent(GetType().Name, LogLevel.Info, string.Format("Some error occured in NetworkValidationJob : {0}", ex.Message));
            }
            myLogger.LogEvent(GetType().Name, LogLevel.Info, "End : NetworkValidationJob");
        }
    }
}
