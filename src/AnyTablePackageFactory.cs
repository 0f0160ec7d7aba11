/*
 * Builds table-backup data packages from a table list supplied by the caller, not from a database.
 * The table list comes either from a per-project delegate or from one fixed list. On each
 * CreateDataPackage call, every entry's database name is prefixed with the project id. The result
 * is a TableDataStore that receives this factory's id, name, types and extra-row settings, plus a
 * logger resolved from the service provider.
 */
using TALDAREN.DataPersistence.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TALDAREN.Data.Stressing;

public class AnyTablePackageFactory : DataStore, IBackupPackageFactory
{
    public AnyTablePackageFactory(string id, string name, DataTypes types,
        Func<ProjectIdentity, List<TableIdentity>> identitiesFactory, IServiceProvider serviceProvider) : base(
        id, name)
    {
        Types = types;
        IdentitiesFactory = identitiesFactory;
        ServiceProvider = serviceProvider;
    }

    /// <summary>
    /// Wraps the fixed list in a delegate that ignores the project. Every project then gets the
    /// same entries, and only the database prefix applied later differs.
    /// </summary>
    public AnyTablePackageFactory(string id, string name, DataTypes types, List<TableIdentity> identities,
        IServiceProvider serviceProvider) : this(id, name, types, _ => identities, serviceProvider)
    {
    }

    public DataTypes Types { get; }
    public Func<ProjectIdentity, List<TableIdentity>> IdentitiesFactory { get; }
    public IServiceProvider ServiceProvider { get; }

    public DataStore DataStore => this;

    /// <summary>
    /// These are handed by reference to every package created afterwards, so they should be set
    /// before CreateDataPackage is called.
    /// </summary>
    public Dictionary<string, List<List<object>>> AdditionDatas { get; set; }

    public Dictionary<string, List<string>> AdditionDataColumns { get; set; }

    public DataPackage CreateDataPackage(ProjectIdentity identity, string dir) =>
        CreateDataPackage(identity, PathInfo.CreateByRoot(dir));

    public DataPackage CreateDataPackage(ProjectIdentity identity, PathInfo pathInfo)
    {
        // Builds new TableIdentity values rather than editing the supplied ones, so a shared fixed
        // list keeps its unprefixed names. For example, project "p1" and database "_data" give
        // "p1_data".
        var tableIdentities =
            IdentitiesFactory(identity)
                .Select(x => new TableIdentity(identity.ProjectId + x.DatabaseName, x.TableName, x.BackupMode))
                .ToList();

        return new TableDataStore(Id, Name, Types, tableIdentities, pathInfo,
            ServiceProvider.GetRequiredService<ILogger<TableDataStore>>())
        {
            AdditionDatas = AdditionDatas, AdditionDataColumns = AdditionDataColumns
        };
    }
}
