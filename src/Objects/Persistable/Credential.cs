namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// A user name and an encrypted password.
    /// </summary>
    public class Credential
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
