/*
 * Formats a DateTime with the "s" pattern and appends the local zone's UTC offset.
 */
using System;

namespace Jalsatro.Extensions
{
    public static class DateTimeExtensions
    {
        public static string ToUTCInIsoFormat(this DateTime dateTime)
        {
            var offset = TimeZone.CurrentTimeZone.GetUtcOffset(dateTime);
            // The hhmm format drops the sign, so -5:30 becomes -0530.
            var sign = offset < TimeSpan.Zero ? "-" : "+";
            var timezone = sign + offset.ToString("hhmm");
            return dateTime.ToString("s") + timezone;
        }
    }
}
