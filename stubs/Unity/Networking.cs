// Stands in for UnityWebRequest and its handlers (UnityEngine.Networking): the request runs on HttpClient off the
// main thread; its result, and the decoded texture or audio clip, are handed over at the start of a frame, as the
// engine does. SendWebRequest's operation can be yielded in a coroutine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        private const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST";

        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource _cts;
        private long _received, _total = -1;
        private UnityWebRequestAsyncOperation _op;

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref _received);
        public float downloadProgress
        {
            get { if (isDone) return 1f; long t = Interlocked.Read(ref _total); return t > 0 ? Math.Min(1f, (float)Interlocked.Read(ref _received) / t) : -1f; }
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Post(string url, string postData, string contentType) =>
            new UnityWebRequest(url, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its method cannot be changed");
            _op = new UnityWebRequestAsyncOperation();
            _cts = new CancellationTokenSource();
            if (timeout > 0) _cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            Uri target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out target)) { Finish(Result.ConnectionError, "Cannot resolve destination host", 0, null); return _op; }
            var token = _cts.Token;
            Task.Run(() => Run(target, token));
            return _op;
        }

        private async Task Run(Uri target, CancellationToken token)
        {
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), target);
                if (uploadHandler != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                    if (!string.IsNullOrEmpty(uploadHandler.contentType)) msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var h in _headers)
                    if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using var resp = await Http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, token);
                if (resp.Content.Headers.ContentLength is long len) Interlocked.Exchange(ref _total, len);
                var body = new MemoryStream();
                using (var s = await resp.Content.ReadAsStreamAsync())
                {
                    var buf = new byte[65536];
                    int n;
                    while ((n = await s.ReadAsync(buf, 0, buf.Length, token)) > 0) { body.Write(buf, 0, n); Interlocked.Add(ref _received, n); }
                }
                byte[] bytes = body.ToArray();
                int code = (int)resp.StatusCode;
                // Decoding (audio, images) runs here, off the main thread; objects are made on the main thread.
                Action make = downloadHandler?.Receive(bytes);
                if (code >= 400) Finish(Result.ProtocolError, $"HTTP/1.1 {code} {resp.ReasonPhrase}", code, make);
                else if (downloadHandler?.error != null) Finish(Result.DataProcessingError, downloadHandler.error, code, make);
                else Finish(Result.Success, null, code, make);
            }
            catch (OperationCanceledException) { Finish(Result.ConnectionError, _aborted ? "Request aborted" : "Request timeout", 0, null); }
            catch (HttpRequestException e) { Finish(Result.ConnectionError, e.InnerException?.Message ?? e.Message, 0, null); }
            catch (Exception e) { Finish(Result.ConnectionError, e.Message, 0, null); }
        }

        private volatile bool _aborted;

        private void Finish(Result r, string err, long code, Action make)
        {
            EngineHost.Post(() =>
            {
                if (isDone) return;
                try { make?.Invoke(); } catch (Exception e) { r = Result.DataProcessingError; err = e.Message; }
                result = r; error = err; responseCode = code; isDone = true;
                _op.Finish();
            });
        }

        public void Abort()
        {
            if (_op == null || isDone) return;
            _aborted = true;
            _cts?.Cancel();
        }

        /// <summary>
        /// Dispose only aborts here, so the handlers and their data stay readable afterwards.
        /// Unity's Dispose also frees the request and, by default, disposes its download handler.
        /// </summary>
        public void Dispose() => Abort();
    }

    public abstract class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public abstract class DownloadHandler
    {
        private byte[] _data;
        public byte[] data => _data;
        public string text => _data == null ? null : Encoding.UTF8.GetString(_data);
        public string error { get; protected set; }
        /// <summary>Takes the body on the worker thread; returns what to do on the main thread, if anything.</summary>
        internal virtual Action Receive(byte[] bytes) { _data = bytes; return null; }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D _texture;
        internal override Action Receive(byte[] bytes)
        {
            base.Receive(bytes);
            return () =>
            {
                var t = new Texture2D(2, 2);
                if (t.LoadImage(bytes)) _texture = t; else { Object.Destroy(t); error = "Failed to decode the texture"; }
            };
        }
        public static Texture2D GetContent(UnityWebRequest www) =>
            (www.downloadHandler as DownloadHandlerTexture ?? throw new InvalidOperationException("not a texture request"))._texture;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly string _url;
        private readonly AudioType _type;
        /// <summary>
        /// This is only stored, and the clip is always decoded whole. In Unity this property makes
        /// the clip play while it is still downloading.
        /// </summary>
        public bool streamAudio { get; set; }
        private AudioClip _clip;
        internal DownloadHandlerAudioClip(string url, AudioType audioType) { _url = url; _type = audioType; }
        internal override Action Receive(byte[] bytes)
        {
            base.Receive(bytes);
            // Only MPEG audio is decoded here. Any other type, WAV and Ogg Vorbis included, ends
            // as a DataProcessingError, while Unity decodes those formats.
            if (_type != AudioType.MPEG) { error = "Unsupported audio type " + _type; return null; }
            var (data, ch, rate) = AudioClip.DecodeMp3(bytes);
            if (data == null) return null;
            string name = Path.GetFileNameWithoutExtension(new Uri(_url, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(_url).AbsolutePath : _url);
            return () => _clip = AudioClip.FromSamples(name, data, ch, rate);
        }
        public static AudioClip GetContent(UnityWebRequest www) =>
            (www.downloadHandler as DownloadHandlerAudioClip ?? throw new InvalidOperationException("not an audio request"))._clip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(uri, audioType), null);
    }

    public static class UnityWebRequestTexture
    {
        /// <summary>
        /// nonReadable is ignored here, whereas Unity keeps a texture requested as non-readable out
        /// of CPU memory so its pixels cannot be read back.
        /// </summary>
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) =>
            new UnityWebRequest(uri, "GET", new DownloadHandlerTexture(), null);
    }
}
