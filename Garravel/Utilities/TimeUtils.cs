/*
 * Converts between DateTime values and Unix-epoch timestamps, caches one UTC clock reading per
 * Unity frame, splits second counts into display units, and shifts timestamps by a server time
 * offset. CurrentFrameTime and its two private fields are the only shared state; every other
 * member is a pure calculation over its arguments.
 */
using System;
using UnityEngine;

namespace Garravel {

    public static class TimeUtils {

        #region Consts

        public const int HOURS_IN_DAY = 24;
        public const int MINUTES_IN_HOUR = 60;
        public const int MINUTES_IN_DAY = MINUTES_IN_HOUR * HOURS_IN_DAY;
        public const int SECONDS_IN_MINUTE = 60;
        public const int SECONDS_IN_HOUR = SECONDS_IN_MINUTE * MINUTES_IN_HOUR;
        public const int SECONDS_IN_DAY = SECONDS_IN_HOUR * HOURS_IN_DAY;


        /// <summary>
        /// DateTime subtraction ignores Kind, so the timestamp helpers give UTC-based timestamps
        /// only when callers pass UTC dates.
        /// </summary>
        public static readonly DateTime UNIX_EPOCH_BEGIN = new DateTime(1970, 1, 1);

        #endregion

        #region Public methods

        public static double GetTimestampInSeconds() {
            return (DateTime.UtcNow - UNIX_EPOCH_BEGIN).TotalSeconds;
        }

        public static double GetTimestampInMiliSeconds() {
            return (DateTime.UtcNow - UNIX_EPOCH_BEGIN).TotalMilliseconds;
        }

        public static double DateTimeToTimestampInSeconds(DateTime date) {
            return (date - UNIX_EPOCH_BEGIN).TotalSeconds;
        }

        public static double DateTimeToTimestampInMiliseconds(DateTime date) {
            return (date - UNIX_EPOCH_BEGIN).TotalMilliseconds;
        }

        public static DateTime DateTimeFromTimestampInSeconds(double seconds) {
            return UNIX_EPOCH_BEGIN + TimeSpan.FromSeconds(seconds);
        }

        public static DateTime DateTimeFromTimestampInMiliseconds(double miliseconds) {
            return UNIX_EPOCH_BEGIN + TimeSpan.FromMilliseconds(miliseconds);
        }

        /// <summary>
        /// Reads DateTime.UtcNow at most once per Unity frame, so every caller in one frame, such
        /// as the scheduler's precise-task loop, compares against the same instant.
        /// </summary>
        public static DateTime CurrentFrameTime {
            get {
                if (Time.frameCount != currentFrameNumber) {
                    currentFrameTime = DateTime.UtcNow;
                    currentFrameNumber = Time.frameCount;
                    return currentFrameTime;
                }
                return currentFrameTime;
            }
        }

        public static double CurrentFrameTimestampInSeconds {
            get {
                return DateTimeToTimestampInSeconds(CurrentFrameTime);
            }
        }

        /// <summary>
        /// Returns null or smaller of two nullable DateTimes.
        /// </summary>
        public static DateTime? GetSmaller(DateTime? a, DateTime? b) {
            // When both have values, equal dates fall through and return b; when only b has a
            // value, or neither does, b is returned, so the result is null only if both are null.
            if (a.HasValue && b.HasValue) {
                if (a.Value < b.Value) {
                    return a;
                }
            }
            else if (a.HasValue) {
                return a;
            }
            return b;
        }

        public static void SplitToalSecondsToDaysHoursMinutesAndSeconds(long inputSeconds, out long days, out long hours, out long minutes, out long seconds) {
            // Hours and minutes wrap with modulo while days do not: 90061 seconds gives 1 day, 25
            // % 24 = 1 hour, 1501 % 60 = 1 minute and 1 second; negative input gives negative
            // parts because integer division truncates toward zero.
            days = inputSeconds / SECONDS_IN_DAY;
            hours = (inputSeconds / SECONDS_IN_HOUR) % HOURS_IN_DAY;
            minutes = (inputSeconds / SECONDS_IN_MINUTE) % MINUTES_IN_HOUR;
            seconds = inputSeconds % SECONDS_IN_MINUTE;
        }

        public static void SplitToalSecondsToDaysHoursAndMinutes(long inputSeconds, out long days, out long hours, out long minutes) {
            days = inputSeconds / SECONDS_IN_DAY;
            hours = (inputSeconds / SECONDS_IN_HOUR) % HOURS_IN_DAY;
            // Seconds are dropped, but any positive total up to 60 reports one minute so a short
            // remainder never shows as zero; above 60, minutes truncate, so 119 seconds gives 1
            // minute.
            if (inputSeconds > SECONDS_IN_MINUTE) {
                minutes = (inputSeconds / SECONDS_IN_MINUTE) % MINUTES_IN_HOUR;
            }
            else if (inputSeconds > 0) {
                minutes = 1;
            }
            else {
                minutes = 0;
            }
        }

        public static void SplitTotalSecondsToHoursMinutesAndSeconds(long inputSeconds, out long hours, out long minutes, out long seconds) {
            // Hours are not wrapped into days, so 90061 seconds gives 25 hours, 1 minute, 1
            // second.
            hours = inputSeconds / SECONDS_IN_HOUR;
            minutes = (inputSeconds / SECONDS_IN_MINUTE) % MINUTES_IN_HOUR;
            seconds = inputSeconds % SECONDS_IN_MINUTE;
        }

        public static void SplitTotalSecondsToHoursAndMinutes(long inputSeconds, out long hours, out long minutes) {
            hours = inputSeconds / SECONDS_IN_HOUR;
            // Same rounding as the days variant: 1 to 60 seconds reports 1 minute, zero or
            // negative input reports 0 minutes.
            if (inputSeconds > SECONDS_IN_MINUTE) {
                minutes = (inputSeconds / SECONDS_IN_MINUTE) % MINUTES_IN_HOUR;
            }
            else if (inputSeconds > 0) {
                minutes = 1;
            }
            else {
                minutes = 0;
            }
        }

        public static void SplitTotalSecondsToMinutesAndSeconds(long inputSeconds, out long minutes, out long seconds) {
            // Minutes are unbounded: 3725 seconds gives 62 minutes and 5 seconds.
            minutes = inputSeconds / SECONDS_IN_MINUTE;
            seconds = inputSeconds % SECONDS_IN_MINUTE;
        }

        #endregion

        #region Private fields

        private static DateTime currentFrameTime;
        /// <summary>
        /// Starts at -1 so the first read of CurrentFrameTime differs from the frame count and
        /// samples the clock.
        /// </summary>
        private static int currentFrameNumber = -1;
        #endregion

        public static double TimestampInSecondsLocalToServer(this IServerTimeProvider serverTimeProvider, double timestamp) {
            // Adds ServerTimeOffset to a local timestamp; the conversion below subtracts the
            // offset read from an IServerTimeManager instead.
            return timestamp + serverTimeProvider.ServerTimeOffset.TotalSeconds;
        }

        public static double TimestampInSecondsServerToLocal(this IServerTimeManager serverTimeProvider, double timestamp) {
            return timestamp - serverTimeProvider.ServerTimeOffset.TotalSeconds;
        }

        public static double AbsoluteSecondsBetweenDates(DateTime a, DateTime b) {
            // Argument order does not matter because the difference is made positive.
            return Math.Abs((b - a).TotalSeconds);
        }

        public static DateTime ConvertLocalToUTC(DateTime a)
        {
            // If no current zone is available, the error is logged and the input is returned
            // unconverted.
            var zone = TimeZone.CurrentTimeZone;
            if(zone != null)
                return zone.ToUniversalTime(a);
            Debug.LogError("Can't convert time from local to UTC: " + a);
            return a;
        }

        public static DateTime ConvertUTCToLocal(DateTime a) {
            var zone = TimeZone.CurrentTimeZone;
            if (zone != null)
                return zone.ToLocalTime(a);
            Debug.LogError("Can't convert time from UTC to local: " + a);
            return a;
        }

    }
}
