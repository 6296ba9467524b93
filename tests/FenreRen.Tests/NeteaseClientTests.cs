/*
 * Runs NeteaseClient against the services fixture shared through ServicesCollection, which answers
 * the music API and extra endpoints that let a test act as the phone or change account state. Most
 * tests begin with NewClient, a client with a zero throttle and no saved login. SignIn walks the
 * QR login through its waiting, scanned and success states by posting the scan and confirm
 * requests between polls, then installs the returned cookie. The cookie is saved to
 * CookieStore.FilePath, so signed-in tests end with Logout, which deletes that file.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using FenreRen.Core;
using FenreRen.Core.Netease;
using Xunit;

namespace FenreRen.Tests
{
    [Collection(ServicesCollection.Name)]
    public class NeteaseClientTests
    {
        const long Vip = 1901003, NoCopyright = 1901004, Flac = 1901006;
        readonly ServicesFixture _svc;
        public NeteaseClientTests(ServicesFixture svc) { _svc = svc; }

        static NeteaseClient NewClient()
        {
            var c = new NeteaseClient(new Throttle(0, 0));
            // Logout runs before the client is used, so a cookie file left by an earlier test
            // cannot sign this client in.
            c.Logout();
            return c;
        }

        // The tester's phone (and the tester's VIP call) on the stand-in.
        void Tester(string path, string cookie = null)
        {
            // Posts to a fixture endpoint, with a cookie when one is given, and fails the test
            // unless the reply contains code 200.
            using var http = new HttpClient();
            var req = new HttpRequestMessage(HttpMethod.Post, _svc.Host.BaseUrl + path);
            if (cookie != null) req.Headers.Add("Cookie", cookie);
            Assert.Contains("\"code\":200", http.Send(req).Content.ReadAsStringAsync().Result);
        }

        NeteaseClient SignIn()
        {
            var c = NewClient();
            // QrBeginAsync returns the key that the scan and confirm requests name. Each poll must
            // see the state move exactly one step, so every request goes strictly between two
            // polls.
            string key = c.QrBeginAsync().Result;
            Assert.Equal(QrState.Waiting, c.QrPollAsync(key).Result.State);
            Tester("/stub/netease/phone/scan?key=" + key);
            Assert.Equal(QrState.Scanned, c.QrPollAsync(key).Result.State);
            Tester("/stub/netease/phone/confirm?key=" + key);
            var ok = c.QrPollAsync(key).Result;
            Assert.Equal(QrState.Success, ok.State);
            Assert.StartsWith("MUSIC_U=", ok.CookieText);
            c.SetCookie(ok.CookieText);
            return c;
        }

        [Fact]
        public void Search_maps_songs()
        {
            using var c = NewClient();
            var songs = c.SearchAsync("night", 10, 0, CancellationToken.None).Result;
            var s = Assert.Single(songs);
            Assert.Equal(("Night Drive", "Nova/Kite", "City Lights", 5000L), (s.Name, s.Artists, s.Album, s.DurationMs));
            Assert.EndsWith("/media/c2.png", s.AlbumPicUrl);
            // For this song the search result carries a PrivilegeSt of -200. With 1 as the third
            // argument, the query for 白羽 returns two songs.
            Assert.Equal(-200, c.SearchAsync("旧城", 10, 0, CancellationToken.None).Result.Single().PrivilegeSt);
            Assert.Equal(2, c.SearchAsync("白羽", 10, 1, CancellationToken.None).Result.Count);
        }

        [Fact]
        public void Lyric_has_translation()
        {
            using var c = NewClient();
            var l = c.GetLyricAsync(1901002, CancellationToken.None).Result;
            Assert.Contains("Headlights on the empty road", l.Lrc);
            Assert.Contains("空荡的路上车灯亮起", l.Translated);
        }

        [Fact]
        public void Unpaid_account_gets_trial_as_minus_110_and_lossless_steps_down_to_mp3()
        {
            using var c = NewClient();
            // Without a login, the VIP song returns code -110 and is flagged trial-only. The
            // lossless song asked for at level 4 comes back as an exhigh mp3.
            var vip = c.GetBestUrlAsync(Vip, 3, CancellationToken.None).Result;
            Assert.Equal(-110, vip.Code);
            Assert.True(vip.IsTrialOnly);
            var flac = c.GetBestUrlAsync(Flac, 4, CancellationToken.None).Result;
            Assert.True(flac.Ok);
            Assert.Equal(("exhigh", "mp3"), (flac.Level, flac.Type));
            Assert.False(c.GetBestUrlAsync(NoCopyright, 0, CancellationToken.None).Result.Ok);
        }

        [Fact]
        public void Qr_sign_in_saves_cookie_and_account_shows_vip_only_after_tester_call()
        {
            using var c = SignIn();
            Assert.True(c.HasLogin);
            Assert.Contains("MUSIC_U=", File.ReadAllText(CookieStore.FilePath));
            // After sign-in, VipType is known and is 0. Once the fixture's vip endpoint sets 11
            // for this cookie, level 5 gives a .flac URL, level 3 still gives .mp3, and the VIP
            // song plays.
            c.RefreshAccount();
            Assert.True(c.VipKnown && c.AccountValid);
            Assert.Equal(0, c.VipType);
            Tester("/stub/netease/vip?vipType=11", c.CookieText);
            c.RefreshAccount();
            Assert.Equal(11, c.VipType);
            Assert.True(c.HasVip);
            Assert.EndsWith(".flac", c.GetBestUrlAsync(Flac, 5, CancellationToken.None).Result.Url);
            Assert.EndsWith(".mp3", c.GetBestUrlAsync(Flac, 3, CancellationToken.None).Result.Url);
            Assert.True(c.GetBestUrlAsync(Vip, 3, CancellationToken.None).Result.Ok);
            // Logout both clears the login and deletes the cookie file.
            c.Logout();
            Assert.False(c.HasLogin);
            Assert.False(File.Exists(CookieStore.FilePath));
        }

        [Fact]
        public void Playlists_of_signed_in_user_start_with_liked_list()
        {
            using var c = SignIn();
            var lists = c.GetPlaylistsAsync(0, CancellationToken.None).Result;
            Assert.Equal(2, lists.Count);
            Assert.True(lists[0].IsFavorites);
            Assert.False(lists[1].IsFavorites);
            // Playlist ids are strings, so the id is parsed to long for the songs call. The liked
            // list comes first.
            var songs = c.GetPlaylistSongsAsync(long.Parse(lists[0].Id), 2, CancellationToken.None).Result;
            Assert.Equal(new[] { "Night Drive", "晴天回声" }, songs.Select(s => s.Name));
            c.Logout();
        }

        [Fact]
        public void Stale_cookie_is_known_invalid_and_unknown_key_is_expired()
        {
            using var c = NewClient();
            // A cookie the service no longer accepts still counts as a login. After RefreshAccount
            // the VIP state is known and the account is marked invalid.
            c.SetCookie("MUSIC_U=gone; __csrf=x");
            c.RefreshAccount();
            Assert.True(c.HasLogin);
            Assert.True(c.VipKnown);
            Assert.False(c.AccountValid);
            // A QR key the service never issued polls as Expired.
            Assert.Equal(QrState.Expired, c.QrPollAsync("nope").Result.State);
            c.Logout();
        }
    }
}
