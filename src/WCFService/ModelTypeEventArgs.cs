using System;

namespace Torritix.Services.Ph.Ome.PhomePluginWCFService
{
    /// <summary>
    /// The device model whose collection schedule changed.
    /// </summary>
    public class ModelTypeEventArgs : EventArgs
    {
        public string modelType { get; set; }
    }
}
