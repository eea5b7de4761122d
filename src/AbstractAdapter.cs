using System.Text.RegularExpressions;
using System.Linq;

using System.Collections.Generic;
using System;
namespace EntityFramework.Extensions
{
    /// <summary>
    /// Base for SQL dialect adapters: turns typed values into SQL literals and helps assemble
    /// queries from table metadata.
    /// </summary>
    abstract class AbstractAdapter
    {
        //deterministic names of aux fields
        protected const string FAKE_GROUP_FIELD = "___InitialID";
        protected const string FAKE_VALUE_FIELD = "___Value";
        //deterministic names of other stuff
        protected const string CTE_NAME = "cte1";

        protected abstract string formatFields(string extentName, params string[] fields);
        protected abstract string formatFields(Dictionary<string, string> values);

        /// <summary>
        /// Fixed pattern with invariant culture, so a date literal comes out the same whatever the
        /// machine's regional settings.
        /// </summary>
        protected string DT_FORMAT = "yyyyMMdd HH:mm:ss"; //some numeric format that ignores system settings

        readonly Dictionary<Type, ValueWrapper> valueWrappers = new Dictionary<Type, ValueWrapper>();

        /// <summary>
        /// Registers literal formatters per exact runtime type; lookups use the exact type, so a
        /// type missing here falls to the default quoted ToString.
        /// </summary>
        internal AbstractAdapter()
        {
            // Integer types share one wrapper because their ToString has no decimal separator;
            // array nulls become NULL, e.g. {1,null,3} gives "1,NULL,3".
            var intWrapper = new ValueWrapper(o => o.ToString(), o => string.Join(",", o.Select(p => p == null ? "NULL" : p.ToString())));
            valueWrappers.Add(typeof(Byte), intWrapper);
            valueWrappers.Add(typeof(SByte), intWrapper);
            valueWrappers.Add(typeof(Int16), intWrapper);
            valueWrappers.Add(typeof(UInt16), intWrapper);
            valueWrappers.Add(typeof(Int32), intWrapper);
            valueWrappers.Add(typeof(UInt32), intWrapper);
            valueWrappers.Add(typeof(UInt64), intWrapper);
            valueWrappers.Add(typeof(Int64), intWrapper);
            // Booleans become 1 and 0 rather than true/false words.
            valueWrappers.Add(typeof(Boolean), new ValueWrapper(o => (Boolean)(o) ? "1" : "0", o => string.Join(",", o.Select(p => (p) == null ? "NULL" : (Boolean)p ? "1" : "0"))));
            // Invariant culture keeps the point as the decimal separator, e.g. 1.5 stays "1.5" and
            // never "1,5".
            valueWrappers.Add(typeof(Decimal), new ValueWrapper(o => ((Decimal)o).ToString(System.Globalization.CultureInfo.InvariantCulture), o => string.Join(",", o.Select(p => (p) == null ? "NULL" : ((Decimal)p).ToString(System.Globalization.CultureInfo.InvariantCulture)))));
            valueWrappers.Add(typeof(Double), new ValueWrapper(o => ((Double)o).ToString(System.Globalization.CultureInfo.InvariantCulture), o => string.Join(",", o.Select(p => (p) == null ? "NULL" : ((Double)p).ToString(System.Globalization.CultureInfo.InvariantCulture)))));
            valueWrappers.Add(typeof(Single), new ValueWrapper(o => ((Single)o).ToString(System.Globalization.CultureInfo.InvariantCulture), o => string.Join(",", o.Select(p => (p) == null ? "NULL" : ((Single)p).ToString(System.Globalization.CultureInfo.InvariantCulture)))));
            // Single quotes are doubled before quoting, e.g. O'Neil gives 'O''Neil'.
            valueWrappers.Add(typeof(String), new ValueWrapper(o => ((String)o).Replace("'", "''").Quote(), o => string.Join(",", o.Select(p => (p) == null ? "NULL" : "'" + ((String)p).Replace("'", "''") + "'"))));
            // The array form has no null branch, unlike the numeric and string wrappers.
            valueWrappers.Add(typeof(DateTime), new ValueWrapper(o => ((DateTime)o).ToString(DT_FORMAT, System.Globalization.CultureInfo.InvariantCulture).Quote(), o => string.Join(",", o.Select(p => ((DateTime)p).ToString(DT_FORMAT, System.Globalization.CultureInfo.InvariantCulture).Quote()))));
            valueWrappers.Add(typeof(DateTimeOffset), new ValueWrapper(o => ((DateTimeOffset)o).ToString(DT_FORMAT, System.Globalization.CultureInfo.InvariantCulture).Quote(), o => string.Join(",", o.Select(p => ((DateTimeOffset)p).ToString(DT_FORMAT, System.Globalization.CultureInfo.InvariantCulture).Quote()))));
            valueWrappers.Add(typeof(TimeSpan), new ValueWrapper(o => ((TimeSpan)o).ToString().Quote(), o => string.Join(",", o.Select(p => ((TimeSpan)p).ToString().Quote()))));
            // Runs from the base constructor, so an override sees derived fields before the
            // derived constructor body has set them.
            AddPlatformSpecificWrappers(valueWrappers);
        }

        /// <summary>
        /// Hook for a dialect to add or replace wrappers; keys already added above make Add throw.
        /// </summary>
        protected virtual void AddPlatformSpecificWrappers(Dictionary<Type, ValueWrapper> targetWrappers)
        {
        }

        /// <summary>
        /// Fallback for unregistered types: quoted ToString with doubled single quotes.
        /// </summary>
        readonly ValueWrapper valueWrapperDefault = new ValueWrapper(o=>o.ToString().Replace("'", "''").Quote(), o=> string.Join(",", o.Select(p=> (p)==null? "NULL" : p.ToString().Replace("'", "''").Quote())));
       
        /// <summary>
        /// Returns an empty string for no items, so the caller must handle an empty IN list itself.
        /// </summary>
        public string WrapValues<KEY>(params KEY[] items) where KEY : struct
        {
            if (!items.Any())
                return "";

            ValueWrapper wrapper;
            // Lookup is by the declared KEY type, not each element's runtime type.
            if (!valueWrappers.TryGetValue(typeof(KEY), out wrapper))
                wrapper = valueWrapperDefault;

            return wrapper.wrapArray(items.Select(p => (object)p).ToArray());
        }

        /// <summary>
        /// Null gives the bare NULL keyword.
        /// </summary>
        public virtual string WrapValue(object item)
        {
            if (item==null)
                return "NULL";

            ValueWrapper wrapper;
            if (!valueWrappers.TryGetValue(item.GetType(), out wrapper))
                wrapper = valueWrapperDefault;

            return wrapper.wrapSingle(item);
        }



        /// <summary>
        /// Collects capture group 2 of every match, so the given regex must put the field name in
        /// its second group.
        /// </summary>
        protected string[] getSelectFields(string sql, Regex rxPARSE_FIELDS)
        {
            List<string> fields = new List<string>();
            foreach (Match m in rxPARSE_FIELDS.Matches(sql).Cast<Match>())
                fields.Add(m.Groups[2].Value);

            return fields.ToArray();
        }

        /// <summary>
        /// With onlyKeys the list is key field, parent field and then the filter field if it is not
        /// already there.
        /// </summary>
        protected string[] combineWithFilter(CachedTableInfo cti, ParsedFilter parsedFilter, bool onlyKeys, string[] selectedFields)
        {
            List<string> fieldList = new List<string>();
            if (onlyKeys)
            {
                // The parent field name may be null for non-hierarchical tables.
                fieldList.Add(cti.FieldNameKey);
                fieldList.Add(cti.FieldNameToParent);

                if (parsedFilter != null && !fieldList.Any(c => string.Compare(c, parsedFilter.FieldName) == 0))
                    fieldList.Add(parsedFilter.FieldName); //needed to recheck it in second UPDATE route
            }
            else
                fieldList.AddRange(selectedFields);

            return fieldList.ToArray();
        }

        /// <summary>
        /// Takes the text after "as" on a FROM line as the alias of the main table.
        /// </summary>
        static readonly Regex rxGET_ALIAS = new Regex(@"FROM\s+(.*?)\s+as\s+(.+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns the alias with a trailing dot, ready to prefix fields, or null when no line
        /// matches.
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
    }
}
