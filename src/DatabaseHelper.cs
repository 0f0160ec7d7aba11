using DatabaseSchemaReader.DataSchema;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TALDAREN.Data.Stressing;

public static class DatabaseHelper
{
    /// <summary>
    /// Orders tables so each comes after the tables it references; a reference cycle or a reference
    /// to a table outside the list keeps the loop from ending.
    /// </summary>
    public static IList<TableRef> SortTable(IList<DatabaseTable> tables)
    {
        var source = TableRef.CreateRange(tables);
        List<TableRef> creating = new List<TableRef>();
        while (source.Count != creating.Count)
        {
            var creatingItems = source.Except(creating).Where(x => x.TableRefs.Count == 0 || x.TableRefs.All(y => creating.Contains(y)));
            creating.AddRange(creatingItems);
        }
        return creating;
    }
}
