using Com.ZalnoVel.Common.Attributes;

namespace Com.ZalnoVel.Model.DataBaseModel
{
    /// <summary>
    /// Base of every table model. Id is its only column, so Database.ParseColumns (derived class
    /// first, then the bases) puts the primary key last in Table.Columns.
    /// </summary>
    public abstract class ModelBase : Com.ZalnoVel.ICloneable
    {
        [Column("id", typeof(int), IsPrimaryKey = true)]
        public int Id { get; set; }

        /// <summary>A shallow copy of the same runtime type.</summary>
        public override object Clone()
        {
            return MemberwiseClone();
        }
    }
}
