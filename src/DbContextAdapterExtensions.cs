/*
 * Picks the SQL dialect adapter for a DbContext from its EF Core provider name, and supplies a
 * null guard that chained reflection lookups use to fail with a named message.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dapper;
using Microsoft.EntityFrameworkCore;

namespace EntityFramework.Extensions
{
	internal static class DbContextAdapterExtensions
	{
		internal static IDbContextAdapter getAdapter(this DbContext db)
		{
			// The lookup ignores case because the dictionary uses an invariant-culture
			// case-insensitive comparer; any provider name not listed below raises
			// NotSupportedException.
			if(!adapters.TryGetValue(db.Database.ProviderName, out var adapter))
				throw new System.NotSupportedException("Database.ProviderName '" + db.Database.ProviderName + "' not supported");
			return adapter;
		}

		[MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
		internal static T throwIfNull<T>(this T value, string message)
		{
			return value != null ? value : throw new System.NullReferenceException(message);
		}

		/// <summary>
		/// Each adapter is created once and returned to every context with that provider; the
		/// in-memory provider gets the same adapter type as SQL Server.
		/// </summary>
		private static readonly Dictionary<string, IDbContextAdapter> adapters =
			new Dictionary<string, IDbContextAdapter>(System.StringComparer.InvariantCultureIgnoreCase)
				{
					{ "Microsoft.EntityFrameworkCore.InMemory", new MSSQLAdapter()},
					{ "Microsoft.EntityFrameworkCore.SqlServer", new MSSQLAdapter() },
					{ "Npgsql.EntityFrameworkCore.PostgreSQL", new PostgresAdapter() },
				};
	}
}
