/*
 * Turns a one-comparison filter lambda such as x => x.Level > 2 into a ParsedFilter of member
 * name, SQL operator and constant, which getRecursiveCte appends as a WHERE condition.
 */
using System.Linq.Expressions;
using System;

namespace EntityFramework.Extensions
{
    static class Extenders
    {
        internal static ParsedFilter Parse<T>(this Expression<Func<T, bool>> filter)
        {
            if (filter == null)
                return null;

            // Only one binary comparison fits; x => a && b passes this test, but its left side is
            // no member, so it fails below.
            var bodyExpression = filter.Body as BinaryExpression;

            if (bodyExpression == null)
                throw new NotSupportedException("parseFilter<T>: BinaryExpression expected, but other expression found: " + filter?.ToString());

            string fieldName = "";
            var nodeLeft = bodyExpression.Left as MemberExpression;
            if(nodeLeft!=null)
                fieldName = nodeLeft.Member.Name;
            else
            {
                // Also takes a conversion wrapped around the member.
                var unaryExpression = bodyExpression.Left as UnaryExpression;
                if (unaryExpression != null)
                {
                    var memberOperand = unaryExpression.Operand as MemberExpression;
                    if(memberOperand!=null)
                        fieldName = memberOperand.Member.Name;
                }
            }
            // The right side must be a constant node: a captured local compiles to a member
            // access, which yields null here, and a null constant is rejected next as well.
            var value = (bodyExpression.Right as ConstantExpression)?.Value;

            if (string.IsNullOrEmpty(fieldName) || value == null)
                throw new NotSupportedException("parseFilter<T>: Can't parse expression: " + filter?.ToString());

            return new ParsedFilter(fieldName, parseOperand(bodyExpression.NodeType), value);
        }

        /// <summary>
        /// Maps the six comparisons to SQL; any other node type throws.
        /// </summary>
        static string parseOperand(ExpressionType type)
        {
            switch (type)
            {
                case ExpressionType.Equal:
                    return "=";
                case ExpressionType.GreaterThan:
                    return ">";
                case ExpressionType.GreaterThanOrEqual:
                    return ">=";
                case ExpressionType.LessThan:
                    return "<";
                case ExpressionType.LessThanOrEqual:
                    return "<=";
                case ExpressionType.NotEqual:
                    return "<>";
                default:
                    throw new NotSupportedException("parseFilter<T>: Can't parse expression operation: " + type.ToString());
            }
        }
    }
}
