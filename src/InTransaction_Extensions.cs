/*
 * Runs a caller's action or function inside a new database transaction on a DbContext: it commits
 * when the callback returns, and rolls back and rethrows when it throws. Both overloads refuse to
 * start while the context already has a current transaction, so calls cannot be nested. The
 * optional isolation level is passed to BeginTransaction only when one is given.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using System;

namespace EntityFramework.Extensions
{
    public static class InTransaction_Extensions
    {
        const string E_TRANSACTION_ALREADY = "Transaction already started";

        public static CTX InTransaction<CTX>(this CTX db, Action<CTX> action, IsolationLevel? level = null) where CTX : DbContext
        {
            if (db.Database.CurrentTransaction != null) {
                throw new InvalidOperationException(E_TRANSACTION_ALREADY);
            }

            // The using block disposes the transaction after either the commit or the rollback
            // path has run.
            using (var trans = level != null
                ? db.Database.BeginTransaction(level.Value)
                : db.Database.BeginTransaction()
            ) {
                try {
                    action(db);
                    trans.Commit();
                } catch (Exception) {
                    trans.Rollback();
                    throw;
                }
            }

            // Returning the same context lets further calls be chained after the transaction.
            return db;
        }

        public static VAL InTransaction<CTX, VAL>(this CTX db, Func<CTX, VAL> func, IsolationLevel? level = null) where CTX : DbContext
        {
            if (db.Database.CurrentTransaction != null) {
                throw new InvalidOperationException(E_TRANSACTION_ALREADY);
            }

            using (var trans = level != null
                ? db.Database.BeginTransaction(level.Value)
                : db.Database.BeginTransaction()
            ) {
                try {
                    var val = func(db);
                    trans.Commit();
                    return val;
                } catch (Exception) {
                    trans.Rollback();
                    throw;
                }
            }
        }
    }
}
