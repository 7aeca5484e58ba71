using System;

namespace Quaravel
{
    internal static class DateTimeExtensions
    {
        /// <summary>
        /// A Java time stamp counts milliseconds since 1970-01-01 UTC.
        /// </summary>
        public static DateTime JavaTimeStampToDateTime(this long pMilliseconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(pMilliseconds);
        }
    }
}
