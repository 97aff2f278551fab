/*
 * Extension helpers on any object: AsString turns null into string.Empty, and SetProperty assigns
 * a value to the property named by a lambda after converting it to the property type through
 * ConvertValue.ConvertTo with the current culture and static options.
 */
using QuaraNo.Common;
using System.Linq.Expressions;
using System.Reflection;

namespace System
{
    public static class ObjectExtension
    {
        /// <summary>
        /// Converts a Generic Object into a String
        /// </summary>
        /// <param name="obj">Input Object</param>
        /// <returns>Object as String or String.Empty</returns>
        public static string AsString(this object obj)
        {
            if (obj == null)
            {
                return string.Empty;
            }

            if (obj is string)
            {
                return obj as string;
            }

            return obj.ToString();
        }

        public static void SetProperty<T, P>(
            this T destinationObject,
            Expression<Func<T, P>> expression,
            object value)
        {
            if (destinationObject == null)
            {
                throw new NullReferenceException();
            }

            // Only a direct member access on a property is accepted; a method call or a field
            // gives ArgumentException.
            var propertyInfo = ((expression.Body as MemberExpression)?.Member as PropertyInfo);
            if (propertyInfo == null)
            {
                throw new ArgumentException("The lambda expression 'property' should point to a valid Property");
            }

            if (propertyInfo.GetSetMethod() == null)
            {
                throw new ArgumentException("Property is missing a setter");
            }

            // Conversion follows ConvertValue rules, so e.g. "abc" for an int property stores 0.
            propertyInfo.SetValue(destinationObject, ConvertValue.ConvertTo(propertyInfo.PropertyType, value));
        }
    }
}
