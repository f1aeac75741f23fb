/*
 * Extension methods that merge two predicate expressions into one lambda, for example to build a
 * filter step by step. The `And` and `Or` methods join the bodies of both predicates.
 * `ParameterReplacer` then rewrites every parameter in the joined body to one fresh parameter, so
 * both halves read the same input when the result is compiled or translated.
 */
using System;
using System.Linq.Expressions;

namespace Common.Common.Extensions
{
    public static class ExpressionsExtensions
    {
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> leftExpression, Expression<Func<T, bool>> rightExpression)
        {
            // A null side acts as "no condition": the other predicate comes back unchanged, and if
            // both are null the result is null.
            if (leftExpression == null)
            {
                return rightExpression;
            }

            if (rightExpression == null)
            {
                return leftExpression;
            }

            var leftParameter = Expression.Parameter(typeof(T));
            // `Expression.And` on two bool operands is a non-short-circuit logical AND, so the
            // right half is evaluated even when the left half is false.
            var operation = Expression.And(leftExpression.Body, rightExpression.Body);
            // Without this rewrite each half would still use its own lambda's parameter, and those
            // parameters would not be in scope for the new lambda.
            operation = (BinaryExpression)new ParameterReplacer(leftParameter).Visit(operation);
            return Expression.Lambda<Func<T, bool>>(operation, leftParameter);
        }

        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> leftExpression, Expression<Func<T, bool>> rightExpression)
        {
            if (leftExpression == null)
            {
                return rightExpression;
            }

            if (rightExpression == null)
            {
                return leftExpression;
            }

            var leftParameter = Expression.Parameter(typeof(T));
            // `Expression.Or` on bool operands is a non-short-circuit logical OR.
            var operation = Expression.Or(leftExpression.Body, rightExpression.Body);
            operation = (BinaryExpression)new ParameterReplacer(leftParameter).Visit(operation);
            return Expression.Lambda<Func<T, bool>>(operation, leftParameter);
        }
    }

    /// <summary>
    /// Visitor that returns the stored parameter in place of every parameter node it meets,
    /// whatever that node's name or origin.
    /// </summary>
    internal class ParameterReplacer : ExpressionVisitor
    {
        private readonly ParameterExpression _parameter;
        protected override Expression VisitParameter(ParameterExpression node)
                 => base.VisitParameter(_parameter);
        internal ParameterReplacer(ParameterExpression parameter)
        {
            _parameter = parameter;
        }
    }
}
