using System.Collections.Generic;
using System.Data.Entity;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.ConfigContext;
using DraroTra.EFModels.ApplicationEntities;
using DraroTra.EFModels.Content;


namespace DraroTra.EFContext.Application
{
    /// <summary>
    /// Creates the SQL Server application database only when it does not exist yet, then seeds it.
    /// </summary>
    public class ApplicationDbInitializerMssql : CreateDatabaseIfNotExists<ApplicationDbContext>
    {

        public ApplicationDbInitializerMssql(DbModelBuilder modelBuilder) : base()
        {
        }

        /// <summary>
        /// Seeding order is identity first, then folders, part metadata and processes. Identity
        /// starts from an empty role list.
        /// </summary>
        protected override void Seed(ApplicationDbContext context)
        {
            DatabaseSeedHelper seedHelper = new DatabaseSeedHelper();

            List<string> roleNames = new List<string>();
            seedHelper.SeedAspNetIdentity(context, roleNames);
            seedHelper.SeedFolderStructure(context);
            seedHelper.SeedPartMetadata(context);
            seedHelper.SeedTpmProcesses(context);

        }


        /// <summary>
        /// This override has an empty body, so the base create-and-seed logic never runs through
        /// this initializer.
        /// </summary>
        public override void InitializeDatabase(ApplicationDbContext context)
        {
            // This is a hack because the SQLite Code First library is prevents the override of the default Seed behaviour.
            // This prevents the overriden Seed method from being called.
            // SEE: https://github.com/msallin/SQLiteCodeFirst/issues/113
        }
    }
}
