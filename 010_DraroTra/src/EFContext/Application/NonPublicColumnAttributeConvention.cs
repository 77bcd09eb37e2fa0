/*
 * Registers an Entity Framework convention that maps each non-public instance property marked with
 * [Column] on a type, including an inherited attribute, into that type's model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Linq;
using System.Reflection;

namespace DraroTra.EFContext.Application
{
    /// <summary>
    /// Maps non-public properties that carry a [Column] attribute, which Entity Framework leaves
    /// out of the model by default.
    /// </summary>
    public sealed class NonPublicColumnAttributeConvention : Convention
    {
        public NonPublicColumnAttributeConvention()
        {
            Types().Having(NonPublicColumnProperties).Configure((config, properties) =>
            {
                foreach (PropertyInfo property in properties)
                {
                    config.Property(property);
                }
            });
        }

        private static IEnumerable<PropertyInfo> NonPublicColumnProperties(Type type)
        {
            PropertyInfo[] matches = type.GetProperties(BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(p => p.GetCustomAttributes(typeof(ColumnAttribute), true).Length > 0)
                .ToArray();
            // Returning null instead of an empty array makes Having skip the type, so Configure
            // runs only for types with at least one such property.
            return matches.Length > 0 ? matches : null;
        }
    }
}
