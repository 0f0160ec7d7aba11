/*
 * Base for a backup unit that can clear, back up and restore one kind of data under an id and
 * name, with its file locations in PathInfo. The mode-taking overloads forward to the mode-less
 * abstract methods, so a subclass ignores BackupMode and RestoreMode unless it overrides them.
 * RaiseStep forwards progress messages to whatever handler was set in stepEventRaise.
 */
using DatabaseSchemaReader.DataSchema;
using System;
using System.Data.Common;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;

namespace TALDAREN.Data.Stressing;

public abstract class DataPackage:DataStore
{
    internal Action<RestoreStepEventArgs> stepEventRaise;
    public abstract DataTypes Type { get; }

    public abstract Task ClearAsync(IServiceProvider provider);
    public abstract Task BackupAsync(IServiceProvider provider);
    public abstract Task<RestoreResultItem> RestoreAsync(IServiceProvider provider);
    protected DataPackage(string id, string name,PathInfo pathInfo):base(id,name)
    {
        PathInfo = pathInfo;
    }
    public PathInfo PathInfo { get; }
    public string OriginProjectId { get; set; }
    public TALDAREN.Project.Project Project { get; set; }
    public virtual Task BackupAsync(IServiceProvider provider, BackupMode mode)
    {
        return BackupAsync(provider);
    }
    public virtual Task<RestoreResultItem> RestoreAsync(IServiceProvider provider,RestoreMode mode)
    {
        return RestoreAsync(provider);
    }
    
    protected void RaiseStep(string msg)
    {
        // The step is stamped with the local time of the call, and nothing happens when no handler
        // is set.
        stepEventRaise?.Invoke(new RestoreStepEventArgs(Id, Name, msg, DateTime.Now));
    }
}
