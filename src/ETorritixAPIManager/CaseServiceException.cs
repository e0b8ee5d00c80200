using System;

namespace Torritix.Services.PHome.ETorritixAPIManager
{
    /// <summary>
    /// The case server answered a case query with an error.
    /// </summary>
    public class CaseServiceException : Exception
    {
        public CaseServiceException(string message) : base(message)
        {
        }
    }
}
