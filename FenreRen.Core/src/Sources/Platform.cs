namespace FenreRen.Core.Sources
{
    /// <summary>
    /// 音乐平台。ToString() 会走网络（一起听）并进存档的键，名字不能改。
    /// </summary>
    public enum Platform
    {
        Netease = 0,
        QQ = 1,
    }
}
