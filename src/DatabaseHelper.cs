using DatabaseSchemaReader.DataSchema;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TALDAREN.Data.Stressing;

public static class DatabaseHelper
{
    /// <summary>
    /// Orders tables so each comes after the tables it references; a reference to itself is
    /// ignored, and when the rest wait on each other in a cycle, the first of them comes next.
    /// </summary>
    public static IList<TableRef> SortTable(IList<DatabaseTable> tables)
    {
        var source = TableRef.CreateRange(tables);
        List<TableRef> creating = new List<TableRef>();
        while (source.Count != creating.Count)
        {
            var creatingItems = source.Except(creating).Where(x => x.TableRefs.All(y => y == x || creating.Contains(y))).ToList();
            if (creatingItems.Count == 0)
            {
                creatingItems.Add(source.Except(creating).First());
            }
            creating.AddRange(creatingItems);
        }
        return creating;
    }
}
