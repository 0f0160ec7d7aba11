// Stand-in for the host program's assembly TALDAREN.DataPersistence: the engine codes and the data
// runtime configuration, handing on to MySqlConnector, Npgsql and Microsoft.Data.Sqlite.
using System.Data.Common;
using Ao.Stock;
using Ao.Stock.Mirror;
using Ao.Stock.Querying;
using DatabaseSchemaReader.DataSchema;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;

namespace TALDAREN.DataPersistence
{
    public static class KnowsDbCode
    {
        public const string Sqlite = "sqlite";
        public const string Mysql = "mysql";
        public const string MariaDB = "mariadb";
        public const string PostgreSql = "postgresql";
        public const string SqlServer = "sqlserver";

        public static bool IsSqlite(this string code) => Is(code, Sqlite);
        public static bool IsMysql(this string code) => Is(code, Mysql);
        public static bool IsMariaDB(this string code) => Is(code, MariaDB);
        public static bool IsPostgreSql(this string code) => Is(code, PostgreSql);
        public static bool IsSqlServer(this string code) => Is(code, SqlServer);

        private static bool Is(string code, string known) => string.Equals(code, known, StringComparison.OrdinalIgnoreCase);
    }
}

namespace TALDAREN.DataPersistence.Data
{
    public interface IDataProvider
    {
        string Name { get; }
        string GetFilePath(string database);
        ISQLDatabaseCreateAdapter GetDatabaseCreateAdapter();
    }

    public interface IDataRuntimeConfig
    {
        string EngineCode { get; }
        Intangible CurrentIntangible { get; }

        /// <summary>A server-level connection, to no database.</summary>
        DbConnection GetDbConnection();

        /// <summary>A connection to a database, given by name or by a full connection string.</summary>
        DbConnection GetDbConnection(string database);

        string CreateConnectionString(string database);
        IMethodWrapper GetMethodWrapper();
        T Get<T>();
        IDataProvider GetCurrentProvider();
    }

    /// <summary>
    /// Set up from an engine code and a server connection string; for "sqlite" the connection
    /// string is the folder that holds one file per database.
    /// </summary>
    public class DataRuntimeConfig : IDataRuntimeConfig, IDataProvider
    {
        public DataRuntimeConfig(string engineCode, string connectionString)
        {
            EngineCode = engineCode;
            ConnectionString = connectionString;
            var (sqlType, adapter) = engineCode switch
            {
                _ when engineCode.IsMysql() || engineCode.IsMariaDB() => (SqlType.MySql, DefaultDatabaseCreateAdapter.MySql),
                _ when engineCode.IsPostgreSql() => (SqlType.PostgreSql, DefaultDatabaseCreateAdapter.PostgreSql),
                _ when engineCode.IsSqlite() => (SqlType.SQLite, (ISQLDatabaseCreateAdapter?)null),
                _ => throw new NotSupportedException(engineCode),
            };
            CurrentIntangible = new Intangible(sqlType, adapter!);
        }

        public string EngineCode { get; }
        public string ConnectionString { get; }
        public Intangible CurrentIntangible { get; }
        public string Name => EngineCode;

        public string CreateConnectionString(string database)
        {
            if (EngineCode.IsSqlite())
            {
                return new SqliteConnectionStringBuilder { DataSource = GetFilePath(database), Pooling = false }.ConnectionString;
            }
            if (EngineCode.IsPostgreSql())
            {
                // Unpooled, so that a database can be dropped as soon as its connections close.
                return new NpgsqlConnectionStringBuilder(ConnectionString) { Database = database, Pooling = false }.ConnectionString;
            }
            return new MySqlConnectionStringBuilder(ConnectionString) { Database = database }.ConnectionString;
        }

        public DbConnection GetDbConnection() =>
            EngineCode.IsSqlite() ? throw new NotSupportedException(EngineCode) : NewConnection(CreateConnectionString(EngineCode.IsPostgreSql() ? "postgres" : ""));

        public DbConnection GetDbConnection(string database) =>
            NewConnection(database.Contains('=') ? database : CreateConnectionString(database));

        private DbConnection NewConnection(string connectionString) => Get<SqlType>() switch
        {
            SqlType.MySql => new MySqlConnection(connectionString),
            SqlType.PostgreSql => new NpgsqlConnection(connectionString),
            _ => new SqliteConnection(connectionString),
        };

        public IMethodWrapper GetMethodWrapper() => Get<SqlType>() switch
        {
            SqlType.MySql => DefaultMethodWrapper.MySql,
            SqlType.PostgreSql => DefaultMethodWrapper.PostgreSql,
            _ => DefaultMethodWrapper.Sqlite,
        };

        public T Get<T>() => CurrentIntangible.Get<T, object?>();

        public IDataProvider GetCurrentProvider() => this;

        public string GetFilePath(string database) =>
            EngineCode.IsSqlite() ? Path.Combine(ConnectionString, database + ".db") : throw new NotSupportedException(EngineCode);

        public ISQLDatabaseCreateAdapter GetDatabaseCreateAdapter() => Get<ISQLDatabaseCreateAdapter>();
    }
}
