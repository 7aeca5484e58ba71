namespace Facebook.Unity
{
    /// <summary>
    /// The platform that unity is running on.
    /// </summary>
    public enum FacebookUnityPlatform
    {
        /// <summary>
        /// Unknown is 0, so an unset platform value reads as Unknown.
        /// </summary>
        Unknown = 0,
        Android = 1,
        IOS = 2,
        WebGL = 3,
        WebPlayer = 4
    }
}
