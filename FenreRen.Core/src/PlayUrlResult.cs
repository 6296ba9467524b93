/*
 * Holds the result of a play-URL request and decides whether it can be played.
 */
using System;

namespace FenreRen.Core
{
    // 播放地址接口返回的精简结果
    public sealed class PlayUrlResult
    {
        public string Url { get; set; }
        public int Bitrate { get; set; }
        public string Type { get; set; }    // mp3/flac/m4a/ogg...
        public int Code { get; set; }       // 200=正常；-110=无权限
        public bool IsTrialOnly { get; set; }   // 仅试听
        /// <summary>
        /// Playable needs code 200, a full track rather than a trial, and a non-empty URL.
        /// </summary>
        public bool IsPlayable { get { return Code == 200 && !IsTrialOnly && !string.IsNullOrEmpty(Url); } }
    }
}
