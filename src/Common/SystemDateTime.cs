/*
 * Formats a date-time as a compact timestamp (year, month and day, then a dash and 24-hour time),
 * which is used to name log and error files.
 */
using System;

namespace Common
{
    public static class SystemDateTime
    {
        public const string StandardTimeStampPattern = "yyyyMMdd-HHmmss";
        public static string StandardNowTimeStamp
        {
            get { return StandardDateTimeStamp(DateTime.Now); }
        }
        public static string StandardDateTimeStamp(DateTime dateTime)
        {
            return dateTime.ToString(StandardTimeStampPattern);
        }

    }
}
