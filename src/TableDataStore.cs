/*
 * Backs up, clears and restores a set of database tables, grouped by the database name each table
 * identity carries. BackupAsync hands each database's tables to DataStoreHelper, then writes a
 * JSON ".tablemaps" file under PathInfo.RootPath that maps each database name to its table
 * identities. RestoreAsync needs that file, so a backup must have run first. For each database it
 * restores struct and data files into a temporary copy database and into the target, then copies
 * rows from the copy, one transaction per table. ClearAsync and RestoreAsync both turn off
 * foreign-key checking around their writes and can insert the extra rows held in AdditionDatas.
 */
using System.Data.Common;
using System.Text.Json;
using Ao.Stock.Querying;
using Ao.Stock;
using Ao.Stock.Mirror;
using TALDAREN.DataPersistence.Data;
using DatabaseSchemaReader;
using DatabaseSchemaReader.DataSchema;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using TALDAREN.DataPersistence;

namespace TALDAREN.Data.Stressing;

/// <summary>
/// A data package whose content is the listed table identities, plus optional extra rows to insert
/// after a clear or restore.
/// </summary>
public class TableDataStore : DataPackage
{
    public TableDataStore(string id, string name, DataTypes type, IList<TableIdentity> tableIdentitys, PathInfo pathInfo, ILogger logger) : base(id, name, pathInfo)
    {
        TableIdentitys = tableIdentitys;
        Type = type;
        Logger = logger;
    }

    public ILogger Logger { get; }

    public IList<TableIdentity> TableIdentitys { get; }

    /// <summary>
    /// Regrouped on every access, because GroupBy is deferred, so changes to TableIdentitys show up
    /// the next time this is read.
    /// </summary>
    public IEnumerable<IGrouping<string, TableIdentity>> DatabaseTableGroups
    {
        get
        {
            return TableIdentitys.GroupBy(x => x.DatabaseName);
        }
    }

    public override DataTypes Type { get; }

    /// <summary>
    /// Keyed by table name, and each inner list is one row of values. ClearAsync looks rows up by
    /// the TableIdentity name. RestoreAsync looks them up by the table name read from the copy
    /// database's schema.
    /// </summary>
    public Dictionary<string, List<List<object>>>? AdditionDatas { get; set; }

    /// <summary>
    /// Optional column list per table. Without one, the INSERT has no column list, so the row
    /// values must match the table's full column order and count.
    /// </summary>
    public Dictionary<string, List<string>>? AdditionDataColumns { get; set; }

    public override Task BackupAsync(IServiceProvider provider)
    {
        return BackupAsync(provider, BackupMode.Default);
    }

    /// <summary>
    /// The generated id goes into the map entity as LogId and to the helper. The map file itself is
    /// named after the package Id, not this id.
    /// </summary>
    public override async Task BackupAsync(IServiceProvider provider, BackupMode mode)
    {
        var id = Guid.NewGuid().ToString("N");
        var config = provider.GetRequiredService<IDataRuntimeConfig>();
        TableMapsEntity entity = new TableMapsEntity()
        {
            LogId = id,
            TableIdentities = DatabaseTableGroups.ToDictionary(x => x.Key, x => x.ToList())
        };
        foreach (var item in DatabaseTableGroups)
        {
            using (var connection = config.GetDbConnection(item.Key))
            {
                // Setting Owner to the connection's current database limits the schema read to
                // that database's tables.
                var databaseReader = new DatabaseReader(connection)
                {
                    Owner = connection.Database
                };
                var tables = databaseReader.AllTables();
                // Every table of the database goes to the helper in the order SortTable returns,
                // even tables that were not listed.
                var targetTables = DatabaseHelper.SortTable(tables).Select(x => x.Table).ToList();
                // Chooses which tables get their data saved. In Default mode only identities
                // marked Full are chosen, Full mode takes every listed table, and OnlyStruct takes
                // none. Example: a(Full) and b(Default) give ["a"], ["a","b"] and [] respectively.
                // The names are lowercased.
                var tableNames = item.Where(x => x.BackupMode == BackupMode.Full).Select(x => x.TableName.ToLower()).ToList();
                if (mode == BackupMode.Full)
                {
                    tableNames = item.Select(x => x.TableName.ToLower()).ToList();
                }
                else if (mode == BackupMode.OnlyStruct)
                {
                    tableNames = new List<string>(0);
                }
                Logger.LogInformation("Now backup datas:{tables}, origins:{origins}, inpus:{inputs}", string.Join(",", tableNames),
                string.Join(",", tables.Select(x => x.Name)), string.Join(",", item.Select(x => x.DatabaseName + "." + x.TableName)));
                await DataStoreHelper.BackupAsync(id, PathInfo, targetTables, connection, config, tableNames, Logger);
            }
        }

        // Written only after every database has been backed up, so an exception in any database
        // leaves no map file and RestoreAsync cannot run for this package.
        var tableIdentityPath = Path.Combine(this.PathInfo.RootPath, Id + ".tablemaps");//target file .tablemaps
        var jsonString = JsonSerializer.Serialize(entity);
        File.WriteAllText(tableIdentityPath, jsonString);
    }

    /// <summary>
    /// Clears each database group in its own transaction. An error in one database is logged and
    /// the loop moves on to the next, so the caller never sees the failure.
    /// </summary>
    public override async Task ClearAsync(IServiceProvider provider)
    {
        var config = provider.GetRequiredService<IDataRuntimeConfig>();
        var wrapper = config.GetMethodWrapper();
        var sqlType = config.Get<SqlType>();
        foreach (var item in DatabaseTableGroups)
        {
            try
            {
                Logger.LogInformation("Begining database clean {item}", item.Key);
                using (var connection = config.GetDbConnection(item.Key))
                {
                    await connection.OpenAsync();
                    using (var trans = await connection.BeginTransactionAsync())
                    {
                        try
                        {
                            // The check-disabling statement is chosen from the provider name, not
                            // from SqlType as RestoreAsync does. If it fails, the error is only
                            // logged and the clear still goes ahead inside the transaction.
                            if (KnowsDbCode.IsMysql(config.GetCurrentProvider().Name))
                            {
                                await connection.ExecuteAsync("SET FOREIGN_KEY_CHECKS = 0;", transaction: trans, commandTimeout: 0);
                            }
                            else if (KnowsDbCode.IsPostgreSql(config.GetCurrentProvider().Name))
                            {
                                await connection.ExecuteAsync("SET session_replication_role = replica;", transaction: trans, commandTimeout: 0);
                            }
                            else if (KnowsDbCode.IsSqlServer(config.GetCurrentProvider().Name))
                            {
                                await connection.ExecuteAsync("EXEC sp_msforeachtable 'ALTER TABLE ? NOCHECK CONSTRAINT ALL';", transaction: trans, commandTimeout: 0);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e.ToString());
                        }
                        await DataStoreHelper.ClearAsync(connection, item, config, trans, Logger);
                        // Extra rows go into the same transaction as the clear, so both commit
                        // together. A failing insert jumps to the outer catch, and disposing the
                        // uncommitted transaction rolls back the clear as well.
                        if (this.AdditionDatas != null)
                        {
                            foreach (var table in item)
                            {
                                if (AdditionDatas.TryGetValue(table.TableName, out var datas))
                                {
                                    // An empty string means no column list, giving INSERT INTO t
                                    // VALUES(...).
                                    var columns = string.Empty;
                                    if (AdditionDataColumns != null && AdditionDataColumns.TryGetValue(table.TableName, out var cols))
                                    {
                                        columns = "(" + string.Join(",", cols.Select(x => wrapper.Quto(x))) + ")";
                                    }
                                    foreach (var row in datas)
                                    {
                                        // Passing true makes MySQL string values have
                                        // Environment.NewLine replaced by "\n" before insert.
                                        var insertParameters = CreateRowParameters(row, sqlType, true, out var placeholders);
                                        var insertSql = $"INSERT INTO {wrapper.Quto(table.TableName)}{columns} VALUES({placeholders})";
                                        Logger.LogInformation("Executing addintion datas {sql}", insertSql);
                                        await connection.ExecuteAsync(insertSql, insertParameters, transaction: trans, commandTimeout: 0);
                                    }
                                }
                            }
                        }
                        // Checks are turned back on only after the commit, outside the
                        // transaction. On SQL Server, WITH CHECK CHECK also re-validates the rows
                        // already in each table.
                        await trans.CommitAsync();
                        try
                        {
                            if (KnowsDbCode.IsMysql(config.GetCurrentProvider().Name))
                            {
                                await connection.ExecuteAsync("SET FOREIGN_KEY_CHECKS = 1;", commandTimeout: 0);
                            }
                            else if (KnowsDbCode.IsPostgreSql(config.GetCurrentProvider().Name))
                            {
                                await connection.ExecuteAsync("SET session_replication_role = origin;", commandTimeout: 0);
                            }
                            else if (KnowsDbCode.IsSqlServer(config.GetCurrentProvider().Name))
                            {
                                await connection.ExecuteAsync("EXEC sp_msforeachtable 'ALTER TABLE ? WITH CHECK CHECK CONSTRAINT ALL';", commandTimeout: 0);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e.ToString());
                        }
                        Logger.LogInformation("Commit clean");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e.ToString());
            }
        }
    }

    /// <summary>
    /// For each database in the map file, restores into a temporary copy database, then copies
    /// every table from the copy into the target. Row counts and failed tables are collected in one
    /// RestoreTablesOperator per database.
    /// </summary>
    public override async Task<RestoreResultItem> RestoreAsync(IServiceProvider provider, RestoreMode mode)
    {
        var config = provider.GetRequiredService<IDataRuntimeConfig>();
        var adapter = config.GetCurrentProvider().GetDatabaseCreateAdapter();
        var wrapper = config.GetMethodWrapper();
        var sqlType = config.Get<SqlType>();
        // Reads the map file written by BackupAsync under the same name, and throws if the backup
        // never wrote it.
        var tableMapsJson = File.ReadAllText(Path.Combine(this.PathInfo.RootPath, Id + ".tablemaps"));
        RestoreResultItem res = new RestoreResultItem()
        {
            Id = Id
        };
        var tableMaps = JsonSerializer.Deserialize<TableMapsEntityDesc>(tableMapsJson);
        foreach (var item in tableMaps.TableIdentities)
        {
            var resultItem = new RestoreTablesOperator();
            resultItem.Database = item.Key;
            resultItem.TableNames = item.Value.Select(x => x.TableName).ToList();
            var dbName = item.Key;
            // Moves the restore to the current project's database. Every occurrence of
            // OriginProjectId in the name is replaced, e.g. "shop_abc" with origin "abc" and
            // project "xyz" becomes "shop_xyz". Struct and data files are still found under the
            // original name (item.Key).
            if (!string.IsNullOrEmpty(this.OriginProjectId) && this.Project != null)
            {
                dbName = dbName.Replace(this.OriginProjectId, this.Project.Info.Id);
            }
            var tbs = item.Value;
            // Copy name = target name + the first 4 hex chars of a new GUID, e.g. "shop_xyz" +
            // "3f9a" gives "shop_xyz3f9a".
            var copyDb = dbName + Guid.NewGuid().ToString("N").Substring(0, 4);
            Logger.LogInformation("The copy db is {db}", copyDb);
            // A connection with no database name is used for the create and drop statements.
            using (var connection = config.GetDbConnection())
            {
                await connection.OpenAsync();
                // Any failure dropping a leftover copy or creating the target, such as the target
                // already existing, is ignored. Failure to create the copy itself escapes
                // RestoreAsync before the try/finally, so no drop is attempted for it.
                try
                {
                    //Delete if the database is exist.
                    var dropDbSql = adapter.GenericDropDatabaseSql(copyDb);
                    await connection.ExecuteAsync(dropDbSql, commandTimeout: 0);
                }
                catch (Exception)
                { }
                try
                {
                    //create original database if not exist
                    var createOriginDbSql = adapter.GenericCreateDatabaseSql(dbName);
                    await connection.ExecuteAsync(createOriginDbSql, commandTimeout: 0);
                }
                catch (Exception)
                {
                }
                //create a instance database for restore source database.
                var createDbSql = adapter.GenericCreateDatabaseSql(copyDb);
                await connection.ExecuteAsync(createDbSql, commandTimeout: 0);
            }
            try
            {
                using (var connection = config.GetDbConnection(dbName))
                {
                    using (var connectionCopy = config.GetDbConnection(copyDb))
                    {
                        await connection.OpenAsync();
                        await connectionCopy.OpenAsync();
                        var databaseReader = new DatabaseReader(connection)
                        {
                            Owner = connection.Database
                        };
                        // Case-insensitive set of tables already in the target. It decides below
                        // whether a table's structure must be created there.
                        var origins = databaseReader.TablesQuickView();
                        var allTableNames = new HashSet<string>(origins.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
                        // Run on both connections before any table is restored, so restores into
                        // either database are not blocked by foreign-key order.
                        var ignoreSql = GetIgnoreCheck(sqlType);
                        if (!string.IsNullOrEmpty(ignoreSql))
                        {
                            await connection.ExecuteAsync(ignoreSql, commandTimeout: 0);
                            await connectionCopy.ExecuteAsync(ignoreSql, commandTimeout: 0);
                        }
                        List<string> structTableNames = new List<string>();
                        foreach (var table in tbs)
                        {
                            string structFile = Path.Combine(this.PathInfo.StructPath, ProjectBackupConsts.GetStructFileName(item.Key, table.TableName));//.struct
                            string dataFile = Path.Combine(this.PathInfo.DataPath, ProjectBackupConsts.GetDataFileName(item.Key, table.TableName));//.data
                            // A missing file becomes an empty stream, so the helper always
                            // receives a stream.
                            Stream dataStream = Stream.Null;
                            Stream structStream = Stream.Null;
                            if (File.Exists(structFile))
                            {
                                structStream = File.OpenRead(structFile);
                            }
                            if (File.Exists(dataFile))
                            {
                                dataStream = File.OpenRead(dataFile);
                            }
                            Logger.LogInformation("Begin restore {table}, {structPath} {dataPath}", table.TableName, structFile, dataFile);
                            using (dataStream)
                            {
                                using (structStream)
                                {
                                    Logger.LogInformation("Begin restore struct to copyDb");
                                    // Switches the copy connection back to the copy database
                                    // before each table.
                                    await DataStoreHelper.ChangeDatabaseAsync(connectionCopy, copyDb);//change to copy database and restore table
                                    Logger.LogInformation("Begin restore data to copyDb");
                                    // The last argument is true when the table has no data file.
                                    await DataStoreHelper.RestoreAsync(table.TableName, structStream, dataStream, connectionCopy, config, Logger, !File.Exists(dataFile));//restore to copy database
                                                                                                                                                                         //continue restore to origianl database.
                                    var cleanStruct = mode == RestoreMode.DeleteStruct;
                                    if (!cleanStruct && !allTableNames.Contains(table.TableName))
                                    {
                                        cleanStruct = true;
                                    }
                                    await DataStoreHelper.RestoreAsync(table.TableName, cleanStruct ? structStream : Stream.Null, dataStream, connection, config, Logger);//restore data and clean struct to origianl database
                                }
                            }
                            // Every processed table is recorded, whether or not its structure was
                            // applied to the target.
                            structTableNames.Add(table.TableName);
                        }
                        // Only DeleteStruct mode reports the tables whose structure was restored as a
                        // separate operator.
                        if (mode == RestoreMode.DeleteStruct)
                        {
                            res.Operators.Add(new RestoreTableStructsOperator()
                            {
                                Database = item.Key,
                                TableNames = structTableNames
                            });
                        }
                        // Tables are read from the copy database and put in SortTable order. The
                        // copy loop therefore covers every table that exists in the copy, not only
                        // the listed ones.
                        var tablerefs = DatabaseHelper.SortTable(new DatabaseReader(connectionCopy)
                        {
                            Owner = copyDb
                        }.AllTables());
                        Logger.LogInformation("Now copy tables {tables} from {db}", string.Join(",", tablerefs.Select(x => x.Table.Name)), copyDb);
                        foreach (var tb in tablerefs)
                        {
                            // The data file is found by the original database name and the copy's
                            // table name. Only tables with such a file get their rows replaced.
                            string dataFile = Path.Combine(this.PathInfo.DataPath, ProjectBackupConsts.GetDataFileName(item.Key, tb.Table.Name));//.data
                            bool hasDataFile = File.Exists(dataFile);
                            try
                            {
                                var rowCount = 0;
                                // Each table gets its own transaction. A failure is logged and the
                                // table is added to FailTableNames, then the loop continues with
                                // the next table.
                                using (var trans = await connection.BeginTransactionAsync())
                                {
                                    if (!string.IsNullOrEmpty(ignoreSql))
                                    {
                                        // Repeated inside the transaction so it is in effect for
                                        // the delete and the inserts that follow.
                                        await connection.ExecuteAsync(ignoreSql, transaction: trans, commandTimeout: 0);
                                    }
                                    if (hasDataFile)
                                    {
                                        // A failed delete is only warned about, and the inserts
                                        // still run on top of any remaining rows.
                                        try
                                        {
                                            var deleteContentSql = "DELETE FROM " + wrapper.Quto(tb.Table.Name);
                                            await connection.ExecuteAsync(deleteContentSql, transaction: trans, commandTimeout: 0);
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.LogWarning(e, "Fail to delete data");
                                        }
                                        // On SQL Server, a table with an auto-number column needs
                                        // IDENTITY_INSERT ON so the copied identity values can be
                                        // inserted. The type is read from CurrentIntangible here,
                                        // not from sqlType.
                                        var needIdentity = config.CurrentIntangible.Get<SqlType, bool>(false) == SqlType.SqlServer && tb.Table.HasAutoNumberColumn;
                                        if (needIdentity)
                                        {
                                            connection.Execute("SET IDENTITY_INSERT [" + tb.Table.Name + "] ON;", transaction: trans);
                                        }

                                        using (var cmd = connectionCopy.CreateCommand())
                                        {
                                            cmd.CommandText = "SELECT * FROM " + wrapper.Quto(tb.Table.Name);
                                            using (var dataReader = await cmd.ExecuteReaderAsync())
                                            {
                                                // One buffer is reused for every row. Parameters are
                                                // built from it before the next Read overwrites it.
                                                object[] values = new object[dataReader.FieldCount];
                                                // The column list comes from the copy's schema
                                                // order. It relies on SELECT * returning columns in
                                                // that same order.
                                                var insertSqlPrefix = $"INSERT INTO {wrapper.Quto(tb.Table.Name)}({string.Join(",", tb.Table.Columns.Select(y => wrapper.Quto(y.Name)))}) VALUES (";
                                                while (dataReader.Read())
                                                {
                                                    rowCount++;
                                                    dataReader.GetValues(values);
                                                    // Passing false leaves copied strings unchanged;
                                                    // only DBNull is turned into null.
                                                    var rowParameters = CreateRowParameters(values, sqlType, false, out var rowPlaceholders);
                                                    var insertSql = insertSqlPrefix + rowPlaceholders + ")";
                                                    // The level check avoids building a trace message
                                                    // for every row when tracing is off.
                                                    if (Logger.IsEnabled(LogLevel.Trace))
                                                    {
                                                        Logger.LogTrace("Executing sql {sql}", insertSql);
                                                    }
                                                    await connection.ExecuteAsync(insertSql, rowParameters, transaction: trans, commandTimeout: 0);
                                                }
                                            }
                                        }
                                        // Turned off again before the commit, inside the same
                                        // transaction.
                                        if (needIdentity)
                                        {
                                            connection.Execute("SET IDENTITY_INSERT [" + tb.Table.Name + "] OFF;", transaction: trans);
                                        }
                                        Logger.LogInformation("Copy from {table} {copyDb} ==> {db}", tb.Table.Name, copyDb, item.Key);
                                    }
                                    else
                                    {
                                        Logger.LogInformation("Skip {database}.{table} data restore, because the table has no data file", tb.Table.SchemaOwner, tb.Table.Name);
                                    }

                                    // Extra rows are added only when no data file restored the
                                    // table. Each failing insert is warned about and skipped, so
                                    // the rows that did insert are still committed.
                                    if (!hasDataFile && this.AdditionDatas != null && AdditionDatas.TryGetValue(tb.Table.Name, out var datas))
                                    {
                                        string columns = string.Empty;
                                        if (AdditionDataColumns != null && AdditionDataColumns.TryGetValue(tb.Table.Name, out var cols))
                                        {
                                            columns = "(" + string.Join(",", cols.Select(x => wrapper.Quto(x))) + ")";
                                        }
                                        foreach (var row in datas)
                                        {
                                            var additionParameters = CreateRowParameters(row, sqlType, true, out var additionPlaceholders);
                                            var sql = $"INSERT INTO {wrapper.Quto(tb.Table.Name)}{columns} VALUES({additionPlaceholders})";
                                            Logger.LogInformation("Executing addintion datas {sql}", sql);
                                            try
                                            {
                                                await connection.ExecuteAsync(sql, additionParameters, transaction: trans, commandTimeout: 0);
                                            }
                                            catch (Exception e)
                                            {
                                                Logger.LogWarning(e, sql);
                                            }
                                        }
                                    }

                                    // Checks are turned back on after the commit, outside the
                                    // transaction. A count is recorded only when the table got
                                    // this far, and it stays 0 for tables without a data file.
                                    await trans.CommitAsync();
                                    Logger.LogInformation("Succeed commited");
                                    var enableIgnoreSql = GetEnableCheck(sqlType);
                                    if (!string.IsNullOrEmpty(enableIgnoreSql))
                                    {
                                        await connection.ExecuteAsync(enableIgnoreSql, commandTimeout: 0);
                                    }
                                    resultItem.TableDataCount[tb.Table.Name] = rowCount;
                                }
                            }
                            catch (Exception e)
                            {
                                // The uncommitted transaction is rolled back when disposed. The
                                // table counts as failed and gets no entry in TableDataCount.
                                Logger.LogError(e.ToString());
                                resultItem.FailTableNames.Add(tb.Table.Name);
                            }
                        }
                        res.Operators.Add(resultItem);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors outside the per-table loop are logged and rethrown. The finally block
                // still drops the copy first.
                Logger.LogError(e.ToString());
                throw;
            }
            finally
            {
                //delete instance dtabase
                if (Environment.GetEnvironmentVariable("TALDAREN_KEEY_COPYDB") != "1")
                {
                    using (var connection = config.GetDbConnection())
                    {
                        await connection.OpenAsync();
                        try
                        {
                            var dropDbSql = adapter.GenericDropDatabaseSql(copyDb);
                            Logger.LogInformation("Begin drop copydb with {sql}", dropDbSql);
                            await connection.ExecuteAsync(dropDbSql, commandTimeout: 0);
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e.ToString());
                        }
                    }
                }
            }
        }
        return res;
    }

    /// <summary>
    /// Defaults to DeleteStruct, so the target's structure is rebuilt from the struct files and the
    /// tables are reported in a RestoreTableStructsOperator.
    /// </summary>
    public override Task<RestoreResultItem> RestoreAsync(IServiceProvider provider)
    {
        return RestoreAsync(provider, RestoreMode.DeleteStruct);
    }

    private static DynamicParameters CreateRowParameters(IList<object> row, SqlType sqlType, bool normalizeNewLine, out string placeholders)
    {
        var parameters = new DynamicParameters();
        var names = new string[row.Count];
        for (var i = 0; i < row.Count; i++)
        {
            object? value = row[i];
            if (value is DBNull)
            {
                value = null;
            }
            else if (normalizeNewLine && value is string str && sqlType == SqlType.MySql)
            {
                value = str.Replace(Environment.NewLine, "\n");
            }
            names[i] = "@p" + i;
            parameters.Add("p" + i, value);
        }
        placeholders = string.Join(", ", names);
        return parameters;
    }

    /// <summary>
    /// Returns the statement that turns foreign-key checking back on, mirroring GetIgnoreCheck for
    /// the same type. It returns null for unlisted types, and callers then skip the step.
    /// </summary>
    public static string? GetEnableCheck(SqlType sqlType)
    {
        return sqlType switch
        {
            SqlType.MySql => "SET FOREIGN_KEY_CHECKS = 1;",
            SqlType.SqlServerCe => "EXEC sp_msforeachtable 'ALTER TABLE ? WITH CHECK CHECK CONSTRAINT ALL';",
            SqlType.PostgreSql => "SET session_replication_role = origin;",
            SqlType.SQLite => "PRAGMA foreign_keys=on;",
            SqlType.SqlServer => "EXEC sp_msforeachtable 'ALTER TABLE ? WITH CHECK CHECK CONSTRAINT ALL';",
            _ => null,
        };
    }


    /// <summary>
    /// Returns the statement that turns off foreign-key checking for the given database type, or
    /// null for unlisted types. SqlServer and SqlServerCe share the sp_msforeachtable form.
    /// </summary>
    public static string? GetIgnoreCheck(SqlType sqlType)
    {
        return sqlType switch
        {
            SqlType.MySql => "SET FOREIGN_KEY_CHECKS=0;",
            SqlType.SqlServerCe => "EXEC sp_msforeachtable 'ALTER TABLE ? NOCHECK CONSTRAINT ALL';",
            SqlType.PostgreSql => "SET session_replication_role = replica;",
            SqlType.SqlServer => "EXEC sp_msforeachtable 'ALTER TABLE ? NOCHECK CONSTRAINT ALL';",
            SqlType.SQLite => "PRAGMA foreign_keys=off;",
            _ => null,
        };
    }
}
