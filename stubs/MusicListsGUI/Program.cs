// Stands in for the outside MusicListsGUI desktop collector that local mode starts: only what
// 001's LocalBridge calls, /api/health and /api/progress on the first free port of
// 127.0.0.1:8765-8775. progress is null ("nothing playing") until something feeds it.
using System;
using System.Net;
using System.Text;
using System.Threading;

static class Program
{
    const int PortFrom = 8765, PortTo = 8775;
    static readonly object Gate = new object();
    static string ProgressJson = "null";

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
        while (true)
        {
            var ctx = http.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    static void Serve(HttpListenerContext ctx)
    {
        string body;
        switch (ctx.Request.Url.AbsolutePath)
        {
            case "/api/health": body = "{\"ok\":true}"; break;
            case "/api/progress": lock (Gate) body = "{\"progress\":" + ProgressJson + "}"; break;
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
