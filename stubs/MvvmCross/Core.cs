// Stand-in for MvvmCross.Platform.Core's helpers: disposing what may be disposable, and the property
// name an expression such as () => Title names.
using System;
using System.Linq.Expressions;

namespace MvvmCross.Platform.Core
{
    public static class MvxDisposableExtensions
    {
        public static void DisposeIfDisposable(this object aThing)
        {
            (aThing as IDisposable)?.Dispose();
        }
    }

    public static class MvxPropertyNameExtensionMethods
    {
        public static string GetPropertyNameFromExpression<T>(this object aTarget, Expression<Func<T>> aExpression)
        {
            var body = aExpression.Body;
            if (body is UnaryExpression unary)
            {
                body = unary.Operand;
            }
            if (!(body is MemberExpression member))
            {
                throw new ArgumentException("Expression must name a property, e.g. () => Name", nameof(aExpression));
            }
            return member.Member.Name;
        }
    }
}
