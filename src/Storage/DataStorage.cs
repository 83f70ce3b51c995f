/*
 * Stores fiscal requests, keyed by order UUID, in a local SQL Server Compact file named Store.sdf
 * under the plugin's data-storage directory, using LINQ to SQL. The constructor resolves that
 * directory and copies the file from a sibling legacy folder when the new path has none. It then
 * opens, upgrades or creates the database, and widens the Request column to ntext if the schema
 * predates that type. One SqlCeConnection is shared by short-lived DataContext instances, and
 * TryGet, Insert, ClearOldRequests and Dispose each hold the same lock, so they run one at a time.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.Galvoto.Storage
{
    /// <summary>
    /// Хранилище запросов к фискальному устройству
    /// </summary>
    public sealed class DataStorage : IDisposable
    {
        #region Private fields

        /// <summary>
        /// Shared by every DataContext built in GetDataContext and released only in Dispose.
        /// </summary>
        private readonly IDbConnection connection;
        /// <summary>
        /// Lock object that serializes use of the shared connection across threads.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// The {0} placeholder receives the .sdf path. The lock timeout of 300000 ms is five
        /// minutes, the size cap is 2048 MB, and changes are flushed every second.
        /// </summary>
        private const string ConnectionStringFormat = "Persist Security Info = False; Data Source = {0}; File Mode = 'Read Write'; Max Database Size = 2048; " +
                                                      "SSCE:Default Lock Timeout=300000; Flush interval = 1";
        /// <summary>
        /// Age in days beyond which ClearOldRequests deletes rows.
        /// </summary>
        private const int LifetimeDays = 2;
        private const string DatabaseName = "Store";
        private const string DbExtension = ".sdf";
        private readonly string storagePath;

        #endregion

        #region Private properties

        /// <summary>
        /// A fresh context is created for each call, and every one of them runs over the same
        /// connection field.
        /// </summary>
        private FiscalRequestsDataContext GetDataContext() => new FiscalRequestsDataContext(connection);

        private static string DbFileName => $"{DatabaseName}{DbExtension}";

        #endregion

        #region Public methods

        public DataStorage()
        {
            // Comes from the host integration; the database path and the legacy lookup below are
            // both derived from it.
            storagePath = PluginContext.Integration.GetDataStorageDirectoryPath();

            // Source .sdf file
            var dbPath = Path.Combine(storagePath, DbFileName);

            // Make sure the Datadirectory (cross platform app directory) exists
            if (!Directory.Exists(storagePath))
                Directory.CreateDirectory(storagePath);

            // В начале 2023-го года было принято решение переехать с прод-папки 
            // Brarovo.CashServer.PaymentSystem.Galvoto -> Brarovo.Front.Api.Galvoto
            // чтобы устранить возможные конфликты при установке плагина с различными версиями .NET Framework
            // Данное решение не является идеальным, однако позволит решить проблему до вывода плагина из поддержки.
            if (!File.Exists(dbPath))
            {
                // The legacy folder is a sibling of the storage directory, reached through its
                // parent.
                var legacyDirectory = Path.Combine(Directory.GetParent(storagePath).FullName, "Brarovo.CashServer.PaymentSystem.Galvoto");
                var legacyDbName = Path.Combine(legacyDirectory, DbFileName);
                
                // The copy happens only when no database exists at the new path, so an existing
                // file is never overwritten. If there is no legacy file either, CheckDatabase
                // creates an empty database.
                if (Directory.Exists(legacyDirectory) && File.Exists(legacyDbName))
                    File.Copy(legacyDbName, dbPath);
            }

            var connectionString = string.Format(ConnectionStringFormat, dbPath);
            connection = new SqlCeConnection(connectionString);
            // Must run before TryUpgradeForLongRequestSupport, which queries a table that only
            // exists once the database is there.
            CheckDatabase();
            TryUpgradeForLongRequestSupport();
        }

        private void CheckDatabase()
        {
            using (var dataContext = GetDataContext())
            {
                // False on first run, or when neither the new file nor the legacy file was found.
                var exists = dataContext.DatabaseExists();

                if (exists)
                {
                    // open to check database
                    try
                    {
                        // Opening serves as a format probe; a file from an older SQL Server
                        // Compact version fails here.
                        connection.Open();
                    }
                    // different version of database
                    catch (SqlCeInvalidDatabaseFormatException)
                    {
                        using (var engine = new SqlCeEngine(dataContext.Connection.ConnectionString))
                        {
                            // Converts the file in place to the current engine format; the
                            // connection is not reopened here.
                            engine.Upgrade();
                        }
                    }
                }
                else
                {
                    // Builds the schema from the FiscalRequest mapping, so Request is already
                    // ntext and the later upgrade check skips its ALTER.
                    dataContext.CreateDatabase();
                }
            }
        }

        /// <summary>
        /// Возвращает заказ по ключу
        /// </summary>
        /// <param name="orderId">UUID заказа</param>
        /// <returns>Заказ</returns>
        public FiscalRequest TryGet(Guid orderId)
        {
            lock (gate)
            {
                using (var dataContext = GetDataContext())
                {
                    // Returns null when no row matches; OrderId is the primary key, so at most one
                    // row can match.
                    return
                        dataContext.FiscalRequests.SingleOrDefault(t => t.OrderId == orderId);
                }
            }
        }

        /// <summary>
        /// Добавляет новый заказ
        /// </summary>
        /// <param name="fiscalRequest">Фискальный запрос</param>
        public void Insert(FiscalRequest fiscalRequest)
        {
            if (fiscalRequest == null)
                throw new ArgumentNullException();

            lock (gate)
            {
                using (var dataContext = GetDataContext())
                {
                    // A second insert with an existing OrderId fails at SubmitChanges because
                    // OrderId is the primary key.
                    dataContext.FiscalRequests.InsertOnSubmit(fiscalRequest);
                    dataContext.SubmitChanges();
                }
            }
        }

        /// <summary>
        /// Чистит заказы старше двух суток
        /// </summary>
        public void ClearOldRequests()
        {
            // Local time is used. Called at 10:00, the cutoff is 10:00 two days earlier; rows
            // stamped before it are deleted, and rows at or after it stay.
            var twoDaysAgo = DateTime.Now - TimeSpan.FromDays(LifetimeDays);
            lock (gate)
            {
                using (var dataContext = GetDataContext())
                {
                    // The query is deferred; DeleteAllOnSubmit enumerates it, and SubmitChanges
                    // issues the deletes.
                    var oldOrders = dataContext.FiscalRequests.Where(t => t.DateTime < twoDaysAgo);
                    dataContext.FiscalRequests.DeleteAllOnSubmit(oldOrders);
                    dataContext.SubmitChanges();
                }
            }
        }


        /// <summary>
        /// Minimal context that exposes only the FiscalRequests table over the shared connection.
        /// </summary>
        private sealed class FiscalRequestsDataContext : DataContext
        {
            public FiscalRequestsDataContext(IDbConnection dbConnection)
                : base(dbConnection)
            {

            }

            public Table<FiscalRequest> FiscalRequests
            {
                get { return GetTable<FiscalRequest>(); }
            }
        }

        #endregion

        #region Database upgrade

        /// <summary>
        /// Проверяет, нужна ли БД апгрейд для поддержки длинных запросов, если нужна - делает, если нет - не делает. 
        /// </summary>
        private void TryUpgradeForLongRequestSupport()
        {
            lock (gate)
            {
                using (var dataContext = GetDataContext())
                {
                    // Reads the stored type of the Request column from the schema views.
                    var types =
                        dataContext.ExecuteQuery<string>(
                            "SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'FiscalRequests' AND COLUMN_NAME = 'Request'");
                    // Single throws unless exactly one matching column row is returned, so the
                    // FiscalRequests table must exist by now.
                    var type = types.Single();

                    // Any type other than ntext triggers the widening; once the column is altered,
                    // later starts skip this block.
                    if (type != "ntext")
                    {
                        PluginContext.Log.Warn("Database is outdated. Performing upgrade..");
                        var fromDbPath = Path.Combine(storagePath, DbFileName);
                        // The backup name carries the current UTC file time, as in
                        // Store_<filetime>.sdf, so repeated backups get distinct names.
                        var toDbPath = Path.Combine(storagePath,
                            DatabaseName + "_" + DateTime.Now.ToFileTimeUtc().ToString() + DbExtension);
                        // A failed backup is only logged; the ALTER below still runs.
                        try
                        {
                            File.Copy(fromDbPath, toDbPath);
                        }
                        catch (Exception)
                        {
                            PluginContext.Log.Warn("Original database backup failed.");
                        }

                        // Changes the column type in place and keeps the existing rows.
                        dataContext.ExecuteCommand("ALTER TABLE FiscalRequests ALTER COLUMN Request ntext");
                    }
                }
            }
        }

        #endregion

        public void Dispose()
        {
            lock (gate)
            {
                // Because disposal takes the lock, it waits for any running operation to finish
                // first.
                connection.Dispose();
            }
        }
    }

    /// <summary>
    /// Обрабатывавемый фискальный запрос
    /// </summary>
    [Table(Name = "FiscalRequests")]
    public sealed class FiscalRequest
    {
        /// <summary>
        /// UUID заказа
        /// </summary>
        [Column(IsPrimaryKey = true)]
        public Guid OrderId { get; set; }

        /// <summary>
        /// Время добавления запроса в базу
        /// </summary>
        [Column]
        public DateTime DateTime { get; set; }

        /// <summary>
        /// Тело запроса
        /// </summary>
        [Column(DbType = "ntext", UpdateCheck = UpdateCheck.Never)]
        public string Request { get; set; }
    }
}
