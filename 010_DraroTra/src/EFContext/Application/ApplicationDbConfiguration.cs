using System;
using System.Reflection;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.SqlServer;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace DraroTra.EFContext.Application
{
    /// <summary>
    /// Entity Framework set-up for both database kinds the connection strings may name: the
    /// provider services of SQLite ("System.Data.SQLite") and SQL Server ("System.Data.SqlClient"),
    /// each with its retrying execution strategy.
    /// </summary>
    public class ApplicationDbConfiguration : DbConfiguration
    {
        public ApplicationDbConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteFactory.Instance);
            // The served EF6 provider (1.0.115.5) runs on System.Data.SQLite 1.0.111, whose native
            // library loads here; its factory calls a 1.0.115 member, so its provider services
            // singleton is taken directly.
            var sqliteServices = (DbProviderServices)typeof(SQLiteProviderFactory).Assembly
                .GetType("System.Data.SQLite.EF6.SQLiteProviderServices")
                .GetField("Instance", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
            SetProviderServices("System.Data.SQLite", sqliteServices);
            SetProviderServices("System.Data.SQLite.EF6", sqliteServices);
            SetExecutionStrategy("System.Data.SQLite", () => new ApplicationDbExecutionStrategySqlite(5, TimeSpan.FromSeconds(10)));

            SetProviderServices(SqlProviderServices.ProviderInvariantName, SqlProviderServices.Instance);
            SetExecutionStrategy(SqlProviderServices.ProviderInvariantName, () => new ApplicationDbExecutionStrategyMssql(5, TimeSpan.FromSeconds(10)));
        }
    }
}
