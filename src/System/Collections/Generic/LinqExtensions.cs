/*
 * Filters a sequence of objects down to the elements that can be used as T.
 */
using System.Linq;

namespace System.Collections.Generic
{
    public static class LinqExtensions
    {
        public static IEnumerable<T> As<T>(this IEnumerable<object> list)
        {
            // Nulls and elements whose runtime type is not assignable to T are dropped, so Cast
            // only sees matching elements.
            return list.Where(o => o != null && typeof(T).IsAssignableFrom(o.GetType())).Cast<T>();
        }
    }
}
