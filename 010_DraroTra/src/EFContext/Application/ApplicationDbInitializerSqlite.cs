/*
 * Creates the SQLite application database through SQLite.CodeFirst only when it does not exist
 * yet, then seeds it once through DatabaseSeedHelper.
 */
using System.Collections.Generic;
using System.Data.Entity;
using SQLite.CodeFirst;
using DraroTra.EFContext.ConfigContext;


namespace DraroTra.EFContext.Application
{
    public class ApplicationDbInitializerSqlite : SqliteCreateDatabaseIfNotExists<ApplicationDbContext>
    {

        public ApplicationDbInitializerSqlite(DbModelBuilder modelBuilder) : base(modelBuilder)
        {
        }

        protected override void Seed(ApplicationDbContext context)
        {
            DatabaseSeedHelper seedHelper = new DatabaseSeedHelper();

            // The role-name list passed to the identity seeding starts out empty.
            List<string> roleNames = new List<string>();
            seedHelper.SeedAspNetIdentity(context, roleNames);
            seedHelper.SeedFolderStructure(context);
            seedHelper.SeedPartMetadata(context);
            seedHelper.SeedTpmProcesses(context);

        }
    }
}
