// Stand-in for a slow link to the music CDN (the probe's UrlSlow, F5): GET /slow/{file}?kbps=N sends a media
// file of the catalogue at about N KB/s (default 4), so its download takes seconds.
namespace FenreRen.Stubs.Services;

public static class SlowMediaApi
{
    public static void Map(WebApplication app)
    {
        var cat = app.Services.GetRequiredService<Catalogue>();
        app.MapGet("/slow/{file}", async (string file, int? kbps, HttpContext c) =>
        {
            string path = Path.Combine(cat.MediaDir, Path.GetFileName(file));
            if (!File.Exists(path)) { c.Response.StatusCode = 404; return; }
            byte[] data = await File.ReadAllBytesAsync(path);
            c.Response.ContentType = path.EndsWith(".flac") ? "audio/flac" : "audio/mpeg";
            c.Response.ContentLength = data.Length;
            int chunk = Math.Max(1, (kbps ?? 4) * 1024 / 10);
            for (int i = 0; i < data.Length; i += chunk)
            {
                await c.Response.Body.WriteAsync(data.AsMemory(i, Math.Min(chunk, data.Length - i)), c.RequestAborted);
                await c.Response.Body.FlushAsync(c.RequestAborted);
                await Task.Delay(100, c.RequestAborted);
            }
        });
    }
}
