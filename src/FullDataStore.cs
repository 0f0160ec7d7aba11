/*
 * Backs up and restores all databases of the current project as one whole. For SQLite engines,
 * backup copies each database file. For other engines, it writes each database's tables through
 * DataStoreHelper into a subfolder, then stores the engine code in a design file. Restore reads
 * the version from the project file beside the backup and rejects plugin data for versions below
 * 2.4.0. It then drops and recreates every database, runs its structure script, empties its tables
 * and replays its data script. Each step is reported to StressEventSource under one run id.
 */
using TALDAREN.Project;
using TALDAREN.Project.Abstractions;
using TALDAREN.DataPersistence;
using TALDAREN.DataPersistence.Data;
using DatabaseSchemaReader;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using System.Text.Json;
using System.Linq;
using System.Text;
using Ao.Stock.Mirror;

namespace TALDAREN.Data.Stressing
{
	[Obsolete("备份还原拒绝固定模式的全量备份还原")]
	public class FullDataStore : DataPackage
	{
		public const string FullId = "____full____";

		public FullDataStore(string id, string name, PathInfo dir) : base(id, name, dir)
		{
		}

		public override DataTypes Type => DataTypes.Unknow;

		public override async Task BackupAsync(IServiceProvider provider)
		{
			var projectAccessor = provider.GetRequiredService<IProjectAccessor>();
			var config = provider.GetRequiredService<IDataRuntimeConfig>();
			// The run id uses the "N" format (32 hex digits, no hyphens); every event of this
			// backup carries it.
			var set = Guid.NewGuid().ToString("N");

			StressEventSource.Instance.BeginBackup(set, PathInfo.RootPath);

			try
			{
				var project = await projectAccessor.GetProjectAsync(false);
				StressEventSource.Instance.BackupProjectInfo(set, PathInfo.RootPath, project.Name, project.Info.Version, project.Info.Id);

				var databases = ProjectSetHelper.GetProjectSets(project.Info.Id);

				var folder = Path.Combine(PathInfo.RootPath, ProjectBackupConsts.BackupFolderName);
				// SQLite databases are files, so each one is copied to the backup root under its
				// database name, overwriting an earlier copy; a failed copy is logged and ends the
				// backup.
				if (KnowsDbCode.IsSqlite(config.EngineCode))
				{
					foreach (var database in databases)
					{
						var path = config.GetCurrentProvider().GetFilePath(database);
						var newFile = Path.Combine(PathInfo.RootPath, database);
						StressEventSource.Instance.SqliteCoping(set, PathInfo.RootPath, path, newFile);
						try
						{
							File.Copy(path, newFile, true);
							StressEventSource.Instance.SqliteCopyed(set, PathInfo.RootPath, path, newFile);
						}
						catch (Exception err)
						{
							StressEventSource.Instance.SqliteCopyError(set, PathInfo.RootPath, path, newFile, err.ToString());
							throw;
						}
					}
				}
				else
				{
					Directory.CreateDirectory(folder);
					StressEventSource.Instance.CreatedTempDirectory(set, PathInfo.RootPath, folder);
					foreach (var item in databases)
					{
						// The subfolder is the second '_'-separated part of the database name, so
						// "p1_project" gives "project"; RestoreAsync derives the same folder, and
						// a name without '_' throws here.
						Directory.CreateDirectory(Path.Combine(folder, item.Split('_')[1]));

						using (var conn = config.GetDbConnection(item))
						{
							try
							{
								conn.Open();
							}
							catch (Exception err)
							{
								StressEventSource.Instance.OpenConnectionFail(set, PathInfo.RootPath, item, err.ToString());
								// A database that cannot be opened is logged and left out of the
								// backup; the loop goes on with the next one.
								continue;
							}

							var reader = new DatabaseReader(conn)
							{
								Owner = item
							};
							var tables = reader.AllTables();
							StressEventSource.Instance.FoundTables(set, PathInfo.RootPath, item, string.Join(", ", tables.Select(x => x.Name)));
							await DataStoreHelper.BackupAsync(set, PathInfo, tables, conn, config, null);
						}
					}
				}

				// The design file records only the engine code.
				DataBackupModel dataBackupModel = new DataBackupModel();

				dataBackupModel.DataSourceProviderName = config.EngineCode;

				File.WriteAllText(Path.Combine(PathInfo.RootPath, ProjectBackupConsts.BackupDesignFileName), JsonSerializer.Serialize(dataBackupModel));

				StressEventSource.Instance.EndBackup(set, PathInfo.RootPath, config.EngineCode);
			}
			catch (Exception err)
			{
				// Backup failures are logged and rethrown, whereas RestoreAsync turns its failures
				// into a failed result.
				StressEventSource.Instance.BackupError(set, PathInfo.RootPath, err.ToString());
				throw;
			}
		}

		public override Task ClearAsync(IServiceProvider provider)
		{
			throw new NotSupportedException();
		}

		public override async Task<RestoreResultItem> RestoreAsync(IServiceProvider provider)
		{
			var project = await provider.GetRequiredService<IProjectAccessor>().GetProjectAsync(false);

			var databases = ProjectSetHelper.GetProjectSets(project.Info.Id);
			var config = provider.GetRequiredService<IDataRuntimeConfig>();
			var logger = provider.GetRequiredService<ILogger<FullDataStore>>();

			// Default format with hyphens; this id is also returned as the Id of the restore
			// result.
			var set = Guid.NewGuid().ToString();
			StressEventSource.Instance.BeginRestore(set, PathInfo.RootPath);

			try
			{
				var folder = Path.Combine(PathInfo.RootPath, ProjectBackupConsts.BackupFolderName);

				// The project file is searched in the parent of the backup root, and the first
				// *.cmsproj found is opened as a SQLite database to read its version.
				var dbFile = Directory.EnumerateFiles(Path.GetDirectoryName(PathInfo.RootPath), "*.cmsproj", SearchOption.TopDirectoryOnly).FirstOrDefault();
				// This default is kept when no project file exists or reading fails, and it is
				// never below 2.4.0, so the plugin check below does not reject.
				string version = "9999.9999.9999";
				if (dbFile != null)
				{
					try
					{
						StressEventSource.Instance.RestoreBeginFetchVersion(set, PathInfo.RootPath, project.Info.Id);

						using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbFile}"))
						{
							conn.Open();

							using (var cmd = conn.CreateCommand("SELECT value FROM \"project_infos\" WHERE key='Version'"))
							{
								using (var reader = cmd.ExecuteReader())
								{
									// Without a Version row GetString throws; the catch below logs
									// it and the default version is kept.
									reader.Read();

									version = reader.GetString(0);
									StressEventSource.Instance.RestoreFoundVersion(set, PathInfo.RootPath, project.Info.Id, version);
								}
							}
						}
					}
					catch (Exception err)
					{
						StressEventSource.Instance.RestoreFoundVersionError(set, PathInfo.RootPath, project.Info.Id, err.ToString());
					}
				}

				var wrap = config.GetMethodWrapper();
				// A database that cannot be opened is skipped, and the result then reports failure.
				var openFailed = false;

				// All databases are checked before any is dropped, so a rejected backup leaves
				// them untouched. For example, version "2.3.9" with a "project/.struct.sql" for
				// "p1_project" throws, and the outer catch returns a failed result.
				foreach (var item in databases)
				{
					if (item.EndsWith("_project") && System.IO.File.Exists(Path.Combine(Path.Combine(folder, item.Split('_')[1]),".struct.sql")) && System.Version.Parse(version) < System.Version.Parse("2.4.0"))
					{
						StressEventSource.Instance.RestoreVersionLowThan240(set, PathInfo.RootPath, project.Info.Id, version);
						throw new Exception($"备份包含插件数据，不支持{version}版本的插件数据还原");
					}
				}

				// Drops run on a connection opened without a database name; a failed drop, such as
				// one for a database that does not exist, is only logged.
				using (var conn = config.GetDbConnection())
				{
					await conn.OpenAsync();

					foreach (var item in databases)
					{
						var sql = $"DROP DATABASE {wrap.Quto(item)}";
						try
						{
							StressEventSource.Instance.RestoreDropingDatabase(set, PathInfo.RootPath, project.Info.Id, item);
							await conn.ExecuteNonQueryAsync(sql);
							StressEventSource.Instance.RestoreDropedDatabase(set, PathInfo.RootPath, project.Info.Id, item);
						}
						catch (Exception err)
						{
							StressEventSource.Instance.RestoreDropeDatabaseError(set, PathInfo.RootPath, project.Info.Id, item, err.ToString());
						}
					}
				}

				foreach (var item in databases)
				{
					// Each database is recreated on a fresh connection without a database name,
					// then opened by name on a second connection; a failed CREATE is only logged.
					using (var conn = config.GetDbConnection())
					{
						await conn.OpenAsync();
						var createDb = $"CREATE DATABASE {wrap.Quto(item)}";
						try
						{
							StressEventSource.Instance.RestoreCreatingDatabase(set, PathInfo.RootPath, project.Info.Id, item);
							await conn.ExecuteNonQueryAsync(createDb);
							StressEventSource.Instance.RestoreCreatedDatabase(set, PathInfo.RootPath, project.Info.Id, item);
						}
						catch (Exception err)
						{
							StressEventSource.Instance.RestoreCreateDatabaseError(set, PathInfo.RootPath, project.Info.Id, item, err.ToString());
						}
					}

					using (var conn = config.GetDbConnection(item))
					{
						try
						{
							await conn.OpenAsync();
						}
						catch (Exception err)
						{
							StressEventSource.Instance.OpenConnectionFail(set, PathInfo.RootPath, item, err.ToString());
							openFailed = true;
							// A database that cannot be opened is skipped, which marks the result
							// failed, but the remaining databases are still restored.
							continue;
						}
						var dir = Path.Combine(folder, item.Split('_')[1]);
						var structFile = Path.Combine(dir, ".struct.sql");
						var dataPath = Path.Combine(dir, ".data.sql");

						var hasStruct = System.IO.File.Exists(structFile);
						StressEventSource.Instance.RestoreStructState(set, PathInfo.RootPath, project.Info.Id, item, hasStruct);
						if (hasStruct)
						{
							try
							{
								var structSql = System.IO.File.ReadAllText(structFile);
								// A failing structure script is logged and rethrown, which ends
								// the whole restore with a failed result.
								await DataStoreHelper.ExecuteNonQueryAsync(conn, structSql, 300, true, logger);
							}
							catch (Exception err)
							{
								StressEventSource.Instance.RestoreStructExecuteFail(set, PathInfo.RootPath, project.Info.Id, err.ToString());
								throw;
							}

						}

						var reader = new DatabaseReader(conn)
						{
							Owner = item
						};

						// Every table is emptied, including those the structure script just
						// created, before the data script inserts; a delete that fails is logged
						// and the next table is tried.
						var tables = DatabaseHelper.SortTable(reader.AllTables());
						foreach (var tb in tables)
						{
							var sql = $"DELETE FROM {wrap.Quto(tb.Table.Name)}";
							try
							{
								StressEventSource.Instance.RestoreDeletingTable(set, PathInfo.RootPath, project.Info.Id, item, tb.Table.Name);
								var delNum = await conn.ExecuteNonQueryAsync(sql);
								StressEventSource.Instance.RestoreDeletedTable(set, PathInfo.RootPath, project.Info.Id, item, tb.Table.Name, delNum);
							}
							catch (Exception err)
							{
								StressEventSource.Instance.RestoreDeleteTableError(set, PathInfo.RootPath, project.Info.Id, item, tb.Table.Name, err.ToString());
							}
						}

						var hasData = System.IO.File.Exists(dataPath);
						StressEventSource.Instance.RestoreDataState(set, PathInfo.RootPath, project.Info.Id, item, hasData);
						if (hasData)
						{
							using (var fs = File.OpenRead(dataPath))
							{
								using (StreamReader sr = new StreamReader(fs))
								{
									await DataStoreHelper.PagingExecuteNonQueryAsync(conn, sr, 300, logger);
								}
							}
						}
					}

					// This runs inside the loop, so on MySQL or MariaDB FLUSH TABLE follows each
					// restored database, but not one skipped by the continue above.
					if (config.EngineCode.IsMysql() || config.EngineCode.IsMariaDB())
					{
						using (var conn = config.GetDbConnection())
						{
							await conn.ExecuteNonQueryAsync("FLUSH TABLE;", null, 300);
						}
					}
				}

				return new RestoreResultItem
				{
					Id = set,
					Operators = new List<IRestoreResult>
					{
						new RestoreOneOperator
						{
							// Success depends only on whether every database could be opened;
							// failed drops, creates and table deletes do not change it.
							Succeed = !openFailed,
							OperatorName = "Restore full data"
						}
					}
				};
			}
			catch (Exception err)
			{
				// Any exception, for example from the version check or a structure script, is
				// logged and returned as a failed result instead of thrown.
				StressEventSource.Instance.RestoreError(set, PathInfo.RootPath, err.ToString());
				return new RestoreResultItem
				{
					Id = set,
					Operators = new List<IRestoreResult>
					{
						new RestoreOneOperator
						{
							Succeed = false,
							OperatorName = "Restore full data"
						}
					}

				};
			}

		}
	}
}
