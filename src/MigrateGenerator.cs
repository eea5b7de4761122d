/*
 * Generates migration source text that recreates the base tables of one schema as chained
 * Create.Table, Create.PrimaryKey, Create.Index and Create.ForeignKey calls. The generator creates
 * one adapter of the given type and hands it the connection. GenerateAsync then asks the adapter
 * for tables, and for each table its columns and indexes, and turns each table into one #region
 * block. Foreign keys are read for the whole schema and placed after all table blocks. The flags
 * decide whether the index and foreign-key sections are written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace EntityFramework.Extensions
{
    [Flags]
    public enum MigrateGeneratorFlags
    {
        /// <summary>
        /// All = 255 contains both Indexes (2) and ForeignKeys (4), so the default writes both
        /// sections; passing 0 writes only tables and columns.
        /// </summary>
        All = 255,
        Indexes = 1 << 1,
        ForeignKeys = 1 << 2
    }

    public class MigrateGenerator<T> where T : MigrateGeneratorAdapterBase, new()
    {
        private readonly MigrateGeneratorAdapterBase adapter;
        private readonly MigrateGeneratorFlags flags;

        /// <summary>
        /// The connection is stored on the adapter, whose query methods all run through it.
        /// </summary>
        public MigrateGenerator(IDbConnection c, MigrateGeneratorFlags flags = MigrateGeneratorFlags.All)
        {
            this.flags = flags;

            var a = new T();
            a.connection = c;

            adapter = a;
        }

        /// <summary>
        /// Returns one string per table, its lines joined with newlines, and, when ForeignKeys is
        /// set, one more string holding the foreign-key region. Tables are handled one at a time,
        /// each awaited before the next, over the single shared connection.
        /// </summary>
        public async Task<string[]> GenerateAsync(string schemaID = "dbo")
        {
            var tableScripts = new List<string>();

            var tables = await adapter.GetTablesAsync(schemaID);
            foreach (var table in tables) {
                tableScripts.Add(string.Join(Environment.NewLine, await generateTable(table)));
            }

            if (flags.HasFlag(MigrateGeneratorFlags.ForeignKeys)) {
                tableScripts.AddRange(await generateForeignKeys(schemaID));
            }
            return tableScripts.ToArray();
        }

        private async Task<string[]> generateTable(InformationSchemaTable ist)
        {
            var lines = new List<string>();

            lines.Add($"#region Table: {ist.Table_Name}");
            lines.Add($"Create.Table(\"{ist.Table_Name}\").InSchema(\"{ist.Table_Schema}\")");

            var columns = await adapter.GetColumnsAsync(ist.Table_Schema, ist.Table_Name);
            foreach (var column in columns.OrderBy(p => p.Ordinal_Position)) {
                var columnLine = generateTableColumn(column);
                if (!string.IsNullOrEmpty(columnLine)) {
                    lines.Add("\t" + columnLine);
                }
            }

            // Closes the Create.Table chain with a semicolon on its last line. With no columns the
            // semicolon lands on the Create.Table line itself, giving
            // Create.Table("T").InSchema("dbo");.
            lines[lines.Count - 1] = lines.Last() + ";";

            if (flags.HasFlag(MigrateGeneratorFlags.Indexes)) {
                lines.AddRange(await generateIndexes(ist));
            }

            lines.Add("#endregion");
            lines.Add("");

            return lines.ToArray();
        }

        /// <summary>
        /// Known type names map to typed calls, decimal and numeric keep their precision and scale,
        /// and any other type passes through AsCustom unchanged. Example: nvarchar, length 50,
        /// Is_Nullable NO gives .WithColumn("Name").AsString(50).NotNullable().
        /// </summary>
        private string generateTableColumn(InformationSchemaColumn isc)
        {
            var b = new StringBuilder();
            b.AppendFormat(".WithColumn(\"{0}\")", isc.Column_Name);

            switch (isc.Data_Type) {
                case "bit":
                    b.Append(".AsBoolean()");
                    break;
                case "smallint":
                    b.Append(".AsInt16()");
                    break;
                case "int":
                    b.Append(".AsInt32()");
                    break;
                case "bigint":
                    b.Append(".AsInt64()");
                    break;
                case "datetime":
                case "datetime2":
                    b.Append(".AsDateTime()");
                    break;
                case "uniqueidentifier":
                    b.Append(".AsGuid()");
                    break;
                case "decimal":
                    b.AppendFormat(".AsCustom(\"decimal({0},{1})\")", isc.Numeric_Precision, isc.Numeric_Precision_Scale);
                    break;
                case "numeric":
                    b.AppendFormat(".AsCustom(\"numeric({0},{1})\")", isc.Numeric_Precision, isc.Numeric_Precision_Scale);
                    break;
                case "varbinary":
                    // A negative length is written as int.MaxValue here and as max in the AsCustom
                    // case below, e.g. varchar(max). A null length fails the comparison and
                    // interpolates as empty, giving .AsBinary().
                    b.AppendFormat(".AsBinary({0})", isc.Character_Maximum_Length < 0 ? "int.MaxValue" : $"{isc.Character_Maximum_Length}");
                    break;
                case "nvarchar":
                    b.AppendFormat(".AsString({0})", isc.Character_Maximum_Length < 0 ? "int.MaxValue" : $"{isc.Character_Maximum_Length}");
                    break;
                case "varchar":
                case "char":
                case "nchar":
                case "binary":
                    b.AppendFormat(".AsCustom(\"{0}({1})\")", isc.Data_Type, isc.Character_Maximum_Length < 0 ? "max" : $"{isc.Character_Maximum_Length}");
                    break;
                default:
                    b.AppendFormat(".AsCustom(\"{0}\")", isc.Data_Type);
                    break;

            }

            // Any value other than NO, null included, produces .Nullable().
            if (isc.Is_Nullable == "NO")
                b.Append(".NotNullable()");
            else
                b.Append(".Nullable()");

            return b.ToString();
        }

        private async Task<string[]> generateIndexes(InformationSchemaTable ist)
        {
            var indexes = await adapter.GetIndexes(ist.Table_Schema, ist.Table_Name);
            var lines = new List<string>();

            // Sorting before grouping lists each index's columns in key order, because GroupBy
            // keeps source order inside each group.
            foreach (var index in indexes.OrderBy(p => p.Ordinal_Position).GroupBy(p => p.Index_Name)) {
                // The type comes from the first row of the group. Types other than PK and NonPK,
                // which the adapter can pass through as raw codes, produce no lines.
                switch (index.First().Index_Type) {
                    case InformationSchemaIndexType.PK: //primary key
                        lines.Add(string.Format("Create.PrimaryKey(\"{0}\").OnTable(\"{1}\").InSchema(\"{2}\").Columns({3});",
                            index.Key,
                            ist.Table_Name,
                            ist.Table_Schema,
                            string.Join(", ", index.Select(p => "\"" + p.Column_Name + "\"")))
                        );
                        break;
                    case InformationSchemaIndexType.NonPK: //other index
                        lines.Add(string.Format("Create.Index(\"{0}\").OnTable(\"{1}\").InSchema(\"{2}\")",
                            index.Key,
                            ist.Table_Name,
                            ist.Table_Schema)
                        );
                        // Each key column gets its own indented OnColumn line with its sort
                        // direction, and the last line carries the closing semicolon.
                        var indexLine = index.Select(p => "\t.OnColumn(\"" + p.Column_Name + "\")" + (p.Descending? ".Descending()": ".Ascending()")).ToArray();
                        indexLine[indexLine.Length - 1] = indexLine.Last() + ";";
                        lines.AddRange(indexLine);
                        break;
                }
            }


            return lines.ToArray();
        }

        private async Task<string[]> generateForeignKeys(string schemaID)
        {
            var fks = await adapter.GetForeignKeys(schemaID);
            var lines = new List<string>();

            lines.Add("#region Foreign keys");
            // One Create.ForeignKey statement is written per constraint name, all inside a single
            // region.
            foreach (var fk in fks.GroupBy(p => p.Constraint_Name)) {
                lines.AddRange(generateForeignKey(fk.ToArray()));
            }
            lines.Add("#endregion");

            return lines.ToArray();
        }

        /// <summary>
        /// One foreign key from the rows of its column pairs
        /// </summary>
        private string[] generateForeignKey(InformationSchemaReferentialConstraint[] columns)
        {
            // The constraint name, tables, schemas and rules come from the first row, and the
            // columns from every row in order. With more than one pair the method names become
            // plural, e.g. ForeignColumns("A", "B").
            var isrc = columns[0];
            var s = columns.Length > 1 ? "s" : "";
            return new List<string> {
                $"Create.ForeignKey(\"{isrc.Constraint_Name}\")",
                $"\t.FromTable(\"{isrc.From_Table}\").InSchema(\"{isrc.From_Schema}\").ForeignColumn{s}({string.Join(", ", columns.Select(p => $"\"{p.From_Column}\""))})",
                $"\t.ToTable(\"{isrc.To_Table}\").InSchema(\"{isrc.To_Schema}\").PrimaryColumn{s}({string.Join(", ", columns.Select(p => $"\"{p.To_Column}\""))})",
                $"\t.OnDelete(Rule.{mapFKRule(isrc.Delete_Rule)}).OnUpdate(Rule.{mapFKRule(isrc.Update_Rule)});"
            }.ToArray();
        }

        /// <summary>
        /// Maps the rule text to a Rule member name; any other text, such as SET DEFAULT, becomes
        /// SetDefault.
        /// </summary>
        private string mapFKRule(string from)
        {
            switch (from) {
                case "NO ACTION": return "None";
                case "CASCADE": return "Cascade";
                case "SET NULL": return "SetNull";
                default: return "SetDefault";
            }
        }
    }
}
