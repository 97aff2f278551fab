/*
 * Attribute listing extra names under which an enum field is accepted by ConvertValue.ParseAsEnum;
 * the names are collected from whichever constructor is used and matched through Contains.
 */
using System;
using System.Collections.Generic;

namespace QuaraNo.Common
{
    public class EnumAlternativeNamesAttribute : Attribute
    {
        private List<string> AlternativeNames = new List<string>();

        public EnumAlternativeNamesAttribute() { }

        public EnumAlternativeNamesAttribute(string name)
        {
            AlternativeNames.Add(name);
        }

        public EnumAlternativeNamesAttribute(List<string> names)
        {
            AlternativeNames.AddRange(names);
        }

        public EnumAlternativeNamesAttribute(string[] names)
        {
            AlternativeNames.AddRange(names);
        }

        /// <summary>
        /// Returns true on the first stored name equal to requestedName under the given comparison;
        /// an empty list never matches.
        /// </summary>
        public bool Contains(string requestedName, StringComparison comparison)
        {
            foreach (var name in AlternativeNames)
            {
                if (string.Equals(name, requestedName, comparison))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
