/*
 * Entity Framework context for the cache database, whose connection may use SQLite or SQL Server.
 * Both constructors set a 30-second command timeout. When the provider is System.Data.SQLite, they
 * also rewrite backslashes in the connection string as forward slashes. OnModelCreating then picks
 * a create-if-missing initializer from the provider named for "CacheDbConnection".
 */
using System.Configuration;
using System.Data.Common;
using System.Data.Entity;
using SQLite.CodeFirst;
using DraroTra.EFModels.Licensing.UserBased;

namespace DraroTra.EFContext.Application
{
    public class CacheDbContext : DbContext
    {
        // ReSharper disable once InconsistentNaming
        public DbSet<UserLicenseFeatureRetainedCheckout> RetainedCheckouts;

        public CacheDbContext() : base("CacheDbConnection")
        {
            Database.CommandTimeout = 30; // 30 seconds timeout

            var connSettings = ConfigurationManager.ConnectionStrings["CacheDbConnection"];
            if (connSettings != null && connSettings.ProviderName == "System.Data.SQLite")
            {
                // Every backslash in the whole string is replaced, for example Data
                // Source=C:\cache\db.sqlite becomes Data Source=C:/cache/db.sqlite.
                var tmpConnStr = Database.Connection.ConnectionString.Replace('\\', '/');
                Database.Connection.ConnectionString = tmpConnStr;
            }
        }

        public CacheDbContext(string nameOrConnectionString) : base(nameOrConnectionString)
        {
            Database.CommandTimeout = 30; // 30 seconds timeout

            bool isSqlite = false;
            // The argument is first looked up as a configured connection-string name. If there is
            // no such entry, it is parsed as a raw connection string and the provider is read from
            // its providerName key.
            var connSettings = ConfigurationManager.ConnectionStrings[nameOrConnectionString];
            if (connSettings != null)
            {
                if (connSettings.ProviderName == "System.Data.SQLite")
                {
                    isSqlite = true;
                }
            }
            else if (connSettings == null)
            {
                var builder = new DbConnectionStringBuilder();
                builder.ConnectionString = nameOrConnectionString;
                {
                    object providerVal = null;
                    if (builder.TryGetValue("providerName", out providerVal))
                    {
                        if (providerVal as string == "System.Data.SQLite")
                        {
                            isSqlite = true;
                        }
                    }
                }
            }

            if (isSqlite)
            {
                var tmpConnStr = Database.Connection.ConnectionString.Replace('\\', '/');
                Database.Connection.ConnectionString = tmpConnStr;
            }
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            var connSettings = ConfigurationManager.ConnectionStrings["CacheDbConnection"];
            // The CacheDbConnection entry is read here no matter which constructor or name built
            // the context.
            var connSettingsProviderName = connSettings.ProviderName;
            switch (connSettingsProviderName)
            {
                case "System.Data.SQLite":
                    Database.SetInitializer(new SqliteCreateDatabaseIfNotExists<CacheDbContext>(modelBuilder));

                    break;
                // MySQL, like any provider not listed, leaves the initializer unchanged.
                case "System.Data.MySqlClient":
                    break;
                case "System.Data.SqlClient":
                    Database.SetInitializer(new CreateDatabaseIfNotExists<CacheDbContext>());
                    break;
            }
        }
    }
}
