/*
 * One comparison parsed from a filter lambda: column name, SQL operator text and constant value,
 * appended to both CTE parts.
 */
namespace EntityFramework.Extensions
{
    class ParsedFilter
    {
        internal readonly string FieldName;
        internal readonly object Value;
        internal readonly string Operand;

        internal ParsedFilter(string fieldName, string operand, object value)
        {
            this.FieldName = fieldName;
            this.Value = value;
            this.Operand = operand;
        }
    }
}
