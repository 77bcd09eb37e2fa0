/*
 * Plain property bag describing a column by name, .NET type, key and nullability flags, and
 * default value.
 */
namespace DraroTra.Logic.Database
{
    using System;

    public class EfColumnDefinition
    {
        public string Name { get; set; }
        public Type Type { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsNullable { get; set; }
        public object DefaultValue { get; set; }
    }
}
