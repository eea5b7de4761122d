using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace EntityFramework.Extensions
{
	public static class HierarchyCount_Extensions
	{

		/// <summary>
		/// Count all the rows that refers to a keyValue
		/// </summary>
		/// <typeparam name="T">EF type</typeparam>
		/// <typeparam name="KEY">Primary key type</typeparam>
		/// <param name="query">The DbSet of table</param>
		/// <param name="filter">Optional conditions to apply to the recursive query</param>
		/// <returns></returns>
		public static int HierarchyCount<T, KEY>(this DbSet<T> query, KEY keyValue, Expression<Func<T, bool>> filter = null)
			where T : class
			where KEY : struct
		{
			var ctx = query.GetDBContext<DbContext>();
			var adapter = ctx.getAdapter();
			// The single key is wrapped in a one-element array, so both overloads share the
			// adapter query.
			var q = adapter.GetHierarchyCountQuery<T, KEY>(query, filter.Parse<T>(), new[] { keyValue });
			var d = ctx.queryToDictionary<KEY, int>(q);
			// A key with no rows is absent from the dictionary and counts as 0.
			return d.TryGetValue(keyValue, out var r)? r : 0;
		}

		/// <summary>
		/// Get a dictionary int[keyValue]=count of results related to the left table
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <typeparam name="KEY"></typeparam>
		/// <param name="query"></param>
		/// <param name="keyValues"></param>
		/// <param name="filter">Optional conditions to apply</param>
		/// <returns></returns>
		public static Dictionary<KEY, int> HierarchyCount<T, KEY>(this DbSet<T> query, KEY[] keyValues, Expression<Func<T, bool>> filter = null)
			where T : class
			where KEY : struct
		{
			// An empty array returns an empty dictionary without touching the database.
			if(!keyValues.Any())
				return new Dictionary<KEY, int>();
			var ctx = query.GetDBContext<DbContext>();
			var q = ctx.getAdapter().GetHierarchyCountQuery(query, filter.Parse<T>(), keyValues);
			return ctx.queryToDictionary<KEY, int>(q);
		}
	}
}
