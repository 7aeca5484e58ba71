namespace Facebook.Unity
{
    /// <summary>
    /// Represents the result of a login request.
    /// </summary>
    public interface ILoginResult : IResult
    {
        /// <summary>
        /// Gets the access token representing the login.
        /// </summary>
        /// <value>The access token.</value>
        AccessToken AccessToken { get; }
    }
}
