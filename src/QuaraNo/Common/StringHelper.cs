using System;
using System.Collections.Generic;

namespace QuaraNo.Common
{
    public class StringHelper
    {
        private StringHelper() { }

        /// <summary>
        /// Copies the Text from the From count to the end of the String
        /// </summary>
        /// <param name="text"></param>
        /// <param name="from"></param>
        /// <returns></returns>
        public static string SubString(string text, int from)
        {
            return SubString(text, from, text.Length);
        }

        /// <summary>
        /// Copies the Text from the From count to the Till count of the length of the String
        /// In contrast to Substring() also works for illegal lenghts and for from greater than till e.g.
        /// SubString(text, 10, 20) -> string length 15 -> result is the same as SubString(text, 10)
        /// SubString(text, 10, 5) -> result is the same as SubString(text, 5, 10)
        /// </summary>
        /// <param name="text"></param>
        /// <param name="from"></param>
        /// <param name="till"></param>
        /// <returns></returns>
        /// <exception cref="IndexOutOfRangeException"></exception>
        public static string SubString(string text, int from, int till)
        {
            // Throws for null text; from may equal the length, which gives an empty string.
            if (from < 0 || from > text.Length)
            {
                throw new IndexOutOfRangeException();
            }

            if (till < 0)
            {
                throw new IndexOutOfRangeException();
            }
            else if (till > text.Length)
            {
                till = text.Length;
            }

            // Reversed bounds are swapped instead of rejected.
            if (till < from)
            {
                var tmp = till;
                till = from;
                from = tmp;
            }

            return text.Substring(from, till - from);
        }

        public static List<string> Split(string text, string seperator)
        {
            List<string> list = new List<string>();

            if (!string.IsNullOrEmpty(text))
            {
                // A missing separator returns the whole text as one piece; empty text returns an
                // empty list.
                if (seperator == null || seperator.Length == 0)
                {
                    list.Add(text);
                }
                else
                {
                    var from = 0;
                    while (from < text.Length)
                    {
                        var pos = text.IndexOf(seperator, from);
                        if (pos >= 0)
                        {
                            // Calls SubString with an end position rather than a length, which is
                            // why the range helper is used.
                            list.Add(SubString(text, from, pos));
                            // Empty pieces between adjacent separators are kept, but a trailing
                            // separator adds no final empty piece, so "a,b," gives ["a","b"].
                            from = pos + seperator.Length;
                        }
                        else
                        {
                            list.Add(text.Substring(from));
                            break;
                        }
                    }
                }
            }

            return list;
        }
    }
}
