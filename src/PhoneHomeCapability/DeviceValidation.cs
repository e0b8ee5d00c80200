/*
 * Turns newly added assets into validation requests and raises them through a static event to any
 * subscribers. Static helpers complete a request on the same DeviceValidationProperty object: one
 * fills the IP address and another fills the credentials, both through the diagnostic helper. A
 * further check decides whether a validation result may replace a device's current diagnostic
 * status.
 */
using System;
using System.Collections.Generic;
using PhoneHomeCapability.DataContracts;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Jobs.PhomePluginWindowsService;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.Ph.Ome.Persistence;

namespace PhoneHomeCapability
{
    /// <summary>
    /// Hands newly added devices to the validation listeners and gathers what a validation needs:
    /// the device's IP and its credentials, found the way the diagnostics find them.
    /// </summary>
    public class DeviceValidation
    {
        /// <summary>
        /// Created together with the type, so Instance needs no lock.
        /// </summary>
        private static readonly DeviceValidation myInstance = new DeviceValidation();

        public static DeviceValidation Instance
        {
            get { return myInstance; }
        }

        /// <summary>Raised with the devices to validate.</summary>
        public static event Action<List<DeviceValidationProperty>> InvokeValidationTestListner;

        public void ValidateNewAddedDevices(List<Asset> assets)
        {
            // ToolType and DeviceType are upper-cased, or left empty when missing. DeviceType is
            // parsed through CredentialType ignoring case, so "Scv2000" becomes "SCV2000". A model
            // name outside CredentialType makes Enum.Parse throw, and then no list is raised at
            // all.
            List<DeviceValidationProperty> devices = assets.ConvertAll(asset => new DeviceValidationProperty
            {
                ServiceTag = asset.AssetOverview.ServiceTag,
                DeviceHostName = asset.AssetOverview.IPAddress,
                ToolType = string.IsNullOrEmpty(asset.AssetOverview.DiagsToolType) ? "" : asset.AssetOverview.DiagsToolType.ToUpper(),
                DeviceType = asset.DeviceModel == null ? "" : ((CredentialType)Enum.Parse(typeof(CredentialType), asset.DeviceModel.Name, true)).ToString().ToUpper(),
                RequestInitiatedFrom = RequestInitiator.NewDevice
            });
            // Copying the event to a local before the null check means a listener that
            // unsubscribes in between cannot cause a null invocation.
            Action<List<DeviceValidationProperty>> listeners = InvokeValidationTestListner;
            if (listeners != null)
            {
                listeners(devices);
            }
        }

        public static void GetIpAddressForDevice(DeviceValidationProperty property)
        {
            // The overview is looked up by service tag, so ServiceTag must be set before this
            // call.
            AssetOverview overview = PersistenceManager.GetInstance().GetAssetOverviewForServiceTag(property.ServiceTag);
            property.DeviceIp = DiagnosticHelper.diagnosticHelper.GetIpAddressForDevice(overview);
        }

        /// <summary>Fills the stored (encrypted) credentials of the device from its device, group or OS level credentials.</summary>
        public static void DetermineCredential(DeviceValidationProperty property, Asset asset)
        {
            AssetOverview overview = asset.AssetOverview;
            string os = overview.OSName ?? "";
            string model = overview.Model ?? "";
            string ip = overview.IPAddress;
            // Any tool type other than LASSO (ignoring case) is treated as DSET, including a null
            // tool type.
            DiagnosticTool tool = string.Equals(overview.DiagsToolType, "LASSO", StringComparison.OrdinalIgnoreCase) ? DiagnosticTool.LASSO : DiagnosticTool.DSET;
            // GetDeviceCredentials may rewrite os, model, tool and ip through the ref arguments,
            // but only the returned credentials are used after this call.
            DeviceCredentials credentials = DiagnosticHelper.diagnosticHelper.GetDeviceCredentials(overview, ref os, ref model, ref tool, ref ip);
            property.DeviceUserName = credentials.userName;
            property.DevicePassword = credentials.password;
            // One field carries either value: the enable password when it is set, otherwise the
            // community string.
            property.EnablePwdOrCommunityString = string.IsNullOrEmpty(credentials.enablePassword) ? credentials.communityString : credentials.enablePassword;
            // The asset's own credentials win when they have a user name. Otherwise a Credential
            // is built from the looked-up values, or left null when those have no user name
            // either.
            property.Credential = asset.Credentials != null && !string.IsNullOrEmpty(asset.Credentials.UserName) ? asset.Credentials
                : string.IsNullOrEmpty(credentials.userName) ? null : new Credential { UserName = credentials.userName, Password = credentials.password };
        }

        /// <summary>
        /// True when a validation success may replace the status: no status, pending, or the result of
        /// an earlier validation; false while a collection runs or when the status is a collection's result.
        /// </summary>
        public static bool CheckStatusCodeToOverride(string diagnosticStatus)
        {
            if (string.IsNullOrEmpty(diagnosticStatus))
            {
                return true;
            }
            // Under these prefixes, only "D1000_0" and "L2000_0" return false; any other suffix,
            // such as "D1000_3", returns true. "D2000_3" does not match either prefix and falls
            // through to the enum check, where it returns false.
            if (diagnosticStatus.StartsWith("D1000_") || diagnosticStatus.StartsWith("L2000_"))
            {
                return diagnosticStatus != "D1000_0" && diagnosticStatus != "L2000_0";
            }
            ProgressDetail status;
            // Enum.TryParse is case-sensitive here, so any text that is not a member name,
            // including a differently cased one such as "Pending", returns false.
            if (!Enum.TryParse(diagnosticStatus, out status))
            {
                return false;
            }
            // Only the listed states return true. Every other state, such as RUNNING or COMPLETE,
            // keeps the current status.
            switch (status)
            {
                case ProgressDetail.PENDING:
                case ProgressDetail.CredentialNotConfigured:
                case ProgressDetail.CredentialsConfigured:
                case ProgressDetail.MissingCredential:
                case ProgressDetail.Success:
                case ProgressDetail.UnknownError:
                case ProgressDetail.InternalProcessInvalidExitCode:
                case ProgressDetail.RETRY_IN_PROGRESS:
                case ProgressDetail.COMPLETED_WITH_ERRORS:
                    return true;
                default:
                    return false;
            }
        }
    }
}
