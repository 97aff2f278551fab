using System;

namespace QuaraNo.Common
{
    /// <summary>
    /// If conversion to an Enum fails use this as a default value
    /// </summary>
    public class EnumDefaultValueAttribute : Attribute
    {
        /// <summary>
        /// Marks the enum member returned when no name, number or alternative name matches.
        /// </summary>
        public EnumDefaultValueAttribute()
        {
        }
    }
}
