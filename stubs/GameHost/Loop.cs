// Stands in for the game's main loop: 60 frames a second, with the tester's commands run between frames.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;

namespace GameHost
{
    internal sealed class Loop
    {
        private const string Help =
            "commands:\n" +
            "  press KEY...          tap keys for one frame (Input System names: F1, T, Enter, Backspace, Escape...)\n" +
            "  hold KEY | release KEY\n" +
            "  type TEXT             text input (Keyboard.onTextInput)\n" +
            "  move X Y              mouse to screen pixels, top-left origin\n" +
            "  click X Y | click TEXT   left click at a point or on the last frame's drawn text\n" +
            "  wheel N [X Y]         wheel notches, positive = down\n" +
            "  drag X1 Y1 X2 Y2      press, move over 10 frames, release\n" +
            "  clip [TEXT]           set the clipboard (no text: print it)\n" +
            "  wait SECONDS | frames N\n" +
            "  screen                the IMGUI texts and boxes of the last frame, in reading order\n" +
            "  world                 the live materials and textures, the 3D texts: viewport position (x, y, depth), each visible\n" +
            "                        character's alpha (0-9), and ztest Always when the text's material draws through walls\n" +
            "  audio                 each AudioSource: clip, time, length, volume, playing\n" +
            "  room                  the Photon room: players (actor, nick, properties), master, ping\n" +
            "  echo TEXT | help | quit";

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly List<(int frame, Action act)> _later = new List<(int, Action)>();
        private int _waitFrame;
        private double _waitUntil;
        private bool _quit;

        public int Run()
        {
            double frameSec = 1.0 / 60, next = 0;
            while (true)
            {
                foreach (var l in _later.Where(l => l.frame <= Time.frameCount).ToList()) { _later.Remove(l); l.act(); }
                while (!_quit && Time.frameCount >= _waitFrame && _clock.Elapsed.TotalSeconds >= _waitUntil && Program.TryNext(out var cmd))
                {
                    try { Execute(cmd.Trim()); }
                    catch (Exception e) { Out("error: " + e.Message); }
                }
                if (_quit) break;
                Photon.Pun.PhotonNetwork.NetworkingClient.Service();   // PUN's handler: room events on the main thread
                EngineHost.Frame();
                next += frameSec;
                // Paces frames to a fixed 60 per second by sleeping, unlike a Unity player, whose
                // rate follows vSync and Application.targetFrameRate; when more than 0.25 s
                // behind, the schedule restarts from now rather than running catch-up frames.
                double sleep = next - _clock.Elapsed.TotalSeconds;
                if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
                else if (sleep < -0.25) next = _clock.Elapsed.TotalSeconds;
            }
            EngineHost.Quit();
            Out("quit");
            return 0;
        }

        private static void Out(string s) { Console.WriteLine(s); Console.Out.Flush(); }
        private void WaitFrames(int n) => _waitFrame = Time.frameCount + n;
        private void At(int framesFromNow, Action a) => _later.Add((Time.frameCount + framesFromNow, a));
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private void Execute(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return;
            if (line == "__frame") { WaitFrames(1); return; }
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "help": Out(Help); break;
                case "echo": Out(rest); break;
                case "quit": _quit = true; break;
                case "press": foreach (var k in a) HostInput.Press(HostInput.ParseKey(k)); WaitFrames(2); break;   // down one frame, up the next
                case "hold": HostInput.Hold(HostInput.ParseKey(a[0]), true); WaitFrames(1); break;
                case "release": HostInput.Hold(HostInput.ParseKey(a[0]), false); WaitFrames(1); break;
                case "type": HostInput.Type(rest); WaitFrames(1); break;
                case "move": HostInput.MoveMouse(F(a[0]), F(a[1])); WaitFrames(1); break;
                case "click": Click(a, rest); break;
                case "wheel":
                    if (a.Length >= 3) HostInput.MoveMouse(F(a[1]), F(a[2]));
                    HostInput.Wheel(F(a[0])); WaitFrames(1); break;
                case "drag":
                    {
                        float x1 = F(a[0]), y1 = F(a[1]), x2 = F(a[2]), y2 = F(a[3]);
                        HostInput.MoveMouse(x1, y1); HostInput.Button(0, true);
                        for (int i = 1; i <= 10; i++) { float t = i / 10f; At(i, () => HostInput.MoveMouse(x1 + (x2 - x1) * t, y1 + (y2 - y1) * t)); }
                        At(11, () => HostInput.Button(0, false));
                        WaitFrames(12);
                        break;
                    }
                case "clip":
                    if (rest.Length == 0) Out("clipboard: " + GUIUtility.systemCopyBuffer);
                    else GUIUtility.systemCopyBuffer = rest;
                    break;
                case "wait": _waitUntil = _clock.Elapsed.TotalSeconds + F(a[0]); WaitFrames(1); break;
                case "frames": WaitFrames(int.Parse(a[0])); break;
                case "screen": Out(Screen()); break;
                case "world": Out(World()); break;
                case "audio":
                    Out("== audio ==\n" + string.Concat(UnityEngine.Object.FindObjectsOfType<AudioSource>().Select(a => a + "\n")) + "== end ==");
                    break;
                case "room": Out(Room()); break;
                default: Out("unknown command: " + verb + " (help lists them)"); break;
            }
        }

        private static string Room()
        {
            var r = Photon.Pun.PhotonNetwork.CurrentRoom;
            if (!Photon.Pun.PhotonNetwork.InRoom) return "== room: not in a room (" + Photon.Pun.PhotonNetwork.NetworkingClient.State + ") ==\n== end ==";
            var players = Photon.Pun.PhotonNetwork.PlayerList.Select(p => $"  {p.ActorNumber} {p.NickName}{(p.IsLocal ? " (me)" : "")}" +
                (p.ActorNumber == r.MasterClientId ? " (master)" : "") + " {" + string.Join(", ", p.CustomProperties.Select(kv => kv.Key + "=" + kv.Value)) + "}");
            return $"== room {r.Name}: {r.PlayerCount} players, ping {Photon.Pun.PhotonNetwork.GetPing()} ms ==\n" + string.Join("\n", players) + "\n== end ==";
        }

        private void Click(string[] a, string rest)
        {
            float x, y;
            if (a.Length == 2 && float.TryParse(a[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) { }
            else
            {
                string q = rest.Trim('"');
                var drawn = GUI.LastFrame.Where(d => !string.IsNullOrEmpty(d.Text)).ToList();
                var hit = drawn.LastOrDefault(d => d.Text == q) ?? drawn.LastOrDefault(d => d.Text.Contains(q));
                if (hit == null) { Out($"click: no drawn text \"{q}\""); return; }
                x = hit.Rect.center.x; y = hit.Rect.center.y;
                Out($"click: \"{hit.Text}\" at {x:0} {y:0}");
            }
            HostInput.MoveMouse(x, y);
            HostInput.Button(0, true);
            At(1, () => HostInput.Button(0, false));
            WaitFrames(2);
        }

        private static string World()
        {
            var sb = new StringBuilder($"== world (frame {Time.frameCount}, materials {Resources.FindObjectsOfTypeAll<Material>().Length}, textures {Resources.FindObjectsOfTypeAll<Texture>().Length}) ==\n");
            var cam = Camera.main;
            foreach (var t in UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>().Where(t => t.isActiveAndEnabled && t.text.Length > 0))
            {
                Vector3 v = cam != null ? cam.WorldToViewportPoint(t.transform.position) : t.transform.position;
                var alpha = t.textInfo.characterInfo.Where(c => c.isVisible && c.vertexIndex < t.textInfo.meshInfo[0].colors32.Length)
                             .Select(c => (char)('0' + t.textInfo.meshInfo[0].colors32[c.vertexIndex].a * 9 / 255));
                string path = t.transform.parent != null ? t.transform.parent.name + "/" + t.name : t.name;
                string ztest = t.fontSharedMaterial != null && t.fontSharedMaterial.GetFloat("_ZTest") == (float)UnityEngine.Rendering.CompareFunction.Always ? " ztest Always" : "";
                sb.Append($"{path,-28} ({v.x:0.000}, {v.y:0.000}, {v.z:0.00}) \"{t.text.Replace("\n", "\\n")}\" alpha {string.Concat(alpha)}{ztest}\n");
            }
            return sb.Append("== end ==").ToString();
        }

        private static string Screen()
        {
            var sb = new StringBuilder($"== screen (frame {Time.frameCount}) ==\n");
            foreach (var d in GUI.LastFrame.OrderBy(d => Mathf.RoundToInt(d.Rect.y)).ThenBy(d => d.Rect.x)) sb.Append(d).Append('\n');
            return sb.Append("== end ==").ToString();
        }
    }
}
