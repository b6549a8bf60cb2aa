// Stand-in for the maker's framework (GALREVAN.Framework.Common.Extensions.PredicateBuilder):
// predicates built up term by term and joined into one expression that EF Core translates.
using System.Linq.Expressions;

namespace GALREVAN.Framework.Common.Extensions
{
    public static class PredicateBuilder
    {
        public static Expression<Func<T, bool>> False<T>() => x => false;

        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            var body = new ReplaceParameter(right.Parameters[0], left.Parameters[0]).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.OrElse(left.Body, body), left.Parameters);
        }

        private class ReplaceParameter(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
        {
            protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;
        }
    }
}
