/*
 * Reads and rewrites the EF migration history table in a project's database, whose name is the
 * project id followed by DatabaseTail. GetMigrationItems returns every row as an EFMigrationItem.
 * Restore replaces the table's content with a given list inside one transaction. Used together,
 * the history can be saved before other database work and put back afterwards. Each method opens
 * its own connection from Config and disposes it before returning.
 */
using System.Data.Common;
using System.Linq;
using TALDAREN.DataPersistence;
using TALDAREN.DataPersistence.Data;
using TALDAREN.Project;

namespace TALDAREN.Data.Stressing
{
	public class DefaultEFDataProvider : IEFDataProvider, IDisposable
	{
		public DefaultEFDataProvider(string providerName, string databaseTail, string eFMigrationTableName, IDataRuntimeConfig config)
		{
			EFMigrationTableName = eFMigrationTableName;
			Config = config;
			ProviderName = providerName;
			DatabaseTail = databaseTail;
		}

		/// <summary>
		/// 数据库尾巴，默认情况下，项目的id加上这个是项目的数据库名称
		/// </summary>
		public string DatabaseTail { get; }

		/// <summary>
		/// 迁移表
		/// </summary>
		public string EFMigrationTableName { get; }

		public IDataRuntimeConfig Config { get; }
		public string ProviderName { get; }

		public void Dispose()
		{

		}

		public IList<EFMigrationItem> GetMigrationItems(ProjectInfo projectInfo)
		{
			// The database name is the project id with DatabaseTail appended: id "p1" and tail
			// "_data" give "p1_data".
			var connectionString = Config.CreateConnectionString(projectInfo.Id + DatabaseTail);

			using (var conn = Config.GetDbConnection(connectionString))
			{
				conn.Open();

				var strSql = $"SELECT * FROM {Config.GetMethodWrapper().Quto(EFMigrationTableName)}";
				using (var cmd = conn.CreateCommand())
				{
					cmd.CommandText = strSql;
					using (var reader = cmd.ExecuteReader())
					{
						var list = new List<EFMigrationItem>();

						while (reader.Read())
						{
							// Columns are read by position, so the table's own column order
							// decides which value becomes the migration id and which the product
							// version.
							list.Add(new EFMigrationItem(reader.GetString(0), reader.GetString(1)));
						}
						return list;
					}
				}
			}
		}

		public void Restore(ProjectInfo projectInfo, IList<EFMigrationItem> items)
		{
			// An empty list returns before the DELETE, so the table is left as it was rather than
			// emptied.
			if (items.Count == 0)
				return;

			var connectionString = Config.CreateConnectionString(projectInfo.Id + DatabaseTail);

			using (var conn = Config.GetDbConnection(connectionString))
			{
				conn.Open();
				// The delete and the insert share this transaction; if either throws, Commit is
				// never reached and the old rows stay.
				using (var tx = conn.BeginTransaction())
				{
					using (var cmd = conn.CreateCommand())
					{
						cmd.CommandText = $"DELETE FROM {Config.GetMethodWrapper().Quto(EFMigrationTableName)}";
						cmd.Transaction = tx;
						cmd.ExecuteNonQuery();
					}

					// One multi-row INSERT with numbered parameters; two items give
					// "(@migrationId0,@productVersion0),(@migrationId1,@productVersion1)". No
					// column list is given, so the values follow the table's column order.
					var strSql = $"INSERT INTO {Config.GetMethodWrapper().Quto(EFMigrationTableName)} VALUES " +
						string.Join(",", items.Select((x, i) => $"(@migrationId{i},@productVersion{i})"));

					using (var cmd = conn.CreateCommand())
					{
						cmd.CommandText = strSql;
						cmd.Transaction = tx;
						for (var i = 0; i < items.Count; i++)
						{
							AddParameter(cmd, "@migrationId" + i, items[i].MigrationId);
							AddParameter(cmd, "@productVersion" + i, items[i].ProductVersion);
						}
						cmd.ExecuteNonQuery();
					}

					tx.Commit();
				}
			}
		}

		private static void AddParameter(DbCommand cmd, string name, string? value)
		{
			var parameter = cmd.CreateParameter();
			parameter.ParameterName = name;
			// A null value is sent as DBNull.Value, so it is stored as SQL NULL.
			parameter.Value = (object?)value ?? DBNull.Value;
			cmd.Parameters.Add(parameter);
		}
	}
}
