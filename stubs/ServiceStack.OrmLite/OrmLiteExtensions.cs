// Stand-in for ServiceStack.OrmLite (not served by any registry here): only the IDbConnection
// extensions that the project calls. Table = class name, columns = properties, key = Id.
// Rows are read and written through Dapper with parameters; a predicate given as an expression
// is applied in memory after reading the table. Values that are no plain column type (lists,
// objects) are stored as JSON text.
using Dapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace ServiceStack.OrmLite
{
    public static class OrmLiteExtensions
    {
        public static List<T> Select<T>(this IDbConnection db) where T : new()
        {
            return db.Query("SELECT * FROM \"" + typeof(T).Name + "\"")
                .Select(row => FromRow<T>((IDictionary<string, object>)row))
                .ToList();
        }

        public static List<T> Select<T>(this IDbConnection db, Expression<Func<T, bool>> predicate) where T : new()
        {
            return db.Select<T>().Where(predicate.Compile()).ToList();
        }

        public static List<T> SelectParam<T>(this IDbConnection db, Expression<Func<T, bool>> predicate) where T : new()
        {
            return db.Select(predicate);
        }

        public static T FirstOrDefault<T>(this IDbConnection db, Expression<Func<T, bool>> predicate) where T : new()
        {
            return db.Select(predicate).FirstOrDefault();
        }

        public static T GetByIdParam<T>(this IDbConnection db, object id) where T : new()
        {
            return db.Query("SELECT * FROM \"" + typeof(T).Name + "\" WHERE Id = @id", new { id })
                .Select(row => FromRow<T>((IDictionary<string, object>)row))
                .FirstOrDefault();
        }

        public static int Delete<T>(this IDbConnection db, Expression<Func<T, bool>> predicate) where T : new()
        {
            var idProperty = typeof(T).GetProperty("Id");
            return db.Select(predicate)
                .Sum(item => db.Execute("DELETE FROM \"" + typeof(T).Name + "\" WHERE Id = @id", new { id = idProperty.GetValue(item) }));
        }

        public static long Insert<T>(this IDbConnection db, T item)
        {
            var idProperty = typeof(T).GetProperty("Id");
            var columns = Columns<T>().Where(p => p != idProperty || !IsDefault(p.GetValue(item))).ToList();
            db.Execute("INSERT INTO \"" + typeof(T).Name + "\" (" + string.Join(", ", columns.Select(p => "\"" + p.Name + "\""))
                + ") VALUES (" + string.Join(", ", columns.Select(p => "@" + p.Name)) + ")", Parameters(item, columns));
            // last_insert_rowid() is SQLite's function, so this works only on SQLite connections,
            // while OrmLite asks its dialect provider for the new id.
            var id = db.ExecuteScalar<long>("SELECT last_insert_rowid()");
            if (idProperty != null && idProperty.CanWrite && IsDefault(idProperty.GetValue(item)))
                idProperty.SetValue(item, Convert.ChangeType(id, idProperty.PropertyType));
            return id;
        }

        public static int Update<T>(this IDbConnection db, T item)
        {
            // Only a property named Id is taken as the key here, while OrmLite also honours a
            // [PrimaryKey] attribute.
            var idProperty = typeof(T).GetProperty("Id");
            var columns = Columns<T>().Where(p => p != idProperty).ToList();
            return db.Execute("UPDATE \"" + typeof(T).Name + "\" SET " + string.Join(", ", columns.Select(p => "\"" + p.Name + "\" = @" + p.Name))
                + " WHERE Id = @Id", Parameters(item, columns.Concat(new[] { idProperty })));
        }

        /// <summary>Updates the row with the item's Id, or inserts it when there is none.</summary>
        public static void Save<T>(this IDbConnection db, T item)
        {
            var id = typeof(T).GetProperty("Id")?.GetValue(item);
            if (id == null || IsDefault(id) || db.Update(item) == 0)
                db.Insert(item);
        }

        static IEnumerable<PropertyInfo> Columns<T>()
        {
            return typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);
        }

        static DynamicParameters Parameters<T>(T item, IEnumerable<PropertyInfo> columns)
        {
            var parameters = new DynamicParameters();
            foreach (var p in columns)
                parameters.Add(p.Name, ToColumn(p.GetValue(item), p.PropertyType));
            return parameters;
        }

        static bool IsDefault(object value)
        {
            return value == null || value.Equals(Activator.CreateInstance(value.GetType()));
        }

        static bool IsPlain(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(Guid) || type == typeof(byte[]) || type == typeof(TimeSpan);
        }

        static object ToColumn(object value, Type type)
        {
            if (value == null) return null;
            if (IsPlain(type))
            {
                var plain = Nullable.GetUnderlyingType(type) ?? type;
                // Enums are written as their int value here, while OrmLite by default stores an
                // enum's name as text.
                if (plain.IsEnum) return Convert.ToInt32(value);
                if (plain == typeof(Guid) || plain == typeof(TimeSpan)) return value.ToString();
                return value;
            }
            // OrmLite by default writes such values in ServiceStack's JSV format, not as JSON.
            return JsonConvert.SerializeObject(value);
        }

        static object FromColumn(object value, Type type)
        {
            if (value == null || value is DBNull) return null;
            var plain = Nullable.GetUnderlyingType(type) ?? type;
            if (!IsPlain(plain)) return JsonConvert.DeserializeObject(value.ToString(), type);
            if (plain.IsInstanceOfType(value)) return value;
            if (plain.IsEnum) return Enum.ToObject(plain, Convert.ToInt64(value));
            if (plain == typeof(Guid)) return Guid.Parse(value.ToString());
            if (plain == typeof(TimeSpan)) return TimeSpan.Parse(value.ToString());
            if (plain == typeof(DateTime) && value is string text) return DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            return Convert.ChangeType(value, plain, System.Globalization.CultureInfo.InvariantCulture);
        }

        static T FromRow<T>(IDictionary<string, object> row) where T : new()
        {
            var item = new T();
            foreach (var p in Columns<T>())
            {
                var key = row.Keys.FirstOrDefault(k => string.Equals(k, p.Name, StringComparison.OrdinalIgnoreCase));
                if (key == null) continue;
                var value = FromColumn(row[key], p.PropertyType);
                if (value != null || !p.PropertyType.IsValueType || Nullable.GetUnderlyingType(p.PropertyType) != null)
                    p.SetValue(item, value);
            }
            return item;
        }
    }
}
