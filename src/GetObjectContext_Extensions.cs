using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace EntityFramework.Extensions
{
	/// <summary>
	/// Extracts DbContext instance from an IQueryable object in EntityFramework
	/// </summary>
	public static class GetObjectContext_Extensions
	{
		private static readonly BindingFlags defaultBindingFlags = BindingFlags.Instance | BindingFlags.NonPublic;

		internal static T getPrivateField<T>(this object obj, string privateFieldName)
		{
			var field = obj.GetType().GetField(privateFieldName, defaultBindingFlags);
			// If the field is missing, ?. skips the check and null is returned for the caller's
			// own throwIfNull. If the field exists but holds null, this throws.
			return (T)(field?.GetValue(obj).throwIfNull("getPrivateField<T>: Can't found field: " + privateFieldName));
		}

		/// <summary>
		/// Get base DBContext from IQueryable object in EntityFramework
		/// the logic is hacking the EntityFramework's QueryCompiler _queryContextFactory _dependencies CurrentContext
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="query">QueryObject to extract the context</param>
		/// <returns>T context</returns>
		public static T GetDBContext<T>(this IQueryable query)
			where T: DbContext
		{
			// This chain reads private EF Core fields by name. If one is absent, the throwIfNull
			// after it raises NullReferenceException naming that field.
			var context
				= query.Provider
				.getPrivateField<QueryCompiler>("_queryCompiler")
				.throwIfNull("GetDBContext<T>: Can't found field: _queryCompiler")
				.getPrivateField<RelationalQueryContextFactory>("_queryContextFactory")
				.throwIfNull("GetDBContext<T>: Can't found field: _queryContextFactory")
				.getPrivateField<QueryContextDependencies>("_dependencies")
				.throwIfNull("GetDBContext<T>: Can't found field: _dependencies")
				.CurrentContext
                .Context;
			// Throws InvalidCastException when the query belongs to a context that is not a T.
			return (T) context;
		}
	}
}
