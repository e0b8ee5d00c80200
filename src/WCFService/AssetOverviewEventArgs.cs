using System;

namespace Torritix.Services.Ph.Ome.PhomePluginWCFService
{
    /// <summary>
    /// The device to run diagnostics for now.
    /// </summary>
    public class AssetOverviewEventArgs : EventArgs
    {
        public string deviceServiceTag { get; set; }
    }
}
