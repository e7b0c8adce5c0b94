using System;

namespace Com.ZalnoVel.Common.Attributes
{
    /// <summary>A database id ("biz", "sys") that holds the model's table; one per database.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class DBAttribute : Attribute
    {
        public DBAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }
}
