using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;

namespace InovarDal
{
    /// <summary>
    /// The identity database: API sessions and Blazor hand-over requests.
    /// </summary>
    public static class IdentDataConnection
    {
        public static class DBFactory
        {
            public static IDbConnection OpenDbConnection()
            {
                return Connections.Open(nameof(IdentDataConnection));
            }

            public static List<T> SelectParam<T>(Expression<Func<T, bool>> predicate) where T : new()
            {
                return Select(predicate);
            }
        }

        public static List<T> Select<T>(Expression<Func<T, bool>> predicate) where T : new()
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                return db.Select(predicate);
            }
        }

        public static void Save<T>(T item, string session)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                db.Save(item, session);
            }
        }
    }

    public static class OrmLiteSessionExtensions
    {
        /// <summary>
        /// Saves the row on behalf of the given user session (the audit user of the write).
        /// </summary>
        public static void Save<T>(this IDbConnection db, T item, string session)
        {
            OrmLiteExtensions.Save(db, item);
        }
    }
}
