namespace Garravel.Social
{
    public interface ISocialUser
    {
        string identifier { get; }
        string secondaryIdentifier { get; }
        string gameIdentifier { get; }
        string name { get; }
        /// <summary>
        /// global:: reaches ContactStats in the global namespace, outside Garravel.
        /// </summary>
        global::ContactStats stats { get; }
        ISocialService sourceService { get; }

        /// <summary>
        /// Returns a request object, not the avatar itself.
        /// </summary>
        SocialUserAvatarRequest LoadAvatar();
    }
}
