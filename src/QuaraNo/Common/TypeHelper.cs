/*
 * Extracts the PropertyInfo a member-access lambda such as x => x.Name refers to; a body that is
 * not a member access throws ArgumentException.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace QuaraNo.Common
{
    public class TypeHelper<T>
    {
        public static PropertyInfo Property<TProp>(Expression<Func<T, TProp>> expression)
        {
            var body = expression.Body as MemberExpression;
            if (body == null)
            {
                throw new ArgumentException("'expression' should be a member expression");
            }

            // A field member makes this cast throw InvalidCastException.
            return (PropertyInfo)body.Member;
        }
    }
}
