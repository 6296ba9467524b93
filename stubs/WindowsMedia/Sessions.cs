// Stands in for Windows.Media.Control, the system media transport controls (SMTC) sessions that
// FenreRen.NowPlaying and MusicProgressReader read. The sessions are what the JSON file named by
// FENREREN_MEDIA_SESSIONS says (written by a tester or a stand-in player), read anew on each call:
// [{"appId":"QQMusic.exe","title":"…","artist":"…","album":"…","status":"Playing",
//   "positionMs":61000,"durationMs":215000,"updatedAt":<unix ms of positionMs>,"thumbnail":"cover.png"}]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed = 0, Opened = 1, Changing = 2, Stopped = 3, Playing = 4, Paused = 5 }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() =>
            new AsyncOp<GlobalSystemMediaTransportControlsSessionManager>(() => new GlobalSystemMediaTransportControlsSessionManager());

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() =>
            SessionFile.Read().Select(e => new GlobalSystemMediaTransportControlsSession(e.AppId)).ToList();
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        internal GlobalSystemMediaTransportControlsSession(string appId) { SourceAppUserModelId = appId; }
        public string SourceAppUserModelId { get; }

        // A session object stays bound to its app: each call reads the file again, and throws once
        // the app's session is gone.
        private SessionFile.Entry Now() =>
            SessionFile.Read().FirstOrDefault(e => e.AppId == SourceAppUserModelId)
            ?? throw new InvalidOperationException("media session closed: " + SourceAppUserModelId);

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        {
            Enum.TryParse(Now().Status, true, out GlobalSystemMediaTransportControlsSessionPlaybackStatus st);
            return new GlobalSystemMediaTransportControlsSessionPlaybackInfo { PlaybackStatus = st };
        }

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
        {
            var e = Now();
            return new GlobalSystemMediaTransportControlsSessionTimelineProperties
            {
                Position = TimeSpan.FromMilliseconds(e.PositionMs),
                EndTime = TimeSpan.FromMilliseconds(e.DurationMs),
                LastUpdatedTime = DateTimeOffset.FromUnixTimeMilliseconds(e.UpdatedAt),
            };
        }

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() =>
            new AsyncOp<GlobalSystemMediaTransportControlsSessionMediaProperties>(() =>
            {
                var e = Now();
                return new GlobalSystemMediaTransportControlsSessionMediaProperties
                {
                    Title = e.Title ?? "", Artist = e.Artist ?? "", AlbumTitle = e.Album ?? "",
                    Thumbnail = string.IsNullOrEmpty(e.Thumbnail) ? null : new FileStreamReference(e.Thumbnail),
                };
            });
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        /// <summary>
        /// Only the status is carried; the Windows class also reports the available controls,
        /// playback rate and type, repeat mode and shuffle.
        /// </summary>
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        /// <summary>
        /// The StartTime, MinSeekTime and MaxSeekTime of the Windows class are not given here.
        /// </summary>
        public TimeSpan Position { get; internal set; }
        public TimeSpan EndTime { get; internal set; }
        public DateTimeOffset LastUpdatedTime { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; internal set; }
        public string Artist { get; internal set; }
        public string AlbumTitle { get; internal set; }
        public IRandomAccessStreamReference Thumbnail { get; internal set; }
    }

    internal static class SessionFile
    {
        internal sealed class Entry
        {
            public string AppId { get; set; }
            public string Title { get; set; }
            public string Artist { get; set; }
            public string Album { get; set; }
            public string Status { get; set; }
            public double PositionMs { get; set; }
            public double DurationMs { get; set; }
            public long UpdatedAt { get; set; }
            public string Thumbnail { get; set; }
        }

        private static readonly JsonSerializerOptions Opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>No file set or none there: no media sessions on this machine.</summary>
        internal static List<Entry> Read()
        {
            string path = Environment.GetEnvironmentVariable("FENREREN_MEDIA_SESSIONS");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new List<Entry>();
            return JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(path), Opts) ?? new List<Entry>();
        }
    }
}
