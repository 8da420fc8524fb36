/*
 * Stand-in for Unity's audio (UnityEngine.AudioModule) and its web request for audio files
 * (UnityEngine.UnityWebRequestModule, UnityWebRequestAudioModule): AudioClip holds real float
 * samples; AudioSource.Play and PlayOneShot go through the static helpers PlayHelper and
 * PlayOneShotHelper, as in the engine, and record the clip played in AudioSource.LastPlayed.
 * UnityWebRequestMultimedia.GetAudioClip reads a local file URL and decodes Ogg Vorbis with NVorbis.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14, WAV = 20, MPEG = 13 }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] d, int offsetSamples) { Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels)); return true; }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>The clip the last Play or PlayOneShot on any source played.</summary>
        public static AudioClip LastPlayed;
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() { PlayHelper(this, 0); }
        public void Play(ulong delay) { PlayHelper(this, delay); }
        public void PlayOneShot(AudioClip clip) { PlayOneShotHelper(this, clip, 1f); }
        public void PlayOneShot(AudioClip clip, float volumeScale) { PlayOneShotHelper(this, clip, volumeScale); }
        /// <summary>
        /// No sound is produced: Play only sets isPlaying, which nothing in this stub sets back to
        /// false, whereas in Unity it turns false when the clip ends.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void PlayHelper(AudioSource source, ulong delay) { source.isPlaying = true; LastPlayed = source.clip; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void PlayOneShotHelper(AudioSource source, AudioClip clip, float volumeScale) { LastPlayed = clip; }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler { internal AudioClip Clip; }
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public static AudioClip GetContent(UnityWebRequest www) { return www.downloadHandler.Clip; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        internal string Url;
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandlerAudioClip();

        /// <summary>Reads the file of a file:// URL and decodes it as Ogg Vorbis, at once.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                string path = Uri.UnescapeDataString(Url.Substring("file:".Length));
                if (!File.Exists(path)) path = "/" + path.TrimStart('/');
                using (var reader = new NVorbis.VorbisReader(path))
                {
                    var samples = new float[reader.TotalSamples * reader.Channels];
                    int read = reader.ReadSamples(samples, 0, samples.Length);
                    AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), read / reader.Channels, reader.Channels, reader.SampleRate, false);
                    clip.SetData(samples, 0);
                    downloadHandler.Clip = clip;
                }
                result = Result.Success;
            }
            catch (Exception e) { result = Result.DataProcessingError; error = e.Message; }
            return new UnityWebRequestAsyncOperation();
        }
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored: SendWebRequest always decodes the file as Ogg Vorbis and only
        /// from a file: URL, whereas Unity decodes the type given, also over the network, and
        /// asynchronously.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType type) { return new UnityWebRequest { Url = uri }; }
    }
}
