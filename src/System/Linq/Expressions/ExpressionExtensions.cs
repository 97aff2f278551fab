/*
 * Turns lambda expressions into PropertyInfo objects. GetProperties walks a member chain such as x
 * => x.A.B by recursing to the innermost access first, so it yields A and then B. It stops quietly
 * at the first node that is not a member access. GetProperty returns only the outermost member of
 * the lambda body.
 */
using System.Reflection;

namespace System.Linq.Expressions;

public static class ExpressionExtensions
{
    public static IEnumerable<PropertyInfo> GetProperties<T>(Expression<Func<T, object>> propertyExpression)
    {
        return GetProperties(propertyExpression.Body);
    }

    static IEnumerable<PropertyInfo> GetProperties(Expression expression)
    {
        // The walk ends at the parameter or at any other non-member node. For Func<T, object>, a
        // value-type property is wrapped in a Convert node, so the body is not a MemberExpression
        // and nothing is yielded.
        if (!(expression is MemberExpression memberExpression))
        {
            yield break;
        }

        // A member that is a field rather than a property throws instead of ending the walk.
        if (!(memberExpression.Member is PropertyInfo property))
        {
            throw new Exception("Expression is not a property accessor");
        }

        // Yielding the parents before this property orders the result from root to leaf.
        foreach (var parentProperty in GetProperties(memberExpression.Expression))
        {
            yield return parentProperty;
        }

        yield return property;
    }

    private static string LambdaExpressionNotPropertyMessage = "The lambda expression 'property' should point to a valid Property";

    public static PropertyInfo GetProperty<M, TProperty>(this Expression<Func<M, TProperty>> property)
    {
        MemberExpression body = property.Body as MemberExpression;
        bool isValid = false;
        while (!isValid)
        {
            // Both handled cases return the outermost member, so x => x.A.B gives B. A member read
            // from a constant, a method call or another kind of node reaches the default case and
            // throws NotImplementedException.
            switch (body.Expression.NodeType)
            {
                case ExpressionType.Parameter:
                    var pi = body.Member as PropertyInfo;
                    if (pi != null)
                    {
                        return pi;
                    }
                    throw new ArgumentException(LambdaExpressionNotPropertyMessage);
                case ExpressionType.MemberAccess:
                    var piMember = body.Member as PropertyInfo;

                    if (piMember != null)
                    {
                        return piMember;
                    }
                    throw new ArgumentException(LambdaExpressionNotPropertyMessage);
                default:
                    throw new NotImplementedException();
            }
        }
        throw new Exception(LambdaExpressionNotPropertyMessage);
    }
}
