using System.Collections.Generic;
using Torritix.Services.Ph.Ome.ConnectorManager;

namespace Torritix.Services.Ph.Ome.AlertFiltering
{
    /// <summary>
    /// Two alerts are equal when their service tag and alert id are.
    /// </summary>
    public class AlertComparer : IEqualityComparer<PhoneHomeAlertsResult>
    {
        public bool Equals(PhoneHomeAlertsResult x, PhoneHomeAlertsResult y)
        {
            if (x == null || y == null)
            {
                return x == y;
            }
            return x.ServiceTag == y.ServiceTag && x.AlertId == y.AlertId;
        }

        public int GetHashCode(PhoneHomeAlertsResult alert)
        {
            return ((alert.ServiceTag ?? "") + "|" + alert.AlertId).GetHashCode();
        }
    }
}
