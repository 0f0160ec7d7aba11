/*
 * Same shape as TableMapsEntity, but each key holds mutable TableIdentityDesc entries.
 */
using System.Collections.Generic;
namespace TALDAREN.Data.Stressing
{
    public class TableMapsEntityDesc
    {
        public string LogId { get; set; }
        public Dictionary<string, List<TableIdentityDesc>> TableIdentities { get; set; }
    }
}
