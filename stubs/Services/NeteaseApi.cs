// Stand-in for the Netease Cloud Music web API (music.163.com): the same paths and JSON fields,
// answered from the catalogue. QR sign-in: a key waits (801) until the tester's "phone" calls
// POST /stub/netease/phone/scan?key=K (802) and /stub/netease/phone/confirm?key=K (803, which
// sets MUSIC_U for the catalogue's account). Every sign-in is unpaid until the tester calls
// POST /stub/netease/vip?vipType=11 with that sign-in's cookie.
using System.Collections.Concurrent;
using System.Text.Json;

namespace FenreRen.Stubs.Services;

public static class NeteaseApi
{
    sealed class Session { public long Uid; public int VipType; }
    sealed class QrKey { public int Code = 801; public DateTime Made = DateTime.UtcNow; }

    static readonly string[] Levels = { "standard", "higher", "exhigh", "lossless", "hires" };
    static readonly int[] Brs = { 128000, 192000, 320000, 900000, 1900000 };

    public static void Map(WebApplication app)
    {
        var cat = app.Services.GetRequiredService<Catalogue>();
        var keys = new ConcurrentDictionary<string, QrKey>();
        var sessions = new ConcurrentDictionary<string, Session>();
        Session SessionOf(HttpRequest r) =>
            r.Cookies.TryGetValue("MUSIC_U", out var u) && u != null && sessions.TryGetValue(u, out var s) ? s : null;

        Api(app, "/api/login/qrcode/unikey", (r, p) =>
        {
            string key = Guid.NewGuid().ToString("N");
            keys[key] = new QrKey();
            return new { code = 200, unikey = key };
        });
        Api(app, "/api/login/qrcode/client/login", (r, p) =>
        {
            if (!keys.TryGetValue(p("key") ?? "", out var k) || DateTime.UtcNow - k.Made > TimeSpan.FromMinutes(5))
                return new { code = 800, message = "二维码不存在或已过期" };
            if (k.Code == 801) return new { code = 801, message = "等待扫码" };
            if (k.Code == 802) return new { code = 802, message = "授权中", nickname = cat.Account.Nickname };
            keys.TryRemove(p("key"), out _);
            string token = Convert.ToHexString(Guid.NewGuid().ToByteArray()) + Convert.ToHexString(Guid.NewGuid().ToByteArray());
            sessions[token] = new Session { Uid = cat.Account.Uid };
            r.HttpContext.Response.Headers.Append("Set-Cookie", "MUSIC_U=" + token + "; Max-Age=1296000; Path=/; HTTPOnly");
            r.HttpContext.Response.Headers.Append("Set-Cookie", "__csrf=" + token[..32].ToLowerInvariant() + "; Max-Age=1296010; Path=/");
            return new { code = 803, message = "授权登陆成功" };
        });
        Api(app, "/stub/netease/phone/{step}", (r, p) =>
        {
            if (!keys.TryGetValue(p("key") ?? "", out var k)) return new { code = 404, message = "no such key" };
            string step = (string)r.RouteValues["step"];
            if (step == "scan" && k.Code == 801) k.Code = 802;
            else if (step == "confirm" && k.Code == 802) k.Code = 803;
            else return new { code = 400, message = "cannot " + step + " at " + k.Code };
            return new { code = 200, message = "ok" };
        });
        Api(app, "/stub/netease/vip", (r, p) =>
        {
            var s = SessionOf(r);
            if (s == null) return new { code = 301, message = "not signed in" };
            s.VipType = int.Parse(p("vipType") ?? "11");
            return new { code = 200, message = "ok" };
        });
        Api(app, "/api/nuser/account/get", (r, p) =>
        {
            var s = SessionOf(r);
            if (s == null) return new { code = 200, account = (object)null, profile = (object)null };
            return new
            {
                code = 200,
                account = (object)new { id = s.Uid, userName = "1_" + s.Uid, type = 1, vipType = s.VipType },
                profile = (object)new { userId = s.Uid, nickname = cat.Account.Nickname, avatarUrl = Catalogue.MediaUrl(r, cat.Account.Avatar), vipType = s.VipType },
            };
        });
        Api(app, "/api/cloudsearch/pc", (r, p) =>
        {
            var all = cat.Search(p("s"));
            int limit = int.Parse(p("limit") ?? "30"), offset = int.Parse(p("offset") ?? "0");
            return new { code = 200, result = new { songs = all.Skip(offset).Take(limit).Select(s => SongJson(r, s, true)), songCount = all.Count } };
        });
        Api(app, "/api/v3/song/detail", (r, p) =>
        {
            var songs = JsonDocument.Parse(p("c") ?? "[]").RootElement.EnumerateArray()
                .Select(e => cat.ById(e.GetProperty("id").GetInt64())).Where(s => s != null).ToList();
            return new { code = 200, songs = songs.Select(s => SongJson(r, s, false)), privileges = songs.Select(Privilege) };
        });
        Api(app, "/api/song/lyric", (r, p) =>
        {
            var s = cat.ById(long.Parse(p("id") ?? "0"));
            if (s == null) return new { code = 404, message = "no song" };
            return new { code = 200, lrc = new { version = 1, lyric = s.Lrc ?? "" }, tlyric = new { version = 1, lyric = s.Tlyric ?? "" } };
        });
        Api(app, "/api/song/enhance/player/url/v1", (r, p) =>
        {
            var ids = JsonSerializer.Deserialize<long[]>(p("ids") ?? "[]");
            bool vip = SessionOf(r)?.VipType > 0;
            return new { code = 200, data = ids.Select(id => UrlJson(r, cat.ById(id), id, p("level"), p("encodeType"), vip)) };
        });
        Api(app, "/api/user/playlist", (r, p) =>
        {
            // Only the catalogue account's own uid gets playlists and any other uid gets an empty
            // list, while the real API lists another user's public playlists.
            bool mine = long.Parse(p("uid") ?? "0") == cat.Account.Uid;
            return new
            {
                code = 200, more = false,
                playlist = (mine ? cat.Playlists : []).Select(l => new
                {
                    id = l.Id, name = l.Name, coverImgUrl = Catalogue.MediaUrl(r, l.Cover), trackCount = l.Songs.Length,
                    specialType = l.Liked ? 5 : 0, userId = cat.Account.Uid,
                    creator = new { userId = cat.Account.Uid, nickname = cat.Account.Nickname },
                }),
            };
        });
        Api(app, "/api/v6/playlist/detail", (r, p) =>
        {
            var l = cat.Playlists.FirstOrDefault(x => x.Id.ToString() == p("id"));
            if (l == null) return new { code = 404, message = "歌单不存在" };
            // Only trackIds are returned here, while the real detail response also carries a
            // tracks array with song details.
            return new
            {
                code = 200,
                playlist = new { id = l.Id, name = l.Name, trackCount = l.Songs.Length, trackIds = l.Songs.Select(id => new { id }) },
            };
        });
    }

    // The real API takes its parameters from the form of a POST or the query of a GET.
    static void Api(WebApplication app, string path, Func<HttpRequest, Func<string, string>, object> answer)
    {
        app.MapMethods(path, ["GET", "POST"], async (HttpContext c) =>
        {
            var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
            string P(string k) => form != null && form.ContainsKey(k) ? form[k].ToString() : c.Request.Query.ContainsKey(k) ? c.Request.Query[k].ToString() : null;
            return Results.Json(answer(c.Request, P));
        });
    }

    static object Privilege(Song s) => new { id = s.Id, st = s.NoCopyright ? -200 : 0, fee = Fee(s), maxbr = s.Flac != null ? 999000 : 320000 };

    static int Fee(Song s) => s.Vip ? 1 : s.Paid ? 4 : 0;

    /// <summary>
    /// Each artist is given id 0 here, while the real API returns every artist's own id.
    /// </summary>
    static object SongJson(HttpRequest r, Song s, bool withPrivilege) => new
    {
        id = s.Id, name = s.Name, dt = s.DurationMs, fee = Fee(s),
        ar = s.Artists.Select(a => new { id = 0, name = a }),
        al = new { id = s.AlbumId, name = s.Album, picUrl = Catalogue.MediaUrl(r, s.Cover) },
        privilege = withPrivilege ? Privilege(s) : null,
    };

    static object UrlJson(HttpRequest r, Song s, long id, string level, string encodeType, bool vip)
    {
        if (s == null || s.NoCopyright || (s.Paid && !vip))
            return new { id, url = (string)null, br = 0, size = 0L, type = (string)null, level = (string)null, code = s == null || s.NoCopyright ? 404 : -110, fee = s == null ? 0 : Fee(s), freeTrialInfo = (object)null };
        if (s.Vip && !vip)
            return File(r, s, id, s.Trial, 0, new { start = 0, end = 2 });
        int want = Array.IndexOf(Levels, level);
        // The level is capped at lossless (index 3), and that cap applies only for a VIP asking
        // for flac on a song with a Flac file; otherwise the cap is exhigh, so hires is never
        // served, although the real API serves hires to eligible accounts. Example: a VIP asking
        // for level hires with encodeType flac on a song with a Flac file gives want 4 and cap 3,
        // so i is 3 and the answer is the lossless flac.
        int cap = s.Flac != null && vip && encodeType == "flac" ? 3 : 2;
        int i = Math.Min(want < 0 ? 2 : want, cap);
        return File(r, s, id, i >= 3 ? s.Flac : s.Mp3, i, null);
    }

    static object File(HttpRequest r, Song s, long id, string file, int level, object trial) => new
    {
        id, url = Catalogue.MediaUrl(r, file), br = Brs[level], size = new FileInfo(Path.Combine(r.HttpContext.RequestServices.GetRequiredService<Catalogue>().MediaDir, file)).Length,
        type = level >= 3 ? "flac" : "mp3", level = Levels[level], code = 200, fee = Fee(s), freeTrialInfo = trial,
    };
}
