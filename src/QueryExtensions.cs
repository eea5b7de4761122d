/*
 * Runs raw SQL through Dapper on the context's connection, passing the current transaction so the
 * command joins it. Query returns the mapped rows as an array; Exec returns the count Execute
 * reports.
 */
using System;
using Dapper;
using Microsoft.EntityFrameworkCore;

using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace EntityFramework.Extensions
{
    public static class QueryExtensions
    {
        public static T[] Query<T>(this DbContext db, string query, Object parms = null) where T:new()
        { 
            return db.Database.GetDbConnection().Query<T>(query, parms, db.Database.CurrentTransaction?.GetDbTransaction()).ToArray(); 
        }

        public static int Exec(this DbContext db, string query, Object parms = null)
        { 
            return db.Database.GetDbConnection().Execute(query, parms, db.Database.CurrentTransaction?.GetDbTransaction());
        }
    }
}
