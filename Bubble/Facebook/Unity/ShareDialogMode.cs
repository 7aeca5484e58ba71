namespace Facebook.Unity
{
    /// <summary>
    /// The type of Dialog to use to share a link.
    /// </summary>
    public enum ShareDialogMode
    {
        /// <summary>
        /// AUTOMATIC is 0, so it is the default mode.
        /// </summary>
        AUTOMATIC,
        NATIVE,
        WEB,
        FEED
    }
}
