/*
 * Converts arbitrary values, including null and DBNull, to a requested type, with culture-aware
 * number and date parsing and lenient enum and boolean matching. The generic To overloads and the
 * shorter ConvertTo overloads all funnel into the four-argument ConvertTo, filling in the current
 * culture and the process-wide Options built from the two static settings. ConvertTo itself
 * handles null input, exact type matches, enums, and struct types whose type code is Object, and
 * passes the rest to ParseByTypecode, which picks a strategy by the target's TypeCode. Enum
 * conversion walks the enum's fields and consults the EnumAlternativeNames and EnumDefaultValue
 * attributes. Many failed conversions fall back to CreateDefault instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace QuaraNo.Common
{
    /// <summary>
    /// Base Class for Convert Value Helper Classes
    /// We need this base class because there will be issues when using the same method with and without specifying the CultureInfo
    /// Error: The call is ambiguous between the following methods or properties: To
    /// </summary>
    public partial class ConvertValue
    {
        /// <summary>
        /// If this is set to true (Default), ConvertValue ignores the case for the Enum value.
        /// </summary>
        public static bool EnumCaseInsensitive = true;

        /// <summary>
        /// When true, a null or DBNull converted to string yields string.Empty instead of null; it
        /// takes effect only through the Options property, so calls that pass their own options
        /// ignore it.
        /// </summary>
        public static bool NeverReturnNullForString = false;

        /// <summary>
        /// Thrown by ParseAsEnum when the target, after NormalizeFieldType, is not an enum type.
        /// </summary>
        public class TypeIsNotAnEnumException : Exception
        {
            public TypeIsNotAnEnumException() { }
        }

        public partial class RequestedEnumValueNotDeclaredException : Exception
        {
            public RequestedEnumValueNotDeclaredException() : base("Requested enum value not declared") { }
        }

        /// <summary>
        /// Resets all settings to default
        /// </summary>
        public static void ResetToDefault()
        {
            // Both settings are static, so this reset affects every caller in the process, not one
            // conversion.
            EnumCaseInsensitive = true;
            NeverReturnNullForString = false;
        }

        /// <summary>
        /// Get a bit flag of the options
        /// </summary>
        public static ConvertValueOptions Options
        {
            get
            {
                // Builds flags from the two static switches, read afresh on each access;
                // IsNullable is never set here because ConvertTo and ParseAsEnum add it per call.
                return ConvertValueOptions.None |
                    (EnumCaseInsensitive ? ConvertValueOptions.CaseInsensitive : ConvertValueOptions.None) |
                    (NeverReturnNullForString ? ConvertValueOptions.NeverReturnNullForString : ConvertValueOptions.None);
            }
        }

        /// <summary>
        /// Shortcut for To Method
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public T Converter<T>(object value)
        {
            // Instance shortcut that still uses the static settings and the current culture, so
            // instances carry no state of their own.
            return To<T>(value);
        }

        public static T To<T>(object value)
        {
            // The unboxing cast throws NullReferenceException when ConvertTo yields null for a
            // non-nullable value type, e.g. To<Guid>("abc"), where ConvertToGuid gives null.
            return (T)ConvertTo(typeof(T), value, CultureInfo.CurrentCulture, Options);
        }

        public static T To<T>(object value, ConvertValueOptions options)
        {
            return (T)ConvertTo(typeof(T), value, CultureInfo.CurrentCulture, options);
        }

        public static T To<T>(object value, CultureInfo culture)
        {
            return (T)ConvertTo(typeof(T), value, culture, Options);
        }

        public static T To<T>(object value, CultureInfo culture, ConvertValueOptions options)
        {
            return (T)ConvertTo(typeof(T), value, culture, options);
        }

        /// <summary>
        /// Non generic version
        /// </summary>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static object ConvertTo(Type type, object value)
        {
            return ConvertTo(type, value, CultureInfo.CurrentCulture, Options);
        }

        /// <summary>
        /// Non generic version
        /// </summary>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public static object ConvertTo(Type type, object value, CultureInfo culture)
        {
            return ConvertTo(type, value, culture, Options);
        }

        /// <summary>
        /// Per-type factories for struct targets whose type code is Object; ConvertTo looks them up
        /// by the normalized type before falling back to a constructor taking the value. The
        /// dictionary is public and static, so entries added elsewhere change conversion for every
        /// caller.
        /// </summary>
        public static Dictionary<Type, Func<object, object>> TypeActivatorHelper = new Dictionary<Type, Func<object, object>>{
            {typeof(Guid), (value) => { return ConvertToGuid(value); }}
        };
        /// <summary>
        /// Internal worker method for type conversion of a class or method: Non Generic

        /// </summary>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <param name="culture"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static object ConvertTo(Type type, object value, CultureInfo culture, ConvertValueOptions options)
        {
            var isNullable = type.IsNullable();

            // Null and DBNull are treated alike: nullable targets get null, string gets null or
            // string.Empty depending on NeverReturnNullForString, and everything else gets
            // CreateDefault, e.g. 0 for int and null for a class.
            if (value == null || value == DBNull.Value)
            {
                if (isNullable)
                {
                    return null;
                }

                if (type == typeof(string))
                {
                    if (options.HasFlag(ConvertValueOptions.NeverReturnNullForString))
                    {
                        return string.Empty;
                    }

                    return null;
                }

                return CreateDefault(type);
            }

            // An exact type match returns the same object unconverted; a boxed int aimed at int?
            // does not match here because GetType reports int, so it continues below.
            if (type.Equals(value.GetType()))
            {
                return value;
            }

            // Enum and nullable enum types both take this path with the given options; isNullable
            // makes an unmatched value give null for a nullable enum.
            if (type.IsEnum())
            {
                return ParseAsEnum(type, value, options | (isNullable ? ConvertValueOptions.IsNullable : ConvertValueOptions.None));
            }

            var otype = type.NormalizeFieldType();

            // Structs without a primitive type code, such as Guid or TimeSpan, are built by a
            // registered factory or by a constructor that accepts the value, e.g. a long becomes
            // new TimeSpan(ticks); with no such constructor Activator.CreateInstance throws
            // MissingMethodException.
            if (otype != null && otype.IsValueType && Type.GetTypeCode(otype) == TypeCode.Object)
            {
                if (!TypeActivatorHelper.ContainsKey(otype))
                {
                    return Activator.CreateInstance(otype, value);
                }
                else
                {
                    return TypeActivatorHelper[otype].Invoke(value);
                }
            }

            return ParseByTypecode(type, value, culture, isNullable);
        }

        public static object ConvertToGuid(object value)
        {
            if (value != null)
            {
                // A byte array is taken as the raw Guid bytes; a length other than 16 makes the
                // Guid constructor throw ArgumentException.
                if (value.GetType() == typeof(byte[]))
                {
                    return new Guid((byte[])value);
                }
                else
                {
                    // Anything else is parsed from its ToString text; unparseable text and a null
                    // input both give null.
                    if (Guid.TryParse(value.ToString(), out var guid))
                    {
                        return guid;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Non Generic Version of Parsing
        /// </summary>
        /// <param name="requestedType"></param>
        /// <param name="originalValue"></param>
        /// <param name="culture"></param>
        /// <param name="isNullable"></param>
        /// <returns></returns>
        private static object ParseByTypecode(Type requestedType, object originalValue, CultureInfo culture, bool isNullable)
        {
            // The switch keys on the normalized type, while defaults are still created from the
            // requested type, so a nullable target falls back to null rather than zero.
            var rtype = Type.GetTypeCode(requestedType.NormalizeFieldType());
            switch (rtype)
            {
                case TypeCode.Empty:
                // Types reaching here have no conversion strategy, and CreateDefault gives null
                // for Object-coded types.
                case TypeCode.Object:
                    {
                        return CreateDefault(requestedType);
                    }

                case TypeCode.String:
                    {
                        // Uses the value's own ToString, so the culture argument is not applied;
                        // formatting follows the current thread culture.
                        return originalValue.ToString();
                    }

                case TypeCode.DateTime:
                    {
                        if (Type.GetTypeCode(originalValue.GetType()) == TypeCode.String)
                        {
                            var strValue = originalValue as string;
                            // Empty text means no date: null for a nullable target,
                            // DateTime.MinValue otherwise; for a non-nullable target, text
                            // ParseDateTime cannot read also becomes MinValue.
                            if (string.IsNullOrEmpty(strValue))
                            {
                                return isNullable ? null : DateTime.MinValue;
                            }
                            if (isNullable)
                            {
                                return DateFunctions.ParseDateTime(strValue, culture);
                            }
                            var val = DateFunctions.ParseDateTime(strValue, culture);
                            return val.HasValue ? val.GetValueOrDefault() : DateTime.MinValue;
                        }

                        // Non-string sources go through Convert.ChangeType, which throws for types
                        // with no DateTime conversion, such as an int.
                        return Convert.ChangeType(originalValue, rtype, culture);
                    }

                case TypeCode.Boolean:
                    {
                        switch (Type.GetTypeCode(originalValue.GetType()))
                        {
                            case TypeCode.String:
                                return ParseToBoolean(originalValue as string);

                            case TypeCode.Int16:
                            case TypeCode.UInt16:
                            case TypeCode.Int32:
                            case TypeCode.UInt32:
                            case TypeCode.Int64:
                            case TypeCode.UInt64:
                            case TypeCode.Double:
                            case TypeCode.Decimal:
                                // Numbers are rounded to Int32 by Convert and only exactly 1 means
                                // true: 1 and 0.7 give true, 2 and 0 give false. Byte and Single
                                // are not listed, so they reach the default below, where any
                                // nonzero value is true.
                                return (int)Convert.ChangeType(originalValue, TypeCode.Int32, culture) == 1;

                            default:
                                return Convert.ChangeType(originalValue, rtype, culture);
                        }
                    }

                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    {
                        decimal outValue;
                        bool tmp;
                        var originalValueIsString = originalValue is string;

                        // Text "true" or "false" maps to 1 or 0 before numeric parsing.
                        if (originalValueIsString && bool.TryParse(originalValue as string, out tmp))
                        {
                            return Convert.ChangeType(tmp ? 1 : 0, rtype, culture);
                        }
                        // Text is parsed as decimal with the given culture and then narrowed, e.g.
                        // "1.234,5" under de-DE becomes 1234.5 and then 1234 for an Int32; an
                        // OverflowException from narrowing, such as "300" for a Byte, is outside
                        // the try and propagates.
                        if (originalValueIsString && decimal.TryParse(originalValue as string, NumberStyles.Number, culture, out outValue))
                        {
                            return Convert.ChangeType(outValue, rtype, culture);
                        }

                        try
                        {
                            // Other inputs are tried directly; any failure, e.g. a non-numeric
                            // string, yields CreateDefault, so 0 for a plain numeric target and
                            // null for a nullable one.
                            return Convert.ChangeType(originalValue, rtype, culture);
                        }
                        catch
                        {
                            return CreateDefault(requestedType);
                        }
                    }

                default:
                    {
                        // Covers remaining type codes such as Char and Single, with the same
                        // true/false mapping but without decimal parsing.
                        try
                        {
                            bool tmp2;
                            var originalValueIsString = originalValue is string;

                            if (originalValueIsString && bool.TryParse(originalValue as string, out tmp2))
                            {
                                return Convert.ChangeType(tmp2 ? 1 : 0, rtype, culture);
                            }

                            return Convert.ChangeType(originalValue, rtype, culture);
                        }
                        catch
                        {
                            return CreateDefault(requestedType);
                        }
                    }
            }
        }

        /// <summary>
        /// Creates a an instance of the specified type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T Default<T>()
        {
            return (T)CreateDefault(typeof(T));
        }

        public static object CreateDefault(Type type)
        {
            // Enums report their underlying type code and land in the default branch, giving the
            // enum's zero value; Nullable types report Object and get null. String gets
            // string.Empty here, unlike a null input to ConvertTo.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Object:
                    return null; // Return NULL
                case TypeCode.Empty:
                    return null; // Return NULL
                case TypeCode.String:
                    return string.Empty; // Return String.Empty
                default:
                    return Activator.CreateInstance(type); // Retun Value Type
            }
        }

        /// <summary>
        /// Parse a String to Bool
        /// Mapping:
        ///  "1" = True
        ///  "0" = False
        ///  Not a Bool = False
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool ParseToBoolean(string value)
        {
            if (value == null || value.Length == 0)
            {
                return false;
            }

            // bool.TryParse accepts "True" or "false" in any case; on failure it leaves tmp false,
            // which is the result unless a later step sets it.
            bool tmp = false;
            // First try the standard(.Net) approach, which fails for non-boolean strings
            if (!bool.TryParse(value, out tmp))
            {
                // Second try a Number (any Number)
                int val = 0;
                // Any positive integer text counts as true, e.g. "5"; zero, negatives and
                // non-integer text go on to the eBooleanString lookup.
                if (int.TryParse(value, out val) && val > 0)
                {
                    tmp = true;
                }
                else
                {
                    // Third, try the Enum Way for common Bool strings
                    var val2 = ParseAsEnum<eBooleanString>(value);
                    // A nonzero eBooleanString value decides by its sign; a zero value leaves the
                    // result false.
                    if (val2 != 0)
                    {
                        return val2 > 0;
                    }
                }
            }

            return tmp;
        }

        /// <summary>
        /// Convert a Value to an Enum
        /// Value can be a string containing the Enum Value representation (e.g. E.Running = "Running") or
        /// numeric value (e.g. 1, is the Int32 representation of the Year Day Value)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public static T ParseAsEnum<T>(object value)
        {
            var otype = typeof(T);
            // Uses only the static case setting, with nullability taken from T;
            // NeverReturnNullForString plays no part in enum parsing.
            var options = (EnumCaseInsensitive ? ConvertValueOptions.CaseInsensitive : ConvertValueOptions.None) |
                (otype.IsNullable() ? ConvertValueOptions.IsNullable : ConvertValueOptions.None);

            return (T)ParseAsEnum(otype, value, options);
        }

        public static object ParseAsEnum(Type otype, bool isNullable, object value)
        {
            var options = (EnumCaseInsensitive ? ConvertValueOptions.CaseInsensitive : ConvertValueOptions.None) |
                (isNullable ? ConvertValueOptions.IsNullable : ConvertValueOptions.None);

            return ParseAsEnum(otype, value, options);
        }

        public static object ParseAsEnum(Type enumtype, object value, ConvertValueOptions options)
        {
            var isNullable = options.HasFlag(ConvertValueOptions.IsNullable);

            enumtype = enumtype.NormalizeFieldType();

            // Checked on the normalized type, so a nullable enum passes.
            if (!enumtype.IsEnum)
            {
                throw new TypeIsNotAnEnumException();
            }

            TypeCode valueType;
            if (value == null)
            {
                valueType = TypeCode.Empty;
            }
            else
            {
                valueType = Type.GetTypeCode(value.GetType());
            }

            var compare = options.HasFlag(ConvertValueOptions.CaseInsensitive) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // tmpString keeps the original text even after a numeric string is turned into a
            // number below, and is what names and alternative names are compared against; null
            // becomes the empty string.
            var tmpString = (value ?? string.Empty).ToString();
            // Numeric text, such as the "3" that lpoptions reports for printer-state, is matched
            // by number like an integer.
            if (valueType == TypeCode.String && int.TryParse(tmpString, out var number))
            {
                value = number;
                valueType = TypeCode.Int32;
            }
            object defaultValue = null;

            // Fields are checked one by one and the first that matches by number, by name or by an
            // alternative name ends the search; fields that do not match can still record the
            // default.
            foreach (var field in enumtype.GetTypeInfo().GetFields())
            {
                // Skips the runtime's instance field holding the underlying value, leaving only
                // the declared members.
                if (field.Name.Equals("value__"))
                {
                    continue;
                }

                if (valueType == TypeCode.Int16 ||
                    valueType == TypeCode.UInt16 ||
                    valueType == TypeCode.Int32 ||
                    valueType == TypeCode.UInt32 ||
                    valueType == TypeCode.Int64 ||
                    valueType == TypeCode.UInt64)
                {
                    // Integer inputs are compared by value only, so declared names are not tried
                    // for them.
                    if (Convert.ToInt32(value) == (int)field.GetRawConstantValue())
                    {
                        return Enum.Parse(enumtype, field.Name);
                    }
                }
                else
                {
                    if (string.Equals(field.Name, tmpString, compare))
                    {
                        return Enum.Parse(enumtype, field.Name);
                    }
                }

                // Check house made and localized alternative strings
                if (field.GetCustomAttributes<EnumAlternativeNamesAttribute>(false)
                        .FirstOrDefault(a => a.Contains(tmpString, compare)) != null)
                {
                    return Enum.Parse(enumtype, field.Name);
                }

                // Remember where the default is
                var defaultValueAttribute = field.GetCustomAttributes<EnumDefaultValueAttribute>(false);
                // If several fields carry EnumDefaultValue, the last one visited wins.
                if (defaultValueAttribute.Count() > 0)
                {
                    defaultValue = Enum.Parse(enumtype, field.Name);
                }
            }

            // Nullable targets get null for an unmatched value even when a default field exists.
            // Example: for an enum with A = 0 marked as default and B = 1, "b" with
            // case-insensitive options returns B, "x" returns A, and "x" for a nullable target
            // returns null; with no default the exception below is thrown.
            if (isNullable)
            {
                return null;
            }

            if (defaultValue != null)
            {
                return defaultValue;
            }

            throw new RequestedEnumValueNotDeclaredException(enumtype, value);
        }
    }
}
