/*
 * Runs a raw SQL string on the context's own connection, inside its current transaction, and reads
 * the rows by column position into arrays or dictionaries. executeWithReader owns the connection
 * state and the command's lifetime. The three readers only walk the rows and expect the columns at
 * the indexes below.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace EntityFramework.Extensions
{
    static class InternalQueryExtensions
    {
        /// <summary>
        /// Positions of key, value or parent, and start key in the result rows.
        /// </summary>
        const int KEY_FIELD_INDEX = 0;
        const int VALUE_FIELD_INDEX = 1;
        const int GROUP_FIELD_INDEX = 2;



        static T executeWithReader<T>(this DbContext db, string sqlQuery, Func<DbDataReader, T> handler)
        {
            var connection = db.Database.GetDbConnection();

            // Opens only a closed connection and closes only what it opened, so a connection the
            // caller or EF Core holds open stays open.
            bool wasClosed = connection.State == System.Data.ConnectionState.Closed;

            if (wasClosed)
                connection.Open();


            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sqlQuery;
                    // Commands on a connection with an active transaction must carry it, as
                    // ADO.NET providers such as SqlClient require.
                    command.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
                    using (var dataReader = command.ExecuteReader())
                        return handler(dataReader);
                }
            }
            finally
            {
                if (wasClosed)
                    connection.Close();
            }

        }
        internal static Dictionary<KEY, VALUE> queryToDictionary<KEY, VALUE>(this DbContext db, string sqlQuery) where KEY : struct
        {
            return db.executeWithReader(sqlQuery, reader =>
            {
                Dictionary<KEY, VALUE> result = new Dictionary<KEY, VALUE>();

                while (reader.Read())
                {
                    // The key is unboxed, so its column must be exactly KEY (a bigint column read
                    // as int throws). The value goes through Convert.ChangeType, so e.g. a count
                    // returned as long fits an int VALUE. A repeated key throws from Add.
                    result.Add((KEY)reader.GetValue(KEY_FIELD_INDEX), (VALUE)Convert.ChangeType(reader.GetValue(VALUE_FIELD_INDEX), typeof(VALUE)));
                }
                return result;
            });
        }

        internal static KEY[] queryToSingleValue<KEY>(this DbContext db, string sqlQuery) where KEY : struct
        {
            return db.executeWithReader(sqlQuery, reader =>
            {
                List<KEY> result = new List<KEY>();

                while (reader.Read())
                    result.Add((KEY)reader.GetValue(KEY_FIELD_INDEX));

                return result.ToArray();
            });
        }

        internal static Dictionary<KEY, HierarchyItem<KEY>[]> queryToHierarchy<KEY>(this DbContext db, string sqlQuery) where KEY : struct
        {
            return db.executeWithReader(sqlQuery, reader =>
            {
                Dictionary<KEY, List<HierarchyItem<KEY>>> result = new Dictionary<KEY, List<HierarchyItem<KEY>>>();

                while (reader.Read())
                {
                    // A DBNull parent, as on a root row, becomes null.
                    var value = reader.GetValue(VALUE_FIELD_INDEX) is DBNull ? (KEY?)null : (KEY)reader.GetValue(VALUE_FIELD_INDEX);
                    var key = (KEY)reader.GetValue(KEY_FIELD_INDEX);

                    var groupID = (KEY)reader.GetValue(GROUP_FIELD_INDEX);
                    List<HierarchyItem<KEY>> subResult;
                    // Groups by start key in reader order; e.g. rows (1, NULL, 1) and (5, 1, 1)
                    // give {1: [HierarchyItem(1, null), HierarchyItem(5, 1)]}.
                    if (!result.TryGetValue(groupID, out subResult))
                        result.Add(groupID, subResult = new List<HierarchyItem<KEY>>());

                    subResult.Add(new HierarchyItem<KEY>(key, value));

                }
                return result.ToDictionary(p => p.Key, p => p.Value.ToArray());
            });
        }
    }

}
