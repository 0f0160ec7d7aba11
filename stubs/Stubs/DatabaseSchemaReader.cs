// Stand-in for the package DatabaseSchemaReader, which no registry here serves: reads the tables of
// a MySQL (or MariaDB) or PostgreSQL database and writes CREATE TABLE statements for them. Only the
// members this library calls, written from its callers; other engines throw NotSupportedException.
using System.Data.Common;
using DatabaseSchemaReader.DataSchema;

namespace DatabaseSchemaReader
{
    public class DatabaseReader(DbConnection connection)
    {
        /// <summary>The database whose tables are read; the connection's database when unset.</summary>
        public string? Owner { get; set; }

        /// <summary>Every base table with its columns, primary key and foreign keys.</summary>
        public IList<DatabaseTable> AllTables() => Read(true);

        /// <summary>Every base table, by name only.</summary>
        public IList<DatabaseTable> TablesQuickView() => Read(false);

        private IList<DatabaseTable> Read(bool full)
        {
            // Only MySQL and PostgreSQL connections are read, picked by the connection's type
            // name; DatabaseSchemaReader itself also reads SQL Server, SQLite and Oracle.
            var sqlType = connection.GetType().Name switch
            {
                "MySqlConnection" => SqlType.MySql,
                "NpgsqlConnection" => SqlType.PostgreSql,
                var name => throw new NotSupportedException(name),
            };
            if (connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }
            var owner = Owner ?? connection.Database;
            var mySql = sqlType == SqlType.MySql;
            // The PostgreSQL queries read current_schema() and leave @owner unused, so Owner does
            // not pick the schema as it does in the library.
            var tables = Query(mySql
                    ? "SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = @owner AND TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_NAME"
                    : "SELECT table_name::text FROM information_schema.tables WHERE table_schema = current_schema() AND table_type = 'BASE TABLE' ORDER BY table_name", owner)
                .Select(x => new DatabaseTable { Name = (string)x[0], SchemaOwner = owner })
                .ToList();
            if (!full)
            {
                return tables;
            }
            var byName = tables.ToDictionary(x => x.Name);
            foreach (var row in Query(mySql ? MySqlColumns : PostgreSqlColumns, owner))
            {
                if (byName.TryGetValue((string)row[0], out var table))
                {
                    table.Columns.Add(new DatabaseColumn
                    {
                        Name = (string)row[1],
                        DataType = (string)row[2],
                        Nullable = Convert.ToBoolean(row[3]),
                        DefaultValue = row[4] as string,
                        IsPrimaryKey = Convert.ToBoolean(row[5]),
                        IdentityDefinition = row[6] is string identity && identity != "" ? new DatabaseColumnIdentity(identity) : null,
                    });
                }
            }
            foreach (var row in Query(mySql ? MySqlConstraints : PostgreSqlConstraints, owner))
            {
                if (!byName.TryGetValue((string)row[0], out var table))
                {
                    continue;
                }
                if (!mySql)
                {
                    table.ConstraintDefinitions.Add($"CONSTRAINT \"{row[1]}\" {row[3]}");
                }
                if (row[2] is string refersTo)
                {
                    var key = table.ForeignKeys.FirstOrDefault(x => x.Name == (string)row[1]);
                    if (key == null)
                    {
                        table.ForeignKeys.Add(key = new DatabaseConstraint { Name = (string)row[1], RefersToTable = refersTo });
                    }
                    key.Columns.AddRange(((string)row[4]).Split(','));
                }
            }
            if (mySql)
            {
                foreach (var table in tables)
                {
                    table.CreateSql = (string)Query($"SHOW CREATE TABLE `{table.Name.Replace("`", "``")}`", owner)[0][1];
                }
            }
            return tables;
        }

        // Rows: table, column, type, nullable, default, primary key, auto-number kind.
        private const string MySqlColumns =
            "SELECT TABLE_NAME, COLUMN_NAME, COLUMN_TYPE, IS_NULLABLE = 'YES', COLUMN_DEFAULT, COLUMN_KEY = 'PRI', " +
            "CASE WHEN EXTRA LIKE '%auto_increment%' THEN 'auto_increment' ELSE '' END " +
            "FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = @owner ORDER BY TABLE_NAME, ORDINAL_POSITION";

        private const string PostgreSqlColumns =
            "SELECT c.relname::text, a.attname::text, format_type(a.atttypid, a.atttypmod), NOT a.attnotnull, pg_get_expr(d.adbin, d.adrelid), " +
            "EXISTS (SELECT 1 FROM pg_constraint p WHERE p.conrelid = c.oid AND p.contype = 'p' AND a.attnum = ANY (p.conkey)), " +
            "CASE WHEN a.attidentity = 'a' THEN 'ALWAYS' WHEN a.attidentity = 'd' THEN 'BY DEFAULT' " +
            "WHEN pg_get_expr(d.adbin, d.adrelid) LIKE 'nextval(%' THEN 'serial' ELSE '' END " +
            "FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace " +
            "LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum " +
            "WHERE n.nspname = current_schema() AND c.relkind IN ('r', 'p') AND a.attnum > 0 AND NOT a.attisdropped " +
            "ORDER BY c.relname, a.attnum";

        // Rows: table, constraint, referenced table (foreign keys only), definition, columns.
        private const string MySqlConstraints =
            "SELECT TABLE_NAME, CONSTRAINT_NAME, REFERENCED_TABLE_NAME, '', COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE " +
            "WHERE TABLE_SCHEMA = @owner AND REFERENCED_TABLE_NAME IS NOT NULL ORDER BY TABLE_NAME, CONSTRAINT_NAME, ORDINAL_POSITION";

        private const string PostgreSqlConstraints =
            "SELECT c.relname::text, o.conname::text, r.relname::text, pg_get_constraintdef(o.oid), " +
            "(SELECT string_agg(a.attname, ',' ORDER BY k.i) FROM unnest(o.conkey) WITH ORDINALITY k(n, i) " +
            "JOIN pg_attribute a ON a.attrelid = o.conrelid AND a.attnum = k.n) " +
            "FROM pg_constraint o JOIN pg_class c ON c.oid = o.conrelid JOIN pg_namespace n ON n.oid = c.relnamespace " +
            "LEFT JOIN pg_class r ON r.oid = o.confrelid " +
            "WHERE n.nspname = current_schema() AND o.contype IN ('p', 'u', 'f') ORDER BY c.relname, o.contype = 'f', o.conname";

        private List<object?[]> Query(string sql, string owner)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            var parameter = command.CreateParameter();
            parameter.ParameterName = "owner";
            parameter.Value = owner;
            command.Parameters.Add(parameter);
            using var reader = command.ExecuteReader();
            var rows = new List<object?[]>();
            while (reader.Read())
            {
                var row = new object?[reader.FieldCount];
                for (var i = 0; i < row.Length; i++)
                {
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i) is byte[] bytes ? System.Text.Encoding.UTF8.GetString(bytes) : reader.GetValue(i);
                }
                rows.Add(row);
            }
            return rows;
        }
    }
}

namespace DatabaseSchemaReader.DataSchema
{
    public enum SqlType
    {
        SqlServer,
        MySql,
        SQLite,
        SqlServerCe,
        PostgreSql,
    }

    public class DatabaseTable
    {
        public string Name { get; set; } = "";

        /// <summary>The database the table was read from.</summary>
        public string SchemaOwner { get; set; } = "";

        public List<DatabaseColumn> Columns { get; } = new();
        public List<DatabaseConstraint> ForeignKeys { get; } = new();
        public DatabaseColumn? PrimaryKeyColumn => Columns.FirstOrDefault(x => x.IsPrimaryKey);
        public bool HasAutoNumberColumn => Columns.Any(x => x.IdentityDefinition != null);

        /// <summary>MySQL: the server's own CREATE TABLE text.</summary>
        internal string? CreateSql { get; set; }

        /// <summary>PostgreSQL: the primary, unique and foreign keys, as CONSTRAINT clauses.</summary>
        internal List<string> ConstraintDefinitions { get; } = new();

        public override string ToString() => Name;
    }

    public class DatabaseColumn
    {
        public string Name { get; set; } = "";
        public bool IsPrimaryKey { get; set; }

        /// <summary>Non-null for an identity or auto-increment column.</summary>
        public DatabaseColumnIdentity? IdentityDefinition { get; set; }

        internal string DataType { get; set; } = "";
        internal bool Nullable { get; set; }
        internal string? DefaultValue { get; set; }
    }

    /// <summary>Kind: "auto_increment", "serial", "ALWAYS" or "BY DEFAULT".</summary>
    public class DatabaseColumnIdentity(string kind)
    {
        internal string Kind { get; } = kind;
    }

    public class DatabaseConstraint
    {
        public string Name { get; set; } = "";
        public List<string> Columns { get; } = new();
        public string RefersToTable { get; set; } = "";
    }
}

namespace DatabaseSchemaReader.SqlGen
{
    public interface ITableGenerator
    {
        bool IncludeSchema { get; set; }

        /// <summary>One CREATE TABLE statement, ending in ';'.</summary>
        string Write();
    }

    public class DdlGeneratorFactory(SqlType sqlType)
    {
        /// <summary>
        /// Other engines throw here, whereas the library also writes DDL for SQL Server, SQLite and
        /// Oracle.
        /// </summary>
        public ITableGenerator TableGenerator(DatabaseTable table) => sqlType switch
        {
            SqlType.MySql or SqlType.PostgreSql => new TableGenerator(sqlType, table),
            _ => throw new NotSupportedException(sqlType.ToString()),
        };
    }

    internal class TableGenerator(SqlType sqlType, DatabaseTable table) : ITableGenerator
    {
        /// <summary>
        /// IncludeSchema is kept but never read, so no schema prefix is written even when it is
        /// set, unlike the library.
        /// </summary>
        public bool IncludeSchema { get; set; }

        public string Write()
        {
            // For MySQL the statement is the server's own SHOW CREATE TABLE text plus ';', not DDL
            // built from the columns and keys as the library does.
            if (sqlType == SqlType.MySql)
            {
                return table.CreateSql + ";";
            }
            var lines = table.Columns.Select(Column).Concat(table.ConstraintDefinitions.Select(x => "  " + x));
            return $"CREATE TABLE \"{table.Name}\" (\n{string.Join(",\n", lines)}\n);";
        }

        // A serial column gets its own sequence back through its serial type.
        private static string Column(DatabaseColumn column)
        {
            var kind = column.IdentityDefinition?.Kind;
            var type = kind == "serial"
                ? column.DataType switch { "bigint" => "bigserial", "smallint" => "smallserial", _ => "serial" }
                : column.DataType;
            var text = $"  \"{column.Name}\" {type}";
            if (kind is "ALWAYS" or "BY DEFAULT")
            {
                text += $" GENERATED {kind} AS IDENTITY";
            }
            else if (kind != "serial" && column.DefaultValue != null)
            {
                text += " DEFAULT " + column.DefaultValue;
            }
            return column.Nullable ? text : text + " NOT NULL";
        }
    }
}
