/*
 * Gathers backup folder and file naming rules. Per-table names combine a database and table name.
 * The two ConfigPath helpers turn a file path into a sibling struct or data folder and create that
 * folder on disk if it does not exist.
 */
namespace TALDAREN.Data.Stressing;

internal static class ProjectBackupConsts
{
    public const string BackupFolderName = "data";
    public const string PartialBackupFolderName = "partial_data";
    public const string BackupDesignFileName = "data.design";
    public const string BackupTableStructFileExtensions = ".struct.sql";
    public const string BackupTableDataFileExtensions = ".data.sql";
    public const string BackupTableMapsEntityFileName = "tablemaps";

    /// <summary>
    /// The subfolder names that PathInfo.CreateByRoot uses.
    /// </summary>
    public const string StructFolderName = ".struct";
    public const string DataFolderName = ".data";


    /// <summary>
    /// For example, "p1_data" and "users" give "p1_data_users".
    /// </summary>
    public static string GetDataName(string database, string tableName) => $"{database}_{tableName}";

    /// <summary>
    /// For example, "p1_data" and "users" give "p1_data.users.struct.sql". The data-file variant
    /// ends in ".data.sql".
    /// </summary>
    public static string GetStructFileName(string database, string tableName) =>
        $"{database}.{tableName}{BackupTableStructFileExtensions}";

    public static string GetDataFileName(string database, string tableName) =>
        $"{database}.{tableName}{BackupTableDataFileExtensions}";

    /// <summary>
    /// Takes a file path, not a folder: the subfolder is placed beside the file. Unlike PathInfo,
    /// this creates the folder as a side effect.
    /// </summary>
    public static string ConfigPathToStructPath(string path)
    {
        var folder = Path.Combine(Path.GetDirectoryName(path), StructFolderName);
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        return folder;
    }

    public static string ConfigPathToDataPath(string path)
    {
        var folder = Path.Combine(Path.GetDirectoryName(path), DataFolderName);
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        return folder;
    }
}
