// Runs one job from the command line, as the host program would:
//   pack DIR [ids...] | unpack DIR | clean [ids...]   through the unit "data"
//   backup DIR [ids...] | restore FILE.cmsbak           through BackupRestoreHelper
// Settings come from environment variables (see ExampleHost); Data__RestoreMode picks the
// restore mode (DeleteStruct or TryInsert).
using Example;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TALDAREN.Data.Stressing;
using TALDAREN.Project.Abstractions;

var configuration = new ConfigurationBuilder().AddEnvironmentVariables().Build();
using var provider = ExampleHost.Build(configuration);
var unit = provider.GetRequiredService<DataProjectWrapperFileUnit>();
var helper = provider.GetRequiredService<BackupRestoreHelper>();
var project = await provider.GetRequiredService<IProjectAccessor>().GetProjectAsync(false);
// Enum.Parse throws on a name that is not a RestoreMode member; with no setting, DeleteStruct is
// used.
var restoreMode = Enum.Parse<RestoreMode>(configuration["Data:RestoreMode"] ?? nameof(RestoreMode.DeleteStruct));
unit.RestoreMode = restoreMode;
// Extra ids start at the third argument; with none, ids stays null, and backup then falls back to
// every registered factory id.
var ids = args.Length > 2 ? args.Skip(2).ToList() : null;
var allIds = provider.GetServices<IBackupPackageFactory>().Select(x => x.Id).ToList();

// Restored is a static event, attached before any job runs so that restore results are printed.
// For an operator with 10 in total and 2 failed, it prints 8 of 10 succeeded.
BackupRestoreHelper.Restored += (_, _, result) =>
{
    foreach (var item in result.Items)
    {
        foreach (var op in item.Operators)
        {
            var counts = op is RestoreTablesOperator tables ? " " + string.Join(", ", tables.TableDataCount.Select(x => $"{x.Key}={x.Value}")) : "";
            Console.WriteLine($"{item.Id}: {op.OperatorName}: {op.TotalOperatorCount - op.FailOperatorCount} of {op.TotalOperatorCount} succeeded{counts}");
        }
    }
    Console.WriteLine("Failed tables: " + string.Join(", ", result.NoSucceedTableNames));
    Console.WriteLine("AllSucceed: " + result.AllSucceed);
};

// With no arguments the default branch prints usage and exits with 1; commands that read args[1]
// throw when it is missing.
switch (args.FirstOrDefault())
{
    case "pack":
        await unit.PackFilesAsync(args[1], ids);
        Console.WriteLine("Packed into " + Path.GetFullPath(args[1]));
        break;
    case "unpack":
        await unit.UnpackFilesAsync(args[1]);
        break;
    case "clean":
        // With no ids, null is passed, and the printed list uses every registered factory id
        // instead.
        await unit.CleanAsync(project, args.Length > 1 ? args.Skip(1).ToList() : null!);
        Console.WriteLine("Cleaned " + string.Join(", ", args.Length > 1 ? args.Skip(1) : allIds));
        break;
    case "backup":
        Console.WriteLine("Archive: " + await helper.PackAsync(Path.GetFullPath(args[1]), ids ?? allIds, project, provider, PackMode.Zip));
        break;
    case "restore":
        // The restore mode passed here is the same one set on the unit above.
        await helper.UnpackAsync(Path.GetFullPath(args[1]), false, project, provider, UnPackInput.Zip, restoreMode);
        break;
    default:
        Console.WriteLine("usage: pack DIR [ids...] | unpack DIR | clean [ids...] | backup DIR [ids...] | restore FILE.cmsbak");
        return 1;
}
return 0;
