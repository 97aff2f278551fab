using System;
using System.Globalization;

namespace System
{
    public static class DateTimeExtension
    {
        public static DateTime WeekToDatetime(this DateTimeFormatInfo FormatInfo, int Year, int Week)
        {
            // Only weeks 1 to 53 are accepted; whether week 53 exists in that year is not checked.
            if (Week <= 0 || Week > 53)
                throw new ArgumentException("Invalid weeknumber", "week");

            DateTime dt = new DateTime(Year, 1, 1);

            switch (FormatInfo.CalendarWeekRule)
            {
                // Only the four-day rule with a Sunday or Monday week start is handled; every
                // other combination throws.
                case CalendarWeekRule.FirstFourDayWeek:
                    // First of all we have to find first weekday of first week.
                    switch (FormatInfo.FirstDayOfWeek)
                    {
                        case DayOfWeek.Sunday:
                            //1. Jan, MAY be weekday for first week of year.
                            if (dt.DayOfWeek > DayOfWeek.Wednesday)
                                // No! This jan is weekday for last week of prev year. So first weekday is next sunday
                                dt = dt.AddDays(7 * (((int)dt.DayOfWeek) > (int)DayOfWeek.Wednesday ? 1 : 0));

                            // Take first weekday (Sunday)
                            dt = dt.AddDays(-1 * ((int)dt.DayOfWeek - (int)DayOfWeek.Sunday));
                            break;

                        case DayOfWeek.Monday:
                            // If 1 January is Friday or Saturday it belongs to the previous year's
                            // last week, so moving a week ahead and then back to Monday lands on
                            // the first Monday of week 1.
                            if (dt.DayOfWeek > DayOfWeek.Thursday)
                                dt = dt.AddDays(7 * (((int)dt.DayOfWeek) > (int)DayOfWeek.Thursday ? 1 : 0));
                            // When 1 January is Sunday, DayOfWeek 0 minus Monday 1 adds one day,
                            // giving 2 January, the Monday of week 1.
                            dt = dt.AddDays(-1 * ((int)dt.DayOfWeek - (int)DayOfWeek.Monday));
                            break;

                        default:
                            throw new NotImplementedException();
                    }

                    break;

                default:
                    throw new NotImplementedException();
            }
            // Week 1 start plus whole weeks; for example week 3 is the week 1 start plus 14 days.
            return dt.AddWeeks(Week - 1);
        }

        public static string ToShortDateString(this DateTime dt)
        {
            return dt.ToString("d");
        }

        /// <summary>
        /// Packs the fields as yyyyMMddHHmmss decimal digits; 2024-03-05 14:07:09 gives
        /// 20240305140709. This is not seconds since an epoch.
        /// </summary>
        public static long ToTimestamp(this DateTime dt) => ((dt.Year * 10000000000L) + (dt.Month * 100000000) + (dt.Day * 1000000) + (dt.Hour * 10000) + (dt.Minute * 100) + dt.Second);

        public static string ConvertDateToW3CTime(this DateTime date)
        {
            return ConvertDateToW3CTime(date, TimeZoneInfo.Local);
        }

        public static string ConvertDateToW3CTime(this DateTime date, TimeZoneInfo timezoneInfo)
        {
            // Now find the time offsets
            TimeSpan offset = timezoneInfo.GetUtcOffset(date);

            // The clock text is the time in that zone, so it matches the offset appended to it.
            return TimeZoneInfo.ConvertTime(date, timezoneInfo).ToString("yyyy-MM-ddTHH:mm:ss") +
                (offset == TimeSpan.Zero ? "Z" : String.Format("{0}{1:00}:{2:00}", offset > TimeSpan.Zero ? "+" : "-", Math.Abs(offset.Hours), Math.Abs(offset.Minutes)));
        }

        public static string Rfc3339(this DateTime datetime)
        {
            DateTime utc_time = TimeZoneInfo.ConvertTime(datetime, TimeZoneInfo.Utc);
            // The invariant culture keeps separators fixed; K writes "Z" because the value has UTC
            // kind.
            return utc_time.ToString("yyyy-MM-dd'T'HH:mm:ss.fffK", DateTimeFormatInfo.InvariantInfo);
        }

        public static bool CompareRoundedOnSeconds(this DateTime datetime, DateTime match)
        {
            // Truncates rather than rounds, so 12:00:00.9 and 12:00:00.1 compare equal but
            // 12:00:00.9 and 12:00:01.0 do not.
            var t1 = datetime.AddTicks(-(datetime.Ticks % TimeSpan.TicksPerSecond));
            var t2 = match.AddTicks(-(match.Ticks % TimeSpan.TicksPerSecond));

            return t1 == t2;
        }

        public static bool IsToday(this DateTime datetime)
        {
            return datetime.Date == DateTime.Now.Date;
        }

        public static DateTime RoundToSecond(this DateTime datetime)
        {
            // Despite the name this truncates the sub-second part.
            return datetime.AddTicks(-(datetime.Ticks % TimeSpan.TicksPerSecond));
        }

        public static DateTime FloorToMinute(this DateTime dt)
        {
            // Kind is carried over so a UTC or local value keeps its meaning.
            return new DateTime(
                dt.Year,
                dt.Month,
                dt.Day,
                dt.Hour,
                dt.Minute,
                0,
                kind: dt.Kind
            );
        }

        public static DateTime FloorToSecond(this DateTime dt)
        {
            return new DateTime(
                dt.Year,
                dt.Month,
                dt.Day,
                dt.Hour,
                dt.Minute,
                dt.Second,
                kind: dt.Kind
            );
        }

        public static DateTime FirstOfMonth(this DateTime dt)
        {
            // Kind is not carried over here; the result is always Unspecified.
            return new(
                dt.Year,
                dt.Month,
                1
            );
        }

        public static DateTime LastOfMonth(this DateTime dt)
        {
            return new(
                dt.Year,
                dt.Month,
                DateTime.DaysInMonth(dt.Year, dt.Month)
            );
        }

        /// <summary>
        /// Output: yyyymmdd
        /// </summary>
        public static int DateTimestamp(this DateTime dt)
        {
            return dt.Year * 10000 + dt.Month * 100 + dt.Day;
        }

        public static double UnixTicks(this DateTime dt)
        {
            // The epoch is Unspecified kind, so only tick counts are compared; fractional
            // milliseconds are kept.
            DateTime zeroDate = new DateTime(1970, 1, 1);
            DateTime tempDate = dt.ToUniversalTime();
            TimeSpan span = new TimeSpan(tempDate.Ticks - zeroDate.Ticks);
            return span.TotalMilliseconds;
        }
        /// <summary>
        /// Implementation of epoch time
        /// </summary>
        public static long EpochTime(this DateTime dtCurTime)
        {
            // The epoch is set eight hours after midnight, so results are offset by 28800 seconds
            // from Unix time for the same instant.
            DateTime dt1970 = new DateTime(1970, 1, 1, 8, 0, 0);
            TimeSpan tsp = dtCurTime.Subtract(dt1970);
            return (tsp.Days * 24 + tsp.Hours) * 3600 + tsp.Minutes * 60 + tsp.Seconds;
        }

        /// <summary>
        /// Get the start of the week (with time set to 00:00) based on the local culture FirstDayOfWeek definition
        /// Nederland: monday
        /// </summary>
        public static DateTime FirstDayOfWeek(this DateTime dt)
        {
            var firstDayOfWeek = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

            return FirstDayOfWeek(dt, firstDayOfWeek);
        }

        /// <summary>
        /// Get the start of the week (with time set to 00:00) based on the defined FirstDayOfWeek definition
        /// </summary>
        public static DateTime FirstDayOfWeek(this DateTime dt, DayOfWeek definedFirstDayOfWeek)
        {
            DayOfWeek currentDayOfWeek = dt.DayOfWeek;
            if (definedFirstDayOfWeek == currentDayOfWeek)
            {
                return dt.Date;
            }
            else if (currentDayOfWeek < definedFirstDayOfWeek)
            {
                // Steps back into the previous week. For example, with a Monday start, a Sunday
                // (0) goes back 7 - 1 = 6 days.
                return dt.AddDays(-7 + (definedFirstDayOfWeek - currentDayOfWeek)).Date;
            }
            else
            {
                // The time of day is dropped only after the day shift.
                return dt.AddDays(-1 * (currentDayOfWeek - definedFirstDayOfWeek)).Date;
            }
        }

        /// <summary>
        /// Get the last day of the week (with time set to 00:00) based on the local culture FirstDayOfWeek definition
        /// Nederland: Sunday
        /// </summary>
        public static DateTime LastDayOfWeek(this DateTime dt)
        {
            var firstDayOfWeek = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

            return LastDayOfWeek(dt, firstDayOfWeek);
        }

        /// <summary>
        /// Get the last day of the week (with time set to 00:00) based on the defined FirstDayOfWeek definition
        /// </summary>
        public static DateTime LastDayOfWeek(this DateTime dt, DayOfWeek definedFirstDayOfWeek)
        {
            // Returns the start of the last day, not its end, so a Between range up to it excludes
            // that day's later hours.
            return FirstDayOfWeek(dt, definedFirstDayOfWeek).AddDays(6);
        }

        /// <summary>
        /// Gets the ISO 8601 week number, based on Monday as first day of the week
        /// Helper to make the following code look less like dark voodoo:
        /// 
        /// GregorianCalendar calendar = CultureInfo.InvariantCulture.Calendar as GregorianCalendar;
        /// calendar.GetWeekOfYear(new DateTime(2012, 1, 1), CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        /// 
        /// </summary>
        public static int GetIso8601WeekOfYear(this DateTime now)
        {
            var cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
            var invariantCultureCalendar = CultureInfo.InvariantCulture.Calendar;

            DayOfWeek firstDayOfWeek = cultureInfo.DateTimeFormat.FirstDayOfWeek;
            CalendarWeekRule calendarWeekRule = cultureInfo.DateTimeFormat.CalendarWeekRule;

            // Seriously wtf. All of this is to be ISO 8601 compliant so that weeknr's use monday as the firstDayOfWeek, while leaving customers
            // with a default CurrentCulture field where you can't expect them to regionalize this in whatever crazy country whatever local calendar whatever.
            if (firstDayOfWeek == DayOfWeek.Monday && calendarWeekRule == CalendarWeekRule.FirstFourDayWeek)
            {
                DayOfWeek day = invariantCultureCalendar.GetDayOfWeek(now);
                // Only with a Monday start and the four-day rule does Monday to Wednesday shift to
                // Thursday. The Thursday of an ISO week always lies in the year owning that week,
                // which corrects 29 to 31 December values that .NET's rule would otherwise number
                // 53.
                if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday)
                {
                    now = now.AddDays(3);
                }
            }
            
            // Other culture settings fall through unshifted and give that culture's own week
            // number, not the ISO one.
            return invariantCultureCalendar.GetWeekOfYear(now, cultureInfo.DateTimeFormat.CalendarWeekRule, firstDayOfWeek);
        }

        /// <summary>
        /// Gets the ISO 8601 week number, based on Monday as first day of the week
        ///
        /// Helper to make the following code look less like dark voodoo:
        /// 
        /// GregorianCalendar calendar = CultureInfo.InvariantCulture.Calendar as GregorianCalendar;
        /// calendar.GetWeekOfYear(new DateTime(2012, 1, 1), CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        /// 
        /// </summary>
        public static int GetIso8601WeekWithYear(this DateTime now)
        {
            var cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
            var invariantCultureCalendar = CultureInfo.InvariantCulture.Calendar;

            DayOfWeek firstDayOfWeek = cultureInfo.DateTimeFormat.FirstDayOfWeek;
            CalendarWeekRule calendarWeekRule = cultureInfo.DateTimeFormat.CalendarWeekRule;

            int retYear = now.Year;
            int month = now.Month;
            int retWeek;

            // Seriously wtf. All of this is to be ISO 8601 compliant so that weeknr's use monday as the firstDayOfWeek, while leaving customers
            // with a default CurrentCulture field where you can't expect them to regionalize this in whatever crazy country whatever local calendar whatever.
            if (firstDayOfWeek == DayOfWeek.Monday && calendarWeekRule == CalendarWeekRule.FirstFourDayWeek)
            {
                DayOfWeek day = now.DayOfWeek;
                if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday)
                {
                    now = now.AddDays(3);
                }
            }

            retWeek = invariantCultureCalendar.GetWeekOfYear(now, cultureInfo.DateTimeFormat.CalendarWeekRule, firstDayOfWeek);


            // Year transition may result in mismatch between year-week and year-relative-to-current-date. 
            // 2012-09-15 = 201237 instead 201137
            // 2012-01-02 = 201201 instead 201301
            if (month == 12 && retWeek < 26)
            {
                retYear++;
            }
            else if (month == 1 && retWeek > 26)
            {
                retYear--;
            }

            // And final output yearweek = year*100+week
            return retYear * 100 + retWeek;
        }

        public static DateTime AddWeeks(this DateTime dateTime, int weeks)
        {
            return dateTime.AddDays(7 * weeks);
        }

        [Obsolete]
        public static DateTime AddWorkingDays(this DateTime date, int Days)
        {
            // Whole blocks of five workdays each add a full calendar week.
            date = date.AddDays(Days / 5 * 7);
            int day = (int)date.DayOfWeek;
            // A date landing on a weekend is pushed on to Monday before the remaining days are
            // added.
            if (day == (int)DayOfWeek.Sunday)
            {
                date = date.AddDays(1);
                day = (int)date.DayOfWeek;
            }
            else if (day == (int)DayOfWeek.Saturday)
            {
                date = date.AddDays(2);
                day = (int)date.DayOfWeek;
            }
            int days = Days % 5;
            if (days > 0)
            {
                date = date.AddDays(days);
                // If the remainder passes Friday (day 5), the weekend is skipped; for example
                // Thursday (4) plus 2 days gives Monday.
                if (day + days > (int)DayOfWeek.Friday)
                {
                    date = date.AddDays(2);
                }
            }
            return date;
        }

        /// <summary>
        /// Add workdays to the date.
        /// </summary>
        public static DateTime AddWorkDays(this DateTime datetime, int workdays)
        {
            // Assumes a weekday start and adds two days for every full five; 7 workdays from
            // Monday adds 9 days and lands on a Wednesday. A remainder that passes Friday skips the
            // weekend too, so Friday plus 1 gives Monday.
            var days = workdays + (workdays / 5) * 2;
            if ((int)datetime.DayOfWeek + workdays % 5 > (int)DayOfWeek.Friday) days += 2;
            return datetime.AddDays(days);
        }

        public static bool InBetween(this DateTime dateTime, TimeSpan start, TimeSpan end)
        {
            TimeSpan time = dateTime.TimeOfDay;

            // Seconds of start and end are dropped; the start is inclusive and the end exclusive.
            TimeSpan truncateSeconds = new TimeSpan(start.Hours, start.Minutes, 0);
            TimeSpan truncateEndSeconds = new TimeSpan(end.Hours, end.Minutes, 0);

            // A start after the end is read as a range that spans midnight, such as 22:00 to
            // 06:00. Equal bounds match nothing.
            if (truncateSeconds > truncateEndSeconds)
            {
                return ((truncateSeconds <= time) || (time < truncateEndSeconds));
            }
            else
            {
                return ((truncateSeconds <= time) && (time < truncateEndSeconds));
            }
        }

        public static bool InBetween(this DateTime? dateTime, TimeSpan start, TimeSpan end)
        {
            if (!dateTime.HasValue)
            {
                return false;
            }

            TimeSpan time = dateTime.Value.TimeOfDay;

            TimeSpan truncateSeconds = new TimeSpan(start.Hours, start.Minutes, 0);
            TimeSpan truncateEndSeconds = new TimeSpan(end.Hours, end.Minutes, 0);

            if (truncateSeconds > truncateEndSeconds)
            {
                return ((truncateSeconds <= time) || (time < truncateEndSeconds));
            }
            else
            {
                return ((truncateSeconds <= time) && (time < truncateEndSeconds));
            }
        }

        public static bool Between(this DateTime? date, DateTime start, DateTime end)
        {
            if (!date.HasValue)
            {
                return false;
            }

            // Both bounds are inclusive and compared to the tick, time included.
            if (date.Value < start)
            {
                return false;
            }
            if (date.Value > end)
            {
                return false;
            }

            return true;
        }

        public static DateTime? ToLocalTime(this DateTime? datetime)
        {
            if (!datetime.HasValue)
            {
                return datetime;
            }

            switch (datetime.Value.Kind)
            {
                case DateTimeKind.Unspecified:
                    // An Unspecified value is relabelled as Local without shifting the clock; only
                    // UTC values are converted.
                    return DateTime.SpecifyKind(datetime.Value, DateTimeKind.Local);
                case DateTimeKind.Utc:
                    return datetime.Value.ToLocalTime();
                default:
                    return datetime;
            }
        }

        /// <summary>
        /// Converts DateTime to YYYYMMDD
        /// </summary>
        public static int ToDateStamp(this DateTime? datetime)
        {
            if (!datetime.HasValue)
            {
                // A missing value throws, where the date helpers above return null or false.
                throw new NullReferenceException();
            }

            return datetime.Value.ToDateStamp();
        }

        /// <summary>
        /// Converts DateTime to YYYYMMDD
        /// </summary>
        public static int ToDateStamp(this DateTime datetime)
        {
            // For example 2024-03-05 gives 20240305.
            return datetime.Year * 10000 + datetime.Month * 100 + datetime.Day;
        }

        /// <summary>
        /// Converts DateTime to YYYYMM
        /// </summary>
        public static int ToDateMonthStamp(this DateTime datetime)
        {
            return datetime.Year * 100 + datetime.Month;
        }

        public static string ToShortDateString(this DateTime? datetime)
        {
            if (!datetime.HasValue)
            {
                throw new NullReferenceException();
            }

            return datetime.Value.ToString("d");
        }

        public static DateTime? Date(this DateTime? datetime)
        {
            if (!datetime.HasValue)
            {
                return null;
            }

            return datetime.Value.Date;
        }

        public static int Day(this DateTime? datetime)
        {
            if (!datetime.HasValue)
            {
                throw new NullReferenceException();
            }

            return datetime.Value.Day;
        }

        public static String ToString(this DateTime? datetime, string format)
        {
            if (!datetime.HasValue)
            {
                throw new NullReferenceException();
            }

            return datetime.Value.ToString(format);
        }


        public static bool IsToday(this DateTime? datetime)
        {
            if (!datetime.HasValue)
            {
                return false;
            }

            return datetime.Value.Date == System.DateTime.Now.Date;
        }

        public static DateTime? Tomorrow(this DateTime? datetime)
        {
            if (!datetime.HasValue)
            {
                return null;
            }

            // Tomorrow at midnight, the time of day dropped.
            return DateTimeExtension.Date(datetime).AddDay(1);
        }

        public static DateTime? AddDay(this DateTime? dateTime, int days)
        {
            if (!dateTime.HasValue)
            {
                return null;
            }

            return dateTime.Value.AddDays(days);
        }

        public static int? Year(this DateTime? dateTime)
        {
            if (!dateTime.HasValue)
            {
                return null;
            }

            return dateTime.Value.Year;
        }
    }
}
