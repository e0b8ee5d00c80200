using System.Xml.Serialization;

namespace Torritix.Services.Ph.Ome.AlertFiltering
{
    /// <summary>
    /// An alert policy: the event id it admits, as <see cref="AlertFilter.ExtractEventId"/> writes it, and its description.
    /// </summary>
    public class PoliciesPolicy
    {
        [XmlAttribute]
        public string EventId { get; set; }

        [XmlAttribute]
        public string Description { get; set; }
    }
}
