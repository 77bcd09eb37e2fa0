// Stand-in for SQLite.CodeFirst: the initializers build the EF model's store schema and create its tables, keys, foreign keys and indexes with CREATE statements.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.Annotations;
using System.Linq;
using System.Text;

namespace SQLite.CodeFirst
{
    /// <summary>Makes the CREATE TABLE and CREATE INDEX statements of a store model (SSDL), one table per entity set.</summary>
    public static class SqliteSqlGenerator
    {
        private const string IndexAnnotationName = "http://schemas.microsoft.com/ado/2013/11/edm/customannotation:Index";

        public static IEnumerable<string> Generate(EdmModel storeModel)
        {
            var sets = storeModel.Container.EntitySets.ToList();
            var statements = new List<string>();
            var indexes = new List<string>();
            foreach (EntitySet set in sets)
            {
                EntityType type = set.ElementType;
                string table = set.Table ?? set.Name;
                var keys = type.KeyProperties.ToList();
                bool rowIdKey = keys.Count == 1 && keys[0].IsStoreGeneratedIdentity && IsInteger(keys[0]);
                var lines = new List<string>();
                foreach (EdmProperty p in type.Properties)
                {
                    if (rowIdKey && p == keys[0])
                    {
                        lines.Add(Quote(p.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT");
                        continue;
                    }
                    string line = Quote(p.Name) + " " + p.TypeName;
                    if (p.MaxLength.HasValue && !p.IsMaxLength) line += "(" + p.MaxLength.Value + ")";
                    if (!p.Nullable) line += " NOT NULL";
                    if (keys.Count == 1 && p == keys[0]) line += " PRIMARY KEY";
                    lines.Add(line);
                }
                if (keys.Count > 1) lines.Add("PRIMARY KEY (" + string.Join(", ", keys.Select(k => Quote(k.Name))) + ")");
                foreach (AssociationType association in storeModel.AssociationTypes.Where(a => a.Constraint != null && a.Constraint.ToRole.GetEntityType() == type))
                {
                    ReferentialConstraint c = association.Constraint;
                    EntitySet principal = sets.FirstOrDefault(s => s.ElementType == c.FromRole.GetEntityType());
                    if (principal == null) continue;
                    string fk = "FOREIGN KEY (" + string.Join(", ", c.ToProperties.Select(p => Quote(p.Name))) + ") REFERENCES "
                        + Quote(principal.Table ?? principal.Name) + " (" + string.Join(", ", c.FromProperties.Select(p => Quote(p.Name))) + ")";
                    if (c.FromRole.DeleteBehavior == OperationAction.Cascade) fk += " ON DELETE CASCADE";
                    lines.Add(fk);
                }
                statements.Add("CREATE TABLE " + Quote(table) + " (\r\n    " + string.Join(",\r\n    ", lines) + "\r\n)");

                var indexColumns = new Dictionary<string, List<Tuple<int, string, bool>>>();
                foreach (EdmProperty p in type.Properties)
                {
                    var annotation = p.MetadataProperties.Where(m => m.Name == IndexAnnotationName).Select(m => m.Value).OfType<IndexAnnotation>().FirstOrDefault();
                    if (annotation == null) continue;
                    foreach (IndexAttribute index in annotation.Indexes)
                    {
                        string name = index.Name == null || index.Name == "IX_" + p.Name ? "IX_" + table + "_" + p.Name : index.Name;
                        if (!indexColumns.TryGetValue(name, out var cols)) indexColumns[name] = cols = new List<Tuple<int, string, bool>>();
                        cols.Add(Tuple.Create(index.Order, p.Name, index.IsUniqueConfigured && index.IsUnique));
                    }
                }
                foreach (var index in indexColumns)
                {
                    bool unique = index.Value.Any(c => c.Item3);
                    indexes.Add("CREATE " + (unique ? "UNIQUE " : "") + "INDEX " + Quote(index.Key) + " ON " + Quote(table)
                        + " (" + string.Join(", ", index.Value.OrderBy(c => c.Item1).Select(c => Quote(c.Item2))) + ")");
                }
            }
            return statements.Concat(indexes).ToList();
        }

        private static bool IsInteger(EdmProperty p)
        {
            string t = p.TypeName.ToLowerInvariant();
            return t == "int" || t == "integer" || t == "bigint" || t == "smallint" || t == "tinyint";
        }

        private static string Quote(string name) { return "[" + name.Replace("]", "]]") + "]"; }
    }

    /// <summary>Base of the initializers: builds the model from the context's model builder and creates every table.</summary>
    public abstract class SqliteInitializerBase<TContext> : IDatabaseInitializer<TContext> where TContext : DbContext
    {
        protected SqliteInitializerBase(DbModelBuilder modelBuilder) { ModelBuilder = modelBuilder; }

        protected DbModelBuilder ModelBuilder { get; }

        public virtual void InitializeDatabase(TContext context)
        {
            DbModel model = ModelBuilder.Build(context.Database.Connection);
            using (var transaction = context.Database.BeginTransaction())
            {
                foreach (string sql in SqliteSqlGenerator.Generate(model.StoreModel)) context.Database.ExecuteSqlCommand(sql);
                transaction.Commit();
            }
            Seed(context);
            context.SaveChanges();
        }

        /// <summary>True when the database already holds a table.</summary>
        protected static bool HasTables(TContext context)
        {
            return context.Database.SqlQuery<long>("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'").First() > 0;
        }

        protected virtual void Seed(TContext context) { }
    }

    /// <summary>Creates the tables when the database has none.</summary>
    public class SqliteCreateDatabaseIfNotExists<TContext> : SqliteInitializerBase<TContext> where TContext : DbContext
    {
        public SqliteCreateDatabaseIfNotExists(DbModelBuilder modelBuilder) : base(modelBuilder) { }

        public override void InitializeDatabase(TContext context)
        {
            if (HasTables(context)) return;
            base.InitializeDatabase(context);
        }
    }
}
