/*
 * Builds a graph of tables from their foreign keys. CreateRange wraps each DatabaseTable in a
 * TableRef, then Create links each one to the TableRefs of the tables its foreign keys name. Only
 * tables inside the given list are linked; keys pointing elsewhere are dropped.
 */
using DatabaseSchemaReader.DataSchema;
using System.Collections.Generic;
using System.Linq;

namespace TALDAREN.Data.Stressing
{
    public class TableRef
    {
        public TableRef(DatabaseTable table)
        {
            Table = table;
            TableRefs = new List<TableRef>();
        }

        public DatabaseTable Table
        {
            get;
        }
             
        public List<TableRef> TableRefs { get; }

        public bool RefsNoRefs()
        {
            // True when every referenced table references nothing itself. Also true when this
            // table references none.
            return TableRefs.All(x => x.TableRefs.Count == 0);
        }
                
        public static List<TableRef> CreateRange(IList<DatabaseTable> tables)
        {            
            var list = tables.Select(x => new TableRef(x)).ToList();
            foreach (var table in list)
            {
                Create(table, list);
            }
            return list;
        }

        public static void Create(TableRef refs,List<TableRef> tableRefs)
        {
            var foreignKeys = refs.Table.ForeignKeys;
            foreach (var item in foreignKeys)
            {
                // Matching is by table name, and the first match wins. A table that two foreign
                // keys point to is added twice, and a self-referencing key adds the table itself.
                var tableRef = tableRefs.FirstOrDefault(x => x.Table.Name == item.RefersToTable);
                if (tableRef != null)
                {
                    refs.TableRefs.Add(tableRef);
                }
            }            
        }

        public override string ToString()
        {
            return $"{Table.Name}[{string.Join(",", Table.ForeignKeys.Select(x => $"{x.Name}({string.Join(",", x.Columns.Select(y => $"{x.RefersToTable}.{y}"))})"))}]";
        }
    }
}
