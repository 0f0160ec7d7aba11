/*
 * Builds the service provider that the library runs under, from configuration: one Project
 * resolved from the settings, the data runtime config, the EF data provider, BackupRestoreHelper
 * and the wrapper file unit. It then adds one IBackupPackageFactory per project tail and,
 * optionally, one for InfluxDB. Every registration is a singleton. Build ends by initialising
 * VariableTimingDataServiceBox against the built provider, so the provider it returns is ready to
 * use.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TALDAREN.Data.Stressing;
using TALDAREN.DataPersistence.Data;
using TALDAREN.Project;
using TALDAREN.Project.Abstractions;
using TALDAREN.Unit.VariableTimingData;

namespace Example;

/// <summary>
/// The host's part, and no more: what the host program hands this library through dependency
/// injection. Settings: Data:EngineCode, Data:ConnectionString, Project:Id, Project:Name and
/// InfluxDB:ConnectionString (the influx package is registered only when it is set).
/// </summary>
public static class ExampleHost
{
    public const string EFMigrationTableName = "__EFMigrationsHistory";

    public static ServiceProvider Build(IConfiguration configuration, LogLevel logLevel = LogLevel.Warning)
    {
        var id = configuration["Project:Id"] ?? "demo";
        var project = new Project
        {
            Name = configuration["Project:Name"] ?? id,
            FilePath = Path.GetFullPath(id + ".cmsproj"),
            Info = new ProjectInfo { Id = id, Version = "2.16.1" },
        };
        var services = new ServiceCollection()
            .AddLogging(x => x.AddConsole().SetMinimumLevel(logLevel))
            .AddSingleton(configuration)
            .AddSingleton<IProjectAccessor>(new ProjectAccessor(project))
            .AddSingleton<IProjectFile>(new ProjectFile(project.FilePath))
            .AddSingleton<IDataRuntimeConfig>(new DataRuntimeConfig(
                configuration["Data:EngineCode"] ?? "mysql",
                configuration["Data:ConnectionString"] ?? "Server=127.0.0.1;Port=3306;User ID=taldaren;Password=taldaren"))
            .AddSingleton<VariableTimingDataServiceBox>()
            .AddSingleton<IEFDataProvider>(x => new DefaultEFDataProvider("data", "_data", EFMigrationTableName, x.GetRequiredService<IDataRuntimeConfig>()))
            .AddSingleton<BackupRestoreHelper>()
            .AddSingleton(x => new DataProjectWrapperFileUnit(x.GetRequiredService<BackupRestoreHelper>(), x) { Project = project });
        var types = new[] { DataTypes.Basic, DataTypes.Runtime, DataTypes.Plugin };
        var tails = ProjectSetHelper.GetProjectTails();
        // Tails pair with types by position: the first with Basic, the second with Runtime, the
        // third with Plugin. A fourth tail would index past types and throw.
        for (var i = 0; i < tails.Length; i++)
        {
            // Copying into locals gives each factory lambda its own tail and type. The lambdas run
            // only when resolved, after the loop ends, so capturing i would see tails.Length.
            var (tail, type) = (tails[i], types[i]);
            // The id and name are the tail with leading underscores removed (a tail of _x gives
            // x), and every such package always backs up in full.
            services.AddSingleton<IBackupPackageFactory>(x =>
                new DatabasePackageFactory(tail.TrimStart('_'), tail.TrimStart('_'), type, tail, x) { BackupModeSelector = _ => BackupMode.Full });
        }
        if (configuration["InfluxDB:ConnectionString"] != null)
        {
            services.AddSingleton<IBackupPackageFactory>(x =>
                new InfluxPackageFactory("influx", "influx", DataTypes.Runtime, x.GetRequiredService<IServiceScopeFactory>()));
        }
        var provider = services.BuildServiceProvider();
        // Init runs after BuildServiceProvider because it takes the finished provider.
        provider.GetRequiredService<VariableTimingDataServiceBox>().Init(id, provider);
        return provider;
    }
}
