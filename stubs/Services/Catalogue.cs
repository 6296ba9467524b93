// Stand-in for the music services' song library: catalogue.json beside the program (songs with their
// Netease ids and QQ ids/mids, artists, album, duration, cover, LRC and translation, audio files and
// the VIP-only / no-copyright / paid flags; the tester account and its playlists) and media/.
using System.Text.Json;

namespace FenreRen.Stubs.Services;

public sealed class Song
{
    public long Id { get; set; }          // Netease song id
    public long QqId { get; set; }        // QQ numeric song id
    public string Mid { get; set; }       // QQ songmid
    public string Name { get; set; }
    public string[] Artists { get; set; } = [];
    public string Album { get; set; }
    public long AlbumId { get; set; }
    public string AlbumMid { get; set; }  // QQ album mid
    public long DurationMs { get; set; }
    public string Cover { get; set; }     // file in media/
    public string Mp3 { get; set; }       // file in media/ (128k-320k levels)
    public string Flac { get; set; }      // file in media/ (lossless levels), null when none
    public string Trial { get; set; }     // the short clip an unpaid account gets of a VIP song
    public string Lrc { get; set; }
    public string Tlyric { get; set; }    // translation LRC
    public bool Vip { get; set; }         // VIP only: unpaid accounts get the trial clip
    public bool NoCopyright { get; set; } // no URL for anyone
    public bool Paid { get; set; }        // paid album: no URL unless VIP
}

public sealed class Playlist
{
    public long Id { get; set; }
    public string Name { get; set; }
    public bool Liked { get; set; }       // the account's liked-songs list
    public string Cover { get; set; }
    public long[] Songs { get; set; } = [];
}

public sealed class Account
{
    public long Uid { get; set; }
    public string Nickname { get; set; }
    public string Avatar { get; set; }
}

public sealed class Catalogue
{
    public List<Song> Songs { get; set; } = [];
    public Account Account { get; set; }
    public List<Playlist> Playlists { get; set; } = [];
    public string MediaDir { get; private set; }

    public static Catalogue Load(string path)
    {
        var c = JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        c.MediaDir = Path.Combine(Path.GetDirectoryName(path), "media");
        return c;
    }

    public Song ById(long id) => Songs.FirstOrDefault(s => s.Id == id);

    /// <summary>Songs whose name, artist or album contains every word of the keyword.</summary>
    public List<Song> Search(string keyword)
    {
        var words = (keyword ?? "").Split(new[] { ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
        return Songs.Where(s => words.All(w => (s.Name + " " + string.Join(" ", s.Artists) + " " + s.Album)
            .Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>The address of a media file as seen by the request's client.</summary>
    public static string MediaUrl(HttpRequest req, string file) =>
        string.IsNullOrEmpty(file) ? null : req.Scheme + "://" + req.Host + "/media/" + file;

    public IResult Media(string file)
    {
        string path = Path.Combine(MediaDir, Path.GetFileName(file));
        if (!File.Exists(path)) return Results.NotFound();
        string type = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".mp3" => "audio/mpeg", ".flac" => "audio/flac", ".png" => "image/png", _ => "image/jpeg",
        };
        return Results.File(path, type, enableRangeProcessing: true);
    }
}
