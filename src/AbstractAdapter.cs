/*
 * Builds SQL text for an entity's table: literals for CLR values, a DELETE by keys, an UPDATE of
 * the rows a query selects, and recursive common table expressions that walk a parent column down
 * from start keys or up from one row. Subclasses supply the dialect pieces: field formatting, the
 * recursive keyword, the select-list regex and the UPDATE shape. They may also add literal
 * formatters. The query builders split the SQL of a DbSet or IQueryable, take the select list from
 * its first line and the FROM from its second, and feed them to getRecursiveCte. The final SELECT
 * then reads the named CTE, with table and key names taken from CachedTableInfo.
 */
using System.Text.RegularExpressions;
using System.Linq;

using System.Collections.Generic;
using System;
using Microsoft.EntityFrameworkCore;
namespace EntityFramework.Extensions
{
    abstract class AbstractAdapter
    {
        //deterministic names of aux fields
        protected const string FAKE_GROUP_FIELD = "___InitialID";
        /// <summary>
        /// Column alias used both for the per-start-key count and for the level in the path query.
        /// </summary>
        protected const string FAKE_VALUE_FIELD = "___Value";
        //deterministic names of other stuff
        protected const string CTE_NAME = "cte1";

        /// <summary>
        /// Callers pass an extent name ending in a dot, as getPrimaryAlias and CTE_NAME + "."
        /// supply it, or null as FormatFieldName does.
        /// </summary>
        protected abstract string formatFields(string extentName, params string[] fields);
        /// <summary>
        /// Builds the SET list from the values dictionary; GetUpdateQuery hands its result to
        /// formatUpdate as setValues.
        /// </summary>
        protected abstract string formatFields(Dictionary<string, string> values);

        /// <summary>
        /// The DateTime and DateTimeOffset wrappers read this each time they run, since their
        /// lambdas capture this, so a subclass that assigns it in its constructor changes their
        /// output. The pattern gives an eight-digit date, a space and 24-hour time, with no
        /// fractional seconds.
        /// </summary>
        protected string DT_FORMAT = "yyyyMMdd HH:mm:ss"; //some numeric format that ignores system settings

        /// <summary>
        /// Literal formatters keyed by exact type; a type not found here, such as an enum or Guid,
        /// falls to valueWrapperDefault.
        /// </summary>
        readonly Dictionary<Type, ValueWrapper> valueWrappers = new Dictionary<Type, ValueWrapper>();

        internal AbstractAdapter()
        {
            // One formatter serves all the integer types, since their ToString text is the
            // literal.
            var intWrapper = new ValueWrapper(o => o.ToString(), o => string.Join(",", o.Select(p => p == null ? "NULL" : p.ToString())));
            valueWrappers.Add(typeof(Byte), intWrapper);
            valueWrappers.Add(typeof(SByte), intWrapper);
            valueWrappers.Add(typeof(Int16), intWrapper);
            valueWrappers.Add(typeof(UInt16), intWrapper);
            valueWrappers.Add(typeof(Int32), intWrapper);
            valueWrappers.Add(typeof(UInt32), intWrapper);
            valueWrappers.Add(typeof(UInt64), intWrapper);
            valueWrappers.Add(typeof(Int64), intWrapper);
            // Booleans become 1 and 0, not true/false keywords.
            valueWrappers.Add(typeof(Boolean), new ValueWrapper(o => (Boolean)(o) ? "1" : "0", o => string.Join(",", o.Select(p => (p) == null ? "NULL" : (Boolean)p ? "1" : "0"))));
            valueWrappers.Add(typeof(Decimal), new ValueWrapper(o => ((Decimal)o).ToString(System.Globalization.CultureInfo.InvariantCulture), o => string.Join(",", o.Select(p => (p) == null ? "NULL" : ((Decimal)p).ToString(System.Globalization.CultureInfo.InvariantCulture)))));
            valueWrappers.Add(typeof(Double), new ValueWrapper(o => ((Double)o).ToString(System.Globalization.CultureInfo.InvariantCulture), o => string.Join(",", o.Select(p => (p) == null ? "NULL" : ((Double)p).ToString(System.Globalization.CultureInfo.InvariantCulture)))));
            valueWrappers.Add(typeof(Single), new ValueWrapper(o => ((Single)o).ToString(System.Globalization.CultureInfo.InvariantCulture), o => string.Join(",", o.Select(p => (p) == null ? "NULL" : ((Single)p).ToString(System.Globalization.CultureInfo.InvariantCulture)))));
            // Doubling each single quote escapes it inside a SQL string, e.g. it's becomes
            // 'it''s'.
            valueWrappers.Add(typeof(String), new ValueWrapper(o => ((String)o).Replace("'", "''").Quote(), o => string.Join(",", o.Select(p => (p) == null ? "NULL" : "'" + ((String)p).Replace("'", "''") + "'"))));
            valueWrappers.Add(typeof(DateTime), new ValueWrapper(o => ((DateTime)o).ToString(DT_FORMAT, System.Globalization.CultureInfo.InvariantCulture).Quote(), o => string.Join(",", o.Select(p => ((DateTime)p).ToString(DT_FORMAT, System.Globalization.CultureInfo.InvariantCulture).Quote()))));
            valueWrappers.Add(typeof(DateTimeOffset), new ValueWrapper(o => ((DateTimeOffset)o).ToString(DT_FORMAT, System.Globalization.CultureInfo.InvariantCulture).Quote(), o => string.Join(",", o.Select(p => ((DateTimeOffset)p).ToString(DT_FORMAT, System.Globalization.CultureInfo.InvariantCulture).Quote()))));
            // TimeSpan's default ToString is culture-invariant, e.g. 01:30:00 for ninety minutes,
            // then passed through Quote.
            valueWrappers.Add(typeof(TimeSpan), new ValueWrapper(o => ((TimeSpan)o).ToString().Quote(), o => string.Join(",", o.Select(p => ((TimeSpan)p).ToString().Quote()))));
            // Called from the base constructor, so an override runs before the subclass
            // constructor body; Dictionary.Add on a type already registered above throws, so an
            // override adds new types or replaces through the indexer.
            AddPlatformSpecificWrappers(valueWrappers);
        }

        protected virtual void AddPlatformSpecificWrappers(Dictionary<Type, ValueWrapper> targetWrappers)
        {
        }

        /// <summary>
        /// Used for unregistered types: ToString with quotes doubled, then Quote; e.g. an enum
        /// value becomes its name as a string literal.
        /// </summary>
        readonly ValueWrapper valueWrapperDefault = new ValueWrapper(o=>o.ToString().Replace("'", "''").Quote(), o=> string.Join(",", o.Select(p=> (p)==null? "NULL" : p.ToString().Replace("'", "''").Quote())));
       
        public string WrapValues<KEY>(params KEY[] items) where KEY : struct
        {
            // An empty array yields an empty string.
            if (!items.Any())
                return "";

            ValueWrapper wrapper;
            // Looked up by the static KEY type; the items are boxed structs and so never null.
            if (!valueWrappers.TryGetValue(typeof(KEY), out wrapper))
                wrapper = valueWrapperDefault;

            // e.g. int keys 3 and 7 give 3,7.
            return wrapper.wrapArray(items.Select(p => (object)p).ToArray());
        }

        public virtual string WrapValue(object item)
        {
            // null becomes the bare NULL keyword, unquoted.
            if (item==null)
                return "NULL";

            ValueWrapper wrapper;
            // Looked up by runtime type, so a boxed int? value finds the Int32 formatter.
            if (!valueWrappers.TryGetValue(item.GetType(), out wrapper))
                wrapper = valueWrapperDefault;

            return wrapper.wrapSingle(item);
        }



        /// <summary>
        /// Returns group 2 of each match in order, the field names of the select line parseSet
        /// passes.
        /// </summary>
        protected string[] getSelectFields(string sql, Regex rxPARSE_FIELDS)
        {
            List<string> fields = new List<string>();
            foreach (Match m in rxPARSE_FIELDS.Matches(sql))
                fields.Add(m.Groups[2].Value);

            return fields.ToArray();
        }

        /// <summary>
        /// Lists the columns the CTE selects. With onlyKeys these are the key, the parent column
        /// and the filter's column when it is not one of those two; otherwise selectedFields as
        /// given.
        /// </summary>
        protected string[] combineWithFilter(CachedTableInfo cti, ParsedFilter parsedFilter, bool onlyKeys, string[] selectedFields)
        {
            List<string> fieldList = new List<string>();
            if (onlyKeys)
            {
                fieldList.Add(cti.FieldNameKey);
                fieldList.Add(cti.FieldNameToParent);

                // string.Compare is case-sensitive here, so a filter on the key or parent column
                // itself adds no second copy.
                if (parsedFilter != null && !fieldList.Any(c => string.Compare(c, parsedFilter.FieldName) == 0))
                    fieldList.Add(parsedFilter.FieldName); //needed to recheck it in second UPDATE route
            }
            else
                fieldList.AddRange(selectedFields);

            return fieldList.ToArray();
        }

        static readonly Regex rxGET_ALIAS = new Regex(@"FROM\s+(.*?)\s+as\s+(.+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns the alias of the first line matching FROM ... AS ..., with a dot appended, or
        /// null when no line matches. Group 2 runs to the end of the line: e.g. FROM [Items] AS [i]
        /// gives "[i].".
        /// </summary>
        protected virtual string getPrimaryAlias(IEnumerable<string> queryLines)
        {
            return queryLines.Select(p =>
            {
                var m = rxGET_ALIAS.Match(p);
                if (!m.Success)
                    return null;

                return m.Groups[2].Value + ".";
            }).FirstOrDefault(p => p != null);
        }

        /// <summary>
        /// The dialect's keyword that opens a recursive common table expression.
        /// </summary>
        protected abstract string WITH_RECURSIVE { get; }

        /// <summary>
        /// The dialect's regex over the select list of a query, the field name in group 2.
        /// </summary>
        protected abstract Regex rxPARSE_FIELDS { get; }

        /// <summary>
        /// The dialect's UPDATE of the rows a query selects: alias is its main table alias with the
        /// trailing dot, fromAndWhere its lines from FROM on.
        /// </summary>
        protected abstract string formatUpdate(CachedTableInfo cti, string alias, string setValues, string fromAndWhere);

        /// <summary>
        /// One field name with no extent prefix.
        /// </summary>
        public string FormatFieldName(string fieldName)
        {
            return formatFields(null, fieldName);
        }

        /// <summary>
        /// Schema-qualified when [Table] names a schema.
        /// </summary>
        public string FormatTable(CachedTableInfo cti)
        {
            // e.g. schema sales and table Items give the two formatted names joined by a dot.
            return (string.IsNullOrEmpty(cti.SchemaName) ? "" : FormatFieldName(cti.SchemaName) + ".") + FormatFieldName(cti.TableName);
        }

        public string GetDeleteQuery<T, KEY>(KEY[] keyValues) where T : class where KEY : struct
        {
            var cti = CachedTableInfo.Get(typeof(T));
            // e.g. keys 3 and 7 give ... WHERE key IN (3,7).
            return "DELETE FROM " + FormatTable(cti) + " WHERE " + FormatFieldName(cti.FieldNameKey) + " IN (" + WrapValues(keyValues) + ")";
        }

        public string GetUpdateQuery<T>(IQueryable<T> query, Dictionary<string, string> values) where T : class
        {
            // Expects the select list on the first line: Skip(1) drops only that line, and the
            // FROM, joins and WHERE that follow become the UPDATE's, against the alias found on
            // them.
            var lines = splitLines(query.GetSQL());
            return formatUpdate(CachedTableInfo.Get(typeof(T)), getPrimaryAlias(lines), formatFields(values), string.Join(Environment.NewLine, lines.Skip(1)));
        }

        /// <summary>
        /// With onlyKeys the columns are those of combineWithFilter, the key first; else all the
        /// entity's columns. The Query ends after its FROM, with no WHERE.
        /// </summary>
        public GetHierarchyQueryResult GetHierarchyQuery<T, KEY>(DbSet<T> query, ParsedFilter parsedFilter, KEY[] keyValues, bool onlyKeys) where T : class where KEY : struct
        {
            var cti = CachedTableInfo.Get(typeof(T));
            // parseSet gives every column of the set's select list; onlyKeys narrows them.
            var fields = combineWithFilter(cti, parsedFilter, onlyKeys, parseSet(query, out var alias, out var from));
            // Neither part adds extra columns here.
            var sql = getChildrenCte(cti, alias, from, fields, parsedFilter, keyValues, "", "")
                + "SELECT " + formatFields(null, fields) + " FROM " + CTE_NAME + Environment.NewLine;
            return new GetHierarchyQueryResult(sql, false, FormatFieldName(cti.FieldNameKey));
        }

        /// <summary>
        /// Columns key, parent key and start key (FAKE_GROUP_FIELD).
        /// </summary>
        public GetHierarchyQueryResult GetHierarchyKeysQuery<T, KEY>(DbSet<T> query, ParsedFilter parsedFilter, KEY[] keyValues) where T : class where KEY : struct
        {
            var cti = CachedTableInfo.Get(typeof(T));
            // The column order key, parent, start key matches the indexes 0, 1, 2 that
            // queryToHierarchy reads.
            var sql = getKeysCte(query, cti, parsedFilter, keyValues)
                + "SELECT " + formatFields(null, cti.FieldNameKey, cti.FieldNameToParent, FAKE_GROUP_FIELD) + " FROM " + CTE_NAME + Environment.NewLine;
            return new GetHierarchyQueryResult(sql, false, FormatFieldName(cti.FieldNameKey));
        }

        /// <summary>
        /// Columns start key and FAKE_VALUE_FIELD, the rows below the start row.
        /// </summary>
        public string GetHierarchyCountQuery<T, KEY>(DbSet<T> query, ParsedFilter parsedFilter, KEY[] keyValues) where T : class where KEY : struct
        {
            var cti = CachedTableInfo.Get(typeof(T));
            var group = FormatFieldName(FAKE_GROUP_FIELD);
            // Each start row falls into its own group, so COUNT(*) - 1 counts only the rows below
            // it; e.g. a row with two children and one grandchild gives 3. A start key whose row
            // fails the filter gets no row at all. The columns group then count fit
            // queryToDictionary's indexes 0 and 1.
            return getKeysCte(query, cti, parsedFilter, keyValues)
                + "SELECT " + group + ", COUNT(*) - 1 AS " + FormatFieldName(FAKE_VALUE_FIELD) + " FROM " + CTE_NAME + " GROUP BY " + group;
        }

        /// <summary>
        /// The row and its ancestors, from the row up to the root.
        /// </summary>
        public string GetPathQuery<T, KEY>(DbSet<T> query, KEY keyValue) where T : class where KEY : struct
        {
            var cti = CachedTableInfo.Get(typeof(T));
            cti.throwIfNotHierarchy();
            var fields = parseSet(query, out var alias, out var from);
            var level = FormatFieldName(FAKE_VALUE_FIELD);
            // Starts at the row with the given key at level 0 and joins each row's parent column
            // to the next ancestor one level higher. E.g. row 9 with parent 4, whose parent is 1,
            // yields 9, 4, 1 at levels 0, 1, 2. The level orders the result but is not among the
            // selected fields.
            return getRecursiveCte(alias, from, fields, null,
                    formatFields(alias, cti.FieldNameKey) + " = " + WrapValue(keyValue), ", 0 AS " + level,
                    formatFields(alias, cti.FieldNameKey) + " = " + formatFields(CTE_NAME + ".", cti.FieldNameToParent), ", " + CTE_NAME + "." + level + " + 1")
                + "SELECT " + formatFields(null, fields) + " FROM " + CTE_NAME + " ORDER BY " + level;
        }

        static string[] splitLines(string sql)
        {
            // "\r\n" comes before "\n", so a CRLF splits as one separator and leaves no trailing
            // carriage return. Empty entries are dropped, so blank lines don't shift the indexes
            // parseSet reads.
            return sql.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Reads the select list, the main table alias and the FROM line of the DbSet's SQL.
        /// </summary>
        string[] parseSet<T>(DbSet<T> query, out string alias, out string from) where T : class
        {
            // Needs at least two lines, or lines[1] throws IndexOutOfRangeException; only that one
            // FROM line is kept.
            var lines = splitLines(query.GetSQL());
            alias = getPrimaryAlias(lines);
            from = lines[1];
            return getSelectFields(lines[0], rxPARSE_FIELDS);
        }

        /// <summary>
        /// Each row of the trees below the start keys, with its start key in FAKE_GROUP_FIELD.
        /// </summary>
        string getKeysCte<T, KEY>(DbSet<T> query, CachedTableInfo cti, ParsedFilter parsedFilter, KEY[] keyValues) where T : class where KEY : struct
        {
            // Only alias and from are used; the CTE selects just key and parent.
            parseSet(query, out var alias, out var from);
            // The start part names its own key as FAKE_GROUP_FIELD, and the recursive part copies
            // it from the row it joins in CTE_NAME, so every descendant keeps the key its walk
            // began from.
            return getChildrenCte(cti, alias, from, new[] { cti.FieldNameKey, cti.FieldNameToParent }, parsedFilter, keyValues,
                ", " + formatFields(alias, cti.FieldNameKey) + " AS " + FormatFieldName(FAKE_GROUP_FIELD), ", " + formatFields(CTE_NAME + ".", FAKE_GROUP_FIELD));
        }

        string getChildrenCte<KEY>(CachedTableInfo cti, string alias, string from, string[] fields, ParsedFilter parsedFilter, KEY[] keyValues, string startExtra, string nextExtra) where KEY : struct
        {
            // Throws unless both the parent column and the children property were found.
            cti.throwIfNotHierarchy();
            // The anchor is the rows whose key is in keyValues; each recursion adds the rows whose
            // parent column equals a key already in the CTE.
            return getRecursiveCte(alias, from, fields, parsedFilter,
                formatFields(alias, cti.FieldNameKey) + " IN (" + WrapValues(keyValues) + ")", startExtra,
                formatFields(alias, cti.FieldNameToParent) + " = " + formatFields(CTE_NAME + ".", cti.FieldNameKey), nextExtra);
        }

        /// <summary>
        /// CTE_NAME from the rows of startCondition on through join; a row that fails the filter is
        /// left out together with the rows reached through it.
        /// </summary>
        string getRecursiveCte(string alias, string from, string[] fields, ParsedFilter parsedFilter, string startCondition, string startExtra, string join, string nextExtra)
        {
            // e.g. field Level, operand > and value 2 give AND, then the dialect-formatted
            // alias.Level, then > 2, appended to both the anchor and the recursive WHERE.
            var filter = parsedFilter == null ? "" : " AND " + formatFields(alias, parsedFilter.FieldName) + " " + parsedFilter.Operand + " " + WrapValue(parsedFilter.Value);
            var select = "SELECT " + formatFields(alias, fields);
            // UNION ALL keeps duplicates, so a row below two start keys appears once for each,
            // each copy with its own FAKE_GROUP_FIELD.
            return WITH_RECURSIVE + " " + CTE_NAME + " AS (" + Environment.NewLine
                + select + startExtra + " " + from + " WHERE " + startCondition + filter + Environment.NewLine
                + "UNION ALL" + Environment.NewLine
                + select + nextExtra + " " + from + " INNER JOIN " + CTE_NAME + " ON " + join + filter + Environment.NewLine
                + ")" + Environment.NewLine;
        }
    }
}
