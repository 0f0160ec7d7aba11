/*
 * Pairs a LogId with lists of TableIdentity values grouped under string keys.
 */
using System.Collections.Generic;
namespace TALDAREN.Data.Stressing
{
    public class TableMapsEntity
    {
        public string LogId { get; set; }
        public Dictionary<string, List<TableIdentity>> TableIdentities { get; set; }
    }
}
