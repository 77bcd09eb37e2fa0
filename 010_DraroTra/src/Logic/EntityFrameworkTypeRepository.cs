/*
 * Lists entity types and their column names through reflection. GetEntityTypes turns each generic
 * public property of TModel into a definition named after its first type argument. GetColumns
 * takes one such type and returns, sorted by name, the properties that IsColumn accepts and whose
 * type name contains neither an ignored namespace nor "Collection".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace DraroTra.Logic
{
    public class EntityFrameworkTypeRepository<TModel>
    {
        public IEnumerable<Database.EfColumnDefinition> GetEntityTypes()
        {
            // A property typed List<Order> yields Name "Order" and Type Order; when there are
            // several type arguments, only the first counts.
            return typeof(TModel).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType.IsGenericType)
                .Select(p => p.PropertyType.GetGenericArguments()[0])
                .Select(p => new Database.EfColumnDefinition() { Name = p.Name, Type = p });
        }

        public IEnumerable<string> GetColumns(Type entity, IEnumerable<string> nameSpacesToIgnore)
        {
            // Ignore entries match as substrings anywhere in the property type's full name.
            return entity.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => IsColumn(p)
                            && !nameSpacesToIgnore.Any(n => p.PropertyType.FullName.Contains(n))
                            && !p.PropertyType.FullName.Contains("Collection"))
                .Select((p, i) => new { Index = i, Property = p, Name = p.Name })
                .ToArray()
                .Select(p => p.Name)
                .OrderBy(p => p);
        }

        /// <summary>
        /// GetSetMethod() without arguments finds only a public setter, so a property with a
        /// private set is rejected.
        /// </summary>
        public bool IsColumn(PropertyInfo prop)
        {
            //this column type doesnt support directly setting and retrieving the value
            if (!prop.CanWrite || !prop.CanRead || prop.GetSetMethod() == null)
            {
                return false;
            }
            //only properties whose declaring class holds a compiler-generated backing field are columns
            if (prop.DeclaringType != null && prop.DeclaringType.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Any(f => f.Name.Contains("<" + prop.Name + ">")))
            {
                return true;
            }
            return false;
        }
    }
}
