/*
 * One entry point for music search, play URLs and lyrics on both platforms. Each call goes to the
 * QQ client or the Netease client according to the platform. Both clients share one Throttle, so
 * their requests run one at a time with a random pause before each. QualityLevel is read on each
 * GetUrlAsync call, so a change applies to the next lookup.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FenreRen.Core.Netease;

namespace FenreRen.Core.Sources
{
    public sealed class MusicSources : IDisposable
    {
        public NeteaseClient Netease { get; private set; }
        public QqClient QQ { get; private set; }
        private readonly Throttle _throttle;

        // 0=自动 1=标准128k 2=较高192k 3=极高320k 4=无损FLAC 5=Hi-Res；QQ/网易共用标准化档位
        public int QualityLevel;

        public MusicSources()
        {
            // Shared by both clients, so requests to either service take their turn in the same
            // line.
            _throttle = new Throttle(200, 500);
            Netease = new NeteaseClient(_throttle);
            QQ = new QqClient(_throttle);
        }

        public string LoginLine(Platform p)
        {
            if (p == Platform.QQ)
                return QQ.HasLogin ? "QQ音乐已登录" : "QQ音乐未登录（付费曲会取不到）";
            if (!Netease.HasLogin) return "网易云未登录（会员曲会 -110）";
            // When the VIP status is not yet known, the account is refreshed first; if it is still
            // unknown, the plain "logged in" text below is used.
            if (!Netease.VipKnown) Netease.RefreshAccount();
            if (Netease.VipKnown && !Netease.AccountValid) return "网易云登录态已失效（面板里退出后重新扫码）";
            if (Netease.VipKnown && Netease.HasVip) return "网易云已登录 · " + (Netease.VipType == 11 ? "黑胶VIP" : "会员");
            if (Netease.VipKnown) return "网易云已登录 · 非会员（会员曲只能试听）";
            return "网易云已登录";
        }

        public Task<List<SongInfo>> SearchAsync(Platform platform, string keyword, int limit, int offset, CancellationToken ct = default)
        {
            // Any platform other than QQ is sent to Netease.
            return platform == Platform.QQ
                ? QQ.SearchAsync(keyword, limit, offset, ct)
                : Netease.SearchAsync(keyword, limit, offset, ct);
        }

        public Task<SongUrlResult> GetUrlAsync(SongInfo song, CancellationToken ct = default)
        {
            // A null song gives a failed result with code -1 instead of an exception.
            if (song == null) return Task.FromResult(new SongUrlResult { Code = -1, Message = "song 为空" });
            return song.Platform == Platform.QQ
                ? QQ.GetSongUrlAsync(song, QualityLevel, ct)
                : Netease.GetBestUrlAsync(song.Id, QualityLevel, ct);
        }

        public Task<LyricResult> GetLyricAsync(SongInfo song, CancellationToken ct = default)
        {
            if (song == null) return Task.FromResult(new LyricResult());
            return song.Platform == Platform.QQ
                ? QQ.GetLyricAsync(song, ct)
                : Netease.GetLyricAsync(song.Id, ct);
        }

        public void Dispose()
        {
            // Each dispose has its own try, so one failure does not skip the rest, and the shared
            // throttle goes last.
            try { if (Netease != null) Netease.Dispose(); } catch { }
            try { if (QQ != null) QQ.Dispose(); } catch { }
            try { _throttle.Dispose(); } catch { }
        }
    }
}
