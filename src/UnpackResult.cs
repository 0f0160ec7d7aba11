/*
 * Wraps the per-package results of a restore and summarizes their failures.
 */
using System.Collections.Generic;
using System.Linq;

namespace TALDAREN.Data.Stressing;

public class UnpackResult
{
    public UnpackResult(IList<RestoreResultItem> items)
    {
        Items = items;
    }
    public IList<RestoreResultItem> Items { get; }
    
    /// <summary>
    /// True when no operator of any item reports a failure; an empty result counts as success.
    /// </summary>
    public bool AllSucceed
    {
        get
        {
            if (Items.Count == 0) return true;
            return Items.All(x => x.Operators.All(y => y.FailOperatorCount == 0));
        }
    }
    /// <summary>
    /// Collects failed table names from table operators, including structure operators, plus the
    /// names of failed single-step operators, in item order; other operator kinds add nothing.
    /// </summary>
    public List<string> NoSucceedTableNames
    {
        get
        {
            var list = new List<string>();
            foreach (var item in Items.SelectMany(x => x.Operators))
            {
                if (item is RestoreTablesOperator s)
                {
                    list.AddRange(s.FailTableNames);
                }
                else if(item is RestoreOneOperator o)
                {
                    if (!o.Succeed)
                        list.Add(o.OperatorName);
                }
            }
            return list;
        }
    }
}
