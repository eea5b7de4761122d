/*
 * Builds a create table script that copies the column layout of an entity's table under a new
 * name, reading column metadata from INFORMATION_SCHEMA.COLUMNS in ordinal order, and returns it
 * with both table names and the column names.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace EntityFramework.Extensions
{
	/// <summary>
	/// EntityFramework don't support constructor creation database tables
	/// </summary>
	public static class GetTableScript_Extensions
	{
		public static GetTableScriptResult GetTableScript<T>(this DbContext db, string newTableName)
		{
			var cti = CachedTableInfo.Get(typeof(T));
			var cols = db.Query<InformationSchemaColumn>("select * from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME=@TableName order by ORDINAL_POSITION",
				new { TableName = cti.TableName }).ToArray();
			// No rows means the table name was not found, so null is returned instead of a script.
			if(cols.Length == 0)
				return null;
			var fields = cols.Select(p =>
				   {
					   // A character length of -1 becomes max, so length 50 gives nvarchar(50) and
					   // -1 gives nvarchar(max); precision is added only for numeric and decimal,
					   // so precision 18 and scale 2 give numeric(18,2), with a missing scale
					   // written as 0.
					   string t = p.Data_Type.ToLower();
					   // https://msdn.microsoft.com/en-us/library/ms175006.aspx?f=255&MSPPError=-2147217396
					   //https://www.postgresql.org/docs/9.1/static/infoschema-columns.html
					   if(p.Character_Maximum_Length.HasValue)
						   t = t + "(" + (p.Character_Maximum_Length.Value >= 0 ? p.Character_Maximum_Length.Value.ToString() : "max") + ")";
					   else if(p.Numeric_Precision.HasValue)
					   {
						   if(p.Data_Type == "numeric" || p.Data_Type == "decimal")
							   t = t + "(" + p.Numeric_Precision.Value.ToString() + "," + p.Numeric_Precision_Scale.GetValueOrDefault().ToString() + ")";
					   }
					   if(p.Is_Nullable == "NO")
						   t += " not null";
					   // Each line is a space, the column name, the type, an optional not null and
					   // an optional default, joined with commas and new lines.
					   return " " + p.Column_Name + " " + t
						 + (string.IsNullOrEmpty(p.Column_Default) ? "" : " default " + p.Column_Default);
					} ).ToArray();
		var script = "create table " + newTableName + " (" + System.Environment.NewLine
				  + string.Join("," + System.Environment.NewLine, fields) + ")";
		return new GetTableScriptResult(cti.TableName, newTableName, script, cols.Select(p => p.Column_Name).ToArray());
		}

		public static string GetTableName<T>(this DbContext db)
		{
			var cti = CachedTableInfo.Get(typeof(T));
			return db.getAdapter().FormatTable(cti);
		}
	}

	public class GetTableScriptResult
	{
		public readonly string OldTableName;
		public readonly string NewTableName;
		public readonly string Script;
		public readonly string[] Fields;

		internal GetTableScriptResult(string oldTableName, string newTableName, string script, string[] fields)
		{
			OldTableName = oldTableName;
			NewTableName = newTableName;
			Script = script;
			Fields = fields;
		}
	}
}
