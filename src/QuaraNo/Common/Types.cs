using System.Collections.Generic;
using System.Linq;

namespace QuaraNo.Common;

public static class Types
{
    /// <summary>
    /// The concrete classes of all loaded assemblies that implement the given interface.
    /// </summary>
    public static IEnumerable<Type> FindTypesWithInterface(Type interfaceType)
    {
        return AppDomain.CurrentDomain.GetAssemblies()
                        .SelectMany(a => a.GetTypesSafe())
                        .Where(t => t.IsClass && !t.IsAbstract && t.HasInterface(interfaceType))
                        .ToList();
    }
}
