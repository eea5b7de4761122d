/*
 * Defines the metadata reads MigrateGenerator needs: base tables, columns, index key columns and
 * foreign-key column pairs, all read through a connection the generator assigns.
 */
using System.Data;
using System.Threading.Tasks;

namespace EntityFramework.Extensions
{
    public enum InformationSchemaIndexType
    {
        /// <summary>
        /// These values match the index type codes the SQL Server query returns.
        /// </summary>
        PK = 1,
        NonPK = 2
    }

    public abstract class MigrateGeneratorAdapterBase
    {
        internal IDbConnection connection;

        internal abstract Task<InformationSchemaTable[]> GetTablesAsync(string schemaID);
        internal abstract Task<InformationSchemaColumn[]> GetColumnsAsync(string tableSchema, string tableName);
        internal abstract Task<InformationSchemaIndexColumn[]> GetIndexes(string tableSchema, string tableName);

        internal abstract Task<InformationSchemaReferentialConstraint[]> GetForeignKeys(string schemaID);
    }
}
