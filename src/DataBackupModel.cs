/*
 * Describes a backup and is serialized to JSON as its design file: the engine code, the included
 * package ids, per-provider EF migration records, and a format version that a restore must match
 * exactly.
 */
using System.Collections.Generic;

namespace TALDAREN.Data.Stressing;
internal class DataBackupModel
{
    public const string CurrentBackupVersion = "V1";
    public string DataSourceProviderName { get; set; }
    public List<string> IncludePackageIds { get; set; }
    public List<MigrationInfo> MigrationInfos { get; set; }
    public string BackupVersion { get; set; }
}
internal class MigrationInfo
{
    public string ProviderName { get; set; }
    public string TableName { get; set; }
    public IList<EFMigrationItem> Items { get; set; }

    public bool HasException { get; set; }
}
