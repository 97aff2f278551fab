using System.Diagnostics.CodeAnalysis;
using System.Reflection;

// ReSharper disable once CheckNamespace
namespace QuaraNo.Common;

public static class TypeExtensions
{
    /// <summary>
    /// True only for Nullable&lt;T&gt; closed over a type, such as int?, not for reference types or
    /// the open Nullable&lt;&gt;.
    /// </summary>
    public static bool IsNullable(this Type objType)
    {
        if (objType == null) throw new NullReferenceException();
        return objType.IsConstructedGenericType && objType.GetGenericTypeDefinition() == typeof(Nullable<>);
    }
    /// <summary>
    /// Gets the underlying type if Nullable
    /// </summary>
    /// <param name="objType"></param>
    /// <returns></returns>
    /// <exception cref="NullReferenceException"></exception>
    public static Type NormalizeFieldType(this Type objType)
    {
        if (objType == null) throw new NullReferenceException();
        if (objType.IsConstructedGenericType && objType.GetGenericTypeDefinition() == typeof(Nullable<>))
        {
            // Unwraps int? to int so callers see the underlying type.
            return Nullable.GetUnderlyingType(objType);
        }
        return objType;
    }

    /// <summary>
    /// Gets the normalized type of a type then trys to get the TypeCoe 
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    // ReSharper disable once IdentifierTypo
    public static TypeCode GetNormalizedTypeCode(this Type type) => NormalizeFieldType(type).GetTypeCode();
    /// <summary>
    /// Does not unwrap Nullable; a nullable type yields TypeCode.Object.
    /// </summary>
    public static TypeCode GetTypeCode(this Type type) => Type.GetTypeCode(type);

    public static bool IsEnum(this Type objType)
    {
        if (objType == null) throw new NullReferenceException();

        // The second check lets a Nullable of an enum count as an enum too.
        return objType.GetTypeInfo().IsEnum || objType.NormalizeFieldType().GetTypeInfo().IsEnum;
    }


}
