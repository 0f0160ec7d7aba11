/*
 * Lists the three database suffixes of a project, alone or appended to an id.
 */
namespace TALDAREN.Data.Stressing;

public static class ProjectSetHelper
{
    public static string[] GetProjectTails() => new[]
    {
        "_data",
        "_runtime",
        "_project",
    };

    /// <summary>
    /// For example, "p1" gives "p1_data", "p1_runtime" and "p1_project".
    /// </summary>
    public static string[] GetProjectSets(string identity) => new[]
    {
        identity + "_data",
        identity + "_runtime",
        identity + "_project",
    };
}
