using Com.ZalnoVel.Common.Attributes;

namespace Com.ZalnoVel.Model.DataBaseModel
{
    /// <summary>
    /// A signed-in (or the default) user with the device certificate the store issued.
    /// </summary>
    [DB("biz")]
    [Table("user", "u")]
    public class User : ModelBase
    {
        [Column("s_user_id", typeof(string))]
        public string UserId { get; set; }

        [Column("s_sdid", typeof(string))]
        public string Sdid { get; set; }

        [Column("s_sn", typeof(string))]
        public string SN { get; set; }

        /// <summary>Base64 of the UTF-8 PFX password.</summary>
        [Column("s_pfx_passwd", typeof(string))]
        public string PfxPasswd { get; set; }

        [Column("s_pfx_base64", typeof(string))]
        public string PfxBase64 { get; set; }

        [Column("i_balance", typeof(int))]
        public int Balance { get; set; }

        [Column("i_level", typeof(int))]
        public int Level { get; set; }

        [Column("b_first_login", typeof(bool))]
        public bool IsFirstLogin { get; set; }
    }
}
