using Torritix.Services.PHome.Setting;

namespace Torritix.Services.Ph.Ome.ConnectorManager
{
    /// <summary>
    /// Hands out the connector to the OME console named by the OMEUrl setting.
    /// </summary>
    public class ConsoleConnector
    {
        public static IConnector Connector
        {
            get { return new OmeRestConnector(Settings.GetInstance().OMEUrl); }
        }
    }
}
