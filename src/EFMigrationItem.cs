/*
 * A record for one migration history row, a migration id and a product version; the parameterless
 * constructor leaves both null.
 */
namespace TALDAREN.Data.Stressing
{
	public record class EFMigrationItem
	{
		public EFMigrationItem(string migrationId, string productVersion)
		{
			MigrationId = migrationId;
			ProductVersion = productVersion;
		}
		public EFMigrationItem()
		{
		}
		public string MigrationId { get; set; }
		public string ProductVersion { get; set; }
	}
}
