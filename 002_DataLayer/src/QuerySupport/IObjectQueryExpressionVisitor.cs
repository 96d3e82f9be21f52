/*
 * Contract that visits a LINQ expression tree and returns the resulting expression.
 */
using System.Linq.Expressions;
using DataLayer.Expressions;

namespace DataLayer.QuerySupport
{
    public interface IObjectQueryExpressionVisitor
    {
        Expression Visit(Expression expression);
    }
}
