using System;

namespace Com.ZalnoVel.Common.Attributes
{
    /// <summary>The CLR types a ColumnAttribute may name; Database maps each to a SQLite type.</summary>
    public static class SqlType
    {
        public static readonly Type INT = typeof(int);
        public static readonly Type FLOAT = typeof(double);
        public static readonly Type TEXT = typeof(string);
        public static readonly Type DATE_TIME = typeof(DateTime);
        public static readonly Type BOOLEAN = typeof(bool);
    }
}
