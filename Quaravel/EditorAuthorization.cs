namespace Quaravel
{
    /// <summary>
    /// Sign-in where no Quaravel client app exists (the editor): with a user name and password,
    /// set through SetCredentials.
    /// </summary>
    public class EditorAuthorization : PasswordAuthorization
    {
        public EditorAuthorization(HostConfiguration pHost, string pClientId) : base(pHost, pClientId)
        {
        }
    }
}
