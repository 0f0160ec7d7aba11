/*
 * Exercises each backup, restore and clear job end to end against a fresh TestProject on MySQL,
 * PostgreSQL or SQLite, and for the bucket package against a local server that answers the
 * InfluxDB v2 HTTP API. Each test drives p.Helper through PackAsync, UnpackAsync, ClearAsync or
 * PackFilesAsync, then checks the files written or the rows read back. BackupRestoreHelper's
 * Backuped, Restored and Cleaned events are static and shared by every test, so each handler is
 * attached inside try and detached in finally. Names, InfluxFiles and Shard read back the folder
 * layout that a pack leaves behind.
 */
using System.Diagnostics.Tracing;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Example;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TALDAREN.Unit.VariableTimingData;
using Xunit;

namespace TALDAREN.Data.Stressing.Tests;

/// <summary>One test for each job the library does, through the code as the example joins it.</summary>
public class JobTests
{
    /// <summary>
    /// The theory runs once per server engine, and the engine string must come back as the design
    /// file's provider name.
    /// </summary>
    [Theory, InlineData("mysql"), InlineData("postgresql")]
    public async Task Backup_ArchiveHoldsEveryPackage_DataOfTheChosen(string engine)
    {
        using var p = new TestProject(engine);
        string? backuped = null;
        // The handler keeps only the path the event reports, so the test can check it against the
        // path PackAsync returns.
        OnBackuped handler = (_, file, _) => backuped = file;
        // The event is static, so the handler must be removed in finally or it would keep firing
        // in later tests.
        BackupRestoreHelper.Backuped += handler;
        try
        {
            // Only "runtime" is requested, and Zip mode writes an archive under p.Dir and returns
            // its path.
            var archive = await p.Helper.PackAsync(p.Dir, ["runtime"], p.Project, p.Provider, PackMode.Zip);
            Assert.Equal(archive, backuped);
            var dir = Path.Combine(p.Dir, "x");
            ZipFile.ExtractToDirectory(archive, dir);
            var design = JsonSerializer.Deserialize<DataBackupModel>(File.ReadAllText(Path.Combine(dir, "data", "data.design")))!;
            Assert.Equal(("V1", engine), (design.BackupVersion, design.DataSourceProviderName));
            // Although only runtime was requested, the design lists data and project as well, in
            // this order.
            Assert.Equal(["data", "runtime", "project"], design.IncludePackageIds);
            // There is exactly one migration info with exactly one item, which is the initial
            // migration the project seeds.
            Assert.Equal("20240101_Init", Assert.Single(Assert.Single(design.MigrationInfos).Items).MigrationId);
            // The archive root holds an "id" file whose whole text is the project id.
            Assert.Equal(p.Id, File.ReadAllText(Path.Combine(dir, "id")));
            Assert.True(File.Exists(Path.Combine(dir, "data", "runtime.tablemaps")));
            // These are ordinal-sorted, so "__EFMigrationsHistory" sorts before "settings" ('_' is
            // below 's'), and the sets sort as _data, _project, _runtime.
            Assert.Equal([$"{p.Id}_data.__EFMigrationsHistory", $"{p.Id}_data.settings", $"{p.Id}_project.plugins",
                $"{p.Id}_runtime.nodes", $"{p.Id}_runtime.orders", $"{p.Id}_runtime.users"], Names(dir, ".struct"));
            // Only runtime tables get data scripts, while the data and project sets add structure
            // only.
            Assert.Equal([$"{p.Id}_runtime.nodes", $"{p.Id}_runtime.orders", $"{p.Id}_runtime.users"], Names(dir, ".data"));
        }
        finally
        {
            BackupRestoreHelper.Backuped -= handler;
        }
    }

    /// <summary>The table scripts in data/.struct or data/.data, without their extensions.</summary>
    internal static List<string> Names(string root, string folder) =>
        Directory.GetFiles(Path.Combine(root, "data", folder)).Select(x => Path.GetFileName(x)[..^(folder.Length + 4)])
            .Order(StringComparer.Ordinal).ToList();

    [Fact]
    public async Task Backup_IntoFolder()
    {
        using var p = new TestProject("mysql");
        var target = Path.Combine(p.Dir, "out");
        // Copy mode returns the target folder itself rather than an archive path, and AllIds packs
        // every set.
        Assert.Equal(target, await p.Helper.PackAsync(target, p.AllIds, p.Project, p.Provider, PackMode.Copy));
        Assert.Equal(p.Id, File.ReadAllText(Path.Combine(target, "id")));
        Assert.True(File.Exists(Path.Combine(target, "data", "data.design")));
        // The seeded name's single quote appears doubled in the data script, the way a SQL literal
        // needs it.
        Assert.Contains("O''Brien", File.ReadAllText(Path.Combine(target, "data", ".data", $"{p.Id}_runtime.users.data.sql")));
    }

    [Theory, InlineData("mysql"), InlineData("postgresql")]
    public async Task Restore_FromArchive_BringsChangedRowsBack(string engine)
    {
        using var p = new TestProject(engine);
        // Its name begins that of users, whose PostgreSQL sequence is users_id_seq.
        p.Execute("_runtime", $"CREATE TABLE {p.Q("user")} (id INT)");
        // This snapshot, taken before packing, is the state the restore must reproduce exactly.
        var before = p.Snapshot();
        var archive = await p.Helper.PackAsync(p.Dir, p.AllIds, p.Project, p.Provider, PackMode.Zip);
        // Rows are changed in all three runtime tables and in the data set, so each of them has to
        // be undone by the restore.
        p.Execute("_runtime", "DELETE FROM orders; UPDATE users SET name = 'changed'; DELETE FROM nodes WHERE id = 2");
        p.Execute("_data", "UPDATE settings SET v = 'x'");
        UnpackResult? restored = null;
        OnRestored handler = (_, _, result) => restored = result;
        BackupRestoreHelper.Restored += handler;
        try
        {
            var result = await p.Helper.UnpackAsync(archive, false, p.Project, p.Provider, UnPackInput.Zip, RestoreMode.DeleteStruct);
            // The Restored event hands over the very object that UnpackAsync returns.
            Assert.Same(result, restored);
            Assert.True(result.AllSucceed);
            Assert.Equal(before, p.Snapshot());
            // The runtime item's last RestoreTablesOperator holds the row count per table.
            var tables = result.Items.Single(x => x.Id == "runtime").Operators.OfType<RestoreTablesOperator>().Last();
            // Two rows per table is the seeded data, so every table was refilled in full.
            Assert.Equal((2, 2, 2), (tables.TableDataCount["users"], tables.TableDataCount["orders"], tables.TableDataCount["nodes"]));
        }
        finally
        {
            BackupRestoreHelper.Restored -= handler;
        }
    }

    [Theory, InlineData("mysql"), InlineData("postgresql")]
    public async Task Clear_EmptiesTheChosenSetsOnly(string engine)
    {
        using var p = new TestProject(engine);
        IEnumerable<string>? cleaned = null;
        OnCleaned handler = (_, ids) => cleaned = ids;
        BackupRestoreHelper.Cleaned += handler;
        try
        {
            // Only the runtime set is cleared.
            await p.Helper.ClearAsync(["runtime"], p.Project, p.Provider);
            // The Cleaned event receives exactly the ids that were asked for.
            Assert.Equal(["runtime"], cleaned);
            Assert.Empty(p.Rows("_runtime", "SELECT id FROM users UNION ALL SELECT id FROM orders UNION ALL SELECT id FROM nodes"));
            // Rows joins columns with '|', so "a|1" is the seeded settings row, which is left
            // untouched because the data set was not cleared.
            Assert.Equal(["a|1"], p.Rows("_data", "SELECT * FROM settings"));
        }
        finally
        {
            BackupRestoreHelper.Cleaned -= handler;
        }
    }

    [Fact]
    public async Task Unit_PacksUnpacksAndCleans()
    {
        using var p = new TestProject("mysql");
        // The file unit is resolved from the project's services and works on that project.
        var unit = p.Provider.GetRequiredService<DataProjectWrapperFileUnit>();
        var before = p.Snapshot();
        var folder = Path.Combine(p.Dir, "pack");
        await unit.PackFilesAsync(folder);
        p.Execute("_runtime", "UPDATE users SET name = 'changed'");
        // RestoreMode is set on the unit before unpacking, and TryInsert refills rows without
        // rebuilding the tables.
        unit.RestoreMode = RestoreMode.TryInsert;
        await unit.UnpackFilesAsync(folder);
        Assert.Equal(before, p.Snapshot());
        // Cleaning ["data"] empties settings, while the two runtime users rows stay.
        await unit.CleanAsync(p.Project, ["data"]);
        Assert.Empty(p.Rows("_data", "SELECT * FROM settings"));
        Assert.Equal(2, p.Rows("_runtime", "SELECT * FROM users").Count);
    }

    [Fact]
    public async Task InfluxBucket_BackedUpRestoredThroughSwapAndCleared()
    {
        // A fresh port is used so the server can bind without clashing with other tests.
        var port = FreePort();
        await using var server = InfluxDbStandIn.Server.Build(port, "taldaren", "token");
        await server.StartAsync();
        // The influx connection string carries the org and token as query parameters.
        using var p = new TestProject("mysql", influx: $"http://127.0.0.1:{port}?org=taldaren&token=token");
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", "token");
        // The first org's id is needed to create a bucket named after the project id.
        var orgId = JsonDocument.Parse(await http.GetStringAsync("/api/v2/orgs")).RootElement.GetProperty("orgs")[0].GetProperty("id").GetString();
        (await http.PostAsJsonAsync("/api/v2/buckets", new { orgID = orgId, name = p.Id })).EnsureSuccessStatusCode();
        (await http.PostAsync($"/api/v2/write?org=taldaren&bucket={p.Id}", new StringContent("m v=1 1"))).EnsureSuccessStatusCode();

        // A pack that does not request "influx" writes no influx folder.
        var skipped = await p.Helper.PackAsync(Path.Combine(p.Dir, "a"), ["runtime"], p.Project, p.Provider, PackMode.Copy);
        Assert.False(Directory.Exists(Path.Combine(skipped, "data", "influx")));
        var backup = await p.Helper.PackAsync(Path.Combine(p.Dir, "b"), ["influx"], p.Project, p.Provider, PackMode.Copy);
        // Besides the .bolt, .manifest and .sqlite files, the folder holds shard files whose
        // second character is a digit, and these are filtered out here.
        Assert.Equal([".bolt", ".manifest", ".sqlite"], InfluxFiles(backup).Where(x => !char.IsDigit(x[1])));
        // The single shard holds the one point written before the backup.
        Assert.Equal("m v=1 1\n", Shard(backup));

        (await http.PostAsync($"/api/v2/write?org=taldaren&bucket={p.Id}", new StringContent("m v=2 2"))).EnsureSuccessStatusCode();
        // The restore is filtered to the influx package and reads from the folder rather than an
        // archive.
        var result = await p.Helper.UnpackAsync(backup, false, p.Project, p.Provider, UnPackInput.Folder, RestoreMode.DeleteStruct, x => x == "influx");
        Assert.True(result.AllSucceed);
        // Exactly one bucket with the project's name exists afterwards, so the restore replaced
        // the bucket instead of adding a second one.
        Assert.Single(JsonDocument.Parse(await http.GetStringAsync("/api/v2/buckets")).RootElement.GetProperty("buckets").EnumerateArray(),
            x => x.GetProperty("name").GetString() == p.Id);
        // A fresh backup's shard again holds only the first point, which shows the post-backup
        // write is gone.
        Assert.Equal("m v=1 1\n", Shard(await p.Helper.PackAsync(Path.Combine(p.Dir, "c"), ["influx"], p.Project, p.Provider, PackMode.Copy)));

        // One backup result saved twice writes the same metadata both times.
        using (var influx = new InfluxDbBackupRestore(new HttpClient { BaseAddress = http.BaseAddress, DefaultRequestHeaders = { Authorization = http.DefaultRequestHeaders.Authorization } }, "taldaren", null!))
        using (var backupResult = await influx.BackupAsync())
        {
            // Two separate folders receive the same backup result.
            var folders = new[] { "d", "e" }.Select(x => Directory.CreateDirectory(Path.Combine(p.Dir, x)).FullName).ToList();
            foreach (var folder in folders)
            {
                await backupResult.SaveToFolderAsync(folder, p.Id);
            }
            // The .bolt file is checked for content first, so the equality below cannot pass on
            // two empty files.
            Assert.NotEmpty(File.ReadAllText(Path.Combine(folders[0], ".bolt")));
            Assert.Equal(File.ReadAllText(Path.Combine(folders[0], ".bolt")), File.ReadAllText(Path.Combine(folders[1], ".bolt")));
        }

        // Clearing influx deletes the project's bucket.
        await p.Helper.ClearAsync(["influx"], p.Project, p.Provider);
        Assert.DoesNotContain(p.Id, await http.GetStringAsync("/api/v2/buckets"));
        var timing = p.Provider.GetRequiredService<VariableTimingDataServiceBox>();
        // The timing service stays running for this project after the clear.
        Assert.Equal((true, p.Id), (timing.IsRunning, timing.ProjectId));

        await server.StopAsync();
        // With the server stopped, the clear surfaces an HttpRequestException.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => p.Helper.ClearAsync(["influx"], p.Project, p.Provider));
        // Even after the failed clear, the timing service is still running.
        Assert.True(timing.IsRunning);
    }

    /// <summary>
    /// This lists every file name in the backup's influx folder in sorted order.
    /// </summary>
    private static IEnumerable<string> InfluxFiles(string backup) =>
        Directory.GetFiles(Path.Combine(backup, "data", InfluxDataPackage.InfluxFolder)).Select(Path.GetFileName).Order()!;

    /// <summary>
    /// The shard is the one file whose second character is a digit.
    /// </summary>
    private static string Shard(string backup) =>
        File.ReadAllText(Path.Combine(backup, "data", InfluxDataPackage.InfluxFolder, InfluxFiles(backup).Single(x => char.IsDigit(x[1]))));

    internal static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free loopback port.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        // The listener is stopped so the test server can bind the same port.
        listener.Stop();
        return port;
    }

    [Theory, InlineData("mysql"), InlineData("postgresql")]
    public async Task MigrationHistory_ReadAtBackup_WrittenBackAtRestore(string engine)
    {
        using var p = new TestProject(engine);
        // Q quotes the migration table name in the engine's identifier style.
        var history = p.Q(ExampleHost.EFMigrationTableName);
        // A second migration row is added, so the restore has to write back more than the seeded
        // one.
        p.Execute("_data", $"INSERT INTO {history} VALUES ('20240202_Second', '8.0.1')");
        var archive = await p.Helper.PackAsync(p.Dir, ["runtime"], p.Project, p.Provider, PackMode.Zip);
        // The history is emptied after packing, so only the restore can refill it.
        p.Execute("_data", $"DELETE FROM {history}");
        // Only runtime is restored, yet the expected rows land in the data set's history.
        await p.Helper.UnpackAsync(archive, false, p.Project, p.Provider, UnPackInput.Zip, RestoreMode.DeleteStruct, x => x == "runtime");
        // Both rows, in "id|version" form, are written back in migration id order.
        Assert.Equal(["20240101_Init|8.0.0", "20240202_Second|8.0.1"], p.Rows("_data", $"SELECT * FROM {history} ORDER BY 1"));
    }

    [Fact]
    public async Task WholeStoreBackup_CopiesSqliteFiles()
    {
        using var p = new TestProject("sqlite");
        // Each set gets a .db file whose content is its own name, so every copied file can be
        // identified.
        foreach (var set in ProjectSetHelper.GetProjectSets(p.Id))
        {
            File.WriteAllText(Path.Combine(p.Dir, set + ".db"), set);
        }
        var target = Directory.CreateDirectory(Path.Combine(p.Dir, "out")).FullName;
        // An empty package list asks for the whole-store backup.
        await p.Helper.PackFilesAsync(target, new List<DataPackage>());
        // The copy is named after the set without the .db extension.
        Assert.Equal(p.Id + "_runtime", File.ReadAllText(Path.Combine(target, p.Id + "_runtime")));
        Assert.Equal("sqlite", JsonSerializer.Deserialize<DataBackupModel>(File.ReadAllText(Path.Combine(target, "data.design")))!.DataSourceProviderName);
    }

    [Fact]
    public async Task WholeStoreBackup_WritesTableScriptsOnAServerEngine()
    {
        using var p = new TestProject("mysql");
        // On a server engine the whole-store backup writes table scripts rather than copying
        // files.
        await p.Helper.PackFilesAsync(p.Dir, new List<DataPackage>());
        Assert.Contains($"{p.Id}_runtime.users", Names(p.Dir, ".struct"));
        Assert.Contains("O''Brien", File.ReadAllText(Path.Combine(p.Dir, "data", ".data", $"{p.Id}_runtime.users.data.sql")));
    }

    [Fact]
    public async Task WholeStoreRestore_RecreatesEachDatabaseFromItsScripts()
    {
        using var p = new TestProject("mysql");
        var root = Path.Combine(p.Dir, "bk");
        // A backup is built by hand: data/<set>/.struct.sql and .data.sql for the runtime set.
        var runtime = Directory.CreateDirectory(Path.Combine(root, "data", "runtime")).FullName;
        File.WriteAllText(Path.Combine(runtime, ".struct.sql"), "CREATE TABLE items (id INT PRIMARY KEY, name VARCHAR(20));");
        File.WriteAllText(Path.Combine(runtime, ".data.sql"), "-- items\nINSERT INTO items VALUES (1, 'a'), (2, 'b');\n");
        // A minimal V1 design is enough for the restore to accept the folder.
        File.WriteAllText(Path.Combine(root, "data.design"), "{\"BackupVersion\":\"V1\"}");
        // This is a local function so the same restore can run again after the script is broken.
        Task<UnpackResult> Restore() => p.Helper.UnpackAsync(root, false, p.Project, p.Provider, UnPackInput.Folder, RestoreMode.DeleteStruct);
        Assert.True((await Restore()).AllSucceed);
        Assert.Equal(["1|a", "2|b"], p.Rows("_runtime", "SELECT * FROM items ORDER BY id"));
        // The users table is gone, which shows the runtime database was recreated from the scripts
        // alone.
        Assert.Empty(p.Rows("_runtime", "SHOW TABLES LIKE 'users'"));

        // The trailing comma makes the structure script invalid, and the restore reports failure
        // through AllSucceed rather than by throwing.
        File.WriteAllText(Path.Combine(runtime, ".struct.sql"), "CREATE TABLE items (id INT PRIMARY KEY,);");
        Assert.False((await Restore()).AllSucceed);
    }

    [Fact]
    public void FilingAndAggregateIds_ReadFromASqliteProject()
    {
        var file = Path.GetTempFileName();
        // With Pooling=false the file is released on dispose, so File.Delete at the end can
        // succeed.
        using (var connection = new SqliteConnection($"Data Source={file};Pooling=false"))
        {
            connection.Execute("CREATE TABLE filing_tables (id TEXT); CREATE TABLE aggregate_tables (id TEXT); " +
                "INSERT INTO filing_tables VALUES ('f1'); INSERT INTO aggregate_tables VALUES ('a1');");
        }
        // Filing ids come first, then aggregate ids, in one list.
        Assert.Equal(["f1", "a1"], BackupRestoreHelper.GetFillingAggrage(file));
        File.Delete(file);
    }

    private sealed class StressListener : EventListener
    {
        public List<string> Names { get; } = new();

        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            // Events are enabled only for the "TALDAREN-Stress" source, at Verbose so every event
            // is delivered.
            if (eventSource.Name == "TALDAREN-Stress")
            {
                EnableEvents(eventSource, EventLevel.Verbose);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            // The lock is there because events can be written from threads other than the test's.
            lock (Names)
            {
                Names.Add(eventData.EventName!);
            }
        }
    }

    [Fact]
    public async Task BackupEvents_SeenByAListener()
    {
        using var p = new TestProject("sqlite");
        foreach (var set in ProjectSetHelper.GetProjectSets(p.Id))
        {
            File.WriteAllText(Path.Combine(p.Dir, set + ".db"), set);
        }
        using var listener = new StressListener();
        await p.Helper.PackFilesAsync(Directory.CreateDirectory(Path.Combine(p.Dir, "out")).FullName, new List<DataPackage>());
        // One coping/copyed pair is expected per project set, three in all, between the begin and
        // end events and in this exact order.
        Assert.Equal(["BeginBackup", "BackupProjectInfo", "SqliteCoping", "SqliteCopyed", "SqliteCoping", "SqliteCopyed",
            "SqliteCoping", "SqliteCopyed", "EndBackup"], listener.Names);
    }

    [Fact]
    public void StoreTree_Trimmed_Searched_Cleaned()
    {
        var leaf = new DataStore("log", "Log");
        var group = new DataStoreGroup("runtime", "Runtime", DataTypes.Runtime).AddStore(leaf).AddStore(new DataStore("curve", "Curve"));
        var manager = new DataStoreManager { group };
        // Trim returns a copy of the group, so changes made through it do not reach the original
        // tree.
        var copy = manager[0].Trim();
        copy.Children![0].AddStore(new DataStore("log", "Nested"));
        // The original leaf gains no children from the store added to the copy's child.
        Assert.Null(leaf.Children);
        // FindStores goes depth-first and returns every node whose id is in the set, including the
        // nested duplicate "log".
        Assert.Equal(["runtime", "log", "log"], copy.FindStores(new HashSet<string> { "runtime", "log" }).Select(x => x.Id));
        // CleanNexts drops the copy's children, while the original group keeps its two stores.
        copy.CleanNexts();
        Assert.Null(copy.Children);
        Assert.Equal(2, group.Children!.Count);
    }
}
