/*
 * Holds the backup root and its data and struct subfolder paths. CreateByRoot only composes these
 * strings with Path.Combine and creates no folders.
 */
namespace TALDAREN.Data.Stressing;

public readonly struct PathInfo
{
    public PathInfo(string rootPath, string dataPath, string structPath)
    {
        RootPath = rootPath;
        DataPath = dataPath;
        StructPath = structPath;
    }

    public string RootPath { get; }
    public string DataPath { get; }
    public string StructPath { get; }

    public static PathInfo CreateByRoot(string root)
    {
        // For example, root "/backup" gives "/backup/.data" and "/backup/.struct" on a Unix-style
        // path.
        string dataPath = Path.Combine(root, ProjectBackupConsts.DataFolderName);
        string structPath = Path.Combine(root, ProjectBackupConsts.StructFolderName);
        return new PathInfo(root, dataPath, structPath);
    }
}
