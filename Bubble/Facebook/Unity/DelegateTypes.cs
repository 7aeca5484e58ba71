using System.Security.Cryptography;

namespace Facebook.Unity
{
    /// <summary>
    /// Represents a delegate which is called when a Facebook actions.
    /// </summary>
    /// <param name="result">Result.</param>
    public delegate void FacebookDelegate<T>(T result) where T : IResult;
}
