using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EntityFramework.Extensions
{
    /// <summary>
    /// PostgreSQL dialect: "quoted" names, WITH RECURSIVE, true/false booleans.
    /// </summary>
    class PostgresAdapter : AbstractAdapter, IDbContextAdapter
    {
        /// <summary>
        /// alias."Field" in the select list of the Npgsql provider's SQL.
        /// </summary>
        static readonly Regex rxFIELDS = new Regex(@"([^\s,]+)\.""([^""]+)""");

        protected override string WITH_RECURSIVE => "WITH RECURSIVE";

        protected override Regex rxPARSE_FIELDS => rxFIELDS;

        protected override string formatFields(string extentName, params string[] fields)
        {
            return string.Join(", ", fields.Select(p => extentName + "\"" + p + "\""));
        }

        protected override string formatFields(Dictionary<string, string> values)
        {
            return string.Join(", ", values.Select(p => "\"" + p.Key + "\" = " + p.Value));
        }

        /// <summary>
        /// PostgreSQL's UPDATE takes no alias in SET, so the rows are those whose key the query selects.
        /// </summary>
        protected override string formatUpdate(CachedTableInfo cti, string alias, string setValues, string fromAndWhere)
        {
            return "UPDATE " + FormatTable(cti) + " SET " + setValues + " WHERE " + FormatFieldName(cti.FieldNameKey)
                + " IN (SELECT " + formatFields(alias, cti.FieldNameKey) + Environment.NewLine + fromAndWhere + ")";
        }

        /// <summary>
        /// PostgreSQL refuses a bare 1/0 for a boolean column.
        /// </summary>
        protected override void AddPlatformSpecificWrappers(Dictionary<Type, ValueWrapper> targetWrappers)
        {
            targetWrappers[typeof(Boolean)] = new ValueWrapper(o => (Boolean)o ? "true" : "false", o => string.Join(",", o.Select(p => p == null ? "NULL" : (Boolean)p ? "true" : "false")));
        }
    }
}
