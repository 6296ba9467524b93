/*
 * Downloads cover images by URL in the background and hands back a 64×64 copy with rounded,
 * transparent corners once it is ready. Get turns the URL into a cache key and either returns the
 * cached texture, marking it most recent, or queues the key and returns null, so callers keep
 * asking until it is not null. Pump runs at most three Load coroutines; each one downloads, passes
 * the image to Bake, and then stores the result or marks the key failed, after which it frees its
 * slot and pumps again. Store evicts the least recently used entries above 64 and destroys their
 * textures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using FenreRen.Core.Netease;

namespace FenreRen
{
    /// <summary>
    /// 歌曲封面缓存。封面只是一个小节目卡，拿不到不影响任何东西，
    /// 所以这里全程不抛异常、不阻塞，失败就静默地返回 null。
    /// </summary>
    internal sealed class CoverCache : MonoBehaviour
    {
        // 成品图 64×64，四角切成半径 9 像素的圆角。
        private const int DstSize = 64;
        /// <summary>
        /// Corner radius in pixels of the finished image, used by the distance test in Bake.
        /// </summary>
        private const int DstRadius = 9;

        /// <summary>
        /// Baked textures beyond this count are evicted, oldest first.
        /// </summary>
        private const int MaxEntries = 64;
        private const int MaxConcurrent = 3;

        /// <summary>
        /// Key → baked texture; every value here was created by Bake and is destroyed by this
        /// component.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _done = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keys ordered from least to most recently used; index 0 is evicted first.
        /// </summary>
        private readonly List<string> _lru = new List<string>();
        /// <summary>
        /// Holds keys both waiting in _queue and downloading, so Get never queues one key twice.
        /// </summary>
        private readonly HashSet<string> _inflight = new HashSet<string>();
        /// <summary>
        /// Keys are never retried while in here; Load stops adding at 512 entries.
        /// </summary>
        private readonly HashSet<string> _failed = new HashSet<string>();
        private readonly List<string> _queue = new List<string>();
        /// <summary>
        /// Number of Load coroutines running; Pump raises it and each Load lowers it when done.
        /// </summary>
        private int _active;

        /// <summary>
        /// 取封面。拿到就返回 Texture2D，否则返回 null 并在后台触发下载。
        /// 同一地址只下载一次，失败过的地址不再重试。
        /// </summary>
        public Texture2D Get(string rawUrl)
        {
            var key = Normalize(rawUrl);
            // An empty or null URL returns null at once and never starts a download.
            if (key == null) return null;

            Texture2D t;
            // A hit also moves the key to the newest end of _lru.
            if (_done.TryGetValue(key, out t)) { Touch(key); return t; }
            if (_inflight.Contains(key)) return null;
            if (_failed.Contains(key)) return null;

            _inflight.Add(key);
            _queue.Add(key);
            Pump();
            return null;
        }

        private void Pump()
        {
            // Takes keys from the front, so downloads start in the order Get first asked for them.
            while (_active < MaxConcurrent && _queue.Count > 0)
            {
                var url = _queue[0];
                _queue.RemoveAt(0);
                _active++;
                StartCoroutine(Load(url));
            }
        }

        // ---------------------------------------------------------------
        // url 归一化：去查询串，强制 https，拼 param 降采样
        //
        // 返回 null 表示这地址没有可用封面。
        // ---------------------------------------------------------------
        private static string Normalize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var s = raw;
            var q = s.IndexOf('?');
            // Requires q > 0, so a string starting with '?' keeps its query part.
            if (q > 0) s = s.Substring(0, q);
            s = NeteaseClient.ForceHttps(s);
            // Every key ends in the same fixed query, so URLs differing only in their query share
            // one cache entry.
            return s + "?param=96y96";
        }

        // ---------------------------------------------------------------
        // 加载 + 烤制
        // ---------------------------------------------------------------

        private IEnumerator Load(string url)
        {
            // Building or sending the request may throw; op then stays null and the key falls
            // through to failed.
            UnityWebRequest req = null;
            UnityWebRequestAsyncOperation op = null;
            try
            {
                req = UnityWebRequestTexture.GetTexture(url, nonReadable: false);
                req.timeout = 12;
                op = req.SendWebRequest();
            }
            catch { op = null; }

            if (op != null) yield return op;

            Texture2D src = null;
            try
            {
                if (op != null && req.result == UnityWebRequest.Result.Success)
                    src = DownloadHandlerTexture.GetContent(req);
            }
            catch { }

            // A failed download, null content or failed Bake all put the key into _failed.
            Texture2D baked = src != null ? Bake(src) : null;
            if (baked != null) Store(url, baked);
            else if (_failed.Count < 512) _failed.Add(url);

            // Only the baked copy is kept; the downloaded source texture is destroyed right away.
            if (src != null) { try { Destroy(src); } catch { } }
            if (req != null) { try { req.Dispose(); } catch { } }

            // Freeing the key and the slot only at the end keeps the concurrency limit counting
            // finished work, then Pump starts the next queued key.
            _inflight.Remove(url);
            _active--;
            Pump();
        }

        private Texture2D Bake(Texture2D src)
        {
            Texture2D dst = null;
            try
            {
                // GetPixels32 needs a readable texture, which is why the request asks for
                // nonReadable: false.
                var px = src.GetPixels32();
                int w = src.width, h = src.height;
                if (px == null || w <= 0 || h <= 0) return null;

                var outPx = new Color32[DstSize * DstSize];
                float half = DstSize * 0.5f;

                for (int y = 0; y < DstSize; y++)
                {
                    // Nearest-neighbour scaling: with a source 300 px wide, x = 63 reads source
                    // column 63*300/64 = 295.
                    int sy = Mathf.Clamp(y * h / DstSize, 0, h - 1);
                    for (int x = 0; x < DstSize; x++)
                    {
                        int sx = Mathf.Clamp(x * w / DstSize, 0, w - 1);
                        var c = px[sy * w + sx];

                        float dx = Mathf.Abs(x + 0.5f - half) - (half - DstRadius);
                        float dy = Mathf.Abs(y + 0.5f - half) - (half - DstRadius);
                        float ex = Mathf.Max(dx, 0f), ey = Mathf.Max(dy, 0f);
                        // Signed distance to a rounded square: half is 32 and the inner square
                        // reaches 23, so corner pixel (0,0) gets dx = dy = 8.5 and d ≈ 3.02, while
                        // the centre gets d ≈ -31.5.
                        float d = Mathf.Sqrt(ex * ex + ey * ey) + Mathf.Min(Mathf.Max(dx, dy), 0f) - DstRadius;
                        // 半像素抗锯齿，再乘原图 alpha
                        float m = Mathf.Clamp01(0.5f - d);
                        c.a = (byte)(c.a * m);

                        outPx[y * DstSize + x] = c;
                    }
                }

                dst = new Texture2D(DstSize, DstSize, TextureFormat.RGBA32, false);
                dst.wrapMode = TextureWrapMode.Clamp;
                dst.filterMode = FilterMode.Bilinear;
                // DontSave keeps the texture from being saved with a scene; it is freed only by
                // Store's eviction or OnDestroy.
                dst.hideFlags = HideFlags.DontSave;
                dst.SetPixels32(outPx);
                // makeNoLongerReadable: false keeps the pixels on the CPU side after upload.
                dst.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                return dst;
            }
            catch
            {
                if (dst != null) { try { Destroy(dst); } catch { } }
                return null;
            }
        }

        private void Store(string url, Texture2D tex)
        {
            _done[url] = tex;
            _lru.Add(url);
            // Evicts from the front, destroying each evicted texture, until at most 64 entries
            // remain.
            while (_lru.Count > MaxEntries)
            {
                var old = _lru[0];
                _lru.RemoveAt(0);
                Texture2D t;
                if (_done.TryGetValue(old, out t))
                {
                    _done.Remove(old);
                    if (t != null) { try { Destroy(t); } catch { } }
                }
            }
        }

        private void Touch(string url)
        {
            var i = _lru.IndexOf(url);
            // Nothing to move if the key is missing or already the newest.
            if (i < 0 || i == _lru.Count - 1) return;
            _lru.RemoveAt(i);
            _lru.Add(url);
        }

        private void OnDestroy()
        {
            // Destroys every baked texture still held, since none of them is freed with the
            // component on its own.
            foreach (var kv in _done)
            {
                if (kv.Value != null) { try { Destroy(kv.Value); } catch { } }
            }
            _done.Clear();
            _lru.Clear();
            _queue.Clear();
            _inflight.Clear();
        }
    }
}
