using System;

namespace Com.ZalnoVel.Common.Attributes
{
    /// <summary>The SQL table of a model class and the alias its queries use.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class TableAttribute : Attribute
    {
        public TableAttribute(string name, string alias = null)
        {
            Name = name;
            Alias = alias;
        }

        public string Name { get; set; }

        public string Alias { get; set; }
    }
}
