/*
 * Converts TimeSpan values to and from "H:MM" or "HH:MM" text and fractional hours held in a
 * float. Parsing returns null for text it does not recognise but throws when the form is right and
 * the hour or minute is out of range. The float conversions keep only hours and whole minutes.
 */
using System;
using System.Text.RegularExpressions;

namespace System
{
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// The pattern must cover the whole string, with one or two hour digits and exactly two
        /// minute digits, so "7:05" and "07:05" match but "7:5" and "07:05:00" do not.
        /// </summary>
        public static readonly Regex TimeHourMinutes = new Regex(@"^([0-9]{1,2}):([0-9]{2})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        public static int ConvertToInt(string value) => (int)Convert.ChangeType(value, TypeCode.Int32, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns TimeSpan, null on no time and exception on parsing error
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static TimeSpan? ToTimeSpan(this string value)
        {
            if (String.IsNullOrEmpty(value)) return null;

            Match m;

            if ((m = TimeHourMinutes.Match(value)).Success)
            {
                var groups = m.Groups;
                var hour = ConvertToInt(groups[1].Value);
                var minute = ConvertToInt(groups[2].Value);

                // The pattern allows hours up to 99, so "24:00" or "7:60" reach these checks and
                // throw instead of returning null.
                if (hour < 0 || hour > 23) throw new Exception($"Invalid hour {hour} for parsing to timespan");
                if (minute < 0 || minute > 59) throw new Exception($"Invalid minute {minute} for parsing to timespan");

                return new TimeSpan(hour, minute, 0);
            }

            return null;
        }

        public static string AsTimestamp(this TimeSpan? time)
        {
            if (time.HasValue)
            {
                // hh is the zero-padded hours component, so 7:05 gives "07:05", and any day part
                // is not shown.
                return time.Value.ToString("hh\\:mm");
            }
            return null;
        }

        [Obsolete]
        public static TimeSpan? GetFromFloat(this float? timeIndication)
        {
            if (!timeIndication.HasValue)
                return null;

            var rest = timeIndication.Value % 1;

            var hours = (int)(timeIndication - rest);

            return new TimeSpan(hours, (int)(60 * rest), 0);
        }

        [Obsolete]
        public static TimeSpan? GetFromFloat(this float timeIndication)
        {
            var rest = timeIndication % 1;

            var hours = (int)(timeIndication - rest);
            return new TimeSpan(hours, (int)(60 * rest), 0);
        }

        public static TimeSpan? HoursToTimeSpan(this float? timeIndication)
        {
            if (!timeIndication.HasValue)
                return null;

            // The whole part gives hours and the fraction times 60, truncated, gives minutes: 7.5
            // gives 7:30 and 7.99 gives 7:59.
            var rest = timeIndication.Value % 1;

            var hours = (int)(timeIndication - rest);

            return new TimeSpan(hours, (int)(60 * rest), 0);
        }

        public static TimeSpan? HoursToTimeSpan(this float timeIndication)
        {
            var rest = timeIndication % 1;

            var hours = (int)(timeIndication - rest);
            return new TimeSpan(hours, (int)(60 * rest), 0);
        }

        public static float? SetAsFloat(this TimeSpan? time)
        {
            if (!time.HasValue)
                return null;

            // Seconds and days are ignored; 7:30 gives 7.5.
            return time.Value.Hours + (float)time.Value.Minutes / 60;
        }

        public static float? SetAsFloat(this TimeSpan time)
        {
            return time.Hours + (float)time.Minutes / 60;
        }
    }
}
