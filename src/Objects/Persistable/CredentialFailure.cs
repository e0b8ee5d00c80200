using System;

namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// Failed logins of one user name, so that validation stops before an account locks out.
    /// </summary>
    public class CredentialFailure
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public int Failurecount { get; set; }
        public DateTime FailedTimeStamp { get; set; }
    }
}
