namespace System
{
    public static class DoubleExtensions
    {
        /// <summary>
        /// Round to quarter
        /// </summary>
        /// <returns>Rounded value</returns>
        /// <remarks>
        /// Useful for marketing durations in time as this makes the value a multiple of 1 quarter
        /// </remarks>
        public static double RoundToQuarter(this double value)
        {
            // Banker's rounding at the midpoint: 1.125 becomes 4.5 * 4 units, rounds to 4, giving
            // 1.0, and 1.375 gives 1.5.
            return Math.Round(value * 4, MidpointRounding.ToEven) / 4;
        }

        /// <summary>
        /// Round to quarter
        /// </summary>
        /// <returns>Rounded value</returns>
        /// <remarks>
        /// Useful for marketing durations in time as this makes the value a multiple of 1 quarter
        /// </remarks>
        public static double? RoundToQuarter(this double? doubleValue)
        {
            if (!doubleValue.HasValue)
            {
                return null;
            }
            else
            {
                return Math.Round(doubleValue.Value * 4, MidpointRounding.ToEven) / 4;
            }
        }

        /// <summary>
        /// Round to quarter
        /// </summary>
        /// <returns>Rounded value</returns>
        /// <remarks>
        /// Useful for marketing durations in time as this makes the value a multiple of 1 quarter
        /// </remarks>
        public static float RoundToQuarter(this float value)
        {
            // value * 4 is computed in double; the rounded value is cast back to float before the
            // division by 4, which is exact for these values.
            return (float)Math.Round(value * 4, MidpointRounding.ToEven) / 4;
        }

        /// <summary>
        /// Round to quarter
        /// </summary>
        /// <returns>Rounded value</returns>
        /// <remarks>
        /// Useful for marketing durations in time as this makes the value a multiple of 1 quarter
        /// </remarks>
        public static float? RoundToQuarter(this float? floatValue)
        {
            if (!floatValue.HasValue)
            {
                return null;
            }
            else
            {
                return (float)Math.Round(floatValue.Value * 4, MidpointRounding.ToEven) / 4;
            }
        }
    }
}
