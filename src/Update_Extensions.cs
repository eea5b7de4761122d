/*
 * Builds and runs one SQL UPDATE over the rows a query selects, setting columns from an object
 * initializer expression without loading entities. The expression is evaluated once. The context's
 * adapter wraps each assigned property's value for SQL and then builds the statement from the
 * query and those values.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace EntityFramework.Extensions
{
    public static class Update_Extensions
    {
        public static int UpdateWithValues<T>(this IQueryable<T> query, Expression<Func<T>> updateFactory) where T : class
        {
            var dbctx = query.GetDBContext<DbContext>();

            var adapter = dbctx.getAdapter();
            var ps = getCreateExpressionValues<T>(updateFactory, adapter);

            var updateCommand = adapter.GetUpdateQuery<T>(query, ps);
            // Returns the affected-row count that ExecuteSqlRaw reports.
            return dbctx.Database.ExecuteSqlRaw(updateCommand);
        }

        private static Dictionary<string, string> getCreateExpressionValues<T>(Expression<Func<T>> e, IDbContextAdapter adapter) where T : class
        {
            // The body must be an object initializer such as () => new Order { Status = 2 }; any
            // other expression shape fails at this cast. Only members named in the initializer are
            // set, so this example yields just Status with its wrapped value.
            var members = ((MemberInitExpression)e.Body).Bindings
                .OfType<MemberAssignment>()
                .ToArray();

            var data = e.Compile().Invoke();
            var type = typeof(T);

            var parms = new Dictionary<string, string>();
            foreach (var mi in members) {
                var prop = type.GetProperty(mi.Member.Name);
                // Bindings that are not public properties of T, such as fields, are skipped.
                if (prop != null) {
                    var value = adapter.WrapValue(prop.GetValue(data));
                    parms.Add(mi.Member.Name, value);
                }
            }

            return parms;
        }
    }
}
