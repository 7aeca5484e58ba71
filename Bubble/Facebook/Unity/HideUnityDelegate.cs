namespace Facebook.Unity
{
    /// <summary>
    /// Represents a delegate which is called when the Facebook SDK has been lauched.
    /// </summary>
    /// <param name="isUnityShown">If set to <c>true</c> this should pause the game.</param>
    public delegate void HideUnityDelegate(bool isUnityShown);
}
