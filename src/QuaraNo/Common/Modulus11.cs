/*
 * Computes a modulus 11 check digit over the decimal digits of a number, weighting digits from the
 * right.
 */
using System;

namespace QuaraNo.Common
{
    /// <summary>
    /// OCR Modulus 11 Berechnung
    /// </summary>
    public class Modulus11
    {
        public static int Calculate(string number)
        {
            int z = 0;
            int i = 0;
            int[] wichtung = { 2, 4, 8, 5, 10, 9, 7, 3, 6, 1 };
            int summe = 0;

            z = number.Length - 1;
            for (; z >= 0; z--)
            {
                int wert = Convert.ToInt32(number[z].ToString());

                // Weights start at 2 for the rightmost digit and repeat after ten digits. Example:
                // "12" gives 2*2 + 1*4 = 8, so 11 - 8 = 3.
                summe += wert * wichtung[i++ % 10];
            }

            summe = 11 - summe % 11;
            // Remainder 1 gives 10, mapped to 1; remainder 0 gives 11, mapped to 0; results stay
            // within 0 to 9.
            if (summe == 10)
            {
                summe = 1;
            }

            if (summe == 11)
            {
                summe = 0;
            }

            return summe;
        }

        public static int Calculate(int number)
        {
            return Calculate(number.ToString());
        }

        public static decimal Calculate(decimal number)
        {
            // G29 drops the trailing zeros of the scale, so 12.00 gives the digits "12".
            return Calculate(number.ToString("G29"));
        }
    }
}
