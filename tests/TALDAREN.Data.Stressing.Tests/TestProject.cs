/*
 * Builds a disposable test project on a local MySQL, PostgreSQL or SQLite server, wired through
 * ExampleHost with in-memory settings, and seeds its databases with known rows. Tests call
 * Snapshot before and after backup or restore jobs and compare the lists. Execute, Rows and Open
 * all resolve connections through Config, so they work only while Provider is alive. Dispose drops
 * the server databases first, then releases the provider and the temp folder.
 */
using System.Data.Common;
using System.Globalization;
using Dapper;
using Example;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TALDAREN.Data.Stressing;
using TALDAREN.DataPersistence.Data;
using TALDAREN.Project.Abstractions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TALDAREN.Data.Stressing.Tests;

/// <summary>
/// A project of its own id on a local server, joined as the example joins it. With a schema, its
/// databases hold users and orders (auto-number keys, a foreign key), nodes (a foreign key to
/// itself), settings, the migration history and plugins.
/// </summary>
public sealed class TestProject : IDisposable
{
    /// <summary>
    /// Server-level connection strings with no database, keyed by engine code; an engine that is
    /// not "sqlite" and not listed here makes the constructor throw KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<string, string> Servers = new()
    {
        ["mysql"] = "Server=127.0.0.1;Port=3306;User ID=taldaren;Password=taldaren",
        ["postgresql"] = "Host=127.0.0.1;Port=5432;Username=taldaren;Password=taldaren",
    };

    /// <summary>
    /// Stored as the first user's note. It holds a backslash, an apostrophe and a CR LF pair, so
    /// rows built from it span lines.
    /// </summary>
    public const string Note = "back\\slash, it's\r\nnext line";

    public TestProject(string engine, bool schema = true, string? influx = null)
    {
        Engine = engine;
        // "t" plus the first 8 hex digits of a new GUID, such as "t3f9a0c12", so each instance
        // gets its own database names.
        Id = "t" + Guid.NewGuid().ToString("N")[..8];
        Dir = Directory.CreateTempSubdirectory().FullName;
        Provider = ExampleHost.Build(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Data:EngineCode"] = engine,
            ["Data:ConnectionString"] = engine == "sqlite" ? Dir : Servers[engine],
            ["Project:Id"] = Id,
            ["InfluxDB:ConnectionString"] = influx,
        }).Build());
        Config = Provider.GetRequiredService<IDataRuntimeConfig>();
        Helper = Provider.GetRequiredService<BackupRestoreHelper>();
        // Blocks on the async call, so a failure surfaces wrapped in an AggregateException.
        Project = Provider.GetRequiredService<IProjectAccessor>().GetProjectAsync(false).Result;
        // SQLite works in Dir with no seeding here. For servers, schema false still leaves Dispose
        // to run DROP DATABASE IF EXISTS, which tolerates databases that were never created.
        if (!schema || engine == "sqlite")
        {
            return;
        }
        var auto = engine == "mysql" ? "INT AUTO_INCREMENT PRIMARY KEY" : "SERIAL PRIMARY KEY";
        var time = engine == "mysql" ? "DATETIME" : "TIMESTAMP";
        foreach (var database in ProjectSetHelper.GetProjectSets(Id))
        {
            // The databases must exist before the steps below open Id plus a tail.
            Execute("", "CREATE DATABASE " + Q(database));
        }
        Execute("_runtime", $"CREATE TABLE users (id {auto}, name VARCHAR(100) NOT NULL, note TEXT NULL, created {time} NULL, balance DECIMAL(10,2) NULL)");
        Execute("_runtime", $"CREATE TABLE orders (id {auto}, user_id INT NOT NULL, amount DECIMAL(10,2), CONSTRAINT fk_orders_users FOREIGN KEY (user_id) REFERENCES users(id))");
        Execute("_runtime", "CREATE TABLE nodes (id INT PRIMARY KEY, parent_id INT NULL, CONSTRAINT fk_nodes_parent FOREIGN KEY (parent_id) REFERENCES nodes(id))");
        // On fresh tables the two users get keys 1 and 2, which the orders rows below reference.
        Execute("_runtime", "INSERT INTO users(name, note, created, balance) VALUES (@name, @note, @created, 12.50), ('plain', NULL, NULL, NULL)",
            new { name = "O'Brien", note = Note, created = new DateTime(2024, 1, 2, 3, 4, 5) });
        // Node 1 is inserted before node 2 so that the self foreign key finds its parent.
        Execute("_runtime", "INSERT INTO orders(user_id, amount) VALUES (1, 3.25), (2, 7.00); INSERT INTO nodes VALUES (1, NULL), (2, 1)");
        Execute("_data", $"CREATE TABLE {Q(ExampleHost.EFMigrationTableName)} (MigrationId VARCHAR(150) PRIMARY KEY, ProductVersion VARCHAR(32) NOT NULL)");
        Execute("_data", $"INSERT INTO {Q(ExampleHost.EFMigrationTableName)} VALUES ('20240101_Init', '8.0.0')");
        Execute("_data", "CREATE TABLE settings (k VARCHAR(50) PRIMARY KEY, v VARCHAR(50)); INSERT INTO settings VALUES ('a', '1')");
        Execute("_project", "CREATE TABLE plugins (name VARCHAR(50) PRIMARY KEY); INSERT INTO plugins VALUES ('p')");
    }

    public string Engine { get; }
    public string Id { get; }
    public string Dir { get; }
    public ServiceProvider Provider { get; }
    public IDataRuntimeConfig Config { get; }
    public BackupRestoreHelper Helper { get; }
    public TALDAREN.Project.Project Project { get; }
    /// <summary>
    /// Asks the provider anew on each read, listing every registered package factory's Id.
    /// </summary>
    public List<string> AllIds => Provider.GetServices<IBackupPackageFactory>().Select(x => x.Id).ToList();

    public string Q(string name) => Config.GetMethodWrapper().Quto(name);

    /// <summary>Runs SQL in the project database of that tail, or at server level for "".</summary>
    public void Execute(string tail, string sql, object? args = null)
    {
        using var connection = Open(tail);
        connection.Execute(sql, args);
    }

    /// <summary>Each row as its values joined by '|'.</summary>
    public List<string> Rows(string tail, string sql)
    {
        using var connection = Open(tail);
        // Dapper rows cast to a dictionary give values in column order. Null prints as "NULL", and
        // invariant culture keeps 12.50 as "12.50" on every machine.
        return connection.Query(sql).Select(x => string.Join("|", ((IDictionary<string, object?>)x).Values
            .Select(y => y == null ? "NULL" : Convert.ToString(y, CultureInfo.InvariantCulture)))).ToList();
    }

    /// <summary>The rows that the jobs back up and restore.</summary>
    public List<string> Snapshot() =>
        Rows("_runtime", "SELECT * FROM users ORDER BY id").Concat(Rows("_runtime", "SELECT * FROM orders ORDER BY id"))
            .Concat(Rows("_runtime", "SELECT * FROM nodes ORDER BY id")).Concat(Rows("_data", "SELECT * FROM settings")).ToList();

    public DbConnection Open(string tail)
    {
        // An empty tail gives a server-level connection, and any other tail targets database Id
        // plus tail. The caller owns and must dispose the open connection.
        var connection = tail == "" ? Config.GetDbConnection() : Config.GetDbConnection(Id + tail);
        connection.Open();
        return connection;
    }

    public void Dispose()
    {
        // Databases are dropped while Provider still supplies connections, so the provider is
        // disposed after them.
        if (Engine != "sqlite")
        {
            foreach (var database in ProjectSetHelper.GetProjectSets(Id))
            {
                Execute("", "DROP DATABASE IF EXISTS " + Q(database));
            }
        }
        Provider.Dispose();
        Directory.Delete(Dir, true);
    }
}
