using System.Collections.Generic;
using System.Xml.Serialization;

namespace Torritix.Services.Ph.Ome.AlertFiltering
{
    /// <summary>
    /// The root of AlertFilter.xml: the alerts that go on to the case server.
    /// </summary>
    [XmlRoot("Policies")]
    public class Policies
    {
        [XmlElement("Policy")]
        public List<PoliciesPolicy> Policy { get; set; }
    }
}
