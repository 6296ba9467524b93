/*
 * Exercises the QQ half of MusicSources against the services fixture's host: search, play URL,
 * lyric, phone and app QR sign-in, paid songs and playlists. Each test gets its own MusicSources,
 * logged out in the constructor and again in Dispose. The sign-in flows move forward only when the
 * test posts to the host's tester endpoints between polls, so each poll's expected state depends
 * on exactly which posts came before it. Every async call is blocked on with .Result, so the tests
 * run synchronously.
 */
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
        /// <summary>
        /// One HttpClient is shared by every test in the class, both for tester posts and for
        /// downloading pictures and audio.
        /// </summary>
        static readonly HttpClient Http = new HttpClient();
        readonly ServicesFixture _f;
        readonly MusicSources _src = new MusicSources();

        /// <summary>
        /// Logging out at construction gives each test the unsigned starting state that the
        /// login-line and sign-in tests assume.
        /// </summary>
        public QqTests(ServicesFixture f) { _f = f; _src.QQ.Logout(); }

        public void Dispose() { _src.QQ.Logout(); _src.Dispose(); }

        // The phone (or the app) of the tester, or the paying tester.
        void Tester(string path) { Http.PostAsync(_f.Host.BaseUrl + path, null).Result.EnsureSuccessStatusCode(); }

        /// <summary>
        /// Assert.Single fails the test unless the search returns exactly one song for the keyword.
        /// </summary>
        SongInfo Find(string keyword) { return Assert.Single(_src.SearchAsync(Platform.QQ, keyword, 10, 0).Result); }

        /// <summary>
        /// The QR login must step Waiting → Scanned → Success, and each step needs its tester post
        /// first. Polling before a post must still report the earlier state. The final cookie text
        /// must carry qqmusic_key=.
        /// </summary>
        void PhoneSignIn()
        {
            // The begin call must return bytes that PngDecoder can turn into an image.
            Assert.NotNull(PngDecoder.Decode(_src.QQ.QrBeginAsync().Result));
            Assert.Equal(QqLoginResult.QqLoginState.Waiting, _src.QQ.QrPollAsync().Result.State);
            Tester("/stub/qq/phone/scan");
            Assert.Equal(QqLoginResult.QqLoginState.Scanned, _src.QQ.QrPollAsync().Result.State);
            Tester("/stub/qq/phone/confirm");
            var r = _src.QQ.QrPollAsync().Result;
            Assert.Equal(QqLoginResult.QqLoginState.Success, r.State);
            Assert.Contains("qqmusic_key=", r.CookieText);
        }

        [Fact]
        public void SearchUrlAndLyric()
        {
            // Every field below is checked against the single match, so a change in how search
            // rows are mapped shows up here.
            SongInfo s = Find("Night Drive");
            Assert.Equal("001FrA1xQ02Zt", s.SourceId);
            Assert.Equal(2901002, s.Id);
            Assert.Equal("Nova/Kite", s.Artists);
            Assert.Equal(5000, s.DurationMs);
            // The album picture URL must be reachable and return a non-empty body.
            Assert.True(Http.GetByteArrayAsync(s.AlbumPicUrl).Result.Length > 0);
            SongUrlResult u = _src.GetUrlAsync(s).Result;
            // Explain() supplies the failure message, so a failed URL lookup shows why it failed.
            Assert.True(u.Ok, u.Explain());
            Assert.Equal("mp3", u.Type);
            Assert.True(Http.GetByteArrayAsync(u.Url).Result.Length > 0);
            LyricResult l = _src.GetLyricAsync(s).Result;
            Assert.Contains("Headlights on the empty road", l.Lrc);
            // The translated lyric comes back in its own field, apart from the original Lrc.
            Assert.Contains("空荡的路上车灯亮起", l.Translated);
        }

        [Fact]
        public void PhoneQrSignInSavesCookie()
        {
            PhoneSignIn();
            // After sign-in the cookie must be both active in memory and saved to QqCookieStore.
            Assert.True(_src.QQ.HasLogin);
            Assert.Contains("qqmusic_key=", QqCookieStore.Load());
            Assert.Equal("QQ音乐已登录", _src.LoginLine(Platform.QQ));
        }

        [Fact]
        public void AppQrSignInThroughPushBroker()
        {
            var log = new System.Collections.Generic.List<string>();
            // Log lines are captured under a lock, since the hook may be called from other
            // threads. The hook is cleared in finally so later tests don't write into this list.
            PluginHooks.LogInfo = m => { lock (log) log.Add(m); };
            try { Assert.NotNull(PngDecoder.Decode(_src.QQ.AppQrBeginAsync().Result)); }
            finally { PluginHooks.LogInfo = null; }
            // The broker sent the first CONNECT on to a node (0x9C + Server Reference).
            Assert.Contains(log, m => m.Contains("/ws/handshake/127.0.0.1:"));
            // App polling is synchronous, unlike QrPollAsync, but it follows the same
            // Waiting/Scanned/Success steps driven by the app endpoints.
            Assert.Equal(QqLoginResult.QqLoginState.Waiting, _src.QQ.AppQrPoll().State);
            Tester("/stub/qq/app/scan");
            Assert.Equal(QqLoginResult.QqLoginState.Scanned, _src.QQ.AppQrPoll().State);
            Tester("/stub/qq/app/confirm");
            var r = _src.QQ.AppQrPoll();
            Assert.Equal(QqLoginResult.QqLoginState.Success, r.State);
            // The saved cookie must match the one returned by the successful poll exactly.
            Assert.Equal(r.CookieText, QqCookieStore.Load());
            Assert.True(_src.QQ.HasLogin);
            _src.QQ.AppQrStop();
        }

        [Fact]
        public void PaidSongGivesMinus110WhenUnpaid()
        {
            PhoneSignIn();
            SongInfo s = Find("Paper Moon");
            // Fee 1 marks the song as paid; while signed in without paying, the URL lookup must
            // return code -110.
            Assert.Equal(1, s.Fee);
            Assert.Equal(-110, _src.GetUrlAsync(s).Result.Code);
        }

        [Fact]
        public void LoginLineOnEachPlatform()
        {
            // Netease is logged out here; QQ is already logged out by the constructor, so both
            // lines show the unsigned text.
            _src.Netease.Logout();
            Assert.Equal("网易云未登录（会员曲会 -110）", _src.LoginLine(Platform.Netease));
            Assert.Equal("QQ音乐未登录（付费曲会取不到）", _src.LoginLine(Platform.QQ));
        }


        [Fact]
        public void PlaylistsAndLikedList()
        {
            PhoneSignIn();
            // A default cancellation token is passed, so the call is never cancelled.
            var lists = _src.QQ.GetPlaylistsAsync(default).Result;
            Assert.Equal(2, lists.Count);
            // Exactly one of the two lists must be marked as favourites, and its DirId must be
            // 201.
            PlaylistInfo liked = Assert.Single(lists, p => p.IsFavorites);
            Assert.Equal(201, liked.DirId);
            var songs = _src.QQ.GetPlaylistSongsAsync(liked, 2, default).Result;
            // The song names are compared in order, so the order of the returned list matters.
            Assert.Equal(new[] { "Night Drive", "晴天回声" }, songs.ConvertAll(x => x.Name));
        }
    }
}
