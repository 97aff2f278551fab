using System.Globalization;

namespace QuaraNo.Common
{
    public static class DateFunctions
    {
        /// <summary>
        /// Parses a date text in the given culture; null when the text is no date.
        /// </summary>
        public static DateTime? ParseDateTime(string value, CultureInfo culture)
        {
            if (DateTime.TryParse(value, culture, DateTimeStyles.None, out var result))
            {
                return result;
            }

            return null;
        }
    }
}
