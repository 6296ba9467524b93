// Stand-in for the outside desktop lyric app's local "Stage API" receiver: takes the lyric and
// progress pushes of FenreRen's FoliaStageBridge (POST /stage/lyrics and /stage/progress, JSON), prints
// each one and keeps them for the tests.
using System.Collections.Concurrent;

namespace FenreRen.Stubs.Services;

public static class StageApi
{
    public static readonly ConcurrentQueue<(string Kind, string Json)> Received = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/stage/{kind}", async (string kind, HttpRequest req) =>
        {
            string body = await new StreamReader(req.Body).ReadToEndAsync();
            Received.Enqueue((kind, body));
            Console.WriteLine("[stage] " + kind + " " + (body.Length > 300 ? body.Substring(0, 300) + "…" : body));
            return Results.Ok();
        });
    }
}
