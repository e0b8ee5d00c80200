/*
 * Declares small types shared by diagnostic jobs: a holder that pairs a service tag with a tool
 * name and a priority, plus enumerations of diagnostic tools, pending queues and credential types.
 */
using System;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.SharedLibrary;


namespace Torritix.Services.PHome.Jobs
{
    public class ThreadPoolState
    {
        public String ServiceTag { get; set; }
        public String DiagnosticTool { get; set; }
        public int Priority { get; set; }
    }   

    public enum DiagnosticTool
    {
        /// <summary>
        /// As the first member, this is the enum's default value; DetermineDiagnosticTool starts
        /// from it.
        /// </summary>
        NOT_APPLICABLE,
        DSET,
        LASSO
    }

    public enum PendingQueue
    {
        AUTO_QUEUE,
        PERIODIC_COLLECTION_QUEUE,
        IMMEDIATE_COLLECTION_QUEUE,
        UNKNOWN
    }

    public enum DSETDiagnosticCredentialType
    {
        WINDOWS, ESX, LINUX, UNKNOWN
    }

}
