using Com.ZalnoVel.Common.Attributes;

namespace Com.ZalnoVel.Model.DataBaseModel
{
    /// <summary>
    /// Global settings; row 1 is the only row (DBUtils.Upgrade inserts it at start-up).
    /// </summary>
    [DB("biz")]
    [Table("system", "s")]
    public class System : ModelBase
    {
        public System()
        {
            FirstRun = true;
        }

        [Column("b_auto_login", typeof(bool))]
        public bool AutoLogin { get; set; }

        [Column("s_last_login_userid", typeof(string))]
        public string LastLoginUserID { get; set; }

        [Column("b_first_run", typeof(bool))]
        public bool FirstRun { get; set; }
    }
}
