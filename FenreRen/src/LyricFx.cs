/*
 * Draws decorative particles and rings around the lyric text as one dynamic mesh placed in front
 * of the camera. Each frame Tick positions and scales the object and detects line changes and
 * newly revealed characters. Those events fire mode-specific emitters, and Ambient adds steady
 * emitters and advances the ring angle and pulse. Step then ages and moves the particles, and
 * Rebuild turns them into quads plus optional ring strips. Particles live in a fixed array kept
 * packed by swap-remove. Dispose releases the Unity objects, after which Tick does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FenreRen
{
    /// <summary>
    /// 歌词特效系统 · CPU 粒子 + 一张动态 Mesh。
    /// 整个系统只有这 1 个 draw call。
    ///
    /// 模式（Plugin.LyricFxMode，0=关）：
    ///  1 星尘  歌词出现时上浮的光点，持续铺底
    ///  2 飘落  每行换词炸出花瓣，缓慢下落
    ///  3 气泡  从底部浮起的泡泡，摇摆上升
    ///  4 圣光  双层反向旋转的光环
    ///  5 金环  持续旋转的能量环
    ///  6 碎纹  换词时的碎片爆破
    ///  7 写意  换词时弱光环扩散，内敛收束
    ///  8 爆破  逐字爆出扩散环
    ///  9 萤火  稀疏萤火微光漂浮，极简背景
    /// 10 风雪  微弱斜向飞雪，营造冷调
    /// </summary>
    internal sealed class LyricFx
    {
        /// <summary>
        /// Hard cap on live particles; once 512 are alive, Push drops new ones rather than
        /// replacing older particles.
        /// </summary>
        private const int MaxParticles = 512;
        private readonly Particle[] _particles = new Particle[MaxParticles];
        /// <summary>
        /// Count of live particles; only entries 0.._count-1 of _particles are live, and Step keeps
        /// that range packed.
        /// </summary>
        private int _count;
        /// <summary>
        /// Last line index Tick saw; -1 until a line arrives, and Rebuild draws the ring overlays
        /// only while it is 0 or more.
        /// </summary>
        private int _lastLine = -1;
        /// <summary>
        /// Characters revealed so far on the current line; -1 after a line change, so the first
        /// reading of a new line only seeds it and fires no OnChar.
        /// </summary>
        private int _lastChars = -1;

        // ---- 粒子mesh ----
        private GameObject _go;
        private Mesh _mesh;
        private MeshFilter _mf;
        private MeshRenderer _mr;
        private Material _mat;
        private Texture2D _tex;
        /// <summary>
        /// Ring rotation in degrees; only modes 4 and 5 advance it in Ambient, and it is never
        /// wrapped.
        /// </summary>
        private float _ringAngle;
        /// <summary>
        /// Strength of the expanding ring, from 1 down to 0; mode 7 sets it to 1 on a line change,
        /// and Ambient removes 1.6 per second, so one pulse lasts about 0.625 s.
        /// </summary>
        private float _pulse;

        /// <summary>
        /// Tick returns early while _go is null, so the instance has to be built before it draws
        /// anything.
        /// </summary>
        internal static LyricFx Create(Transform parent)
        {
            var f = new LyricFx();
            f.Build(parent);
            return f;
        }

        private void Build(Transform parent)
        {
            _go = new GameObject("FenreRen FX");
            _go.transform.SetParent(parent, false);   // 跟歌词一条坐标系
            _mf = _go.AddComponent<MeshFilter>();
            _mr = _go.AddComponent<MeshRenderer>();
            _mesh = new Mesh { name = "lyric-fx" };
            // MarkDynamic suits this mesh, because Rebuild rewrites all of its data every frame.
            _mesh.MarkDynamic();
            _mf.sharedMesh = _mesh;

            // Every quad maps the full 0..1 UV range, so each particle and ring segment shows the
            // whole soft dot.
            _tex = SoftDot(64);
            var sh = Shader.Find("Sprites/Default");   // 加色/透明都挡得住
            if (sh == null) sh = Shader.Find("Unlit/Transparent");
            _mat = new Material(sh) { mainTexture = _tex };
            _mr.sharedMaterial = _mat;
            _mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _mr.receiveShadows = false;
            _mr.sortingOrder = 10;                     // 歌字在前，特效在后
        }

        /// <summary>
        /// Alpha falls off as the square of (1 - normalised distance from the centre); for n=64,
        /// c=31.5, so a pixel halfway to the edge gets (1-0.5)^2 = 0.25, about 63, and the corners
        /// clamp to 0.
        /// </summary>
        private static Texture2D SoftDot(int n)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            var px = new Color32[n * n];
            float c = (n - 1) * 0.5f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    float v = Mathf.Clamp01(1f - d);
                    v *= v;                            // 中心亮、边缘软
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(v * 255));
                }
            // Apply(false, true) uploads without mipmaps and drops the CPU-side copy, so the
            // pixels cannot be read back later.
            t.SetPixels32(px); t.Apply(false, true);
            return t;
        }

        // ============================================================
        // 每帧：喂进当前播放/换词状态，更新粒子并重建 mesh
        // ============================================================
        internal void Tick(Camera cam, float distance, int mode, int lineIndex, double posMs,
            double lineStartMs, double lineEndMs, int chars)
        {
            // After Dispose, _go is null, so every later Tick is a no-op.
            if (_go == null) return;

            if (mode <= 0)
            {
                // Empties the mesh before hiding it, so turning the effect back on does not show
                // stale particles for a frame.
                if (_count > 0) { _count = 0; Rebuild(); }
                _go.SetActive(false);
                return;
            }
            _go.SetActive(true);

            var ct = cam.transform;
            _go.transform.position = ct.position + ct.forward * distance;
            _go.transform.rotation = ct.rotation;
            // h is the frustum height at that distance; for fov 60 and distance 10 it is
            // 2*10*tan(30°) ≈ 11.55. The 0.1 floor keeps a zero or negative distance from
            // collapsing it.
            float h = 2f * Mathf.Max(0.1f, distance) *
                      Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // 我们把坐标关在一条以歌词矩形高度为「1」的坐标系里——粒子锚在歌字附近才不会飘
            float pScale = 1f;
            var parent = _go.transform.parent;
            if (parent != null)
            {
                pScale = parent.lossyScale.y;
                // A near-zero parent scale falls back to 1 so the division below cannot blow up.
                if (pScale < 0.0001f) pScale = 1f;
            }
            // Dividing by the parent's world y-scale cancels the inherited scale, so one local
            // unit equals h world units and local y -0.5..0.5 spans the visible height.
            _go.transform.localScale = Vector3.one * (h / pScale);

            // Unscaled time keeps effects moving when time scale changes; the 0.05 s cap stops a
            // hitch from moving particles far or expiring many in one step.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            float t = Time.unscaledTime;

            // A negative index still updates _lastLine, but it emits nothing, and Rebuild then
            // hides the rings.
            if (lineIndex != _lastLine)
            {
                _lastLine = lineIndex;
                _lastChars = -1;
                if (lineIndex >= 0) OnLineChange(mode);
            }

            // Reveal progress, for example start 1000 ms, end 3000 ms, position 2000 ms, 10 chars:
            // ratio 0.5, so 5 visible; span is at least 1 ms and chars at least 1.
            double span = Math.Max(1, lineEndMs - lineStartMs);
            int visible = Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(
                (float)((posMs - lineStartMs) / span)) * Mathf.Max(1, chars)), 0, Mathf.Max(1, chars));
            if (visible != _lastChars)
            {
                // Only growth emits; a backward seek only resyncs _lastChars. A jump from 2 to 5
                // fires OnChar once with n=3.
                if (_lastChars >= 0 && visible > _lastChars)
                    OnChar(mode, visible - _lastChars);
                _lastChars = visible;
            }

            // Emitters run before Step, so new particles are aged and moved once before their
            // first draw.
            Ambient(mode, dt, t);
            Step(dt);
            Rebuild();
        }

        private void OnLineChange(int mode)
        {
            // Modes 1, 4, 5, 8, 9 and 10 use the default sparkle here; mode 7 spawns no particles
            // and only restarts the pulse ring.
            switch (mode)
            {
                case 2: Burst(26, 0f, 1.6f, new Color32(255, 214, 140, 255), 3); break;
                case 7: _pulse = 1f; break; // 写意·光环扩散
                case 3: Spawn(5, new Color32(180, 230, 255, 220), 2, 0.05f, 0.5f); break;
                case 6: Shards(14); break;
                default: Spawn(6, new Color32(255, 255, 255, 160), 2, 0.02f, 0.4f); break;
            }
        }

        private void OnChar(int mode, int n)
        {
            // n is the number of newly revealed characters, so emission scales with it; modes 3,
            // 4, 5, 7, 9 and 10 use the default.
            switch (mode)
            {
                case 2: Burst(6 * n, 0.18f, 0.8f, new Color32(255, 226, 160, 255), 3); break;
                case 6: Shards(3 * n); break;
                case 8: Rings(2 * n); break; // 爆破环（同心扩散）
                case 1: Spawn(2 * n, new Color32(220, 235, 255, 200), 2, 0.015f, 0.35f); break;
                default: Spawn(2 * n, new Color32(255, 255, 255, 150), 2, 0.02f, 0.3f); break;
            }
        }

        private void Ambient(int mode, float dt, float t)
        {
            switch (mode)
            {
                // Random.value < dt*rate gives about rate spawns per second; at 60 fps mode 1
                // spawns with chance 0.133 per frame, about 8 per second.
                case 1: if (UnityEngine.Random.value < dt * 8f)              // 星尘：持续上浮
                        Spawn(1, new Color32(210, 225, 255, 170), 2, 0.01f, 0.28f, 0.06f); break;
                case 3: if (UnityEngine.Random.value < dt * 5f)              // 气泡：底部冒出
                        Spawn(1, new Color32(170, 220, 255, 200), 2, 0.06f, 0.55f, 0.18f); break;
                case 4: _ringAngle += dt * 55f; break;                      // 圣光：双环旋转
                case 5: _ringAngle += dt * 40f; break;                      // 金环：持续旋转
                case 9: if (UnityEngine.Random.value < dt * 12f)
                        Spawn(1, new Color32(140, 255, 220, 90), 0, 0.22f, 1.2f, 0.05f); break;  // 萤火：极小微光
                // Snow is built directly: it starts near the top edge at y 0.45 and drifts left
                // and down, with Rot, Spin and Gravity left at 0.
                case 10:
                    if (UnityEngine.Random.value < dt * 9f)                     // 风雪：斜飘
                    {
                        var p = new Particle
                        {
                            Pos = new Vector2(UnityEngine.Random.Range(-0.6f, 0.6f), 0.45f),
                            Vel = new Vector2(UnityEngine.Random.Range(-0.25f, -0.05f),
                                UnityEngine.Random.Range(-0.9f, -0.55f)),
                            MaxLife = 0.5f, Size = 0.012f, Shape = 1,
                            Color = new Color32(200, 230, 255, 220),
                        };
                        p.Life = p.MaxLife;
                        Push(p);
                    }
                    break;
            }
            // Decays every frame whatever the mode, so a pulse started in mode 7 fades out after
            // switching modes.
            _pulse = Mathf.Max(0f, _pulse - dt * 1.6f);
        }

        // ---- 发射器 ----
        private void Burst(int n, float spread, float speed, Color c, int shape)
        {
            // Starts on an ellipse of radius spread, with y squashed to 0.6; moves outward at
            // 40–100% of speed, pulled down by gravity 0.55.
            for (int i = 0; i < n; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                float s = speed * UnityEngine.Random.Range(0.4f, 1f);
                Add(new Vector2(Mathf.Cos(a) * spread, Mathf.Sin(a) * spread * 0.6f),
                    new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * s,
                    UnityEngine.Random.Range(0.35f, 0.8f),
                    UnityEngine.Random.Range(0.012f, 0.03f), c, shape, 0.55f);
            }
        }

        /// <summary>
        /// Scatters across x -0.5..0.5 in a thin band around y 0; with up &gt; 0 each rises at
        /// 0.6–1.2 × up, otherwise all drift up at 0.02, and none has gravity.
        /// </summary>
        private void Spawn(int n, Color c, int shape, float size, float life, float up = 0f)
        {
            for (int i = 0; i < n; i++)
            {
                Add(new Vector2(UnityEngine.Random.Range(-0.5f, 0.5f),
                        UnityEngine.Random.Range(-0.06f, 0.06f)),
                    new Vector2(UnityEngine.Random.Range(-0.05f, 0.05f),
                        up > 0f ? up * UnityEngine.Random.Range(0.6f, 1.2f) : 0.02f),
                    life, size, c, shape, 0f);
            }
        }

        /// <summary>
        /// Shards fly out from the origin at 0.3–0.7 units/s, drawn stretched (shape 3) and falling
        /// under gravity 0.9.
        /// </summary>
        private void Shards(int n)
        {
            for (int i = 0; i < n; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                Add(Vector2.zero,
                    new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * UnityEngine.Random.Range(0.3f, 0.7f),
                    UnityEngine.Random.Range(0.3f, 0.6f), UnityEngine.Random.Range(0.02f, 0.045f),
                    new Color32(255, 255, 255, 230), 3, 0.9f);
            }
        }

        /// <summary>
        /// Rings stay at the centre with no motion or rotation; Rebuild enlarges shape 4 as its
        /// life runs out.
        /// </summary>
        private void Rings(int n)
        {
            for (int i = 0; i < n; i++)
            {
                var p = new Particle
                {
                    Pos = Vector2.zero, Vel = Vector2.zero,
                    MaxLife = UnityEngine.Random.Range(0.4f, 0.7f),
                    Size = UnityEngine.Random.Range(0.05f, 0.1f), Shape = 4,
                    Color = new Color32(200, 240, 255, 200),
                };
                p.Life = p.MaxLife;
                Push(p);
            }
        }

        private void Add(Vector2 pos, Vector2 vel, float life, float size, Color c,
            int shape, float gravity)
        {
            // Rot starts anywhere in 0..6.28 rad and Spin is ±2 rad/s, so no two quads line up.
            var p = new Particle
            {
                Pos = pos, Vel = vel, MaxLife = life, Life = life,
                Size = size, Color = c, Shape = shape, Gravity = gravity,
                Rot = UnityEngine.Random.value * 6.28f,
                Spin = UnityEngine.Random.Range(-2f, 2f),
            };
            Push(p);
        }

        private void Push(Particle p)
        {
            // Over the cap the particle is simply lost.
            if (_count >= MaxParticles) return;
            _particles[_count++] = p;
        }

        private void Step(float dt)
        {
            // Goes backward so the last particle, swapped into a dead slot, has already been
            // stepped this frame; with 5 live, if slot 2 dies, particle 4 moves there and is not
            // stepped twice.
            for (int i = _count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.Life -= dt;
                if (p.Life <= 0f) { _particles[i] = _particles[_count - 1]; _count--; continue; }
                p.Vel.y -= p.Gravity * dt;
                // Drag: with dt 0.0167 velocity keeps about 98.5% per frame.
                p.Vel *= (1f - 0.9f * dt);
                p.Pos += p.Vel * dt;
                p.Rot += p.Spin * dt;
                _particles[i] = p;
            }
        }

        // ============================================================
        // 重建 mesh：每个粒子 1 个四边形，全部 1 个 draw call
        // ============================================================
        private void Rebuild()
        {
            // Guards the call after Dispose.
            if (_mesh == null) return;
            // Capacities fit the particle quads; ring segments appended later grow the lists.
            var verts = new List<Vector3>(_count * 4 + 4);
            var uvs = new List<Vector2>(_count * 4 + 4);
            var cols = new List<Color>(_count * 4 + 4);
            var tris = new List<int>(_count * 6 + 6);

            // 粒子存的是 -0.5..0.5 的横向坐标，按屏幕宽高比铺开，
            // 让它们以歌字为中心左右对称分布。
            float aspect = 1.78f; // 16:9 的后备值
            var mainCam = Camera.main;
            // Aspect comes from Camera.main, not the camera given to Tick, and falls back to 1.78
            // when it is missing or degenerate.
            if (mainCam != null && mainCam.aspect > 0.1f) aspect = mainCam.aspect;
            // Particle x in -0.5..0.5 is spread across the screen width in height units: at aspect
            // 1.78 it covers ±0.89.
            float halfW = 0.5f * aspect;

            for (int i = 0; i < _count; i++)
            {
                var p = _particles[i];
                // Alpha stays full until life01 falls to 0.625, then fades linearly to 0.
                float life01 = p.Life / p.MaxLife;
                var col = p.Color;
                col.a *= Mathf.Clamp01(life01 * 1.6f);
                // Shape 4 grows from 1× to 3.2× its size over its life; other shapes shrink from
                // 1.1× to 0.6×.
                float s = p.Size * (p.Shape == 4 ? (1f + (1f - life01) * 2.2f)
                    : Mathf.Lerp(0.6f, 1.1f, life01));
                var o = new Vector2(p.Pos.x * halfW, p.Pos.y);
                float cr = Mathf.Cos(p.Rot), sn = Mathf.Sin(p.Rot);
                int b = verts.Count;
                // Corners k=0..3 are top-left, top-right, bottom-right, bottom-left, each rotated
                // by Rot about the centre, with matching UVs.
                for (int k = 0; k < 4; k++)
                {
                    float sx = (k == 0 || k == 3) ? -s : s;
                    float sy = (k < 2) ? s : -s;
                    if (p.Shape == 1) { sx *= 0.8f; sy *= 0.8f; }     // 雪：缩小
                    // Top corners are pushed out 1.6× and bottom corners 0.6×, giving an
                    // elongated, lopsided shard.
                    if (p.Shape == 3) { sy *= (k < 2) ? 1.6f : 0.6f; } // 碎片：细长
                    verts.Add(new Vector3(
                        o.x + sx * cr - sy * sn, o.y + sx * sn + sy * cr, 0f));
                    uvs.Add(new Vector2((k == 0 || k == 3) ? 0 : 1, (k < 2) ? 1 : 0));
                    cols.Add(col);
                }
                // Two triangles (0,1,2) and (0,2,3) cover each quad.
                tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
                tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
            }

            // 中心光环（金环/圣光/写意）
            if (_lastLine >= 0)
            {
                // Mode comes from the config entry, not from Tick's argument; a null entry means
                // 0, so no rings are drawn.
                int mode = Plugin.LyricFxMode != null ? Plugin.LyricFxMode.Value : 0;
                if (mode == 5)
                {
                    AddRing(ref verts, ref uvs, ref cols, ref tris, 0.50f, 0.42f, _ringAngle,
                        new Color(1f, 0.9f, 0.6f, 0.5f));
                }

                if (mode == 4)
                {
                    AddRing(ref verts, ref uvs, ref cols, ref tris, 0.30f, 0.30f, _ringAngle,
                        new Color(0.8f, 0.95f, 1f, 0.45f));
                    // The second ring turns the other way at 0.4× speed.
                    AddRing(ref verts, ref uvs, ref cols, ref tris, 0.30f, 0.30f, -_ringAngle * 0.4f,
                        new Color(1f, 0.8f, 0.5f, 0.35f));
                }

                // The ring radius goes from 0.2 at pulse 1 to 1.0 as it fades, and alpha is
                // 0.6×pulse; 64 segments keep the larger ring smooth.
                if (_pulse > 0.01f)
                    AddRing(ref verts, ref uvs, ref cols, ref tris, 0.2f + (1f - _pulse) * 0.8f, 0.02f, 0f,
                        new Color(1f, 1f, 1f, _pulse * 0.6f), 64);
            }

            // Clearing first keeps old triangle indices from pointing past a shorter new vertex
            // list.
            _mesh.Clear();
            _mesh.SetVertices(verts);
            _mesh.SetUVs(0, uvs);
            _mesh.SetColors(cols);
            _mesh.SetTriangles(tris, 0);
            _mesh.RecalculateBounds();
        }

        // 状态环
        private static void AddRing(ref List<Vector3> verts, ref List<Vector2> uvs,
            ref List<Color> cols, ref List<int> tris, float radius, float width, float angleDeg, Color c, int segments = 48)
        {
            float aspect = 1.78f;
            var mainCam = Camera.main;
            if (mainCam != null && mainCam.aspect > 0.1f) aspect = mainCam.aspect;
            float halfW = 0.5f * aspect;

            float rot = angleDeg * Mathf.Deg2Rad;
            // Each segment is one quad between angles a and an; x is stretched by halfW, so the
            // ring matches the particles' widened x axis. The lists are only appended to.
            for (int s = 0; s < segments; s++)
            {
                float a = rot + s * Mathf.PI * 2f / segments;
                float an = rot + (s + 1) * Mathf.PI * 2f / segments;
                var p1 = new Vector2(Mathf.Cos(a) * radius * halfW, Mathf.Sin(a) * radius);
                var p2 = new Vector2(Mathf.Cos(an) * radius * halfW, Mathf.Sin(an) * radius);

                var ptd1 = new Vector2(-Mathf.Sin(a), Mathf.Cos(a)) * width;
                var ptd2 = new Vector2(-Mathf.Sin(an), Mathf.Cos(an)) * width;

                int idx = verts.Count;
                verts.Add(p1 + ptd1);
                verts.Add(p1 - ptd1);
                verts.Add(p2 - ptd2);
                verts.Add(p2 + ptd2);
                uvs.Add(new Vector2(0, 1));
                uvs.Add(new Vector2(0, 0));
                uvs.Add(new Vector2(1, 0));
                uvs.Add(new Vector2(1, 1));
                for (int k = 0; k < 4; k++) cols.Add(c);

                tris.Add(idx); tris.Add(idx + 1); tris.Add(idx + 2);
                tris.Add(idx); tris.Add(idx + 2); tris.Add(idx + 3);
            }
        }

        internal void Dispose()
        {
            // Nulling the fields afterwards makes Tick and Rebuild return early from then on.
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            if (_mat != null) UnityEngine.Object.Destroy(_mat);
            if (_tex != null) UnityEngine.Object.Destroy(_tex);
            if (_go != null) UnityEngine.Object.Destroy(_go);
            _mesh = null; _mat = null; _tex = null; _go = null;
            _count = 0;
        }

        /// <summary>
        /// Particle is a struct, so Step copies each particle, changes the copy and writes it back.
        /// </summary>
        private struct Particle
        {
            internal Vector2 Pos, Vel;
            /// <summary>
            /// Life counts down from MaxLife in seconds; Rot is in radians and Spin in radians per
            /// second.
            /// </summary>
            internal float Life, MaxLife, Size, Rot, Spin;
            internal Color Color;
            /// <summary>
            /// Shape 1 is drawn at 0.8×, 3 as a stretched shard, 4 as a growing ring; other values
            /// draw a plain square.
            /// </summary>
            internal int Shape;
            /// <summary>
            /// Subtracted from Vel.y each second; 0 means no fall.
            /// </summary>
            internal float Gravity;
        }
    }
}
