namespace FenreRen.Core.Netease
{
    /// <summary>网易云扫码登录的状态。Error 不是终态，面板会接着轮询。</summary>
    public enum QrState
    {
        Waiting,
        Scanned,
        Success,
        Expired,
        RiskBlocked,
        Error,
    }

    /// <summary>网易云扫码登录轮询的结果</summary>
    public sealed class QrLoginResult
    {
        public QrState State = QrState.Error;
        public string CookieText = "";
        public string RawMessage = "";
    }
}
