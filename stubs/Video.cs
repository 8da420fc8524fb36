/*
 * Stand-in for Unity's video player (UnityEngine.VideoModule): a VideoPlayer plays its clip or its
 * url, as its source says; nothing is decoded, and a host reads what it would play from
 * Playing after Play.
 */
using System.Runtime.CompilerServices;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }

    public sealed class VideoClip : Object { }

    public sealed class VideoPlayer : Behaviour
    {
        public VideoSource source { get; set; }
        public VideoClip clip { get; set; }
        public string url { get; set; } = "";
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        /// <summary>The clip's name or the url that the last Play started.</summary>
        public string Playing { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play() { isPlaying = true; Playing = source == VideoSource.Url ? url : clip != null ? clip.name : null; }
    }
}
