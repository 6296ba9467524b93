// Stand-in for the outside services the project talks to: the Netease and QQ music web APIs (with
// their QR sign-in, audio and covers), the QQ app sign-in push broker, the Photon room relay and the
// lyric "Stage API" receiver. One ASP.NET Core program on 127.0.0.1 over HTTPS (ServicesCert).
//
// Convention: each service is a separate file with a static class XxxApi whose
// `public static void Map(WebApplication app)` adds its routes; it gets the catalogue with
// app.Services.GetRequiredService<Catalogue>() and keeps its own state. Add one `XxxApi.Map(app);`
// line to MapAll below, and, when its clients need another setting than the two base URLs, one line
// to ServicesHost.Env. Tests start it in-process with ServicesHost.Start(port).
//
// Run: dotnet run --project stubs/Services -- [--port N]   (0 or none = a free port; the first line
// printed is the settings to export, e.g. FENREREN_NETEASE_BASE=https://127.0.0.1:PORT ...)
using System.Runtime.InteropServices;

namespace FenreRen.Stubs.Services;

public static class Program
{
    internal static void MapAll(WebApplication app)
    {
        NeteaseApi.Map(app);
        QqApi.Map(app);
        PhotonRelayApi.Map(app);
        StageApi.Map(app);
        SlowMediaApi.Map(app);
    }

    public static void Main(string[] args)
    {
        int port = 0;
        int i = Array.IndexOf(args, "--port");
        if (i >= 0 && i + 1 < args.Length) port = int.Parse(args[i + 1]);
        using var host = ServicesHost.Start(port);
        Console.WriteLine(string.Join(" ", host.Env.Select(kv => kv.Key + "=" + kv.Value)));
        Console.Out.Flush();
        var quit = new ManualResetEventSlim();
        using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; quit.Set(); });
        using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; quit.Set(); });
        quit.Wait();
    }
}
