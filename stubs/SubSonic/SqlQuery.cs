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

        internal SqlQuery Add(string column, string op, object value)
        {
            var name = "p" + constraints.Count;
            constraints.Add("\"" + column + "\" " + op + " @" + name);
            parameters.Add(name, value);
            return this;
        }

        string Sql()
        {
            var select = columns.Length == 0 ? "*" : string.Join(", ", columns.Select(c => "\"" + c + "\""));
            var sql = "SELECT " + select + " FROM \"" + table + "\"";
            return constraints.Count == 0 ? sql : sql + " WHERE " + string.Join(" AND ", constraints);
        }

        public T ExecuteScalar<T>()
        {
            using (var db = open())
            {
                return db.ExecuteScalar<T>(Sql(), parameters);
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
    }
}
