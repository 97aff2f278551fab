/*
 * Lists an enum type's members, or those of an enum wrapped in Nullable, as Id/Label models with
 * each value converted to int.
 */
using System.Collections.Generic;
using QuaraNo.Common;

namespace System;

public static class EnumTypeExtensions
{
    public static List<EnumValueModel> GetEnumKeyValueList(this Type type)
    {
        var newType =type.NormalizeFieldType();
        if (!QuaraNo.Common.TypeExtensions.IsEnum(newType))
            throw new Exception("Type must be an enum");
        var list = new List<EnumValueModel>();
        foreach (var enumValue in Enum.GetValues(newType))
           list.Add(new EnumValueModel { Id = Convert.ToInt32(enumValue), Label = enumValue.ToString() });
        return list;
    }
}
