/*
 * Immutable key naming a table by database, table name and backup mode. All three fields take part
 * in equality, hashing and text output, so it works as a dictionary or set key.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TALDAREN.Data.Stressing
{
    public readonly struct TableIdentity : IEquatable<TableIdentity>
    {
        private readonly string _databaseName;
        private readonly string _tableName;
        private readonly BackupMode _backupMode;

        /// <summary>
        /// Zeroing the struct first leaves DatabaseName null and BackupMode at Default (0). This
        /// differs from the two-argument overload, which picks Full.
        /// </summary>
        public TableIdentity(string tableName)
        {
            this = default;
            _tableName = tableName;
        }

        /// <summary>
        /// Example: new TableIdentity("t") has mode Default, while new TableIdentity(null, "t") has
        /// mode Full. The two are therefore not equal.
        /// </summary>
        public TableIdentity(string databaseName, string tableName) :
            this(databaseName, tableName, BackupMode.Full)
        {
        }

        public TableIdentity(string databaseName, string tableName, BackupMode backupMode)
        {
            _databaseName = databaseName;
            _tableName = tableName;
            _backupMode = backupMode;
        }

        public string DatabaseName => _databaseName;

        public string TableName => _tableName;

        public BackupMode BackupMode => _backupMode;

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("TableIdentity");
            stringBuilder.Append(" { ");
            // PrintMembers returns true here, so the closing brace is always preceded by a space.
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Example output: "TableIdentity { DatabaseName = db, TableName = t, BackupMode = Full }".
        /// A null name appends nothing after its "= ".
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("DatabaseName = ");
            builder.Append(DatabaseName);
            builder.Append(", TableName = ");
            builder.Append(TableName);
            builder.Append(", BackupMode = ");
            builder.Append(this.BackupMode.ToString());
            return true;
        }
        public static bool operator !=(TableIdentity left, TableIdentity right)
        {
            return !(left == right);
        }

        public static bool operator ==(TableIdentity left, TableIdentity right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Combines the three field hashes with a multiply-and-add step. Equal values, as
            // defined by Equals, give equal hashes.
            return ((EqualityComparer<string>.Default.GetHashCode(_databaseName) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_tableName)) * -1521134295 + EqualityComparer<BackupMode>.Default.GetHashCode(_backupMode));
        }

        public override bool Equals(object? obj)
        {
            return obj is TableIdentity other && Equals(other);
        }

        public bool Equals(TableIdentity other)
        {
            // Strings use the default comparer, which is ordinal and case-sensitive, and null
            // equals only null. The same table under two backup modes counts as two keys.
            return EqualityComparer<string>.Default.Equals(_databaseName, other._databaseName) && EqualityComparer<string>.Default.Equals(_tableName, other._tableName) && EqualityComparer<BackupMode>.Default.Equals(_backupMode, other._backupMode);
        }
    }
}
