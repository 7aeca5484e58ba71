namespace Facebook.Unity.Mobile.Android
{
    /// <summary>
    /// Represents a Java class.
    /// </summary>
    internal interface IAndroidJavaClass
    {
        /// <summary>
        /// methodName is the name of the Java static method; T is its return type.
        /// </summary>
        T CallStatic<T>(string methodName);

        void CallStatic(string methodName, params object[] args);
    }
}
