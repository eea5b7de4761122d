using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace EntityFramework.Extensions
{
	public static class Hierarchy_Extensions
	{
		/// <summary>
		/// Returns all elements forming a tree starting at the key argument.
		/// </summary>
		/// <typeparam name="T">The EF type</typeparam>
		/// <typeparam name="KEY">Primary key type</typeparam>
		/// <param name="query">The DbSet of table</param>
		/// <param name="keyValue">The key to search</param>
		/// <param name="filter">Optional conditions to apply to the recursive query</param>
		/// <returns></returns>
		public static T[] Hierarchy<T, KEY>(this DbSet<T> query, KEY keyValue, Expression<System.Func<T, bool>> filter = null)
			where T : class
			where KEY : struct
		{
			var ctx = query.GetDBContext<DbContext>();
			var adapter = ctx.getAdapter();
			var q = adapter.GetHierarchyQuery<T, KEY>(query, filter.Parse<T>(), new[] { keyValue}, false);
			// FromSqlRaw maps the raw SQL onto T, so the query must return every mapped column of
			// T.
			return ctx.Set<T>().FromSqlRaw<T>(q.Query).ToArray().refillHierarchy(CachedTableInfo.Get(typeof(T)));
		}

		/// <summary>
		/// Returns all key values forming a tree starting at the key argument.
		/// </summary>
		/// <typeparam name="T">The EF type</typeparam>
		/// <typeparam name="KEY">Primary key type</typeparam>
		/// <param name="query">The DbSet of table</param>
		/// <param name="keyValue">The key to search</param>
		/// <param name="filter">Optional conditions to apply to the recursive query</param>
		/// <returns></returns>
		public static KEY[] HierarchyKeys<T, KEY>(this DbSet<T> query, KEY keyValue, Expression<System.Func<T, bool>> filter = null)
			where T: class
			where KEY: struct
		{
			var ctx = query.GetDBContext<DbContext>();
			var adapter = ctx.getAdapter();
			// Passing true asks for key-only output, which is read as a single column of KEY.
			var q = adapter.GetHierarchyQuery<T, KEY>(query, filter.Parse<T>(), new[] { keyValue }, true);
			return ctx.queryToSingleValue<KEY>(q.Query);
		}

        /// <summary>
        /// Returns all key values forming a tree starting at the key argument.
        /// </summary>
        /// <typeparam name="T">The EF type</typeparam>
        /// <typeparam name="KEY">Primary key type</typeparam>
        /// <param name="query">The DbSet of table</param>
        /// <param name="keyValue">The key to search</param>
        /// <param name="intersectKeyValues"></param>
        /// <param name="filter">Optional conditions to apply to the recursive query</param>
        /// <returns></returns>
        public static KEY[] HierarchyIntersectKeys<T, KEY>(this DbSet<T> query, KEY keyValue, KEY[] intersectKeyValues, Expression<System.Func<T, bool>> filter = null)
            where T : class
            where KEY : struct
        {
			// Null or empty input is rejected because the appended IN list would otherwise be
			// empty.
			if(intersectKeyValues == null || intersectKeyValues.Length == 0)
				throw new System.ArgumentException("intersectKeyValues can't be null or empty");

			var ctx = query.GetDBContext<DbContext>();
			var adapter = ctx.getAdapter();
			var q = adapter.GetHierarchyQuery<T, KEY>(query, filter.Parse<T>(), new[] { keyValue }, true);
			var wrappedKeys = adapter.WrapValues(intersectKeyValues);
			// The intersection is appended to the end of the hierarchy query. For example, "...
			// where c" becomes "... where c and (key in (values))", and without a where clause
			// "... where (key in (values))".
			var sql = $"{q.Query}{(q.HasWhere ? " and " : "where ")}({q.WrappedKeyFieldName} in ({wrappedKeys}))";
			return ctx.queryToSingleValue<KEY>(sql);
		}

        
		/// <summary>
		/// Query to obtain all reccursive a Self Referenced id
		/// </summary>
		/// <param name="query"></param>
		/// <param name="keyValues">ids to query</param>
		/// <param name="filter"> Optional conditions to apply to the recursive query</param>
		/// <typeparam name="T"></typeparam>
		/// <typeparam name="KEY"></typeparam>
		/// <returns></returns>
		public static Dictionary<KEY, HierarchyItem<KEY>[]> HierarchyKeys<T, KEY>(this DbSet<T> query, KEY[] keyValues, Expression<System.Func<T, bool>> filter = null)
			where T : class
			where KEY : struct
		{
			// An empty array returns an empty dictionary without a query.
			if(keyValues.Length == 0)
				return new Dictionary<KEY, HierarchyItem<KEY>[]>();
			var ctx = query.GetDBContext<DbContext>();
			var adapter = ctx.getAdapter();
			var q = adapter.GetHierarchyKeysQuery<T, KEY>(query, filter.Parse<T>(), keyValues);
			return ctx.queryToHierarchy<KEY>(q.Query);
		}

		/// <summary>
		/// Get a Query with the breadcrumb from one ID
		/// </summary>
		/// <param name="query"></param>
		/// <param name="keyValue">id to query</param>
		/// <typeparam name="T"></typeparam>
		/// <typeparam name="KEY"></typeparam>
		/// <returns></returns>
		public static T[] GetPath<T, KEY>(this DbSet<T> query, KEY keyValue)
			where T : class
			where KEY : struct
		{
			var ctx = query.GetDBContext<DbContext>();
			var adapter = ctx.getAdapter();

			var pathQuery = adapter.GetPathQuery<T, KEY>(query, keyValue);
			// The rows from the path query are reversed, so its last row comes first.
			return ctx.Set<T>().FromSqlRaw(pathQuery).ToArray().Reverse().ToArray();
		}

		/// <summary>
		/// Flatten all the data from the dictionary with of arrays with HierarchyItem's ready for use in ranges clausules
		/// </summary>
		/// <param name="source"></param>
		/// <typeparam name="KEY"></typeparam>
		/// <returns></returns>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static KEY[] Flatten<KEY>(this Dictionary<KEY, HierarchyItem<KEY>[]> source)
			where KEY : struct
		{
			// Only the item IDs are collected, not the dictionary keys, and duplicates across
			// trees are removed. For example, {1:[(1,null),(2,1)], 2:[(2,1)]} gives [1,2].
			return source.SelectMany(p => p.Value.Select(c => c.ID)).Distinct().ToArray();
		}
    }
}
