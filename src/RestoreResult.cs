/*
 * Result types for a restore: each package reports a RestoreResultItem holding operators, and each
 * operator counts its total and failed operations, either as one pass or fail step or as a list of
 * tables with the failed ones.
 */
using System.Collections.Generic;

namespace TALDAREN.Data.Stressing;

public class RestoreResult
{
    public List<RestoreResultItem> ResultItems { get; set; }
}
public class RestoreResultItem
{
    public string Id { get; set; }
    public List<IRestoreResult> Operators { get; set; } = new List<IRestoreResult>();
}
public class RestoreOneOperator : IRestoreResult
{
    public bool Succeed { get; set; }
    public int TotalOperatorCount => 1;

    public int FailOperatorCount => Succeed ? 0 : 1;

    public string OperatorName { get; set; }
}

public class RestoreTableStructsOperator : RestoreTablesOperator
{
    public override string OperatorName => "Restore table structs";
}

public class RestoreTablesOperator : IRestoreResult
{
    public string Database { get; set; }
    public Dictionary<string, int> TableDataCount { get; set; } = new Dictionary<string, int>();
    /// <summary>
    /// Counts follow the name lists, so 5 TableNames with 2 FailTableNames give 5 total and 2
    /// failed; a null list counts as 0.
    /// </summary>
    public int TotalOperatorCount => TableNames?.Count ?? 0;
    public int FailOperatorCount => FailTableNames?.Count ?? 0;
    public List<string> TableNames { get; set; } = new List<string>();
    public List<string> FailTableNames { get; set; } = new List<string>();

    public virtual string OperatorName => "Restore tables";
}
