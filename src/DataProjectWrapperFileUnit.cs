/*
 * Adapts a backup helper into a project unit under the key "data" that packs, unpacks and clears
 * data. Pack and clean first fill in missing ids, and pack and unpack make their path absolute.
 * All three then pass the work to BackupRestoreHelper together with the service provider and the
 * Project property. Unpack also passes the RestoreMode property, so callers set both properties
 * before calling these methods.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TALDAREN.Data.Stressing
{
    using TALDAREN.Project;
    using TALDAREN.Project.Abstractions;

    using Dapper;

    using DatabaseSchemaReader;
    using DatabaseSchemaReader.DataSchema;

    using Ao.Stock.Mirror;

    using TALDAREN.DataPersistence.Data;

    using Microsoft.Extensions.DependencyInjection;

    public class DataProjectWrapperFileUnit : IProjectPackerFileUnit, IProjectUnpackerFileUnit, IProjectCleanUnit, IProjectActionWith
    {
        private readonly BackupRestoreHelper backupRestoreHelper;
        private readonly IServiceProvider serviceProvider;

        public DataProjectWrapperFileUnit(BackupRestoreHelper backupRestoreHelper, IServiceProvider serviceProvider)
        {
            this.backupRestoreHelper = backupRestoreHelper;
            this.serviceProvider = serviceProvider;
        }

        public string Key => "data";

        public Project Project { get; set; }

        public RestoreMode RestoreMode { get; set; }

        public async Task CleanAsync(Project project, IList<string> ids)
        {
            // A null list means every registered IBackupPackageFactory id. An empty list is passed
            // on as it is.
            if (ids == null)
            {
                ids = this.serviceProvider.GetServices<IBackupPackageFactory>().Select(x => x.Id).ToList();
            }
            // The helper receives the Project property, not the project argument.
            await backupRestoreHelper.ClearAsync(ids,this.Project,this.serviceProvider);
        }

        public async Task PackFilesAsync(string targetPath, IList<string> ids = null)
        {
            if (ids == null)
            {
                ids = this.serviceProvider.GetServices<IBackupPackageFactory>().Select(x => x.Id).ToList();
            }
            // A relative target is resolved against the process's current directory before the
            // helper sees it.
            targetPath = Path.GetFullPath(targetPath);
            await backupRestoreHelper.PackAsync(targetPath, ids, this.Project, this.serviceProvider, PackMode.Copy, false);
        }       

        public async Task UnpackFilesAsync(string sourcePath, Predicate<string> filter = null)
        {
            sourcePath = Path.GetFullPath(sourcePath);
            // The source is handed over as a folder (UnPackInput.Folder), and a null filter is
            // passed through unchanged.
            await backupRestoreHelper.UnpackAsync(sourcePath, false, this.Project, this.serviceProvider, UnPackInput.Folder, this.RestoreMode, filter);
        }     
    }
}
