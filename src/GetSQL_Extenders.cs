/*
 * Recovers the SQL text EF Core generates for a LINQ query by reading private fields of the query
 * enumerator through reflection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Internal;
using System.Linq;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace EntityFramework.Extensions
{
	/// <summary>
	/// Get calculated sql for IQueryables
	/// </summary>
	public static class GetSQL_Extenders
	{
		/// <summary>
		/// Get sql for IQueryable
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="query">Valid IQueriable</param>
		/// <returns></returns>
		public static string GetSQL<T>(this IQueryable<T> query)
		{
			// Only the enumerator is created to reach its command cache; MoveNext is never called
			// here.
			var e = query.Provider.Execute<System.Collections.Generic.IEnumerable<T>>(query.Expression);
			using(var en = e.GetEnumerator())
			{
				// If a field is missing or null, getPrivateField yields null and throwIfNull
				// raises NullReferenceException naming that field.
				var commandCache = en.getPrivateField<object>("_relationalCommandCache").throwIfNull("GetSQL: Can't found field: _relationalCommandCache");
				var selectExpression = commandCache.getPrivateField<SelectExpression>("_selectExpression").throwIfNull("GetSQL: Can't found field: _selectExpression");
				var querySqlGeneratorFactory = commandCache.getPrivateField<IQuerySqlGeneratorFactory>("_querySqlGeneratorFactory").throwIfNull("GetSQL: Can't found field: _querySqlGeneratorFactory");
				// A fresh generator from the factory renders the stored select expression, and its
				// CommandText is returned.
				return querySqlGeneratorFactory.Create().GetCommand(selectExpression).CommandText;
			}
		}
	}
}
