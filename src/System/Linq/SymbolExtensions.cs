/*
 * Gets the MethodInfo of the method called in a lambda such as () => x.Run() without running it.
 * The typed overloads let callers write the lambda directly, and each of them casts to
 * LambdaExpression and hands off to the last method.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace System.Linq;

public static class SymbolExtensions
{
    public static MethodInfo GetMethodInfo(Expression<Action> expression)
    {
        return GetMethodInfo((LambdaExpression)expression);
    }

    public static MethodInfo GetMethodInfo<T>(Expression<Action<T>> expression)
    {
        return GetMethodInfo((LambdaExpression)expression);
    }

    public static MethodInfo GetMethodInfo<T, TResult>(Expression<Func<T, TResult>> expression)
    {
        return GetMethodInfo((LambdaExpression)expression);
    }

    public static MethodInfo GetMethodInfo(LambdaExpression expression)
    {
        // Only a call at the top of the body counts; a property read, or a call wrapped in a
        // conversion, is rejected.
        if (!(expression.Body is MethodCallExpression methodCallExpression))
        {
            throw new ArgumentException("Invalid Expression. Expression should consist of a Method call only.");
        }

        return methodCallExpression.Method;
    }
}
