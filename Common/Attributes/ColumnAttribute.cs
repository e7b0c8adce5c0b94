using System;

namespace Com.ZalnoVel.Common.Attributes
{
    /// <summary>
    /// A mapped property: column name and one of the SqlType types, written as typeof(...)
    /// (e.g. [Column("id", typeof(int), IsPrimaryKey = true)]).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string name, Type type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; set; }

        public Type Type { get; set; }

        public bool IsPrimaryKey { get; set; }
    }
}
