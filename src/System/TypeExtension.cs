/*
 * Classifies types through reflection: it unwraps Nullable<T>, detects enums, collections and
 * interfaces, walks base classes, builds readable generic names and lists an assembly's types
 * without throwing. NormalizeFieldType feeds GetNormalizedTypeCode and IsEnum, so int? is handled
 * like int.
 */
using System.Collections;
using System.Reflection;

namespace System;

public static class TypeExtension
{
    public static bool IsNullable(this Type objType)
    {
        if (objType == null)
        {
            throw new NullReferenceException();
        }
        // Only a closed Nullable<X> counts; the open typeof(Nullable<>) is not a constructed type
        // and gives false.
        return objType.IsConstructedGenericType && objType.GetGenericTypeDefinition() == typeof(Nullable<>);
    }

    public static Type NormalizeFieldType(this Type objType)
    {
        if (objType == null)
        {
            throw new NullReferenceException();
        }
        return objType.IsNullable()
            ? Nullable.GetUnderlyingType(objType)
            : objType;
    }

    public static TypeCode GetNormalizedTypeCode(this Type type)
    {
        // Unwrapping first makes int? give TypeCode.Int32, whereas Type.GetTypeCode on int? itself
        // gives Object.
        return NormalizeFieldType(type).GetTypeCode();
    }

    public static TypeCode GetTypeCode(this Type type)
    {
        return Type.GetTypeCode(type);
    }

    public static bool IsEnum(this Type objType)
    {
        if (objType == null)
        {
            throw new NullReferenceException();
        }
        // The second check makes a nullable enum such as SomeEnum? count as an enum.
        return objType.GetTypeInfo().IsEnum || objType.NormalizeFieldType().GetTypeInfo().IsEnum;
    }

    /// <summary>
    ///     User this to detect if a property is a list or a primitive
    /// </summary>
    public static bool IsEnumerable(this Type type)
    {
        // String implements IEnumerable but has TypeCode.String, so the Object check keeps it out,
        // while arrays and lists pass.
        return (Type.GetTypeCode(type) == TypeCode.Object) && typeof(IEnumerable).IsAssignableFrom(type);
    }

    /// <summary>
    ///     A 'friendly' name for a type.
    ///     Eg
    ///     string
    ///     DateTime
    ///     short
    /// </summary>
    public static string GetFriendlyName(this Type type)
    {
        var friendlyName = type.Name;

        if (type.IsGenericType)
        {
            // Generic names carry a backtick and arity, as in List`1. Cutting there and recursing
            // over the arguments turns Dictionary<string,int> into Dictionary<String,Int32>.
            var iBacktick = friendlyName.IndexOf('`');
            if (iBacktick > 0)
            {
                friendlyName = friendlyName.Remove(iBacktick);
            }

            friendlyName += "<";

            var typeParameters = type.GetGenericArguments();
            for (var i = 0; i < typeParameters.Length; ++i)
            {
                var typeParamName = GetFriendlyName(typeParameters[i]);
                friendlyName += (i == 0 ? typeParamName : "," + typeParamName);
            }

            friendlyName += ">";
        }

        return friendlyName;
    }

    public static bool HasBaseClass<T>(this Type objectType)
    {
        if (objectType == null)
        {
            return false;
        }
        // Climbs BaseType until it is null above Object, so a type counts as its own base.
        // Interfaces are not in this chain and never match.
        return objectType == typeof(T) || HasBaseClass<T>(objectType.GetTypeInfo().BaseType);
    }

    public static bool HasInterface(this Type objType, Type interfaceType)
    {
        if (objType == null || interfaceType == null)
        {
            throw new NullReferenceException();
        }
        if (!interfaceType.GetTypeInfo().IsInterface)
        {
            throw new Exception("Not an interface");
        }
        // GetInterfaces lists implemented and inherited interfaces but not the type itself, so an
        // interface tested against itself gives false.
        return objType.GetTypeInfo().GetInterfaces().FirstOrDefault(i => i.Equals(interfaceType)) != null;
    }

    public static Type[] GetTypesSafe(this Assembly assembly)
    {
        if (assembly == null)
        {
            throw new NullReferenceException();
        }
        try
        {
            // Any exception here, such as a type that fails to load, gives an empty array rather
            // than a partial list.
            return assembly.GetTypes();
        }
        catch
        {
            return new Type[] { };
        }
    }
}
