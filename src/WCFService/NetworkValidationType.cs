namespace Torritix.Services.Ph.Ome.PhomePluginWCFService
{
    /// <summary>
    /// The connectivity tests to the vendor's services; each setting of the same name holds the URL to reach.
    /// </summary>
    public enum NetworkValidationType
    {
        CheckConnectivityToACM,
        CheckConnectivityToFileUploadServer,
        CheckOlaHyperLink,
        CheckOmeeTorritix,
        CheckSupportAssistOmeeTorritix,
        CheckTechDirect
    }
}
