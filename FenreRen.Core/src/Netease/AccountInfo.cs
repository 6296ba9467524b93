/*
 * Holds the signed-in account's uid, nickname, avatar and membership fields; LoggedIn and HasVip
 * are computed on every read from UserId and VipType.
 */
namespace FenreRen.Core.Netease
{
    /// <summary>当前登录账号的身份信息</summary>
    public sealed class AccountInfo
    {
        /// <summary>uid，未登录时为 0</summary>
        public long UserId;

        public string Nickname = "";

        public string AvatarUrl = "";

        /// <summary>
        /// 会员等级。黑胶 VIP 是 11，非零即会员。
        /// </summary>
        public int VipType;

        /// <summary>会员标签，给 UI 直接显示用</summary>
        public string VipLabel = "";

        public bool LoggedIn
        {
            get { return UserId > 0; }
        }

        public bool HasVip
        {
            get { return VipType > 0; }
        }

        public static string LabelOf(int vipType)
        {
            // Zero or negative means non-member, 11 has its own label, and any other value such as
            // 5 gets the generic label with the number appended.
            if (vipType <= 0) { return "非会员"; }
            if (vipType == 11) { return "黑胶VIP"; }
            return "会员(vipType=" + vipType + ")";
        }
    }
}
