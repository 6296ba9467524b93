// Stands in for Unity's audio: AudioClip holds real samples (decoded from MP3 with NuGet NLayer, or set with
// SetData), and AudioSource keeps a play position that advances with real time while playing. No sound is made.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        /// <summary>
        /// Always Loaded in this stub, because the samples sit in memory from construction. Unity
        /// can report Unloaded, Loading or Failed for clips whose data is not yet loaded.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        private AudioClip(string name, int samples, int channels, int frequency)
        {
            this.name = name; this.samples = samples; this.channels = channels; this.frequency = frequency;
            _data = new float[(long)samples * channels];
            EngineHost.Assets.Add(this);
        }

        /// <summary>
        /// The stream argument is ignored here, and every clip gets its whole sample buffer at
        /// once, unlike Unity, where stream set to true makes a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip(name, lengthSamples, channels, frequency);

        public bool SetData(float[] data, int offsetSamples)
        {
            long at = (long)offsetSamples * channels;
            if (at < 0 || at >= _data.Length) return false;
            Array.Copy(data, 0, _data, at, Math.Min(data.Length, _data.Length - at));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (_data.Length == 0) return false;
            long at = (long)offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(at + i) % _data.Length];
            return true;
        }

        /// <summary>Decodes MPEG audio; null when the bytes hold no frame.</summary>
        internal static (float[] data, int channels, int rate) DecodeMp3(byte[] bytes)
        {
            try
            {
                using var mp3 = new NLayer.MpegFile(new MemoryStream(bytes));
                var all = new List<float>();
                var buf = new float[16384];
                int n;
                while ((n = mp3.ReadSamples(buf, 0, buf.Length)) > 0) for (int i = 0; i < n; i++) all.Add(buf[i]);
                if (all.Count == 0 || mp3.SampleRate <= 0) return (null, 0, 0);
                return (all.ToArray(), mp3.Channels, mp3.SampleRate);
            }
            catch { return (null, 0, 0); }
        }

        internal static AudioClip FromSamples(string name, float[] data, int channels, int rate)
        {
            var c = new AudioClip(name, data.Length / channels, channels, rate);
            c._data = data;
            return c;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private AudioClip _clip;
        private double _pos, _since;
        private bool _playing, _paused;
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public bool bypassReverbZones { get; set; }

        private static double Now => EngineHost.Clock.Elapsed.TotalSeconds;

        public AudioClip clip
        {
            get => _clip;
            set { if (!ReferenceEquals(value, _clip)) { Stop(); _clip = value; } }
        }

        // The position: where it was set or paused, plus the time played since.
        private double Position()
        {
            if (_clip == null || _clip.length <= 0) { _playing = false; return 0; }
            if (!_playing) return _pos;
            double p = _pos + (Now - _since);
            if (p < _clip.length) return p;
            if (loop) return p % _clip.length;
            _playing = false; _pos = 0;
            return 0;
        }

        public float time
        {
            get => (float)Position();
            set { _pos = _clip == null ? 0 : Mathf.Clamp(value, 0f, _clip.length); _since = Now; }
        }
        public bool isPlaying { get { Position(); return _playing; } }

        public void Play() { if (isPlaying) _pos = 0; _since = Now; _paused = false; _playing = _clip != null; }
        public void Pause() { if (!_playing) return; _pos = Position(); _playing = false; _paused = true; }
        public void UnPause() { if (!_paused) return; _paused = false; _since = Now; _playing = _clip != null; }
        public void Stop() { _playing = _paused = false; _pos = 0; }

        public override string ToString() =>
            $"{gameObject?.name}: clip={(_clip == null ? "-" : _clip.name)} time={time:0.00} length={(_clip == null ? 0 : _clip.length):0.00} volume={volume:0.00} playing={isPlaying}";
    }

    public sealed class AudioListener : Behaviour { }
}
