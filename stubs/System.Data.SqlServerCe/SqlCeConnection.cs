/*
 * Stand-in for SQL Server Compact's connection: it opens the .sdf file as an SQLite database through
 * Mono.Data.Sqlite. LINQ to SQL treats a connection of this type name as SQL CE, and finds
 * SqlCeDataReader and SqlCeEngine beside it in this assembly.
 */
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
	/// <summary>
	/// Opens the file named by Data Source as an SQLite database, which must already exist. Each
	/// Open attaches an in-memory INFORMATION_SCHEMA whose COLUMNS view lists the columns of the
	/// main tables. SQLite's not-a-database error comes out as SqlCeInvalidDatabaseFormatException,
	/// and transactions wrap SQLite's.
	/// </summary>
	public sealed class SqlCeConnection : DbConnection
	{
		// SQL CE's own INFORMATION_SCHEMA.COLUMNS, answered from SQLite's catalog
		private const string InformationSchemaSql =
			"ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA; " +
			"CREATE VIEW INFORMATION_SCHEMA.COLUMNS AS SELECT t.name AS TABLE_NAME, c.name AS COLUMN_NAME, " +
			"lower(trim(CASE WHEN instr(c.type, '(') > 0 THEN substr(c.type, 1, instr(c.type, '(') - 1) ELSE c.type END)) AS DATA_TYPE " +
			"FROM pragma_table_list AS t JOIN pragma_table_info(t.name, t.schema) AS c WHERE t.schema = 'main';";

		private string connectionString;

		public SqlCeConnection()
		{
		}

		public SqlCeConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		internal SqliteConnection Inner { get; } = new SqliteConnection();

		public override string ConnectionString
		{
			get { return connectionString; }
			set
			{
				connectionString = value;
				var sqliteConnectionString = new DbConnectionStringBuilder { ["Data Source"] = GetDataSource(value), ["FailIfMissing"] = true };
				Inner.ConnectionString = sqliteConnectionString.ConnectionString;
			}
		}

		public override string Database => string.Empty;

		public override string DataSource => GetDataSource(connectionString);

		public override string ServerVersion => Inner.ServerVersion;

		public override ConnectionState State => Inner.State;

		public override void Open()
		{
			try
			{
				Inner.Open();
				using (var command = Inner.CreateCommand())
				{
					command.CommandText = InformationSchemaSql;
					command.ExecuteNonQuery();
				}
			}
			catch (SqliteException e) when (e.ErrorCode == SQLiteErrorCode.NotADatabase)
			{
				Inner.Close();
				throw new SqlCeInvalidDatabaseFormatException(e.Message);
			}
		}

		public override void Close()
		{
			Inner.Close();
		}

		public override void ChangeDatabase(string databaseName)
		{
			throw new NotSupportedException();
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			return new SqlCeTransaction(this, Inner.BeginTransaction(isolationLevel));
		}

		protected override DbCommand CreateDbCommand()
		{
			return new SqlCeCommand { Connection = this };
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Inner.Dispose();
			base.Dispose(disposing);
		}

		internal static string GetDataSource(string connectionString)
		{
			return new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"] as string;
		}
	}

	public sealed class SqlCeTransaction : DbTransaction
	{
		private readonly SqlCeConnection connection;

		internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
		{
			this.connection = connection;
			Inner = inner;
		}

		internal SqliteTransaction Inner { get; }

		protected override DbConnection DbConnection => connection;

		public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

		public override void Commit()
		{
			Inner.Commit();
		}

		public override void Rollback()
		{
			Inner.Rollback();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Inner.Dispose();
			base.Dispose(disposing);
		}
	}

	/// <summary>Creates the database file; a real SQL CE file can't be upgraded here.</summary>
	public sealed class SqlCeEngine : IDisposable
	{
		private readonly string connectionString;

		public SqlCeEngine(string connectionString)
		{
			this.connectionString = connectionString;
		}

		public void CreateDatabase()
		{
			SqliteConnection.CreateFile(SqlCeConnection.GetDataSource(connectionString));
		}

		/// <summary>
		/// SQL Server Compact's Upgrade converts an older database file; this stub only ever
		/// throws, NotSupportedException once a connection string is set.
		/// </summary>
		public void Upgrade()
		{
			if (connectionString == null)
				throw new InvalidOperationException("The engine has no connection string naming the database to upgrade.");
			throw new NotSupportedException("This SQL Server Compact stand-in keeps its data in SQLite and cannot convert a SQL Server Compact file.");
		}

		public void Dispose()
		{
		}
	}

	public sealed class SqlCeInvalidDatabaseFormatException : DbException
	{
		public SqlCeInvalidDatabaseFormatException(string message) : base(message)
		{
		}
	}
}
