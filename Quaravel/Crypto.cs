/*
 * MD5 is left to DataUtils; HMACSHA1 keys a System.Security.Cryptography HMAC with the UTF-8 key
 * and hex-encodes the digest of the UTF-8 message.
 */
using System.Text;
using Quaravel.Utilities;

namespace Quaravel
{
    /// <summary>
    /// Digests as lowercase hex text of the UTF-8 bytes.
    /// </summary>
    internal static class Crypto
    {
        public static string MD5(string pText)
        {
            return Garravel.DataUtils.CalculateHashMD5(pText);
        }

        public static string HMACSHA1(string pMessage, string pKey)
        {
            // A null key is used as empty.
            using (var hmac = new System.Security.Cryptography.HMACSHA1(Encoding.UTF8.GetBytes(pKey ?? string.Empty)))
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(pMessage)).ToHexString();
        }
    }
}
