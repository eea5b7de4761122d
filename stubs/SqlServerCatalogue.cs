// Stand-in for a SQL Server's catalogue, which can't run here: a DbConnection that holds the catalogue rows a
// caller adds and answers the four queries of MigrateGeneratorAdapterMSSQL with the rows of the view each one
// reads, kept to what its parameters name, as SQL Server would. It runs no other SQL.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace EntityFramework.Extensions.Stubs
{
	public class SqlServerCatalogue: DbConnection
	{
		static readonly Type S = typeof(string), I = typeof(int), B = typeof(byte);

		readonly DataTable tables = table(("TABLE_SCHEMA", S), ("TABLE_NAME", S));
		readonly DataTable columns = table(("TABLE_SCHEMA", S), ("TABLE_NAME", S), ("COLUMN_NAME", S), ("ORDINAL_POSITION", I), ("IS_NULLABLE", S),
			("DATA_TYPE", S), ("CHARACTER_MAXIMUM_LENGTH", I), ("NUMERIC_PRECISION", B), ("NUMERIC_SCALE", I));
		readonly DataTable indexColumns = table(("TABLE_SCHEMA", S), ("TABLE_NAME", S), ("Index_Name", S), ("Index_Type", B), ("Ordinal_Position", I),
			("Column_Name", S), ("Descending", typeof(bool)));
		readonly DataTable foreignKeys = table(("CONSTRAINT_NAME", S), ("From_Schema", S), ("From_Table", S), ("From_Column", S),
			("To_Schema", S), ("To_Table", S), ("To_Column", S), ("UPDATE_RULE", S), ("DELETE_RULE", S));
		ConnectionState state = ConnectionState.Closed;

		public void AddTable(string schema, string name) => tables.Rows.Add(schema, name);

		/// <summary>
		/// maxLength -1 is (max)
		/// </summary>
		public void AddColumn(string schema, string table, string name, string dataType, int? maxLength, byte? precision, int? scale, bool nullable, int ordinal)
			=> columns.Rows.Add(schema, table, name, ordinal, nullable ? "YES" : "NO", dataType, maxLength, precision, scale);

		/// <summary>
		/// indexType 1 primary key, 2 other index
		/// </summary>
		public void AddIndexColumn(string schema, string table, string index, byte indexType, int ordinal, string column, bool descending)
			=> indexColumns.Rows.Add(schema, table, index, indexType, ordinal, column, descending);

		public void AddForeignKey(string name, string fromSchema, string fromTable, string fromColumn, string toSchema, string toTable, string toColumn, string updateRule, string deleteRule)
			=> foreignKeys.Rows.Add(name, fromSchema, fromTable, fromColumn, toSchema, toTable, toColumn, updateRule, deleteRule);

		static DataTable table(params (string name, Type type)[] columns)
		{
			var t = new DataTable();
			foreach(var c in columns)
				t.Columns.Add(c.name, c.type);
			return t;
		}

		/// <summary>
		/// Names compare as in SQL Server's default collation, ignoring case
		/// </summary>
		static bool eq(DataRow row, string column, string value) => string.Equals((string)row[column], value, StringComparison.OrdinalIgnoreCase);

		static DataTable rows(DataTable view, Func<DataRow, bool> where)
		{
			var r = view.Clone();
			foreach(DataRow row in view.Rows)
				if(where(row))
					r.ImportRow(row);
			return r;
		}

		DbDataReader query(string sql, DbParameterCollection parms)
		{
			string p(string name) => (string)parms[name].Value;
			sql = sql.ToUpperInvariant();
			DataTable r;
			if(sql.Contains("INFORMATION_SCHEMA.TABLES"))
				r = rows(tables, x => eq(x, "TABLE_SCHEMA", p("schemaID")) && !eq(x, "TABLE_NAME", "sysdiagrams"));
			else if(sql.Contains("INFORMATION_SCHEMA.COLUMNS"))
			{
				r = rows(columns, x => eq(x, "TABLE_SCHEMA", p("schemaID")) && eq(x, "TABLE_NAME", p("tableName")));
				r.Columns.Add("Numeric_Precision_Scale", I, "NUMERIC_SCALE");
			}
			else if(sql.Contains("SYS.INDEX_COLUMNS"))
			{
				var name = p("tableName").Split(new[] { '.' }, 2); //object_id('schema.table')
				r = rows(indexColumns, x => eq(x, "TABLE_SCHEMA", name[0]) && eq(x, "TABLE_NAME", name[1]));
			}
			else if(sql.Contains("INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS"))
				r = rows(foreignKeys, x => eq(x, "From_Schema", p("schemaID")));
			else
				throw new NotSupportedException("SqlServerCatalogue: no catalogue view in " + sql);
			return r.CreateDataReader();
		}

		public override string ConnectionString { get; set; } = "";
		public override string Database => "catalogue";
		public override string DataSource => "catalogue";
		/// <summary>
		/// ServerVersion is empty here, while SqlConnection reports the version of the server it is
		/// connected to.
		/// </summary>
		public override string ServerVersion => "";
		public override ConnectionState State => state;
		/// <summary>
		/// Open only records the state and reaches no server. SqlConnection throws when opened
		/// while already open; this stub does not.
		/// </summary>
		public override void Open() => state = ConnectionState.Open;
		public override void Close() => state = ConnectionState.Closed;
		/// <summary>
		/// ChangeDatabase and BeginDbTransaction throw here, where SqlConnection would switch the
		/// database or begin a transaction.
		/// </summary>
		public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
		protected override DbCommand CreateDbCommand() => new Command { Connection = this };

		class Command: DbCommand
		{
			readonly Parameters parameters = new Parameters();
			public override string CommandText { get; set; }
			public override int CommandTimeout { get; set; }
			public override CommandType CommandType { get; set; }
			public override bool DesignTimeVisible { get; set; }
			public override UpdateRowSource UpdatedRowSource { get; set; }
			protected override DbConnection DbConnection { get; set; }
			protected override DbParameterCollection DbParameterCollection => parameters;
			protected override DbTransaction DbTransaction { get; set; }
			public override void Cancel() { }
			public override void Prepare() { }
			/// <summary>
			/// ExecuteNonQuery and ExecuteScalar throw instead of running the command text as
			/// SqlCommand does.
			/// </summary>
			public override int ExecuteNonQuery() => throw new NotSupportedException();
			public override object ExecuteScalar() => throw new NotSupportedException();
			protected override DbParameter CreateDbParameter() => new SqlParameter();
			/// <summary>
			/// The behavior argument is ignored, and the reader is built from the rows held in
			/// memory rather than by running CommandText on a server.
			/// </summary>
			protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ((SqlServerCatalogue)Connection).query(CommandText, parameters);
		}

		class Parameters: DbParameterCollection
		{
			readonly List<DbParameter> items = new List<DbParameter>();
			public override int Count => items.Count;
			public override object SyncRoot => items;
			public override int Add(object value) { items.Add((DbParameter)value); return items.Count - 1; }
			public override void AddRange(Array values) { foreach(var v in values) Add(v); }
			public override void Clear() => items.Clear();
			public override bool Contains(object value) => items.Contains(value);
			public override bool Contains(string value) => IndexOf(value) >= 0;
			public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
			public override IEnumerator GetEnumerator() => items.GetEnumerator();
			public override int IndexOf(object value) => items.IndexOf((DbParameter)value);
			public override int IndexOf(string parameterName) => items.FindIndex(p => p.ParameterName == parameterName);
			public override void Insert(int index, object value) => items.Insert(index, (DbParameter)value);
			public override void Remove(object value) => items.Remove((DbParameter)value);
			public override void RemoveAt(int index) => items.RemoveAt(index);
			public override void RemoveAt(string parameterName) => RemoveAt(IndexOf(parameterName));
			protected override DbParameter GetParameter(int index) => items[index];
			protected override DbParameter GetParameter(string parameterName) => items[IndexOf(parameterName)];
			protected override void SetParameter(int index, DbParameter value) => items[index] = value;
			protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOf(parameterName)] = value;
		}
	}
}
