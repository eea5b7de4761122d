/*
 * Declares the database-specific SQL builder behind the extension methods. Given a DbSet or query
 * plus keys, a filter or values, it returns raw SQL text or a query result object for hierarchy
 * reads, counts, deletes, updates and path lookups. It also formats values, key lists, tables and
 * field names for its dialect.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;

namespace EntityFramework.Extensions
{
    internal interface IDbContextAdapter
    {
        GetHierarchyQueryResult GetHierarchyQuery<T, KEY>(DbSet<T> query, ParsedFilter parsedFilter, KEY[] keyValues, bool onlyKeys) where T : class where KEY : struct;
        string GetHierarchyCountQuery<T, KEY>(DbSet<T> query, ParsedFilter parsedFilter, KEY[] keyValues) where T : class where KEY : struct;
        GetHierarchyQueryResult GetHierarchyKeysQuery<T, KEY>(DbSet<T> query, ParsedFilter parsedFilter, KEY[] keyValues) where T : class where KEY : struct;

        string GetDeleteQuery<T, KEY>(KEY[] keyValues) where T : class where KEY : struct;
        /// <summary>
        /// UpdateWithValues calls this with property names mapped to values already passed through
        /// WrapValue, then runs the returned text with ExecuteSqlRaw.
        /// </summary>
        string GetUpdateQuery<T>(IQueryable<T> query, Dictionary<string, string> values) where T : class;
        string GetPathQuery<T, KEY>(DbSet<T> query, KEY keyValue) where T : class where KEY : struct;

        string WrapValue(object item);
        string WrapValues<KEY>(params KEY[] items) where KEY : struct;
        string FormatTable(CachedTableInfo cti);
        string FormatFieldName(string fieldName);
    }
}
