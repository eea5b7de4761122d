/*
 * Gives AbstractAdapter's shared query building its SQL Server spellings: a regex for
 * [alias].[Field] pairs, bracketed column lists and assignments, and an UPDATE that targets the
 * alias.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EntityFramework.Extensions
{
    /// <summary>
    /// SQL Server dialect: [bracketed] names, WITH, UPDATE alias ... FROM.
    /// </summary>
    class MSSQLAdapter : AbstractAdapter, IDbContextAdapter
    {
        /// <summary>
        /// [alias].[Field] in the select list of the SqlServer provider's SQL.
        /// </summary>
        static readonly Regex rxFIELDS = new Regex(@"(\[[^\]]+\])\.\[([^\]]+)\]");

        protected override string WITH_RECURSIVE => "WITH";

        protected override Regex rxPARSE_FIELDS => rxFIELDS;

        protected override string formatFields(string extentName, params string[] fields)
        {
            // extentName is prepended unchanged, so "[t]." with Id, Name gives "[t].[Id],
            // [t].[Name]".
            return string.Join(", ", fields.Select(p => extentName + "[" + p + "]"));
        }

        protected override string formatFields(Dictionary<string, string> values)
        {
            // Only keys are bracketed; values go in as raw SQL text.
            return string.Join(", ", values.Select(p => "[" + p.Key + "] = " + p.Value));
        }

        protected override string formatUpdate(CachedTableInfo cti, string alias, string setValues, string fromAndWhere)
        {
            // TrimEnd turns "[t]." into "UPDATE [t]", which the following FROM binds to its table.
            return "UPDATE " + alias.TrimEnd('.') + " SET " + setValues + Environment.NewLine + fromAndWhere;
        }
    }
}
