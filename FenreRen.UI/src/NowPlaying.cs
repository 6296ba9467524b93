/*
 * Draws the now-playing page: cover, title, artists, platform and album, a progress bar,
 * previous/play/next buttons and up to five lyric lines around the current one. Render reads the
 * current song and playback state on every call. It draws the back button before checking for a
 * song, then hands off to DrawLyrics, which uses CurLine to choose the highlighted line.
 */
using System;
using System.Collections.Generic;
using FenreRen.Core;
using FenreRen.Core.Netease;
using FenreRen.Core.Sources;
using UnityEngine;

namespace FenreRen.UI
{
    /// <summary>
    /// 正在播放页：封面 + 歌名歌手 + 来源专辑 + 进度 + 播放键 + 上下文歌词。
    /// （数据全走主 mod 的反射桥 R）
    /// </summary>
    internal static class NowPlaying
    {
        internal static void Render(Rect panel)
        {
            var cur = R.Current();

            // 右上角返回列表
            var back = new Rect(panel.xMax - 168f, panel.y + 14f, 148f, 40f);
            bool backHov = Draw.Hover(back);
            GUI.Box(back, GUIContent.none, backHov ? Skin.BtnOn : Skin.Btn);
            Draw.GlowLabel(back, "‹ 返回列表", 15, backHov ? Color.white : (Color)new Color32(240, 243, 250, 255), TextAnchor.MiddleCenter);
            // The back button is drawn before the null check, so it stays usable on the empty
            // page.
            if (Draw.ClickEdge("np_back", back)) Draw._uiPage = 1;

            if (cur == null)
            {
                GUI.Label(new Rect(panel.x, panel.y + panel.height * 0.5f - 20f, panel.width, 40f), "还没有播放任何歌曲", Skin.Center);
                return;
            }

            // 封面
            var coverRect = new Rect(panel.x + 60f, panel.y + 88f, 210f, 210f);
            GUI.Box(coverRect, GUIContent.none, Skin.Card);
            R.DrawCover(new Rect(coverRect.x + 8f, coverRect.y + 8f, coverRect.width - 16f, coverRect.height - 16f), cur);

            // 歌名 / 歌手 / 来源 · 专辑
            float tx = coverRect.xMax + 44f;
            float tw = panel.xMax - tx - 40f;
            Draw.GlowLabel(new Rect(tx, panel.y + 100f, tw, 40f), cur.Name, 26, Color.white, TextAnchor.MiddleLeft);
            GUI.Label(new Rect(tx, panel.y + 148f, tw, 22f), cur.Artists, Skin.T(13, Skin.TextDim, TextAnchor.MiddleLeft, false));
            var meta = Platforms.DisplayName(cur.Platform);
            if (!string.IsNullOrEmpty(cur.Album)) meta = meta + "\u3000·\u3000" + cur.Album;
            GUI.Label(new Rect(tx, panel.y + 176f, tw, 20f), meta, Skin.T(11, Skin.TextFaint, TextAnchor.MiddleLeft, false));

            // 进度条
            float t = R.Time(), d = R.Duration();
            // Progress fraction, e.g. t = 90 s of d = 180 s gives 0.5; a zero or negative duration
            // shows an empty bar instead of dividing.
            float frac = d > 0f ? Mathf.Clamp01(t / d) : 0f;
            var track = new Rect(coverRect.x, panel.y + 330f, panel.width - 120f, 6f);
            GUI.Box(track, GUIContent.none, Skin.Bar);
            // Below 0.2 % nothing is filled; otherwise the fill is at least 4 px wide, and the 9
            // px white knob sits at its right end.
            if (frac > 0.002f)
            {
                GUI.Box(new Rect(track.x, track.y, Mathf.Max(4f, track.width * frac), track.height), GUIContent.none, Skin.BarFill);
                Draw.Fill(new Rect(track.x + Mathf.Max(4f, track.width * frac) - 4f, track.y - 3f, 9f, track.height + 6f), Color.white);
            }
            bool hasClip = R.HasClip();
            // Without a clip the label shows zeros rather than the reported time and duration.
            GUI.Label(new Rect(track.x, track.y + 12f, 160f, 20f), hasClip ? Mmss(t) + " / " + Mmss(d) : "0:00 / 0:00",
                Skin.T(12, new Color32(232, 236, 244, 255), TextAnchor.MiddleLeft, false));

            // 播放 / 上一首 / 下一首
            float cy = panel.y + 388f;
            float cx = panel.x + panel.width * 0.5f;
            bool playing = R.IsPlaying();
            var play = new Rect(cx - 34f, cy, 68f, 68f);
            Draw.Hover(play);
            GUI.Box(play, GUIContent.none, Skin.Circle);
            Icons.Draw(play, playing ? Icons.Kind.Pause : Icons.Kind.Play, 30f, Color.white);
            if (Draw.ClickEdge("np_play", play)) R.Call("TogglePause");

            var prev = new Rect(cx - 118f, cy + 10f, 48f, 48f);
            bool prevHov = Draw.Hover(prev);
            GUI.Box(prev, GUIContent.none, prevHov ? Skin.BtnOn : Skin.Btn);
            Icons.Draw(prev, Icons.Kind.Prev, 22f, prevHov ? Color.white : (Color)new Color32(232, 236, 244, 255));
            if (Draw.ClickEdge("np_prev", prev)) R.Call("PlayPrevManual");

            var next = new Rect(cx + 70f, cy + 10f, 48f, 48f);
            bool nextHov = Draw.Hover(next);
            GUI.Box(next, GUIContent.none, nextHov ? Skin.BtnOn : Skin.Btn);
            Icons.Draw(next, Icons.Kind.Next, 22f, nextHov ? Color.white : (Color)new Color32(232, 236, 244, 255));
            if (Draw.ClickEdge("np_next", next)) R.Call("PlayNextManual");

            DrawLyrics(panel, cur);
        }

        /// <summary>当前句居中高亮，上下各带两句上下文。</summary>
        private static void DrawLyrics(Rect panel, SongInfo cur)
        {
            var lines = R.Lyrics();
            float t = R.Time();
            float top = panel.y + 470f;
            float w = panel.width - 120f;
            float x = panel.x + 60f;
            if (lines == null || lines.Count == 0)
            {
                GUI.Label(new Rect(x, top + 40f, w, 30f), "纯音乐 · 暂无歌词", Skin.T(13, Skin.TextFaint, TextAnchor.MiddleCenter, false));
                return;
            }
            int idx = CurLine(lines, t);
            // Before the first timed line CurLine returns -1, so the first line is highlighted
            // instead.
            if (idx < 0) idx = 0;
            for (int off = -2; off <= 2; off++)
            {
                int i = idx + off;
                if (i < 0 || i >= lines.Count) continue;
                float ly = top + 48f + off * 46f;
                if (off == 0)
                    Draw.GlowLabel(new Rect(x, ly, w, 34f), lines[i].Text, 22, Color.white, TextAnchor.MiddleCenter);
                else
                    GUI.Label(new Rect(x, ly, w, 26f), lines[i].Text, Skin.T(13, new Color32(120, 126, 142, 255), TextAnchor.MiddleCenter, false));
            }
        }

        /// <summary>最后一句开始时间不晚于 sec 的下标；没有则 -1。</summary>
        internal static int CurLine(List<LrcLine> lines, float sec)
        {
            // A linear scan that stops at the first line starting later than sec, so it relies on
            // lines being sorted by time; e.g. starts of 0, 5 and 10 s with sec = 7 give 1.
            if (lines == null || lines.Count == 0) return -1;
            int found = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Time.TotalSeconds > sec) break;
                found = i;
            }
            return found;
        }

        internal static string Mmss(float sec)
        {
            if (sec < 0f) sec = 0f;
            // Truncates to whole seconds and pads both parts to two digits, e.g. 125.7 gives
            // "02:05" and 3725 gives "62:05"; minutes never roll over into hours.
            int s = (int)sec;
            return (s / 60).ToString("00") + ":" + (s % 60).ToString("00");
        }
    }
}
