/*
 * Builds table-backup data packages by reading the live schema of one project database. The
 * database name is the project id plus a configured tail. The code opens a connection through
 * IDataRuntimeConfig, reads all tables and orders them with DatabaseHelper.SortTable. It then maps
 * each table to a TableIdentity whose backup mode comes from an optional per-table selector. These
 * identities feed a new TableDataStore.
 */
using TALDAREN.DataPersistence.Data;
using DatabaseSchemaReader;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TALDAREN.Data.Stressing;

public class DatabasePackageFactory : DataStore, IBackupPackageFactory
{
    public DatabasePackageFactory(
        string id, string name, DataTypes types, string databaseTail, IServiceProvider provider) : base(id, name)
    {
        Types = types;
        DatabaseTail = databaseTail;
        Provider = provider;
    }

    public DataTypes Types { get; }
    public string DatabaseTail { get; }
    public DataStore DataStore => this;
    public IServiceProvider Provider { get; }
    /// <summary>
    /// Receives each table name. When the selector is left null, every table falls back to
    /// BackupMode.Default.
    /// </summary>
    public Func<string, BackupMode> BackupModeSelector { get; set; }

    public DataPackage CreateDataPackage(ProjectIdentity identity, string dir) =>
        CreateDataPackage(identity, PathInfo.CreateByRoot(dir));

    public DataPackage CreateDataPackage(ProjectIdentity identity, PathInfo pathInfo)
    {
        var dataRuntimeConfig = Provider.GetRequiredService<IDataRuntimeConfig>();
        // For example, project "p1" with tail "_runtime" connects to "p1_runtime".
        var dbName = identity.ProjectId + DatabaseTail;
        var tableIdentities = new List<TableIdentity>();
        try
        {
            // The connection is disposed at the end of the try block, after the schema has been
            // read.
            using var connection = dataRuntimeConfig.GetDbConnection(dbName);
            var databaseReader = new DatabaseReader(connection)
            {
                Owner = connection.Database
            };
            var allTables = databaseReader.AllTables();
            var table = DatabaseHelper.SortTable(allTables);
            tableIdentities = table
                .Select(x => new TableIdentity(dbName, x.Table.Name,
                    BackupModeSelector?.Invoke(x.Table.Name) ?? BackupMode.Default))
                .ToList();
        }
        catch (Exception e)
        {
            // Any connection or schema error is only written to the console. The list stays empty,
            // and a store with no tables is still returned.
            Console.WriteLine(e);
        }

        return new TableDataStore(Id, Name, Types, tableIdentities, pathInfo,
            Provider.GetRequiredService<ILogger<TableDataStore>>());
    }
}
