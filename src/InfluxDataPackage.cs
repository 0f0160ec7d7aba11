/*
 * Backs up, clears and restores the project's InfluxDB bucket, named by ProjectId. It does this
 * through an InfluxDbBackupRestore built from the "InfluxDB:ConnectionString" setting. Backup
 * writes into an "influx" folder under the backup root, and restore reads from that folder. When a
 * bucket already exists, restore loads the backup into a temporary bucket, deletes the live one,
 * then renames the temporary one. The old data is therefore kept until the new data is in place.
 * Each operation creates its own service scope and disposes the operator when done.
 */
using System.Net.Http.Headers;
using TALDAREN.Project;
using TALDAREN.Project.Abstractions;
using TALDAREN.DataPersistence;
using TALDAREN.DataPersistence.Data;
using TALDAREN.Unit.VariableTimingData;
using DatabaseSchemaReader;
using InfluxDB.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ao.Stock;
using Ao.Stock.Mirror;
using Ao.Stock.Querying;
using Microsoft.Extensions.Primitives;

namespace TALDAREN.Data.Stressing
{
	public class InfluxDataPackage : DataPackage
	{
		public const string InfluxFolder = "influx";

		public InfluxDataPackage(string id, string name, PathInfo pathInfo, DataTypes type, IServiceScopeFactory serviceScopeFactory, string projectId) : base(id, name, pathInfo)
		{
			Type = type;
			ServiceScopeFactory = serviceScopeFactory;
			ProjectId = projectId;
		}

		public string Package { get; set; }
		public IServiceScopeFactory ServiceScopeFactory { get; }
		public override DataTypes Type { get; }
		public string ProjectId { get; }

		private InfluxDbBackupRestore GetOperator(IServiceProvider provider)
		{
			// The token and org come from the query string of this connection string; it must be
			// an absolute URI, or the Uri constructor throws.
			var connStr = provider.GetRequiredService<IConfiguration>()["InfluxDB:ConnectionString"];

			var values = System.Web.HttpUtility.ParseQueryString(new Uri(connStr).Query);
			var token = values.Get("token");
			// AbsoluteUri keeps the query, so the HttpClient base address carries the token and
			// org parameters as well.
			var aHost = new Uri(connStr).AbsoluteUri;

			return new InfluxDbBackupRestore(new HttpClient
			{
				BaseAddress = new Uri(aHost),
				DefaultRequestHeaders =
				{
					Authorization = AuthenticationHeaderValue.Parse("Token " + token)
				}
			}, values.Get("org"), new InfluxDBClient(connStr));
		}

		private string GetPath()
		{
			// The folder is created on demand so backup can write into it; RestoreAsync checks
			// that it exists before calling this.
			string path = Path.Combine(PathInfo.RootPath, InfluxFolder);

			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
			return path;
		}

		public override async Task BackupAsync(IServiceProvider provider)
		{
			using (var scope = ServiceScopeFactory.CreateScope())
			{
				using (var influx = GetOperator(scope.ServiceProvider))
				{
					using (var result = await influx.BackupAsync())
					{
						await result.SaveToFolderAsync(GetPath(), ProjectId);
					}
				}
			}
		}

		public override async Task ClearAsync(IServiceProvider provider)
		{
			// Timing data collection is closed while the bucket is deleted, then started again,
			// also when the delete fails.
			var varService = provider.GetRequiredService<VariableTimingDataServiceBox>();
			varService.Close();
			try
			{
				using (var scope = ServiceScopeFactory.CreateScope())
				{
					using (var influx = GetOperator(scope.ServiceProvider))
					{
						await influx.DeleteAsync(ProjectId);
					}
				}
			}
			finally
			{
				// Init receives the caller's provider, not the scope created above.
				varService.Init(ProjectId, provider);
			}
		}

		public override async Task<RestoreResultItem> RestoreAsync(IServiceProvider provider)
		{
			//备份路径不存在时直接返回

			if (!Directory.Exists(Path.Combine(PathInfo.RootPath, InfluxFolder)))
			{
				// With no influx folder there is nothing to restore, and an empty result without
				// operators is returned.
				return new RestoreResultItem();
			}

			using (var scope = ServiceScopeFactory.CreateScope())
			{
				using (var influx = GetOperator(scope.ServiceProvider))
				{
					var logger = scope.ServiceProvider.GetRequiredService<ILogger<InfluxDataPackage>>();
					// The temporary bucket name is ProjectId plus four hex characters, so "p1" can
					// become "p1a3f9".
					string tempBucket = ProjectId + Guid.NewGuid().ToString("N").Substring(0, 4);
					// Set once the live bucket is deleted; from then on the temporary bucket holds
					// the only restored copy.
					var liveDeleted = false;

					try
					{
						var oldBucket = await influx.GetBucketAsync(ProjectId);

						// No existing bucket, so the backup is restored straight into the
						// ProjectId bucket.
						if (oldBucket == null)
						{
							logger.LogInformation("Not found bucket");
							await influx.RestoreAsync(GetPath(), ProjectId);
						}
						else
						{
							logger.LogInformation("Found bucket {id}", oldBucket.Id);
							// The restore goes into the temporary bucket first, so a failure here
							// still leaves the live bucket intact.
							await influx.RestoreAsync(GetPath(), ProjectId, null, tempBucket);
							await influx.DeleteAsync(ProjectId);
							liveDeleted = true;
							await influx.RenameAsync(tempBucket, ProjectId);
						}

						// The result Id is this package's Id, not a per-run id as in
						// FullDataStore.
						return new RestoreResultItem
						{
							Id = Id,
							Operators = new List<IRestoreResult>
							{
								new RestoreOneOperator
								{
									Succeed = true,
									OperatorName = "Restore influxdb"

								}
							}
						};
					}
					catch (Exception err)
					{
						logger.LogError(err, "Fail to restore influxdb");
						try
						{
							// Cleanup removes the temporary bucket, unless the live bucket is
							// already deleted and it holds the only copy; a failure here is only
							// logged, so the result is still returned.
							if (!liveDeleted)
							{
								await influx.DeleteAsync(tempBucket);
							}
						}
						catch (Exception err2)
						{
							logger.LogError(err2, "Fail to delete bucket {bucket}", tempBucket);
						}

						// Any failure in the restore, delete or rename is reported as a failed
						// operator rather than thrown.
						return new RestoreResultItem
						{
							Id = Id,
							Operators = new List<IRestoreResult>
							{
								new RestoreOneOperator
								{
									Succeed = false,
									OperatorName = "Restore influxdb"
								}
							}
						};
					}
				}
			}
		}
	}
}
