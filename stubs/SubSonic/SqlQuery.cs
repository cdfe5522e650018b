// Stand-in for SubSonic 2 (not served by any registry here): the query builder calls that the
// project makes (Select ... From ... Where ... IsEqualTo ... Execute), run as parameterized SQL
// through Dapper on the connection that the generated DAL hands in.
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SubSonic
{
    public class TableSchema
    {
        public class Table
        {
            public string TableName { get; }

            public Table(string tableName)
            {
                TableName = tableName;
            }
        }
    }

    public class SqlQuery
    {
        readonly Func<IDbConnection> open;
        readonly string[] columns;
        readonly List<string> constraints = new List<string>();
        readonly List<string> order = new List<string>();
        readonly DynamicParameters parameters = new DynamicParameters();
        string table;

        public SqlQuery(Func<IDbConnection> open, params string[] columns)
        {
            this.open = open;
            this.columns = columns;
        }

        public SqlQuery From(TableSchema.Table table)
        {
            this.table = table.TableName;
            return this;
        }

        public Constraint Where(string column)
        {
            return new Constraint(this, column);
        }

        public Constraint And(string column)
        {
            return new Constraint(this, column);
        }

        public SqlQuery OrderAsc(params string[] columns)
        {
            order.AddRange(columns.Select(c => "\"" + c + "\""));
            return this;
        }

        internal SqlQuery Add(string column, string op, object value)
        {
            var name = "p" + constraints.Count;
            constraints.Add("\"" + column + "\" " + op + " @" + name);
            parameters.Add(name, value);
            return this;
        }

        string Sql()
        {
            // A column may carry an alias: "Pk_Distrito Id".
            var select = columns.Length == 0 ? "*" : string.Join(", ", columns.Select(c =>
                string.Join(" ", c.Split(' ').Select((part, i) => i == 0 ? "\"" + part + "\"" : part))));
            var sql = "SELECT " + select + " FROM \"" + table + "\"";
            if (constraints.Count > 0) sql += " WHERE " + string.Join(" AND ", constraints);
            return order.Count == 0 ? sql : sql + " ORDER BY " + string.Join(", ", order);
        }

        public T ExecuteScalar<T>()
        {
            using (var db = open())
            {
                return db.ExecuteScalar<T>(Sql(), parameters);
            }
        }

        public List<T> ExecuteTypedList<T>()
        {
            using (var db = open())
            {
                return db.Query<T>(Sql(), parameters).ToList();
            }
        }

        public DataSet ExecuteDataSet()
        {
            using (var db = open())
            using (var reader = db.ExecuteReader(Sql(), parameters))
            {
                var table = new DataTable();
                table.Load(reader);
                var set = new DataSet();
                set.Tables.Add(table);
                return set;
            }
        }
    }

    public class Constraint
    {
        readonly SqlQuery query;
        readonly string column;

        public Constraint(SqlQuery query, string column)
        {
            this.query = query;
            this.column = column;
        }

        public SqlQuery IsEqualTo(object value)
        {
            return query.Add(column, "=", value);
        }

        public SqlQuery Like(object value)
        {
            return query.Add(column, "LIKE", value);
        }
    }
}
