namespace Facebook.Unity
{
    /// <summary>
    /// Share result.
    /// </summary>
    public interface IShareResult : IResult
    {
        /// <summary>
        /// Gets the post identifier.
        /// </summary>
        /// <value>The post identifier.</value>
        string PostId { get; }
    }
}
