// Stand-in for the packages Ao.Stock, Ao.Stock.Querying, Ao.Stock.Mirror and Ao.Stock.Warehouse,
// which no registry here serves: only the members this library calls, written from its callers.
using System.Data.Common;
using System.Globalization;
using Ao.Stock.Querying;

namespace Ao.Stock
{
    /// <summary>The current engine's services, looked up by type; a null one is never found.</summary>
    public class Intangible(params object[] values)
    {
        public T Get<T, TContext>(TContext? context = default) => values.OfType<T>().First();
    }
}

namespace Ao.Stock.Querying
{
    public interface IMethodWrapper
    {
        /// <summary>The quoted identifier.</summary>
        string Quto(string name);

        /// <summary>The SQL literal of a value; text is quoted as it is, with nothing escaped.</summary>
        string WrapValue(object? value);
    }

    public class DefaultMethodWrapper(string open, string close, bool numericBooleans, string blobPrefix, string blobSuffix) : IMethodWrapper
    {
        public static readonly DefaultMethodWrapper MySql = new("`", "`", true, "X'", "'");
        public static readonly DefaultMethodWrapper PostgreSql = new("\"", "\"", false, "'\\x", "'");
        public static readonly DefaultMethodWrapper Sqlite = new("\"", "\"", true, "X'", "'");

        public string Quto(string name) => open + name + close;

        public string WrapValue(object? value) => value switch
        {
            null or DBNull => "NULL",
            bool b when numericBooleans => b ? "1" : "0",
            bool b => b ? "TRUE" : "FALSE",
            DateTime d => "'" + d.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "'",
            DateTimeOffset d => "'" + d.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz", CultureInfo.InvariantCulture) + "'",
            byte[] bytes => blobPrefix + Convert.ToHexString(bytes) + blobSuffix,
            sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal =>
                ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture),
            _ => "'" + Convert.ToString(value, CultureInfo.InvariantCulture) + "'",
        };
    }
}

namespace Ao.Stock.Mirror
{
    public interface ISQLDatabaseCreateAdapter
    {
        string GenericCreateDatabaseSql(string database);
        string GenericDropDatabaseSql(string database);
        string GenericDropTableIfExistsSql(string table);
    }

    public class DefaultDatabaseCreateAdapter(IMethodWrapper wrapper, string dropTableTail) : ISQLDatabaseCreateAdapter
    {
        public static readonly DefaultDatabaseCreateAdapter MySql = new(DefaultMethodWrapper.MySql, "");

        // Tables that others reference can only be dropped with their foreign keys.
        public static readonly DefaultDatabaseCreateAdapter PostgreSql = new(DefaultMethodWrapper.PostgreSql, " CASCADE");

        public string GenericCreateDatabaseSql(string database) => $"CREATE DATABASE {wrapper.Quto(database)};";
        public string GenericDropDatabaseSql(string database) => $"DROP DATABASE IF EXISTS {wrapper.Quto(database)};";
        public string GenericDropTableIfExistsSql(string table) => $"DROP TABLE IF EXISTS {wrapper.Quto(table)}{dropTableTail};";
    }

    public static class DbConnectionExtensions
    {
        /// <summary>A command for the SQL, on the connection opened when it was closed.</summary>
        public static DbCommand CreateCommand(this DbConnection connection, string sql)
        {
            if (connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }
            var command = connection.CreateCommand();
            command.CommandText = sql;
            return command;
        }

        public static async Task<int> ExecuteNonQueryAsync(this DbConnection connection, string sql,
            IReadOnlyDictionary<string, object?>? args = null, int? timeout = null)
        {
            using var command = connection.CreateCommand(sql);
            if (timeout != null)
            {
                command.CommandTimeout = timeout.Value;
            }
            foreach (var arg in args ?? new Dictionary<string, object?>())
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = arg.Key;
                parameter.Value = arg.Value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return await command.ExecuteNonQueryAsync();
        }
    }
}

namespace Ao.Stock.Warehouse
{
    /// <summary>Reads rows in batches of BulkSize; each batch is made into an output and written.</summary>
    public abstract class ReaderBackup<T>
    {
        public int BulkSize { get; set; } = 100;

        protected abstract T Create(IEnumerable<object?[]> datas);
        protected abstract Task WriteAsync(T output);

        /// <summary>Called once, before the first row is read.</summary>
        protected virtual void OnReading(DbDataReader reader)
        {
        }

        public async Task ConvertAsync(DbDataReader reader)
        {
            OnReading(reader);
            var batch = new List<object?[]>(BulkSize);
            while (await reader.ReadAsync())
            {
                var row = new object?[reader.FieldCount];
                reader.GetValues(row!);
                batch.Add(row.Select(x => x is DBNull ? null : x).ToArray());
                if (batch.Count >= BulkSize)
                {
                    await WriteAsync(Create(batch));
                    batch = new List<object?[]>(BulkSize);
                }
            }
            if (batch.Count > 0)
            {
                await WriteAsync(Create(batch));
            }
        }
    }

    /// <summary>Makes INSERT statements of the rows; NamePairs is their header.</summary>
    public abstract class SQLBackup(IMethodWrapper methodWrapper, string table, string? database = null) : ReaderBackup<string>
    {
        public IMethodWrapper MethodWrapper { get; } = methodWrapper;

        public string NamePairs { get; private set; } = "";

        protected override void OnReading(DbDataReader reader)
        {
            var target = (database == null ? "" : MethodWrapper.Quto(database) + ".") + MethodWrapper.Quto(table);
            var names = Enumerable.Range(0, reader.FieldCount).Select(i => MethodWrapper.Quto(reader.GetName(i)));
            NamePairs = $"INSERT INTO {target}({string.Join(",", names)}) VALUES ";
        }
    }
}
