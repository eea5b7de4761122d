/*
 * Carries the schema and name columns of a table metadata row.
 */
namespace EntityFramework.Extensions
{
	public class InformationSchemaTable {
		public string Table_Schema { get; set; }
		public string Table_Name { get; set; }
	}
}
