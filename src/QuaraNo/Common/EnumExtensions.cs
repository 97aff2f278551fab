/*
 * Builds a dictionary from an enum type, keying each member's name by its value converted to M.
 */
using System.Collections.Generic;

namespace QuaraNo.Common;

public static class EnumExtensions
{
    public static Dictionary<M, string> AsDictionary<T, M>(this Type enumType)
        where T : Enum
    {
        if (!enumType.IsEnum)
            throw new ArgumentException("Type is not an enum");
        var result = new Dictionary<M, string>();
        foreach (var value in Enum.GetValues(enumType))
        {
            // Add throws if two members convert to the same key.
            result.Add(ConvertValue.To<M>(value), value.ToString()!);
        }
        return result;
    }


}
