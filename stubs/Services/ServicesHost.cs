// Stand-in host of all outside services (see Program.cs): starts Kestrel on 127.0.0.1 with HTTPS,
// loads the catalogue beside the program and serves its media files under /media/.
using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace FenreRen.Stubs.Services;

public sealed class ServicesHost : IDisposable
{
    public WebApplication App { get; private set; }
    public Catalogue Catalogue { get; private set; }
    public int Port { get; private set; }
    /// <summary>https://127.0.0.1:PORT</summary>
    public string BaseUrl { get; private set; }
    /// <summary>The settings (environment variables) that point the project's clients here.</summary>
    public Dictionary<string, string> Env { get; } = new Dictionary<string, string>();

    public static ServicesHost Start(int port = 0)
    {
        ServicesCert.Trust();
        var cert = ServicesCert.MakeServerCert();
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IHostLifetime, NoSignals>();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
        var cat = Catalogue.Load(Path.Combine(AppContext.BaseDirectory, "catalogue.json"));
        builder.Services.AddSingleton(cat);
        var app = builder.Build();
        app.UseWebSockets();
        app.MapGet("/media/{file}", (string file) => cat.Media(file));
        Program.MapAll(app);
        app.StartAsync().GetAwaiter().GetResult();
        var h = new ServicesHost { App = app, Catalogue = cat };
        string url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        h.Port = new Uri(url).Port;
        h.BaseUrl = "https://127.0.0.1:" + h.Port;
        h.Env["FENREREN_NETEASE_BASE"] = h.BaseUrl;
        h.Env["FENREREN_QQ_BASE"] = h.BaseUrl;
        h.Env["FENREREN_QQ_MQTT"] = "127.0.0.1:" + h.Port;
        h.Env["FENREREN_PHOTON_RELAY"] = h.BaseUrl;
        h.Env["FENREREN_STAGE_API"] = h.BaseUrl + "/stage";
        return h;
    }

    public void Stop()
    {
        var app = App;
        App = null;
        if (app == null) return;
        app.StopAsync().GetAwaiter().GetResult();
        app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public void Dispose() { Stop(); }

    // In-process (tests) the host must not take the process's Ctrl+C / SIGTERM; Program.Main handles them.
    sealed class NoSignals : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken ct) => Task.CompletedTask;
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }
}
