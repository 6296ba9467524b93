// Stands in for the outside MusicListsGUI desktop collector that local mode starts: only what
// FenreRen's LocalBridge calls, /api/health and /api/progress on the first free port of
// 127.0.0.1:8765-8775. Like the real collector it starts MusicProgressReader when one lies beside
// it and follows its lines on the named pipe (QmProgress, or FENREREN_PROGRESS_PIPE here); the
// song's lyric comes from the Netease API (FENREREN_NETEASE_BASE). progress is null ("nothing
// playing") until a line with a song arrives.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

static class Program
{
    const int PortFrom = 8765, PortTo = 8775;
    static readonly object Gate = new object();
    static JsonElement? Last;           // the last pipe line with a song
    static string LyricKey = "";
    static List<object> LyricLines = new List<object>();
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static int Main()
    {
        HttpListener http = null;
        int port = PortFrom;
        for (; port <= PortTo && http == null; port++)
        {
            var h = new HttpListener();
            h.Prefixes.Add("http://127.0.0.1:" + port + "/");
            try { h.Start(); http = h; }
            catch (HttpListenerException) { h.Close(); }
        }
        if (http == null) { Console.Error.WriteLine("MusicListsGUI: no free port in " + PortFrom + "-" + PortTo); return 1; }
        Console.WriteLine("MusicListsGUI listening on 127.0.0.1:" + (port - 1));

        string pipe = Environment.GetEnvironmentVariable("FENREREN_PROGRESS_PIPE");
        if (string.IsNullOrEmpty(pipe)) pipe = "QmProgress";
        string reader = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "MusicProgressReader.exe" : "MusicProgressReader");
        if (File.Exists(reader))
        {
            try { Process.Start(new ProcessStartInfo(reader, "--pipe " + pipe) { UseShellExecute = false }); }
            catch (Exception ex) { Console.Error.WriteLine("MusicProgressReader: " + ex.Message); }
        }
        new Thread(() => Follow(pipe)) { IsBackground = true }.Start();

        while (true)
        {
            var ctx = http.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    /// <summary>Reads MusicProgressReader's JSON lines; while the pipe is gone nothing is playing.</summary>
    static void Follow(string pipe)
    {
        while (true)
        {
            try
            {
                using var c = new NamedPipeClientStream(".", pipe, PipeDirection.In);
                c.Connect(1000);
                using var r = new StreamReader(c, Encoding.UTF8);
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    var o = JsonDocument.Parse(line).RootElement;
                    bool song = o.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() != "";
                    lock (Gate) Last = song ? o : null;
                    if (song) Lyrics(t.GetString(), Str(o, "artist"));
                }
            }
            catch (Exception) { }
            lock (Gate) Last = null;
            Thread.Sleep(500);
        }
    }

    static string Str(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

    /// <summary>Starts the lyric lookup once per song; until it ends the song has no lines.</summary>
    static void Lyrics(string title, string artist)
    {
        string key = title + "|" + artist;
        lock (Gate)
        {
            if (key == LyricKey) return;
            LyricKey = key;
            LyricLines = new List<object>();
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                var lines = FetchLyric(title, artist);
                lock (Gate) if (key == LyricKey) LyricLines = lines;
            }
            catch (Exception ex) { Console.Error.WriteLine("lyric " + key + ": " + ex.Message); }
        });
    }

    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    static readonly Regex LrcTag = new Regex(@"\[(\d+):(\d+(?:\.\d+)?)\]");

    /// <summary>Netease search by title (the song whose artists the player names wins), then its LRC as lines.</summary>
    static List<object> FetchLyric(string title, string artist)
    {
        string api = Environment.GetEnvironmentVariable("FENREREN_NETEASE_BASE");
        if (string.IsNullOrEmpty(api)) api = "https://music.163.com";
        var songs = JsonDocument.Parse(Http.GetStringAsync(api + "/api/cloudsearch/pc?type=1&limit=10&s=" + Uri.EscapeDataString(title)).Result)
            .RootElement.GetProperty("result").GetProperty("songs").EnumerateArray().ToList();
        var song = songs.FirstOrDefault(x => Str(x, "name") == title && x.GetProperty("ar").EnumerateArray().All(a => artist.Contains(Str(a, "name"))));
        if (song.ValueKind == JsonValueKind.Undefined) return new List<object>();
        string lrc = JsonDocument.Parse(Http.GetStringAsync(api + "/api/song/lyric?lv=-1&tv=-1&id=" + song.GetProperty("id").GetInt64()).Result)
            .RootElement.GetProperty("lrc").GetProperty("lyric").GetString() ?? "";
        var lines = new List<(double timeMs, string text)>();
        foreach (var raw in lrc.Split('\n'))
        {
            var tags = LrcTag.Matches(raw);
            if (tags.Count == 0) continue;
            string text = raw.Substring(tags[^1].Index + tags[^1].Length).Trim();
            foreach (Match m in tags)
                lines.Add((int.Parse(m.Groups[1].Value) * 60000 + Math.Round(double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 1000), text));
        }
        return lines.OrderBy(l => l.timeMs).Select(l => (object)new { l.timeMs, l.text }).ToList();
    }

    static string Progress()
    {
        lock (Gate)
        {
            if (Last == null) return "null";
            var o = Last.Value;
            double pos = o.GetProperty("pos").GetDouble(), end = o.GetProperty("end").GetDouble();
            return JsonSerializer.Serialize(new
            {
                title = Str(o, "title"),
                artist = Str(o, "artist"),
                source = "QQMusic",
                positionMs = pos,
                endMs = end,
                remainingMs = Math.Max(0, end - pos),
                playing = Str(o, "status") == "Playing",
                ageMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - o.GetProperty("ts").GetInt64(),
                lyricsLines = LyricLines,
            }, Json);
        }
    }

    static void Serve(HttpListenerContext ctx)
    {
        string body;
        switch (ctx.Request.Url.AbsolutePath)
        {
            case "/api/health": body = "{\"ok\":true}"; break;
            case "/api/progress": body = "{\"progress\":" + Progress() + "}"; break;
            default: body = null; break;
        }
        try
        {
            ctx.Response.StatusCode = body == null ? 404 : 200;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            var b = Encoding.UTF8.GetBytes(body ?? "{}");
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }
        catch { }
    }
}
