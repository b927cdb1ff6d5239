// A stand-in for the host (the cash-desk program that loads the module): its local database access. The
// database service is an SQLite database opened from a connection string.
using System;

namespace Phoenix.OS.DataProviders
{
    /// <summary>
    /// One named parameter of a prepared query, bound as ParamsPref + Name.
    /// </summary>
    public class QueryParam
    {
        public const string ParamsPref = "@";
        public QueryParam(string table, string field, string name, object value)
        {
            this.Table = table;
            this.Field = field;
            this.Name = name;
            this.ParamValue = value;
        }
        public string Table { get; }
        public string Field { get; }
        public string Name { get; }
        public object ParamValue { get; set; }
    }

    public class QueryParamCollection : System.Collections.Generic.List<QueryParam>
    {
        public QueryParam this[string name]
        {
            get { return this.Find(item => item.Name == name); }
        }
    }

    /// <summary>
    /// SQL text with its parameters, prepared once and run with changing parameter values.
    /// </summary>
    public class PrepQuery
    {
        public PrepQuery(string sql, QueryParamCollection parameters)
        {
            this.Sql = sql;
            this.Parameters = parameters;
        }
        public string Sql { get; }
        public QueryParamCollection Parameters { get; }
    }

    public interface IMPDataBase
    {
        /// <summary>
        /// Runs the query and returns its rows.
        /// </summary>
        System.Data.DataTable GetDir(PrepQuery query, bool useCache);
    }
}

namespace Phoenix.OS.BCA.BCACashDesk.Services
{
    public interface IDataBaseService
    {
        Phoenix.OS.DataProviders.IMPDataBase GetOpenedConnect();
    }

    /// <summary>
    /// The local database as an SQLite database opened from a connection string.
    /// </summary>
    public class SqliteDataBaseService : IDataBaseService
    {
        private readonly string connectionString;
        public SqliteDataBaseService(string connectionString)
        {
            this.connectionString = connectionString;
        }
        public Phoenix.OS.DataProviders.IMPDataBase GetOpenedConnect()
        {
            var connection = new Microsoft.Data.Sqlite.SqliteConnection(this.connectionString);
            connection.Open();
            return new SqliteDataBase(connection);
        }

        private class SqliteDataBase : Phoenix.OS.DataProviders.IMPDataBase
        {
            private readonly Microsoft.Data.Sqlite.SqliteConnection connection;
            public SqliteDataBase(Microsoft.Data.Sqlite.SqliteConnection connection)
            {
                this.connection = connection;
            }
            /// <summary>
            /// Runs the query's SQL as given, each QueryParam bound as a parameter; a BLOB comes back as
            /// byte[], a NULL as DBNull. The stand-in keeps no cache, so useCache changes nothing.
            /// </summary>
            public System.Data.DataTable GetDir(Phoenix.OS.DataProviders.PrepQuery query, bool useCache)
            {
                using (var command = this.connection.CreateCommand())
                {
                    command.CommandText = query.Sql;
                    foreach (var param in query.Parameters)
                        command.Parameters.AddWithValue(Phoenix.OS.DataProviders.QueryParam.ParamsPref + param.Name, param.ParamValue ?? DBNull.Value);
                    using (var reader = command.ExecuteReader())
                    {
                        var table = new System.Data.DataTable();
                        for (int i = 0; i < reader.FieldCount; i++)
                            table.Columns.Add(reader.GetName(i), typeof(object));
                        while (reader.Read())
                        {
                            var values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            table.Rows.Add(values);
                        }
                        return table;
                    }
                }
            }
        }
    }
}
