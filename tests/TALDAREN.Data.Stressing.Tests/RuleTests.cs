/*
 * Pins down the smaller rules the backup, restore and clear jobs depend on: which tables get data
 * scripts under each BackupMode, what each RestoreMode does to existing tables, package filtering,
 * preset rows, refusals of bad input, SQL literal escaping, foreign-key ordering, identity
 * equality, result aggregation and the shared folder and file naming. Database tests build a
 * TestProject and call factories or stores directly, while the rest build the types in memory.
 * Folders provides the data and struct folders that a package writes into, and ErrorLog keeps only
 * Error-level messages so a test can assert that none were logged.
 */
using System.Data;
using Ao.Stock.Querying;
using Dapper;
using DatabaseSchemaReader.DataSchema;
using Example;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Xunit;

namespace TALDAREN.Data.Stressing.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Both folders are created up front, because a package writes its scripts straight into them.
    /// </summary>
    private static PathInfo Folders(string root)
    {
        var pathInfo = PathInfo.CreateByRoot(Path.Combine(root, "data"));
        Directory.CreateDirectory(pathInfo.DataPath);
        Directory.CreateDirectory(pathInfo.StructPath);
        return pathInfo;
    }

    [Fact]
    public async Task TableModes_DecideWhichTablesGetDataFiles()
    {
        using var p = new TestProject("mysql");
        // Each table carries its own mode: users Full, orders Default and nodes OnlyStruct.
        var factory = new AnyTablePackageFactory("any", "any", DataTypes.Runtime,
            [new TableIdentity("_runtime", "users", BackupMode.Full), new("_runtime", "orders", BackupMode.Default), new("_runtime", "nodes", BackupMode.OnlyStruct)],
            p.Provider);
        // Each mode writes under its own root so the file lists don't mix, and all three tables
        // always get structure scripts.
        async Task<List<string>> Backup(BackupMode mode)
        {
            var root = Path.Combine(p.Dir, mode.ToString());
            await factory.CreateDataPackage(new ProjectIdentity(p.Id, ""), Folders(root)).BackupAsync(p.Provider, mode);
            Assert.Equal(3, JobTests.Names(root, ".struct").Count);
            return JobTests.Names(root, ".data");
        }
        var runtime = p.Id + "_runtime.";
        // Under Default, only the table marked Full gets a data script.
        Assert.Equal([runtime + "users"], await Backup(BackupMode.Default));
        // Under Full, every table gets data whatever its own mode.
        Assert.Equal([runtime + "nodes", runtime + "orders", runtime + "users"], await Backup(BackupMode.Full));
        // Under OnlyStruct, no table gets data.
        Assert.Empty(await Backup(BackupMode.OnlyStruct));
    }

    [Fact]
    public async Task RestoreModes_DeleteStructRebuildsTables_TryInsertKeepsThem()
    {
        using var p = new TestProject("mysql");
        var archive = await p.Helper.PackAsync(p.Dir, ["runtime"], p.Project, p.Provider, PackMode.Zip);
        // The structure drifts through an added column and the orders rows are deleted, so each
        // restore mode shows what it rebuilds.
        p.Execute("_runtime", "ALTER TABLE users ADD extra INT NULL; DELETE FROM orders");
        Task<UnpackResult> Restore(RestoreMode mode) =>
            p.Helper.UnpackAsync(archive, false, p.Project, p.Provider, UnPackInput.Zip, mode, x => x == "runtime");

        // TryInsert keeps the added column and refills orders without any structure operator.
        var kept = await Restore(RestoreMode.TryInsert);
        Assert.Contains(p.Rows("_runtime", "SHOW COLUMNS FROM users"), x => x.StartsWith("extra|"));
        Assert.Equal(2, p.Rows("_runtime", "SELECT * FROM orders").Count);
        Assert.DoesNotContain(kept.Items.SelectMany(x => x.Operators), x => x is RestoreTableStructsOperator);

        // DeleteStruct recreates the tables from the backup, so the extra column disappears.
        var rebuilt = await Restore(RestoreMode.DeleteStruct);
        Assert.DoesNotContain(p.Rows("_runtime", "SHOW COLUMNS FROM users"), x => x.StartsWith("extra|"));
        Assert.Equal(2, p.Rows("_runtime", "SELECT * FROM users").Count);
        Assert.Contains(rebuilt.Items.SelectMany(x => x.Operators), x => x is RestoreTableStructsOperator);
    }

    [Fact]
    public async Task Restore_IntoAnotherProjectsDatabases_OnlyTheFilteredPackages()
    {
        using var source = new TestProject("mysql");
        using var target = new TestProject("mysql");
        source.Execute("_runtime", "UPDATE users SET name = 'from source'");
        source.Execute("_data", "UPDATE settings SET v = 'from source'");
        var archive = await source.Helper.PackAsync(source.Dir, source.AllIds, source.Project, source.Provider, PackMode.Zip);
        // The filter restores only runtime into the target project's own databases.
        var result = await target.Helper.UnpackAsync(archive, false, target.Project, target.Provider, UnPackInput.Zip, RestoreMode.DeleteStruct, x => x == "runtime");
        Assert.Equal(["runtime"], result.Items.Select(x => x.Id));
        // The runtime rows now come from the source.
        Assert.Equal(["from source", "from source"], target.Rows("_runtime", "SELECT name FROM users"));
        // The target's settings keep their own seeded row because the data package was filtered
        // out.
        Assert.Equal(["a|1"], target.Rows("_data", "SELECT * FROM settings"));
    }

    [Fact]
    public async Task PresetRows_InsertedByAClearAndByARestoreWithoutData()
    {
        using var p = new TestProject("mysql");
        // Settings is marked OnlyStruct, and its preset row is given as values together with their
        // column names k and v.
        var factory = new AnyTablePackageFactory("any", "any", DataTypes.Basic, [new TableIdentity("_data", "settings", BackupMode.OnlyStruct)], p.Provider)
        {
            AdditionDatas = new() { ["settings"] = [["preset", "1"]] },
            AdditionDataColumns = new() { ["settings"] = ["k", "v"] },
        };
        var package = factory.CreateDataPackage(new ProjectIdentity(p.Id, ""), Folders(p.Dir));
        // Clearing the package inserts the preset row.
        await package.ClearAsync(p.Provider);
        Assert.Equal(["preset|1"], p.Rows("_data", "SELECT * FROM settings"));

        // With settings marked OnlyStruct no data script is written, so the preset row is all that
        // the restore can bring back.
        await package.BackupAsync(p.Provider);
        p.Execute("_data", "DELETE FROM settings");
        // The single result is wrapped so that AllSucceed can judge it.
        Assert.True(new UnpackResult([await package.RestoreAsync(p.Provider)]).AllSucceed);
        Assert.Equal(["preset|1"], p.Rows("_data", "SELECT * FROM settings"));
    }

    private sealed class ErrorLog : List<string>, ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Only Error and above are kept, so warnings cannot fail the test.
            if (logLevel >= LogLevel.Error)
            {
                Add(formatter(state, exception));
            }
        }
    }

    [Theory, InlineData("mysql"), InlineData("postgresql")]
    public async Task Clear_TurnsTheChecksBackOnWithoutAnError(string engine)
    {
        using var p = new TestProject(engine);
        var errors = new ErrorLog();
        // The store receives the full database name and the error logger, and after the clear the
        // logger must hold no entries.
        await new TableDataStore("runtime", "runtime", DataTypes.Runtime, [new TableIdentity(p.Id + "_runtime", "users")], default, errors).ClearAsync(p.Provider);
        Assert.Empty(p.Rows("_runtime", "SELECT * FROM users"));
        Assert.Empty(errors);
    }

    [Fact]
    public async Task Unpack_RefusesAMissingArchive_AnotherExtension_AndADesignThatIsNotV1()
    {
        // With schema false the test only needs the project folder, not seeded tables.
        using var p = new TestProject("mysql", schema: false);
        Task Unpack(string path, UnPackInput input) => p.Helper.UnpackAsync(path, false, p.Project, p.Provider, input, RestoreMode.DeleteStruct);
        // A missing archive file is refused with FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => Unpack(Path.Combine(p.Dir, "none.cmsbak"), UnPackInput.Zip));
        var zip = Path.Combine(p.Dir, "backup.zip");
        File.WriteAllText(zip, "");
        // An empty file named .zip, rather than .cmsbak, is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Unpack(zip, UnPackInput.Zip));
        File.WriteAllText(Path.Combine(p.Dir, "data.design"), "{\"BackupVersion\":\"V0\",\"IncludePackageIds\":[]}");
        // ThrowsAsync demands exactly Exception, not a subclass, for a design whose version is not
        // V1.
        await Assert.ThrowsAsync<Exception>(() => Unpack(p.Dir, UnPackInput.Folder));
    }

    [Fact]
    public async Task MigrationRecords_UnreadableAtBackup_AreSkippedAtRestore()
    {
        using var p = new TestProject("mysql");
        // Dropping the history table means the backup cannot read any migration records.
        p.Execute("_data", "DROP TABLE " + p.Q(ExampleHost.EFMigrationTableName));
        var archive = await p.Helper.PackAsync(p.Dir, ["runtime"], p.Project, p.Provider, PackMode.Zip);
        var result = await p.Helper.UnpackAsync(archive, false, p.Project, p.Provider, UnPackInput.Zip, RestoreMode.DeleteStruct);
        // The restore still succeeds when there are no migration records to write back.
        Assert.True(result.AllSucceed);
    }

    [Fact]
    public async Task WholeStoreRestore_RefusesPluginDataBelowVersion240_BeforeDroppingAnything()
    {
        using var p = new TestProject("mysql");
        var before = p.Snapshot();
        var root = Path.Combine(p.Dir, "bk");
        // The backup holds only a project structure script.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "data", "project")).FullName, ".struct.sql"), "CREATE TABLE x (id INT);");
        using (var project = new SqliteConnection($"Data Source={Path.Combine(p.Dir, "old.cmsproj")};Pooling=false"))
        {
            // The project file records version 2.3.0, which is below 2.4.0.
            project.Execute("CREATE TABLE project_infos (key TEXT, value TEXT); INSERT INTO project_infos VALUES ('Version', '2.3.0');");
        }
#pragma warning disable CS0618 // the whole-store restore is obsolete, and still a job
        // All three PathInfo paths point at the same backup root.
        var result = await new FullDataStore(FullDataStore.FullId, "full", new PathInfo(root, root, root)).RestoreAsync(p.Provider);
#pragma warning restore CS0618
        // The refusal shows up as a failed result, not an exception.
        Assert.False(new UnpackResult([result]).AllSucceed);
        // The plugins row survives, so nothing was dropped before the check ran.
        Assert.Equal(["p"], p.Rows("_project", "SELECT * FROM plugins"));
        Assert.Equal(before, p.Snapshot());
    }

    [Fact]
    public async Task InsertScripts_DoubleQuotes_EscapeLineBreaks_AndBackslashesOnMySqlAndInPostgreSqlEStrings()
    {
        var table = new DataTable();
        table.Columns.Add("a", typeof(string));
        table.Columns.Add("b", typeof(int));
        // The first row has a quote, a backslash and a CR LF, and the second row is null.
        table.Rows.Add("it's a\\b\r\nc", 1);
        table.Rows.Add(DBNull.Value, 2);
        async Task<string> Script(IMethodWrapper wrapper)
        {
            var writer = new StringWriter();
            await new DirectDelegateSQLBackup(wrapper, "t", writer).ConvertAsync(table.CreateDataReader());
            return writer.ToString();
        }
        // The output is one statement for both rows: the quote and the backslash are doubled, CR
        // and LF become \r and \n escapes, NULL and the int stay unquoted, and identifiers use
        // backticks.
        Assert.Equal("INSERT INTO `t`(`a`,`b`) VALUES ('it''s a\\\\b\\r\\nc',1),(NULL,2);" + Environment.NewLine, await Script(DefaultMethodWrapper.MySql));
        // PostgreSQL uses double-quoted identifiers and an E'' string so the backslash escapes are
        // read as escapes.
        Assert.Equal("INSERT INTO \"t\"(\"a\",\"b\") VALUES (E'it''s a\\\\b\\r\\nc',1),(NULL,2);" + Environment.NewLine, await Script(DefaultMethodWrapper.PostgreSql));
    }

    private static DatabaseTable Table(string name, params string[] references)
    {
        var table = new DatabaseTable { Name = name };
        // Each reference becomes a foreign key pointing at that table.
        table.ForeignKeys.AddRange(references.Select(x => new DatabaseConstraint { Name = "fk_" + x, RefersToTable = x }));
        return table;
    }

    [Fact]
    public void SortTable_ReferencedTablesFirst_SelfReferencesAndCyclesStillListedOnce()
    {
        List<string> Sort(params DatabaseTable[] tables) => DatabaseHelper.SortTable(tables).Select(x => x.Table.Name).ToList();
        // a has no references, c refers to a, and b refers to c, so the order is a, c, b.
        Assert.Equal(["a", "c", "b"], Sort(Table("b", "c"), Table("a"), Table("c", "a")));
        // n refers to itself and is still listed once, before m, which refers to it.
        Assert.Equal(["n", "m"], Sort(Table("m", "n"), Table("n", "n")));
        // In the x/y cycle both tables appear once, and z, which has no references, comes first.
        Assert.Equal(["z", "x", "y"], Sort(Table("x", "y"), Table("y", "x"), Table("z")));
    }

    [Fact]
    public void TableIdentity_EqualOnDatabaseTableAndMode()
    {
        // Default and Full compare equal.
        Assert.Equal(new TableIdentity("db", "t"), new TableIdentity("db", "t", BackupMode.Full));
        // OnlyStruct makes two identities differ.
        Assert.NotEqual(new TableIdentity("db", "t"), new TableIdentity("db", "t", BackupMode.OnlyStruct));
        // The one-argument constructor equals a null database with Default mode.
        Assert.True(new TableIdentity("t") == new TableIdentity(null!, "t", BackupMode.Default));
        // Table names are compared case-sensitively.
        Assert.True(new TableIdentity("db", "T") != new TableIdentity("db", "t"));
        // The set keeps one entry, so the hash codes agree with equality.
        Assert.Single(new HashSet<TableIdentity> { new("db", "t"), new("db", "t", BackupMode.Full) });
    }

    [Fact]
    public void UnpackResult_FailedTablesAndOperators_BreakAllSucceed()
    {
        // An empty result counts as all succeeded.
        Assert.True(new UnpackResult([]).AllSucceed);
        var result = new UnpackResult([new RestoreResultItem
        {
            Operators =
            [
                new RestoreTablesOperator { TableNames = ["a", "b"], FailTableNames = ["b"] },
                new RestoreOneOperator { Succeed = false, OperatorName = "Restore influxdb" },
                new RestoreOneOperator { Succeed = true, OperatorName = "Restore full data" },
            ]
        }]);
        Assert.False(result.AllSucceed);
        // The failed table names come first, followed by the names of failed operators.
        Assert.Equal(["b", "Restore influxdb"], result.NoSucceedTableNames);
    }

    [Fact]
    public void DataEntity_RejectsNamesUnfitForFiles_AndIsDisposedWithItsCollection()
    {
        // A name containing '/' is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => new DataEntity("a/b", "db", "t", null!, null!));
        var entity = new DataEntity("orders", "db", "orders", new MemoryStream(), new MemoryStream());
        // The file names come from the entity name with .struct.sql and .data.sql.
        Assert.Equal(("orders.struct.sql", "orders.data.sql", true), (entity.StructFileName, entity.DataFileName, entity.HasDataStream));
        new DataEntityCollection { entity }.Dispose();
        // Disposing the collection releases both of the entity's streams.
        Assert.False(entity.HasStructStream || entity.HasDataStream);
    }

    [Fact]
    public void BackupLayout_BackupAndRestoreAgreeOnFoldersAndFileNames()
    {
        var info = PathInfo.CreateByRoot("/b");
        Assert.Equal((Path.Combine("/b", ProjectBackupConsts.DataFolderName), Path.Combine("/b", ProjectBackupConsts.StructFolderName)), (info.DataPath, info.StructPath));
        Assert.Equal(("p1_data.t.struct.sql", "p1_data.t.data.sql"), (ProjectBackupConsts.GetStructFileName("p1_data", "t"), ProjectBackupConsts.GetDataFileName("p1_data", "t")));
        // Each set name is the project id followed by one tail.
        Assert.Equal(ProjectSetHelper.GetProjectTails().Select(x => "p1" + x), ProjectSetHelper.GetProjectSets("p1"));
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The struct path is a .struct folder next to the config file, and the call also creates
        // that folder.
        Assert.Equal(Path.Combine(dir, ".struct"), ProjectBackupConsts.ConfigPathToStructPath(Path.Combine(dir, "x.cfg")));
        Assert.True(Directory.Exists(Path.Combine(dir, ".struct")));
        Directory.Delete(dir, true);
    }
}
