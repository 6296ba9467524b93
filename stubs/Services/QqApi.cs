// Stand-in for the QQ Music web API (u.y.qq.com musicu.fcg, c.y.qq.com lyric and playlists, y.gtimg.cn
// covers) and the QQ sign-in hosts (ssl.ptlogin2.qq.com QR and poll, check_sig, graph.qq.com OAuth):
// the same paths and JSON fields, answered from the catalogue. Tester calls: /stub/qq/phone/{scan|confirm}
// plays phone QQ scanning the latest (or ?k=qrsig) QR; /stub/qq/vip?uin=&on= makes an account VIP
// (accounts are unpaid until then). The app sign-in and its push broker are in QqBroker.cs.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using QRCoder;

namespace FenreRen.Stubs.Services;

public static class QqApi
{
    public static void Map(WebApplication app)
    {
        var qq = new QqService(app.Services.GetRequiredService<Catalogue>());
        app.MapPost("/cgi-bin/musicu.fcg", qq.Musicu);
        app.MapGet("/lyric/fcgi-bin/fcg_query_lyric_new.fcg", qq.Lyric);
        app.MapGet("/rsc/fcgi-bin/fcg_user_created_diss", qq.Playlists);
        app.MapGet("/qzone/fcg-bin/fcg_ucc_getcdinfo_byids_cp.fcg", qq.PlaylistSongs);
        app.MapGet("/music/photo_new/{file}", qq.Cover);
        app.MapGet("/ptqrshow", qq.QrShow);
        app.MapGet("/ptqrlogin", qq.QrLogin);
        app.MapGet("/check_sig", qq.CheckSig);
        app.MapPost("/oauth2.0/authorize", qq.Authorize);
        app.MapPost("/stub/qq/phone/{step}", qq.Phone);
        app.MapPost("/stub/qq/vip", (long? uin, bool? on) =>
        {
            long u = uin ?? qq.Cat.Account.Uid;
            if (on ?? true) qq.Vip[u] = true; else qq.Vip.TryRemove(u, out _);
            return Results.Ok();
        });
        qq.Broker.Map(app);
    }
}

sealed class QqService
{
    public readonly Catalogue Cat;
    public readonly QqBroker Broker;
    public readonly ConcurrentDictionary<long, bool> Vip = new();
    readonly ConcurrentDictionary<string, long> _keys = new();     // qqmusic_key -> uin
    readonly ConcurrentDictionary<string, long> _tickets = new();  // "sig:"/"skey:"/"code:" + token -> uin
    readonly ConcurrentDictionary<string, PhoneQr> _qrs = new();   // qrsig -> QR
    string _lastQr;

    sealed class PhoneQr { public int State; public DateTime Made = DateTime.UtcNow; }  // 0 waiting, 1 scanned, 2 confirmed

    public QqService(Catalogue cat) { Cat = cat; Broker = new QqBroker(this); }

    public static string Token() => Guid.NewGuid().ToString("N").ToUpperInvariant();
    static string Origin(HttpRequest req) => req.Scheme + "://" + req.Host;
    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
    static IResult Json(JsonNode n) => Results.Content(n.ToJsonString(), "application/json; charset=utf-8");
    public static byte[] QrPng(string text) =>
        new PngByteQRCode(new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.M)).GetGraphic(3);

    static long Hash33(string s, long seed)
    {
        long h = seed;
        foreach (char c in s ?? "") h = (h + (h << 5) + c) & 0x7fffffff;
        return h;
    }

    /// <summary>A new music key for the account: what a finished sign-in hands out.</summary>
    public string IssueKey(long uin)
    {
        string key = "Q_H_L_" + Token();
        _keys[key] = uin;
        return key;
    }

    long Uin(HttpRequest req, string authst = null)
    {
        foreach (string k in new[] { authst, req.Cookies["qqmusic_key"], req.Cookies["musickey"], req.Cookies["qm_keyst"] })
            if (!string.IsNullOrEmpty(k) && _keys.TryGetValue(k, out long uin)) return uin;
        return 0;
    }

    Song ByMid(string mid) => Cat.Songs.FirstOrDefault(s => s.Mid == mid);

    /// <summary>
    /// Each singer carries only a name here, while the real song JSON also gives each singer its id
    /// and mid.
    /// </summary>
    JsonObject SongJson(Song s) => new()
    {
        ["id"] = s.QqId, ["mid"] = s.Mid, ["name"] = s.Name, ["title"] = s.Name,
        ["singer"] = new JsonArray(s.Artists.Select(a => (JsonNode)new JsonObject { ["name"] = a }).ToArray()),
        ["album"] = new JsonObject { ["id"] = s.AlbumId, ["mid"] = s.AlbumMid, ["name"] = s.Album },
        ["interval"] = s.DurationMs / 1000,
        ["pay"] = new JsonObject { ["pay_play"] = s.Vip || s.Paid ? 1 : 0 },
    };

    // ---- musicu.fcg: every top-level key but "comm" is one module call ----
    public async Task<IResult> Musicu(HttpRequest req, HttpResponse resp)
    {
        var body = await JsonNode.ParseAsync(req.Body) as JsonObject ?? new JsonObject();
        long uin = Uin(req, body["comm"]?["authst"]?.ToString());
        var res = new JsonObject { ["code"] = 0, ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        foreach (var (name, call) in body.ToList())
        {
            if (name == "comm") continue;
            var p = call?["param"] as JsonObject ?? new JsonObject();
            JsonNode data = (call?["module"] + "." + call?["method"]) switch
            {
                "music.search.SearchCgiService.DoSearchForQQMusicDesktop" => Search(p),
                "vkey.GetVkeyServer.CgiGetVkey" => Vkey(req, p, uin),
                "QQConnectLogin.LoginServer.QQLogin" => QqLogin(resp, p),
                "music.login.LoginServer.CreateQRCode" => Broker.CreateQr(),
                _ => null,
            };
            res[name] = data == null ? new JsonObject { ["code"] = 1000 } : new JsonObject { ["code"] = 0, ["data"] = data };
        }
        return Json(res);
    }

    /// <summary>
    /// The search_type parameter is ignored and the answer is always songs, while the real module
    /// returns albums, playlists or singers for other search types.
    /// </summary>
    JsonNode Search(JsonObject p)
    {
        int per = (int?)p["num_per_page"] ?? 20, page = Math.Max(1, (int?)p["page_num"] ?? 1);
        var all = Cat.Search(p["query"]?.ToString());
        var list = new JsonArray(all.Skip((page - 1) * per).Take(per).Select(s => (JsonNode)SongJson(s)).ToArray());
        return new JsonObject
        {
            ["meta"] = new JsonObject { ["sum"] = all.Count, ["curpage"] = page, ["perpage"] = per },
            ["body"] = new JsonObject { ["song"] = new JsonObject { ["list"] = list } },
        };
    }

    // Lossless (F000) only for VIP accounts; VIP-only and paid songs have no URL for unpaid accounts;
    // no hi-res (RS01) files exist.
    JsonNode Vkey(HttpRequest req, JsonObject p, long uin)
    {
        bool vip = uin != 0 && Vip.ContainsKey(uin);
        var mids = p["songmid"] as JsonArray ?? new JsonArray();
        var files = p["filename"] as JsonArray;
        var infos = new JsonArray();
        for (int i = 0; i < mids.Count; i++)
        {
            string mid = mids[i]?.ToString() ?? "", file = files?[i]?.ToString() ?? "M500" + mid + mid + ".mp3";
            Song s = ByMid(mid);
            string f = s == null || s.NoCopyright || ((s.Vip || s.Paid) && !vip) ? null
                : file.StartsWith("F000") ? (vip ? s.Flac : null) : file.StartsWith("M") ? s.Mp3 : null;
            infos.Add(new JsonObject
            {
                ["songmid"] = mid, ["filename"] = file, ["result"] = f == null ? 104003 : 0,
                ["purl"] = f == null ? "" : "media/" + f + "?guid=" + p["guid"] + "&vkey=" + Token() + "&uin=" + uin + "&fromtag=120032",
            });
        }
        return new JsonObject { ["sip"] = new JsonArray(Origin(req) + "/"), ["midurlinfo"] = infos };
    }

    /// <summary>
    /// Lyric and trans are always base64-encoded JSON, and query options such as format and
    /// nobase64 are ignored; on the real endpoint those options choose JSONP wrapping or plain
    /// text.
    /// </summary>
    public IResult Lyric(string songmid)
    {
        Song s = ByMid(songmid);
        if (s == null) return Json(new JsonObject { ["retcode"] = -1901, ["code"] = -1901, ["subcode"] = -1901 });
        return Json(new JsonObject { ["retcode"] = 0, ["code"] = 0, ["subcode"] = 0, ["lyric"] = B64(s.Lrc), ["trans"] = B64(s.Tlyric) });
    }

    public IResult Cover(string file)
    {
        // Only the 300x300 name form is stripped. Covers asked for at sizes such as R500x500 or
        // R800x800, which y.gtimg.cn serves, keep their prefix, match no album and give 404.
        string mid = file.Replace("T002R300x300M000", "").Replace(".jpg", "");
        Song s = Cat.Songs.FirstOrDefault(x => x.AlbumMid == mid);
        return s == null ? Results.NotFound() : Cat.Media(s.Cover);
    }

    // The liked list is dirid 201, the others count from 1. Only the signed-in owner sees them.
    public IResult Playlists(HttpRequest req, long hostuin)
    {
        if (hostuin == 0 || Uin(req) != hostuin) return Json(new JsonObject { ["code"] = 1000, ["msg"] = "need login" });
        int dir = 1;
        var list = new JsonArray(Cat.Playlists.Select(pl => (JsonNode)new JsonObject
        {
            ["tid"] = pl.Id, ["diss_name"] = pl.Name, ["diss_cover"] = Catalogue.MediaUrl(req, pl.Cover),
            ["song_cnt"] = pl.Songs.Length, ["dirid"] = pl.Liked ? 201 : dir++,
        }).ToArray());
        return Json(new JsonObject
        {
            ["code"] = 0,
            ["data"] = new JsonObject { ["hostuin"] = hostuin, ["hostname"] = Cat.Account.Nickname, ["totoal"] = list.Count, ["disslist"] = list },
        });
    }

    public IResult PlaylistSongs(long disstid, int? song_begin, int? song_num)
    {
        var pl = Cat.Playlists.FirstOrDefault(x => x.Id == disstid);
        if (pl == null) return Json(new JsonObject { ["code"] = 4000, ["cdlist"] = new JsonArray() });
        var songs = pl.Songs.Select(Cat.ById).Where(s => s != null).Skip(song_begin ?? 0).Take(song_num ?? 1000);
        return Json(new JsonObject
        {
            ["code"] = 0,
            ["cdlist"] = new JsonArray(new JsonObject
            {
                ["disstid"] = pl.Id.ToString(), ["dissname"] = pl.Name, ["songnum"] = pl.Songs.Length,
                ["songlist"] = new JsonArray(songs.Select(s => (JsonNode)SongJson(s)).ToArray()),
            }),
        });
    }

    // ---- phone-QQ QR sign-in: ptqrshow -> ptqrlogin (66/67/65/0) -> check_sig -> authorize -> QQLogin ----
    public IResult QrShow(HttpResponse resp)
    {
        string sig = Token();
        _qrs[sig] = new PhoneQr();
        _lastQr = sig;
        resp.Cookies.Append("qrsig", sig);
        return Results.File(QrPng("https://txz.qq.com/p?k=" + sig + "&f=716027609"), "image/png");
    }

    static IResult PtuiCb(string code, string url, string msg, string nick = "") =>
        Results.Content("ptuiCB('" + code + "','0','" + url + "','0','" + msg + "', '" + nick + "')", "application/javascript; charset=utf-8");

    public IResult QrLogin(HttpRequest req, long ptqrtoken)
    {
        string sig = req.Cookies["qrsig"];
        if (sig == null || !_qrs.TryGetValue(sig, out var qr) || Hash33(sig, 0) != ptqrtoken
            || DateTime.UtcNow - qr.Made > TimeSpan.FromMinutes(2))
            return PtuiCb("65", "", "二维码已失效。");
        if (qr.State == 0) return PtuiCb("66", "", "二维码未失效。");
        if (qr.State == 1) return PtuiCb("67", "", "二维码认证中。");
        _qrs.TryRemove(sig, out _);
        long uin = Cat.Account.Uid;
        string x = Token();
        _tickets["sig:" + x] = uin;
        return PtuiCb("0", Origin(req) + "/check_sig?pttype=1&uin=" + uin + "&service=ptqrlogin&ptsigx=" + x
            + "&s_url=https%3A%2F%2Fgraph.qq.com%2Foauth2.0%2Flogin_jump&ptlang=2052&aid=716027609&daid=383&pt_3rd_aid=100497308",
            "登录成功！", Cat.Account.Nickname);
    }

    public IResult CheckSig(HttpResponse resp, string ptsigx)
    {
        if (ptsigx == null || !_tickets.TryRemove("sig:" + ptsigx, out long uin)) return Results.StatusCode(403);
        string skey = Token();
        _tickets["skey:" + skey] = uin;
        resp.Cookies.Append("p_skey", skey);
        resp.Cookies.Append("p_uin", "o0" + uin);
        return Results.Redirect("https://graph.qq.com/oauth2.0/login_jump");
    }

    public async Task<IResult> Authorize(HttpRequest req)
    {
        var form = await req.ReadFormAsync();
        string skey = req.Cookies["p_skey"];
        if (skey == null || !_tickets.TryGetValue("skey:" + skey, out long uin) || form["g_tk"] != Hash33(skey, 5381).ToString())
            return Results.StatusCode(403);
        string code = Token();
        _tickets["code:" + code] = uin;
        string back = form["redirect_uri"];
        return Results.Redirect(back + (back.Contains('?') ? "&" : "?") + "code=" + code + "&state=" + form["state"]);
    }

    JsonNode QqLogin(HttpResponse resp, JsonObject p)
    {
        if (!_tickets.TryRemove("code:" + p["code"], out long uin)) return null;
        string key = IssueKey(uin);
        resp.Cookies.Append("uin", uin.ToString());
        resp.Cookies.Append("qqmusic_key", key);
        resp.Cookies.Append("qm_keyst", key);
        return new JsonObject { ["musicid"] = uin, ["musickey"] = key, ["expired_in"] = 259200 };
    }

    public IResult Phone(string step, string k)
    {
        if (!_qrs.TryGetValue(k ?? _lastQr ?? "", out var qr)) return Results.NotFound();
        if (step == "scan") qr.State = Math.Max(qr.State, 1);
        else if (step == "confirm") qr.State = 2;
        else return Results.NotFound();
        return Results.Ok();
    }
}
