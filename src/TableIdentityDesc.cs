/*
 * Mutable counterpart of TableIdentity, with settable database name, table name and backup mode.
 */
namespace TALDAREN.Data.Stressing
{
    public class TableIdentityDesc
    {
        public string DatabaseName { get; set; }

        public string TableName { get; set; } 
               
        public BackupMode BackupMode { get; set; }
    }
}
