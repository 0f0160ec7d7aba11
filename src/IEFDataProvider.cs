/*
 * Declares a provider that reads a project's EF migration items and writes them back on restore.
 * It exposes its provider name and the migration table name.
 */
using TALDAREN.Project;
using System.Collections.Generic;

namespace TALDAREN.Data.Stressing
{
    public interface IEFDataProvider
    {
        string ProviderName { get; }

        string EFMigrationTableName { get; }

        IList<EFMigrationItem> GetMigrationItems(ProjectInfo projectInfo);
        void Restore(ProjectInfo projectInfo, IList<EFMigrationItem> items);
    }
}
