/*
 * Packs a project's data into a backup folder or .cmsbak zip, and restores such a backup into a
 * project, by turning each injected IBackupPackageFactory into a DataPackage and letting it do the
 * work. PackAsync has the packages back up into a temp folder (full data for the selected ids,
 * structure only for the rest), writes a JSON design file listing package ids and EF migration
 * records, then zips or copies the folder out. UnpackAsync reverses this: it extracts, reads the
 * design file, rejects a mismatched backup version, restores each listed package that passes the
 * filter, then replays migration records per EF provider. Static events announce a finished clean,
 * backup or restore, and temp folders are removed in finally blocks.
 */
using TALDAREN.DataPersistence;
using TALDAREN.DataPersistence.Data;
using TALDAREN.Project.Abstractions;
using DatabaseSchemaReader;
using DatabaseSchemaReader.DataSchema;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TALDAREN.Data.Stressing;

public class BackupRestoreHelper
{
    private readonly IProjectAccessor _projectAccessor;
    private readonly IDataRuntimeConfig _dataRuntimeConfig;
    /// <summary>
    /// All registered package factories; a factory's Id is what links it to the ids stored in a
    /// backup's design file and to the ids callers select.
    /// </summary>
    private readonly IEnumerable<IBackupPackageFactory> dataPackageFactories;
    private readonly IProjectFile _projectFile;
    private readonly ILogger<BackupRestoreHelper> logger;
    /// <summary>
    /// Static, so a handler attached once hears the operations of every instance; each event is
    /// raised only after its operation completed without throwing.
    /// </summary>
    public static event OnCleaned Cleaned;
    public static event OnBackuped Backuped;
    public static event OnRestored Restored;
    public BackupRestoreHelper(IProjectAccessor projectAccessor, IDataRuntimeConfig dataRuntimeConfig, IEnumerable<IBackupPackageFactory> dataPackageFactories, IProjectFile projectFile, ILogger<BackupRestoreHelper> logger)
    {
        _projectAccessor = projectAccessor;
        _dataRuntimeConfig = dataRuntimeConfig;
        this.dataPackageFactories = dataPackageFactories;
        _projectFile = projectFile;
        this.logger = logger;
    }

    /// <summary>
    /// Restores a backup into project and returns one RestoreResultItem per restored package. With
    /// UnPackInput.Zip, sourceFilePath must be an existing .cmsbak file, which is extracted to a
    /// temp folder; otherwise it is taken as an already extracted folder. filter, when given, keeps
    /// only the package ids it accepts, and restoreMode is passed to each package.
    /// </summary>
    public async Task<UnpackResult> UnpackAsync(string sourceFilePath, bool overwriteInfo, TALDAREN.Project.Project project, IServiceProvider serviceProvider, UnPackInput input, RestoreMode restoreMode, Predicate<string> filter = null)
    {
        // tempPath starts at the source and may move to the extract folder and then into its
        // backup subfolder, while extractPath keeps the extract root so that only a folder this
        // method created gets deleted.
        var tempPath = sourceFilePath;
        string? extractPath = null;
        List<RestoreResultItem> items = new List<RestoreResultItem>();
        try
        {
            if (input == UnPackInput.Zip)
            {
                if (!File.Exists(sourceFilePath)) throw new FileNotFoundException(sourceFilePath);
                // The extension check is exact and case-sensitive, so a file ending in .CMSBAK is
                // rejected.
                if (Path.GetExtension(sourceFilePath) != ".cmsbak") throw new ArgumentException(Path.GetExtension(sourceFilePath) + " is invalid");
                // Each restore extracts into a fresh temp folder under the system temp path, which is
                // deleted when the restore returns or throws.
                tempPath = extractPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempPath);
                ZipFile.ExtractToDirectory(sourceFilePath, tempPath);
            }
            // The design file is looked for at the root first, then in the backup subfolder, where
            // PackAsync writes it next to the data and struct folders.
            var datadesignFile = Path.Combine(tempPath, ProjectBackupConsts.BackupDesignFileName);
            if (!File.Exists(datadesignFile))
            {
                tempPath = Path.Combine(tempPath, ProjectBackupConsts.BackupFolderName);
                datadesignFile = Path.Combine(tempPath, ProjectBackupConsts.BackupDesignFileName);
            }
        
            var directoryDict = Directory.GetDirectories(tempPath, "*", SearchOption.TopDirectoryOnly).ToDictionary(Path.GetFileName);

            var datadesign = File.ReadAllText(datadesignFile);
            var datadesignModel = JsonSerializer.Deserialize<DataBackupModel>(datadesign);
            // Only a backup whose BackupVersion equals CurrentBackupVersion is accepted; a design
            // file written without a version deserializes to null and fails here too.
            if (datadesignModel.BackupVersion != DataBackupModel.CurrentBackupVersion) throw new Exception("当前备份数据只能在2.12或更早之前的版本进行还原，请使用新的备份数据");
            // The project file and the id file are looked for in the folder above the one holding
            // the design file; the first .cmsproj found there, or null, is handed on to read the
            // original project id.
            var projectFilePath = Directory.GetFiles(Path.GetDirectoryName(tempPath), "*.cmsproj", SearchOption.TopDirectoryOnly).FirstOrDefault();
            var originProjectId = GetOriginProjectId(projectFilePath, Path.GetDirectoryName(tempPath));
            // A design file without package ids falls back to the single full-data restore, and no
            // migration records are replayed in that case.
            if (datadesignModel.IncludePackageIds == null)
            {
                items.Add(await this.UnpackFilesAsync(tempPath, serviceProvider));
            }
            else
            {
                // Only factories whose Id appears in the design file take part, one per Id, in
                // registration order; ids in the backup with no registered factory are ignored.
                List<IBackupPackageFactory> packageFactories = dataPackageFactories.Where(x => datadesignModel.IncludePackageIds.Contains(x.Id)).DistinctBy(x => x.Id).ToList();
                if (filter != null)
                {
                    packageFactories = packageFactories.Where(x => filter.Invoke(x.Id)).ToList();
                }
                foreach (var item in packageFactories)
                {
                    // Each package reads from the extracted folder through PathInfo.CreateByRoot
                    // and is given the backup's original project id and the target project before
                    // it restores.
                    var package = item.CreateDataPackage(new ProjectIdentity(project.Info.Id, project.FilePath), PathInfo.CreateByRoot(tempPath));
                    package.OriginProjectId = originProjectId;
                    package.Project = project;
                    var result = await package.RestoreAsync(serviceProvider, restoreMode);
                    items.Add(result);
                }
                // Migration records are matched by ProviderName to the EF providers registered
                // now; a provider with no record in the backup is left untouched.
                if (datadesignModel.MigrationInfos != null && datadesignModel.MigrationInfos.Count > 0)
                {
                    foreach (var item in serviceProvider.GetServices<IEFDataProvider>())
                    {
                        var migrationItem = datadesignModel.MigrationInfos.FirstOrDefault(x => x.ProviderName == item.ProviderName);
                        // Records whose backup could not read them carry no items and are skipped.
                        if (migrationItem != null && !migrationItem.HasException)
                        {
                            item.Restore(project.Info, migrationItem.Items);
                        }
                    }
                }
            }
        }
        finally
        {
            // Only the extract folder created for a zip is deleted; a folder passed in with
            // another input mode is left in place.
            if (extractPath != null)
            {
                Directory.Delete(extractPath, true);
            }
        }
        var unpackResult = new UnpackResult(items);
        // Raised after the temp folder is gone, and only when the restore did not throw.
        Restored?.Invoke(project, sourceFilePath, unpackResult);

        return unpackResult;
    }
    /// <summary>
    /// Clears the data of each package whose factory Id is in ids; each package is created with a
    /// default PathInfo. No DistinctBy is applied here, so two factories sharing an Id both clear.
    /// </summary>
    public async Task ClearAsync(IEnumerable<string> ids,TALDAREN.Project.Project project, IServiceProvider provider)
    {
        var config= provider.GetRequiredService<IDataRuntimeConfig>();
        foreach (var item in dataPackageFactories.Where(x=> ids.Contains(x.Id)))
        {
            await item.CreateDataPackage(new ProjectIdentity(project.Info.Id, project.FilePath), default).ClearAsync(provider);
        }

        Cleaned?.Invoke(project, ids);
    }
    /// <summary>
    /// Opens the SQLite file at dbPath with pooling off, so no pooled connection keeps the file
    /// open after return, and lists the ids of both tables, filing rows first; UNION ALL keeps
    /// duplicates.
    /// </summary>
    public static List<string> GetFillingAggrage(string dbPath)
    {


        var sb = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder();
        sb.DataSource = dbPath;
        sb.Pooling = false;
        using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(sb.ConnectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id from filing_tables UNION ALL SELECT id from aggregate_tables";
            List<string> list = new List<string>();
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // GetString needs a non-null id, so a NULL id in either table throws here.
                    list.Add(reader.GetString(0));
                }
            }
            return list;
        }
    }
    
    /// <summary>
    /// Reads the original project id from the Id row of project_infos in the backed-up project
    /// file. If that throws for any reason it falls back to the text of the id file in dir, and
    /// returns null when both fail; a file that opens but has no Id row returns null without trying
    /// the fallback.
    /// </summary>
    private static string? GetOriginProjectId(string path,string dir)
    {
        try
        {
            var sb = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder();
            sb.DataSource = path;
            sb.Pooling = false;
            using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(sb.ConnectionString))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT value FROM \"project_infos\" WHERE key='Id'";
                
                return cmd.ExecuteScalar()?.ToString();
            }
        }
        catch (Exception)
        {
            try
            {
                // The id file written by PackAsync holds the project id as plain text.
                return File.ReadAllText(Path.Combine(dir, "id"));
            }
            catch (Exception)
            {

            }
            return null;
        }
    }

    /// <summary>
    /// Backs up the project into a new temp folder, then either zips it into outputPath as the
    /// project name plus a local yyyyMMddHHmmss timestamp with the .cmsbak extension, or copies its
    /// contents into outputPath; returns the zip file path or outputPath. ids picks the packages
    /// backed up with data, and hasProjectFile also puts a copy of the project file at the root.
    /// </summary>
    public async Task<string> PackAsync(string outputPath,IEnumerable<string> ids,TALDAREN.Project.Project project,IServiceProvider provider, PackMode packMode = PackMode.Zip,bool hasProjectFile = false)
    {
        if (!Directory.Exists(outputPath))
        {
            Directory.CreateDirectory(outputPath);
        }
        var tempPath = Path.Combine(Path.GetTempPath() + Guid.NewGuid().ToString("N"));
        // zipPath keeps the temp root, which is what gets zipped or copied and finally deleted,
        // while tempPath moves down into the backup subfolder.
        var zipPath = tempPath;
        Directory.CreateDirectory(tempPath);
        try
        {
            if (hasProjectFile)
            {
                File.Copy(project.FilePath, Path.Combine(tempPath, Path.GetFileName(project.FilePath)),true);
            }
            // The root holds the optional project file and the id file; the BackupFolderName
            // subfolder holds the design file plus the data and struct folders handed to every
            // package through PathInfo.
            tempPath = Path.Combine(tempPath, ProjectBackupConsts.BackupFolderName);
            var dataFolder = Path.Combine(tempPath, ProjectBackupConsts.DataFolderName);
            var structFolder = Path.Combine(tempPath, ProjectBackupConsts.StructFolderName);
            if (!Directory.Exists(dataFolder))
            {
                Directory.CreateDirectory(dataFolder);
            }

            if (!Directory.Exists(structFolder))
            {
                Directory.CreateDirectory(structFolder);
            }
            Directory.CreateDirectory(tempPath);
            List<string> includeIds = new List<string>();
            foreach (var item in dataPackageFactories)
            {
                // Selected factories get a full backup, unselected ones a structure-only backup,
                // except the factory type tested below, which is left out of both the backup and
                // IncludePackageIds.
                var include = ids.Contains(item.Id);
                var backupMode = BackupMode.Default;
                if(!include)
                {
                    if (item is InfluxPackageFactory)
                    {
                        continue;
                    }
                    backupMode = BackupMode.OnlyStruct;
                }
                var package = item.CreateDataPackage(new ProjectIdentity(project.Info.Id, project.FilePath), new PathInfo(tempPath, dataFolder, structFolder));
                await package.BackupAsync(provider, backupMode);
                // includeIds lists every package that wrote something, so UnpackAsync later
                // restores the structure-only packages as well.
                includeIds.Add(item.Id);
            }
            var config = provider.GetRequiredService<IDataRuntimeConfig>();
            var datadesignPath = Path.Combine(tempPath, ProjectBackupConsts.BackupDesignFileName);
            // The id file sits at the temp root beside the backup folder, where GetOriginProjectId
            // reads it as a fallback.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(tempPath), "id"), project.Info.Id);
            List<MigrationInfo> migrationInfos = new List<MigrationInfo>();
            foreach (var item in provider.GetServices<IEFDataProvider>())
            {
                MigrationInfo migrationInfo = new MigrationInfo() { ProviderName = item.ProviderName,TableName=item.EFMigrationTableName };
                // A provider whose migration items cannot be read is logged and recorded with
                // HasException and no items, so the backup still completes and UnpackAsync skips
                // that provider.
                try
                {
                    migrationInfo.Items = item.GetMigrationItems(project.Info);
                }
                catch (System.Exception ex)
                {
                    logger.LogError(ex, "Fail to get provider {provider} table {table} migrations items", item.ProviderName, item.EFMigrationTableName);
                    migrationInfo.HasException = true;

                }
                migrationInfos.Add(migrationInfo);
            }
            // The engine code comes from the request's service provider rather than the injected
            // config.
            var datadesign = JsonSerializer.Serialize(new DataBackupModel { DataSourceProviderName = config.EngineCode, IncludePackageIds = includeIds, MigrationInfos = migrationInfos,BackupVersion=DataBackupModel.CurrentBackupVersion });
            File.WriteAllText(datadesignPath, datadesign);
            if (packMode == PackMode.Zip)
            {
                var file = Path.Combine(outputPath, $"{project.Name}_{DateTime.Now:yyyyMMddHHmmss}.cmsbak");
                // includeBaseDirectory false puts the temp root's contents at the zip root, which
                // is the layout UnpackAsync expects after extraction.
                ZipFile.CreateFromDirectory(zipPath, file, CompressionLevel.Fastest, false);
                Backuped?.Invoke(project, file, ids);
                return file;
            }
            else if (packMode == PackMode.Copy)
            {
                // Copy mode merges the temp root's entries into outputPath, overwriting same-named
                // files and leaving other existing content there.
                foreach (var item in Directory.EnumerateFileSystemEntries(zipPath))
                {
                    if (Directory.Exists(item))
                    {
                        CopyDirectory(item, Path.Combine(outputPath, Path.GetFileName(item)));
                    }
                    else if (File.Exists(item))
                    {
                        File.Copy(item, Path.Combine(outputPath, Path.GetFileName(item)), true);
                    }
                }
                Backuped?.Invoke(project, outputPath, ids);
                return outputPath;
            }
            else
            {
                // Any other PackMode throws only after the packages have backed up; the temp
                // folder is still deleted.
                throw new NotSupportedException(packMode.ToString());
            }
        }
        finally
        {
            // The temp folder is deleted in both modes, and when the backup throws.
            Directory.Delete(zipPath, true);
        }

    }
    /// <summary>
    /// Recursively copies files and subfolders, overwriting same-named files and keeping extra
    /// files already in the target; throws DirectoryNotFoundException when the source is missing.
    /// </summary>
    public static void CopyDirectory(string sourceDirectory, string targetDirectory)
    {
        if (!Directory.Exists(sourceDirectory))
            throw new DirectoryNotFoundException("Source directory does not exist or could not be found: "
                                                 + sourceDirectory);

        if (!Directory.Exists(targetDirectory))
            Directory.CreateDirectory(targetDirectory);

        foreach (var filePath in Directory.GetFiles(sourceDirectory))
        {
            var targetFilePath = Path.Combine(targetDirectory, Path.GetFileName(filePath));
            File.Copy(filePath, targetFilePath, true);
        }

        foreach (var directoryPath in Directory.GetDirectories(sourceDirectory))
        {
            var targetDirectoryPath = Path.Combine(targetDirectory, Path.GetFileName(directoryPath));
            CopyDirectory(directoryPath, targetDirectoryPath);
        }
    }

    [Obsolete]
    public Task PackFilesAsync(string targetPath)
    {
        // Backs up everything as one store whose root, data and struct paths are all targetPath.
        return this.PackFilesAsync(targetPath,new List<DataPackage>(1) { new FullDataStore("full", "full", new PathInfo(targetPath, targetPath, targetPath)) });
    }
    /// <summary>
    /// Writes a full backup of the current project's database sets into targetPath without going
    /// through data packages: for SQLite engines each set's file is copied straight into
    /// targetPath, otherwise every table of each set is dumped into data and struct folders under
    /// the backup subfolder. Each step is traced through StressEventSource under one generated id,
    /// and any exception is traced and rethrown.
    /// </summary>
    public async Task PackFilesAsync(string targetPath, List<DataPackage> stores)
    {
        var id = Guid.NewGuid().ToString("N");
        StressEventSource.Instance.BeginBackup(id, targetPath);
        try
        {
            var projectResult = await this._projectAccessor.GetProjectAsync(false);
            StressEventSource.Instance.BackupProjectInfo(id, targetPath, projectResult.Name, projectResult.Info.Version, projectResult.Info.Id);
            var fileSets = ProjectSetHelper.GetProjectSets(projectResult.Info.Id);
            var dataDir = Path.Combine(targetPath, ProjectBackupConsts.BackupFolderName);
            if (_dataRuntimeConfig.EngineCode.IsSqlite())
            {

                foreach (var item in fileSets)
                {
                    var from = _dataRuntimeConfig.GetCurrentProvider().GetFilePath(item);
                    var to = Path.Combine(targetPath, item);
                    StressEventSource.Instance.SqliteCoping(id, targetPath, from, to);
                    try
                    {
                        File.Copy(from, to, true);
                        StressEventSource.Instance.SqliteCopyed(id, targetPath, from, to);
                    }
                    catch (Exception ex)
                    {
                        StressEventSource.Instance.SqliteCopyError(id, targetPath, from, to, ex.ToString());

                        // A failed file copy stops the whole backup, unlike a failed connection
                        // below, which only skips its set.
                        throw;
                    }
                }


            }
            else
            {
                Directory.CreateDirectory(dataDir);
                StressEventSource.Instance.CreatedTempDirectory(id, targetPath, dataDir);
                var dataFolder = Path.Combine(dataDir, ProjectBackupConsts.DataFolderName);
                var structFolder = Path.Combine(dataDir, ProjectBackupConsts.StructFolderName);
                Directory.CreateDirectory(dataFolder);
                Directory.CreateDirectory(structFolder);



                foreach (var item in fileSets)
                {
                    using (var conn = _dataRuntimeConfig.GetDbConnection(item))
                    {
                        try
                        {
                            conn.Open();

                        }
                        catch (Exception ex)
                        {
                            // A set whose connection cannot open is traced and skipped, and the
                            // backup goes on without that set's tables.
                            StressEventSource.Instance.OpenConnectionFail(id, targetPath, item, ex.ToString());
                            continue;
                        }

                        // The reader's Owner is the set name, and every table it finds is handed
                        // to DataStoreHelper.BackupAsync over the same open connection.
                        var reader = new DatabaseReader(conn) { Owner = item };
                        var tables = reader.AllTables();

                        StressEventSource.Instance.FoundTables(id, targetPath, item, string.Join(", ", tables.Select(x => x.Name)));
                        await DataStoreHelper.BackupAsync(id,new PathInfo(dataDir, dataFolder, structFolder), tables, conn, _dataRuntimeConfig, null, logger);
                    }
                }
            }

            // IncludePackageIds is null when stores is null, and neither BackupVersion nor
            // migration records are written here.
            var model = new DataBackupModel { DataSourceProviderName = _dataRuntimeConfig.EngineCode, IncludePackageIds = stores?.Select(x => x.Id).ToList() };
            File.WriteAllText(Path.Combine(targetPath, ProjectBackupConsts.BackupDesignFileName), JsonSerializer.Serialize(model));
            StressEventSource.Instance.EndBackup(id, targetPath, _dataRuntimeConfig.EngineCode);
        }
        catch (Exception ex)
        {
            StressEventSource.Instance.BackupError(id, targetPath, ex.ToString());
            throw;
        }

        
    }
    [Obsolete]
    public Task<RestoreResultItem> UnpackFilesAsync(string sourcePath, IServiceProvider serviceProvider)
    {
        // Restores a folder as one full store rooted at sourcePath; UnpackAsync uses this for
        // design files that list no package ids.
        return new FullDataStore(FullDataStore.FullId, "full", new PathInfo(sourcePath, sourcePath, sourcePath)).RestoreAsync(serviceProvider);
    }
}
