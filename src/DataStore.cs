/*
 * Holds a tree of named data stores and the static SQL helpers that back tables up to per-table
 * script files and restore or clear them. BackupAsync writes a drop-and-create script per table
 * under StructPath and an insert script under DataPath. It skips any file that already exists.
 * RestoreAsync runs a filtered struct script as one batch, empties the table, then replays the
 * data script one line per command through PagingExecuteNonQueryAsync. Dialect-specific lines (SQL
 * Server identity insert, MySQL foreign-key checks, PostgreSQL sequences) depend on the SqlType
 * taken from the runtime config.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Ao.Stock.Mirror;
using Ao.Stock.Warehouse;

using DatabaseSchemaReader.DataSchema;
using DatabaseSchemaReader.SqlGen;

using Microsoft.Extensions.Logging;

using static Dapper.SqlMapper;

namespace TALDAREN.Data.Stressing
{
    using Ao.Stock;
    using Ao.Stock.Querying;

    using TALDAREN.DataPersistence.Data;

    public class DataStore
    {
        /// <summary>
        /// Stays null until the first AddStore and goes back to null after CleanNexts. Children
        /// returns this same list, not a copy, so editing it changes the tree.
        /// </summary>
        private IList<DataStore> dataStores;

        public DataStore(string id, string name)
        {
            this.Id = id;
            this.Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public IList<DataStore> Children => this.dataStores;

        /// <summary>
        /// Builds a deep copy of the Id and Name hierarchy by recursion. Every copy is a plain
        /// DataStore, so a DataStoreGroup's Types is not carried over. A node without children
        /// keeps null Children in the copy.
        /// </summary>
        public DataStore Trim()
        {
            var duplicate = new DataStore(this.Id, this.Name);

            if (this.dataStores != null)
            {
                foreach (var item in this.dataStores)
                {
                    duplicate.AddStore(item.Trim());
                }
            }

            return duplicate;
        }

        public void CleanNexts()
        {
            this.dataStores = null;
        }

        /// <summary>
        /// Duplicates are allowed, and the method returns this so calls can be chained.
        /// </summary>
        public DataStore AddStore(DataStore store)
        {
            if (this.dataStores == null)
            {
                this.dataStores = new List<DataStore>();
            }

            this.dataStores.Add(store);

            return this;
        }

        /// <summary>
        /// Walks the tree depth-first and adds each node before its descendants. For a tree A{B,
        /// C{D}} with ids {A, D}, the result is [A, D]. A matching node does not stop the search
        /// below it, and ids must not be null.
        /// </summary>
        public IList<DataStore> FindStores(IReadOnlySet<string> ids)
        {
            var found = new List<DataStore>();
            if (ids.Contains(this.Id))
            {
                found.Add(this);
            }

            if (this.Children != null)
            {
                foreach (var item in this.Children)
                {
                    var stores = item.FindStores(ids);
                    found.AddRange(stores);
                }
            }

            return found;
        }
    }
    public class DataStoreGroup : DataStore
    {
        public DataStoreGroup(string id, string name, DataTypes types) : base(id, name)
        {
            this.Types = types;
        }

        public DataTypes Types { get; }

        /// <summary>
        /// Hides the base method so a chain of calls keeps the DataStoreGroup type. A call through
        /// a DataStore reference runs the base version, which changes the list in the same way.
        /// </summary>
        public new DataStoreGroup AddStore(DataStore store)
        {
            base.AddStore(store);
            return this;
        }
    }

    public static class DataStoreHelper
    {
        public static async Task ClearAsync(DbConnection connection, IEnumerable<TableIdentity> tableIdentities, IDataRuntimeConfig config, IDbTransaction dbTransaction, ILogger logger)
        {
            if (connection.State != System.Data.ConnectionState.Open)
            {
                await connection.OpenAsync();
            }

            // Groups the tables by DatabaseName and calls ChangeDatabaseAsync with each group's
            // key before deleting that group's tables.
            IEnumerable<IGrouping<string, TableIdentity>> by = tableIdentities.GroupBy(x => x.DatabaseName);
            foreach (var item in by)
            {
                await ChangeDatabaseAsync(connection, item.Key);
                foreach (var table in item)
                {
                    IMethodWrapper methodWrapper = config.GetMethodWrapper();
                    // For a table Orders this builds "DELETE FROM " + Quto("Orders") + ";". The
                    // table's rows are removed but the table itself stays.
                    var deleteSql = "DELETE FROM " + methodWrapper.Quto(table.TableName) + ";";
                    logger.LogInformation("Executing sql {sql}", deleteSql);
                    // Every delete runs inside the given transaction. No exception is caught, so
                    // the first failure ends the loop.
                    await connection.ExecuteAsync(deleteSql, null, dbTransaction);
                }
            }
        }

        public static async Task ChangeDatabaseAsync(DbConnection connection, string database)
        {
        }

        public static async Task RestoreAsync(string tableName, Stream structStream, Stream dataStream, System.Data.Common.DbConnection connection, IDataRuntimeConfig dataRuntimeConfig, ILogger logger, bool onlyStruct = false)
        {
            // If the connection cannot be opened the restore of this table fails.
            if (connection.State != System.Data.ConnectionState.Open)
            {
                await connection.OpenAsync();
            }

            // A dialect-specific statement from TableDataStore runs once on this connection before
            // any script, and only when it is not empty.
            var sql = TableDataStore.GetIgnoreCheck(dataRuntimeConfig.CurrentIntangible.Get<SqlType, int>());
            if (!string.IsNullOrEmpty(sql))
            {
                await connection.ExecuteAsync(sql);
            }

            IMethodWrapper methodWrapper = dataRuntimeConfig.GetMethodWrapper();

            if (structStream != null && structStream.CanRead)
            {
                // Rewinds the stream so the whole script is read even if the stream's position was
                // left at its end.
                structStream.Seek(0, SeekOrigin.Begin);

                StreamReader sr = new StreamReader(structStream);
                // Splits only on Environment.NewLine, so a script with other line endings stays as
                // one long line.
                string[] lines = sr.ReadToEnd().Split(Environment.NewLine);

                List<string> statements = new List<string>();
                bool ignoreExtra = false;
                foreach (var item in lines)
                {
                    // A line starting with this EXEC opens a skipped block that lasts until the
                    // next empty line. For example, the EXEC line, its parameter lines and the
                    // blank line after them are all dropped.
                    if (item.StartsWith("EXEC sys.sp_addextendedproperty"))
                    {
                        ignoreExtra = true;
                        continue;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(item) && ignoreExtra)
                        {
                            ignoreExtra = false;
                        }
                    }

                    if (ignoreExtra)
                    {
                        continue;
                    }

                    // Case-insensitive prefix test, so any line beginning with the letters "go" is
                    // dropped, not only batch separators.
                    if (item.StartsWith("Go", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(item))
                    {
                        continue;
                    }

                    statements.Add(item);
                }

                // The remaining lines are joined and sent as one command with a 300-second
                // timeout. showError is true here, so a failure throws.
                string script = string.Join(Environment.NewLine, statements);
                await ExecuteNonQueryAsync(connection, script, 300, true, logger);
            }

            // With onlyStruct set, the table is neither emptied nor reloaded.
            if (!onlyStruct)
            {
                string deleteSql = "DELETE FROM " + methodWrapper.Quto(tableName);
                logger.LogInformation("Droping table with {sql}", deleteSql);
                // A failed DELETE is written to the console and logged, and the data load still
                // goes ahead.
                try
                {
                    await connection.ExecuteNonQueryAsync(deleteSql, null, 60000);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    logger.LogInformation(e, "Fail droping table with {sql}", deleteSql);
                }
                if (dataStream != null && dataStream.CanRead)
                {
                    // Disposing the StreamReader also disposes dataStream.
                    using (StreamReader sr = new StreamReader(dataStream))
                    {
                        await PagingExecuteNonQueryAsync(connection, sr, 300, logger);
                    }
                }
            }
        }

        internal static async Task<int> PagingExecuteNonQueryAsync(DbConnection connection, StreamReader sql, int timeout, ILogger logger)
        {
            // Setting the TALDAREN_SQL_ERR environment variable to "1" turns the showError flag
            // on, so that a failing line throws instead of being only logged.
            bool showError = Environment.GetEnvironmentVariable("TALDAREN_SQL_ERR") == "1";
            // Totals the affected-row counts. A failing line that does not throw adds 0.
            int count = 0;

            var line = sql.ReadLine();
            while (line != null)
            {
                // Skips only lines that begin exactly with "--", such as the table header lines
                // that BackupAsync writes.
                if (line.StartsWith("--"))
                {
                    line = sql.ReadLine();
                    continue;
                }

                // Each remaining line is sent as its own command, so every statement in a data
                // script must sit on a single line.
                count += await ExecuteNonQueryAsync(connection, line, timeout, showError, logger);
                line = sql.ReadLine();
            }

            return count;
        }

        private static void WriteStruct(string id, DdlGeneratorFactory ddl, ISQLDatabaseCreateAdapter adapter, StreamWriter writer, DatabaseTable table, string database, string dbDir)
        {
            StressEventSource.Instance.WritingDrop(id, dbDir, database, table.Name);
            ITableGenerator tableGenerator = ddl.TableGenerator(table);
            tableGenerator.IncludeSchema = false;
            writer.WriteLine("-- Drop table " + table.Name);
            writer.WriteLine(adapter.GenericDropTableIfExistsSql(table.Name));
            writer.WriteLine(tableGenerator.Write());
            StressEventSource.Instance.WritedDrop(id, dbDir, database, table.Name);
        }

        private static async Task WriteDataAsync(string id, StreamWriter writer, DatabaseTable table, System.Data.Common.DbConnection connection, SqlType sqlType, IMethodWrapper methodWrapper, string dbDir)
        {
            StressEventSource.Instance.WritingBackup(id, dbDir, connection.Database, table.Name);
            writer.WriteLine("-- " + table.Name);
            bool needIdentity = (sqlType == SqlType.SqlServer || sqlType == SqlType.SqlServerCe) && table.PrimaryKeyColumn?.IdentityDefinition != null;
            if (needIdentity)
            {
                writer.WriteLine("SET IDENTITY_INSERT [" + table.Name + "] ON;");
                writer.WriteLine("ALTER TABLE [" + table.Name + "] NOCHECK CONSTRAINT ALL;");
            }
            if (sqlType == SqlType.MySql)
            {
                writer.WriteLine("SET sql_log_bin=0;");
                writer.WriteLine("SET FOREIGN_KEY_CHECKS = 0;");
            }

            using (var comm = connection.CreateCommand("SELECT * FROM " + methodWrapper.Quto(table.Name)))
            using (var reader = await comm.ExecuteReaderAsync())
            {
                ReaderBackup<string> backup = new DirectDelegateSQLBackup(methodWrapper, table.Name, writer) { BulkSize = 20 };
                await backup.ConvertAsync(reader);
            }

            if (needIdentity)
            {
                writer.WriteLine("SET IDENTITY_INSERT [" + table.Name + "] OFF;");
                writer.WriteLine("ALTER TABLE [" + table.Name + "] CHECK CONSTRAINT ALL;");
            }
            if (sqlType == SqlType.MySql)
            {
                writer.WriteLine("SET sql_log_bin=1;");
                writer.WriteLine("SET FOREIGN_KEY_CHECKS = 1;");
            }
            StressEventSource.Instance.WritedBackup(id, dbDir, connection.Database, table.Name);
        }

        internal static async Task BackupAsync(string id, PathInfo pathInfo, IList<DatabaseTable> tables, System.Data.Common.DbConnection connection, IDataRuntimeConfig dataRuntimeConfig, List<string> backupDataTableNames = null, ILogger logger = null)
        {
            IMethodWrapper methodWrapper = dataRuntimeConfig.GetMethodWrapper();
            var sqlType = dataRuntimeConfig.CurrentIntangible.Get<SqlType, int>();
            DdlGeneratorFactory ddl = new DdlGeneratorFactory(sqlType);
            var adapter = dataRuntimeConfig.CurrentIntangible.Get<ISQLDatabaseCreateAdapter, int>();

            // PostgreSQL sequences are collected once so each table's struct script can drop the
            // sequences named after its columns (table_column_seq) before recreating it.
            List<string> sequences = new List<string>();
            if (sqlType == SqlType.PostgreSql)
            {
                using (var sq = connection.CreateCommand("SELECT sequencename FROM pg_sequences;"))
                using (var reader = sq.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        sequences.Add(reader.GetString(0));
                    }
                }
            }

            foreach (var tb in tables)
            {
                // An existing struct file is left untouched, so rerunning into a partly filled
                // directory only writes the tables that are still missing.
                var file = Path.Combine(pathInfo.StructPath, ProjectBackupConsts.GetStructFileName(connection.Database, tb.Name));
                if (!File.Exists(file))
                {
                    logger?.LogInformation("Now backup struct {db}.{table}", tb.SchemaOwner, tb.Name);

                    using (FileStream fs = File.Open(file, FileMode.Create))
                    using (StreamWriter structWriter = new StreamWriter(fs))
                    {
                        StressEventSource.Instance.WritingDrop(id, pathInfo.StructPath, connection.Database, tb.Name);
                        ITableGenerator tableGenerator = ddl.TableGenerator(tb);
                        // The generated CREATE omits the schema name, in line with the DROP above,
                        // which uses only the table name.
                        tableGenerator.IncludeSchema = false;
                        structWriter.WriteLine("-- Drop table " + tb.Name);
                        structWriter.WriteLine(adapter.GenericDropTableIfExistsSql(tb.Name));
                        // For a table "orders" with a column "id", the sequence "orders_id_seq"
                        // matches case-insensitively and gets DROP SEQUENCE IF EXISTS
                        // "orders_id_seq". Outside PostgreSQL the list is empty and no such lines
                        // are written.
                        foreach (var sequence in sequences.Where(sequence => tb.Columns.Any(x => string.Equals(sequence, tb.Name + "_" + x.Name + "_seq", StringComparison.OrdinalIgnoreCase))).ToList())
                        {
                            structWriter.WriteLine("DROP SEQUENCE IF EXISTS \"" + sequence + "\";");
                        }
                        // The drop lines come before the CREATE, so running the struct file
                        // replaces any existing table.
                        structWriter.WriteLine(tableGenerator.Write());
                        StressEventSource.Instance.WritedDrop(id, pathInfo.StructPath, connection.Database, tb.Name);
                    }
                }
                else
                {
                    logger?.LogInformation($"File {file} existsed, ignore the table struct {tb.Name} backup");
                }
            }

            IList<DatabaseTable> databaseTables;
            // Table names are lower-cased before the lookup, so list entries must be lower case:
            // "Orders" matches "orders" but not "Orders". A null list backs up the data of every
            // table, and an empty list backs up none.
            if (backupDataTableNames != null)
            {
                databaseTables = tables.Where(x => backupDataTableNames.Contains(x.Name.ToLower())).ToList();
            }
            else
            {
                databaseTables = tables;
            }

            foreach (DatabaseTable tb in databaseTables)
            {
                var file = Path.Combine(pathInfo.DataPath, ProjectBackupConsts.GetDataFileName(connection.Database, tb.Name));
                if (!File.Exists(file))
                {
                    logger?.LogInformation("Now backup data {db}.{table}", tb.SchemaOwner, tb.Name);

                    using (FileStream dataFile = File.Create(file))
                    using (StreamWriter sw = new StreamWriter(dataFile))
                    {
                        StressEventSource.Instance.WritingBackup(id,pathInfo.DataPath, connection.Database, tb.Name);

                        // The header starts with "--", so the restore side skips it.
                        sw.WriteLine("-- " + tb);
                        // Only SQL Server and SQL Server CE tables whose primary key has an
                        // identity definition get IDENTITY_INSERT turned on. Constraint checks are
                        // also switched off around the inserts, so the stored key values can be
                        // inserted as they are.
                        bool needIdentity = (sqlType == SqlType.SqlServer || sqlType == SqlType.SqlServerCe) && tb.PrimaryKeyColumn?.IdentityDefinition != null;
                        if (needIdentity)
                        {
                            sw.WriteLine($"SET IDENTITY_INSERT [{tb}] ON;");
                            sw.WriteLine($"ALTER TABLE [{tb}] NOCHECK CONSTRAINT ALL;");
                        }

                        // Foreign-key checks are off for this file's inserts and are turned back
                        // on at its end. Because the restore runs the lines in order on one
                        // connection, the setting applies to every insert between them.
                        if (sqlType == SqlType.MySql)
                        {
                            sw.WriteLine("SET FOREIGN_KEY_CHECKS = 0;");
                        }

                        string columns = string.Join(",", tb.Columns.Select(x => methodWrapper.Quto(x.Name)));

                        // In a schema ending in "_data" that has an auto-number column, every
                        // primary-key column is left out of the SELECT, not only the auto-number
                        // one.
                        if (tb.SchemaOwner.EndsWith("_data", StringComparison.OrdinalIgnoreCase) && tb.HasAutoNumberColumn)
                        {
                            var cs = tb.Columns.Where(x => !x.IsPrimaryKey);
                            columns = string.Join(",", cs.Select(x => methodWrapper.Quto(x.Name)));
                        }

                        using (var comm = connection.CreateCommand("SELECT " + columns + " FROM " + methodWrapper.Quto(tb.Name)))
                        using (var reader = await comm.ExecuteReaderAsync())
                        {
                            // The reader's rows are turned into SQL text by
                            // DirectDelegateSQLBackup with BulkSize set to 20, and written to this
                            // file.
                            ReaderBackup<string> backup = new DirectDelegateSQLBackup(methodWrapper, tb.Name, sw)
                            {
                                BulkSize = 20
                            };
                            await backup.ConvertAsync(reader);
                        }

                        if (needIdentity)
                        {
                            sw.WriteLine($"SET IDENTITY_INSERT [{tb}] OFF;");
                            sw.WriteLine($"ALTER TABLE [{tb}] CHECK CONSTRAINT ALL;");
                        }

                        if (sqlType == SqlType.MySql)
                        {
                            sw.WriteLine("SET FOREIGN_KEY_CHECKS = 1;");
                        }

                        StressEventSource.Instance.WritedBackup(id, pathInfo.DataPath, connection.Database, tb.Name);
                    }
                }
                else
                {
                    logger?.LogInformation($"File {file} existsed, ignore the table data {tb.Name} backup");
                }
            }
        }

        internal static async Task<int> ExecuteNonQueryAsync(System.Data.Common.DbConnection connection, string sql, int timeout, bool showError, ILogger logger)
        {
            // Blank text and the exact strings "GO" or "GO;" return 0 without touching the
            // database. This check is case-sensitive.
            if (string.IsNullOrWhiteSpace(sql) || sql == "GO" || sql == "GO;")
            {
                return 0;
            }
            using (var command = connection.CreateCommand())
            {
                // Removes that literal default clause, turning "c datetime DEFAULT 0001-01-01
                // 00:00:00.000000 NOT NULL" into "c datetime  NOT NULL". The log below still
                // records the unmodified text.
                command.CommandText = sql.Replace("DEFAULT 0001-01-01 00:00:00.000000", "");
                // CommandTimeout is measured in seconds.
                command.CommandTimeout = timeout;

                try
                {
                    return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, sql);
                    if (showError)
                    {
                        // A bare throw rethrows the exception with its original stack trace.
                        // Without showError, the failure counts as 0 affected rows.
                        throw;
                    }
                    return 0;
                }
            }
        }
    }
}
