/*
 * Maps the per-user "configure" table in the "biz" database, where UserId is the only column
 * besides Id.
 */
using Com.ZalnoVel.Common.Attributes;

namespace Com.ZalnoVel.Model.DataBaseModel
{
    /// <summary>
    /// Per-user settings.
    /// </summary>
    [DB("biz")]
    [Table("configure", "cf")]
    public class Configure : ModelBase
    {
        [Column("s_user_id", typeof(string))]
        public string UserId { get; set; }
    }
}
