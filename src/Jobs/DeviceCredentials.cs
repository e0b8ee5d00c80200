/*
 * Holds the login details for one device, with the enable password and community string optional;
 * the constructors set any part they don't take to null.
 */
namespace Torritix.Services.PHome.Jobs
{
    public struct DeviceCredentials
    {
        public string userName;
        public string password;
        public string enablePassword;
        public string communityString;

        public DeviceCredentials(string uName, string pwd)
        {
            userName = uName;
            password = pwd;
            enablePassword = null;
            // Neither constructor takes a community string, so it can only be set by assigning the
            // public field afterwards.
            communityString = null;
        }

        public DeviceCredentials(string uName, string pwd, string ePwd)
        {
            userName = uName;
            password = pwd;
            enablePassword = ePwd;
            communityString = null;
        }
    }
}
