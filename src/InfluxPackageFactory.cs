/*
 * Creates Influx data packages. No tables are looked up here: the package gets this factory's id,
 * name and types, the scope factory, the target paths and the project id, and resolves anything
 * further itself.
 */
using Microsoft.Extensions.DependencyInjection;

namespace TALDAREN.Data.Stressing;

public class InfluxPackageFactory : DataStore, IBackupPackageFactory
{
    public InfluxPackageFactory(string id, string name, DataTypes types, IServiceScopeFactory serviceScopeFactory) :
        base(
            id, name)
    {
        Types = types;
        ServiceScopeFactory = serviceScopeFactory;
    }

    public DataTypes Types { get; }

    public DataStore DataStore => this;
    public IServiceScopeFactory ServiceScopeFactory { get; }

    public DataPackage CreateDataPackage(ProjectIdentity identity, string dir) =>
        CreateDataPackage(identity, PathInfo.CreateByRoot(dir));

    /// <summary>
    /// The string overload places data and struct folders under the given directory before arriving
    /// here.
    /// </summary>
    public DataPackage CreateDataPackage(ProjectIdentity identity, PathInfo dir)
    {
        return new InfluxDataPackage(Id, Name, dir, Types, ServiceScopeFactory, identity.ProjectId);
    }
}
