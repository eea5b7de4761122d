/*
 * One row of INFORMATION_SCHEMA.COLUMNS; MigrateGenerator turns its type, length, precision and
 * nullability into a column line.
 */
namespace EntityFramework.Extensions
{
    public class InformationSchemaColumn
    {
        public string Column_Name { get; set; }
        public string Column_Default { get; set; }
        public string Is_Nullable { get; set; }
        public string Data_Type { get; set; }
        /// <summary>
        /// Negative for max-sized columns.
        /// </summary>
        public int? Character_Maximum_Length { get; set; }
        public int? Numeric_Precision { get; set; }
        public int? Numeric_Precision_Scale { get; set; }
        public int Ordinal_Position { get; set; }
    }
}
