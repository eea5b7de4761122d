/*
 * One key column of one index; the generator groups rows by Index_Name and orders them by
 * Ordinal_Position.
 */
namespace EntityFramework.Extensions
{
    public class InformationSchemaIndexColumn
    {
        public string Index_Name { get; set; }
        public InformationSchemaIndexType Index_Type { get; set; }
        public string Column_Name { get; set; }
        public int Ordinal_Position { get; set; }
        public bool Descending { get; set; }
    }
}
