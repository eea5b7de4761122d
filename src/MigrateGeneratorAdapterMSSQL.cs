/*
 * Reads SQL Server schema metadata with Dapper queries against INFORMATION_SCHEMA and sys catalog
 * views, mapping result columns by name onto the row classes. Only GetTablesAsync opens the
 * connection when needed, so it must run before the other methods, which GenerateAsync does.
 */
using Dapper;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace EntityFramework.Extensions
{
    public class MigrateGeneratorAdapterMSSQL : MigrateGeneratorAdapterBase
    {
        internal async override Task<InformationSchemaTable[]> GetTablesAsync(string schemaID)
        {
            if (connection.State != ConnectionState.Open) {
                connection.Open();
            }

            // Returns base tables only, leaving out views and the sysdiagrams table.
            return await connection.QueryAsync<InformationSchemaTable>(
                "select * from INFORMATION_SCHEMA.tables where TABLE_SCHEMA=@schemaID and TABLE_TYPE='BASE TABLE' and TABLE_NAME<>'sysdiagrams'",
                new { schemaID }
            ).ContinueWith(r => r.Result.ToArray());
        }

        internal override async Task<InformationSchemaColumn[]> GetColumnsAsync(string tableSchema, string tableName)
        {
            // NUMERIC_SCALE is aliased to match the row class field Numeric_Precision_Scale; the
            // other fields already match the view's column names.
            return await connection.QueryAsync<InformationSchemaColumn>(
                "select *, Numeric_Precision_Scale = NUMERIC_SCALE from INFORMATION_SCHEMA.COLUMNS where TABLE_SCHEMA=@schemaID and TABLE_NAME=@tableName",
                new { schemaID = tableSchema, tableName }
            ).ContinueWith(r => r.Result.ToArray());
        }

        internal override async Task<InformationSchemaIndexColumn[]> GetIndexes(string tableSchema, string tableName)
        {
            // Index_Type is 1 for the primary key, 2 for clustered or nonclustered indexes, and
            // otherwise the raw sys.indexes type. Included columns are excluded, so only key
            // columns come back. object_id resolves the schema-qualified name, e.g. dbo.Orders.
            return await connection.QueryAsync<InformationSchemaIndexColumn>(
                @"
select	Index_Name = si.name, Index_Type = case when si.is_primary_key=1 then 1 when si.type in (1,2) then 2 else si.type end, Ordinal_Position = ic.key_ordinal, Column_Name = sc.name, Descending = ic.is_descending_key
from	sys.index_columns ic
join	sys.indexes si on si.object_id=ic.object_id and si.index_id=ic.index_id
join	sys.columns sc on sc.object_id=ic.object_id and sc.column_id=ic.column_id
where	ic.object_id=object_id(@tableName) and ic.is_included_column=0", new { tableName = $"{tableSchema}.{tableName}" }
            ).ContinueWith(r => r.Result.ToArray());
        }

        internal override async Task<InformationSchemaReferentialConstraint[]> GetForeignKeys(string schemaID)
        {
            // Pairs each referencing key column with the referenced unique constraint's column at
            // the same ordinal position, giving one row per column pair in key order.
            return await connection.QueryAsync<InformationSchemaReferentialConstraint>(
                @"
select
	From_Schema = cc.TABLE_SCHEMA,
	From_Table  = cc.TABLE_NAME,
	From_Column	= cc.COLUMN_NAME,
	
	rc.CONSTRAINT_NAME, rc.UPDATE_RULE, rc.DELETE_RULE,

	To_Schema = ccu.TABLE_SCHEMA,
	To_Table  = ccu.TABLE_NAME,
	To_Column	= ccu.COLUMN_NAME
	
from	INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS rc
join	INFORMATION_SCHEMA.KEY_COLUMN_USAGE cc on cc.CONSTRAINT_SCHEMA=rc.CONSTRAINT_SCHEMA and cc.CONSTRAINT_NAME=rc.CONSTRAINT_NAME
join	INFORMATION_SCHEMA.KEY_COLUMN_USAGE ccu on ccu.CONSTRAINT_SCHEMA=rc.UNIQUE_CONSTRAINT_SCHEMA and ccu.CONSTRAINT_NAME=rc.UNIQUE_CONSTRAINT_NAME and ccu.ORDINAL_POSITION=cc.ORDINAL_POSITION
where   rc.CONSTRAINT_SCHEMA=@schemaID
order by cc.ORDINAL_POSITION", new { schemaID }
            ).ContinueWith(r => r.Result.ToArray());
        }
    }
}
