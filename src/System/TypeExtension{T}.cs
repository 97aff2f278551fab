/*
 * Returns the name of the property picked by a lambda such as x => x.Name, and throws
 * ArgumentException when the body is not a direct property access, for example a field or a
 * converted expression.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace System
{
    public static class TypeExtension<T>
    {
        public static String PropertyName<TProperty>(Expression<Func<T, TProperty>> property)
        {
            var propertyInfo = (property.Body as MemberExpression)?.Member as PropertyInfo;
            if (propertyInfo == null)
            {
                throw new ArgumentException("The lambda expression 'property' should point to a valid Property");
            }

            return propertyInfo.Name;
        }
    }
}
