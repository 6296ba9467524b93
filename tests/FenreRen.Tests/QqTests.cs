using System;
using System.Net.Http;
using FenreRen.Core;
using FenreRen.Core.Netease;
using FenreRen.Core.Sources;
using Xunit;

namespace FenreRen.Tests
{
    /// <summary>The QQ side of MusicSources against the services stand-in.</summary>
    [Collection(ServicesCollection.Name)]
    public sealed class QqTests : IDisposable
    {
        static readonly HttpClient Http = new HttpClient();
        readonly ServicesFixture _f;
        readonly Throttle _throttle = new Throttle(0, 0);
        readonly QqClient _qq;

        public QqTests(ServicesFixture f) { _f = f; _qq = new QqClient(_throttle); _qq.Logout(); }

        public void Dispose() { _qq.Logout(); _qq.Dispose(); _throttle.Dispose(); }

        // The phone (or the app) of the tester, or the paying tester.
        void Tester(string path) { Http.PostAsync(_f.Host.BaseUrl + path, null).Result.EnsureSuccessStatusCode(); }

        SongInfo Find(string keyword) { return Assert.Single(_qq.SearchAsync(keyword, 10, 0, default).Result); }

        void PhoneSignIn()
        {
            Assert.NotNull(PngDecoder.Decode(_qq.QrBeginAsync().Result));
            Assert.Equal(QqLoginResult.QqLoginState.Waiting, _qq.QrPollAsync().Result.State);
            Tester("/stub/qq/phone/scan");
            Assert.Equal(QqLoginResult.QqLoginState.Scanned, _qq.QrPollAsync().Result.State);
            Tester("/stub/qq/phone/confirm");
            var r = _qq.QrPollAsync().Result;
            Assert.Equal(QqLoginResult.QqLoginState.Success, r.State);
            Assert.Contains("qqmusic_key=", r.CookieText);
        }

        [Fact]
        public void SearchUrlAndLyric()
        {
            SongInfo s = Find("Night Drive");
            Assert.Equal("001FrA1xQ02Zt", s.SourceId);
            Assert.Equal(2901002, s.Id);
            Assert.Equal("Nova/Kite", s.Artists);
            Assert.Equal(5000, s.DurationMs);
            Assert.True(Http.GetByteArrayAsync(s.AlbumPicUrl).Result.Length > 0);
            SongUrlResult u = _qq.GetSongUrlAsync(s, 0, default).Result;
            Assert.True(u.Ok, u.Explain());
            Assert.Equal("mp3", u.Type);
            LyricResult l = _qq.GetLyricAsync(s, default).Result;
            Assert.Contains("Headlights on the empty road", l.Lrc);
            Assert.Contains("空荡的路上车灯亮起", l.Translated);
        }

        [Fact]
        public void PhoneQrSignInSavesCookie()
        {
            PhoneSignIn();
            Assert.True(_qq.HasLogin);
            Assert.Contains("qqmusic_key=", QqCookieStore.Load());
        }

        [Fact]
        public void AppQrSignInThroughPushBroker()
        {
            Assert.NotNull(PngDecoder.Decode(_qq.AppQrBeginAsync().Result));
            Assert.Equal(QqLoginResult.QqLoginState.Waiting, _qq.AppQrPoll().State);
            Tester("/stub/qq/app/scan");
            Assert.Equal(QqLoginResult.QqLoginState.Scanned, _qq.AppQrPoll().State);
            Tester("/stub/qq/app/confirm");
            var r = _qq.AppQrPoll();
            Assert.Equal(QqLoginResult.QqLoginState.Success, r.State);
            Assert.Equal(r.CookieText, QqCookieStore.Load());
            Assert.True(_qq.HasLogin);
            _qq.AppQrStop();
        }

        [Fact]
        public void PaidSongGivesMinus110WhenUnpaid()
        {
            PhoneSignIn();
            SongInfo s = Find("Paper Moon");
            Assert.Equal(1, s.Fee);
            Assert.Equal(-110, _qq.GetSongUrlAsync(s, 0, default).Result.Code);
        }


        [Fact]
        public void PlaylistsAndLikedList()
        {
            PhoneSignIn();
            var lists = _qq.GetPlaylistsAsync(default).Result;
            Assert.Equal(2, lists.Count);
            PlaylistInfo liked = Assert.Single(lists, p => p.IsFavorites);
            Assert.Equal(201, liked.DirId);
            var songs = _qq.GetPlaylistSongsAsync(liked, 2, default).Result;
            Assert.Equal(new[] { "Night Drive", "晴天回声" }, songs.ConvertAll(x => x.Name));
        }
    }
}
