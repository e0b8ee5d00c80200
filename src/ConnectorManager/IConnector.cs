using System.Collections.Generic;
using Torritix.Services.PHome.Common;

namespace Torritix.Services.Ph.Ome.ConnectorManager
{
    /// <summary>
    /// What the service reads from the OME console.
    /// </summary>
    public interface IConnector
    {
        int? GetLastEventId();

        /// <summary>Every alert when <paramref name="lastAlertId"/> is null, else those with a larger id, in id order.</summary>
        List<PhoneHomeAlertsResult> GetPhoneHomeAlerts(int? lastAlertId);

        List<PhoneHomeAssetsResult> GetPhoneHomeAssets();

        string GetAgentIdForDevice(string deviceId);

        List<int> GetAllAgentIdForDevice(string deviceId);

        List<Enclosure> GetEnclosures(string deviceId);

        List<SwitchDeviceSerialNumber> GetSwitchDeviceSerialNumber(string deviceId);

        string GetPingableIPforEQL(string deviceId);

        string GetIpAddressForDevice(string deviceId);

        string GetInventory(InventoryType type);
    }
}
