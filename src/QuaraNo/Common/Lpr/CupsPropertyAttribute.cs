/*
 * Tags a property with a CUPS option name. AllowMultiple lets one property carry several names.
 */
using System;

namespace QuaraNo.Common.Lpr
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class CupsPropertyAttribute : Attribute
    {
        public string Name { set; get; }
    }

    
}
