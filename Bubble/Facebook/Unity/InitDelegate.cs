namespace Facebook.Unity
{
    /// <summary>
    /// Represents a delegate which is called when the Facebook SDK has been lauched.
    /// </summary>
    public delegate void InitDelegate();
}
