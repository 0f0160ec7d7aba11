// Stand-in for the host program's assemblies TALDAREN.Project, TALDAREN.Project.Abstractions and
// TALDAREN.Unit.VariableTimingData: only the members this library uses, plus the plain
// implementations that the example and the tests register in the host's place.
namespace TALDAREN.Project
{
    public class ProjectInfo
    {
        public string Id { get; set; } = "";
        public string Version { get; set; } = "";
    }

    public class Project
    {
        public string Name { get; set; } = "";
        public string FilePath { get; set; } = "";
        public ProjectInfo Info { get; set; } = new();
    }
}

namespace TALDAREN.Project.Abstractions
{
    using TALDAREN.Project;

    public interface IProjectAccessor
    {
        Task<Project> GetProjectAsync(bool reload);
    }

    public interface IProjectFile
    {
    }

    public interface IProjectPackerFileUnit
    {
        string Key { get; }
        Task PackFilesAsync(string targetPath, IList<string>? ids = null);
    }

    public interface IProjectUnpackerFileUnit
    {
        Task UnpackFilesAsync(string sourcePath, Predicate<string>? filter = null);
    }

    public interface IProjectCleanUnit
    {
        Task CleanAsync(Project project, IList<string> ids);
    }

    public interface IProjectActionWith
    {
        Project Project { get; set; }
    }

    /// <summary>Hands out the one project the host has open.</summary>
    public class ProjectAccessor(Project project) : IProjectAccessor
    {
        public Task<Project> GetProjectAsync(bool reload) => Task.FromResult(project);
    }

    /// <summary>The open project's file.</summary>
    public class ProjectFile(string filePath) : IProjectFile
    {
        public string FilePath { get; } = filePath;
    }
}

namespace TALDAREN.Unit.VariableTimingData
{
    /// <summary>The host's timing-data service: which project it collects for, and whether it runs.</summary>
    public class VariableTimingDataServiceBox
    {
        public string? ProjectId { get; private set; }
        public bool IsRunning { get; private set; }

        public void Init(string projectId, IServiceProvider provider)
        {
            ProjectId = projectId;
            IsRunning = true;
        }

        public void Close() => IsRunning = false;
    }
}

namespace Diagnostics.Generator.Core.Annotations
{
    /// <summary>Stand-in for the Diagnostics.Generator attribute; no generator reads it here.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EventSourceGenerateAttribute : Attribute
    {
        public bool GenerateSingleton { get; set; }
    }
}
