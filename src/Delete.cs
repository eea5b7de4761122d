/*
 * Deletes rows by primary key: a LINQ query first fetches the keys of matching rows, then the
 * context's adapter turns them into a raw SQL delete run with ExecuteSqlRaw.
 * DeleteWithContinuation gathers such commands for several queries and runs them later.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace EntityFramework.Extensions
{
	public static class Delete_Extensions
	{
		public static int DeleteByQuery<T>(this IQueryable<T> query)
			where T : class
		{
			var db = query.GetDBContext<DbContext>();
			var deleteCmd = query.getDeleteQuery(db.getAdapter());
			// An empty command means no rows matched, so nothing is sent and 0 is returned.
			return string.IsNullOrEmpty(deleteCmd) ? 0 : db.Database.ExecuteSqlRaw(deleteCmd);
		}

		public static int DeleteByKey<T, KEY>(this DbContext db, params KEY[] keyValues)
			where T : class
			where KEY : struct
		{
			if(!keyValues.Any())
				return 0;
			var deleteCmd = db.getAdapter().GetDeleteQuery<T, KEY>(keyValues);
			return db.Database.ExecuteSqlRaw(deleteCmd);
		}

		public static DeleteWithContinuation DeleteByQuery<T>(this DbContext db, IQueryable<T> query)
			where T : class
		{
			var r = new DeleteWithContinuation(db);
			r.Then(query);
			return r;
		}


		internal static string getDeleteQuery<T>(this IQueryable<T> query, IDbContextAdapter adapter)
			where T : class
		{
			// Only int, long and Guid keys are handled; ToArray runs the query here, so ids 4, 7
			// and 9 become {4,7,9} before any delete is built.
			var cti = CachedTableInfo.Get(typeof(T));
			if(cti.PropertyKey.PropertyType == typeof(int))
			{
				var ids = query.Select(cti.GetKeyFieldLambda<T, int>()).ToArray();
				return ids.Any() ? adapter.GetDeleteQuery<T, int>(ids) : "";
			}
			else if(cti.PropertyKey.PropertyType == typeof(long))
			{
				var ids = query.Select(cti.GetKeyFieldLambda<T, long>()).ToArray();
				return ids.Any() ? adapter.GetDeleteQuery<T, long>(ids) : "";
			}
			else if(cti.PropertyKey.PropertyType == typeof(System.Guid))
			{
				var ids = query.Select(cti.GetKeyFieldLambda<T, System.Guid>()).ToArray();
				return ids.Any() ? adapter.GetDeleteQuery<T, System.Guid>(ids) : "";
			}
			else
				throw new System.InvalidCastException("DeleteByQuery<T>: Type of primary key (" + cti.FieldNameKey + ") not supported: " + cti.PropertyKey.PropertyType);
		}
	}

	public class DeleteWithContinuation
	{
		private readonly DbContext db;
		private readonly IDbContextAdapter adapter;
		private readonly List<string> queries = new List<string>();

		internal DeleteWithContinuation(DbContext db)
		{
			this.db = db;
			this.adapter = db.getAdapter();
		}

		public int Execute()
		{
			int r = 0;
			// Commands run in the order Then added them and their row counts are summed; the list
			// is never cleared, so calling Execute again resends them.
			foreach(var q in queries)
				r += db.Database.ExecuteSqlRaw(q);
			return r;
		}

		public DeleteWithContinuation Then<T>(IQueryable<T> query)
			where T : class
		{
			// Keys are read when Then is called, not when Execute runs.
			var queryStr = query.getDeleteQuery(this.adapter);
			if(!string.IsNullOrEmpty(queryStr))
				queries.Add(queryStr);
			return this;
		}
	}
}
