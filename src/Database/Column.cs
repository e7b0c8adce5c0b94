/*
 * Describes one mapped table column: its name, value type and primary-key flag.
 */
using System;

namespace Com.ZalnoVel.Service.Database
{
    public class Column
    {
        public string Name { get; set; }
        public Type Type { get; set; }
        public bool IsPrimaryKey { get; set; }
    }
}
