// Stand-in for the Unity engine's web requests, as far as loading an audio clip from a file URI:
// the request reads the file and decodes it with NVorbis, so the clip's length is the file's.
using System;
using NVorbis;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest { uri = uri };
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            DataProcessingError
        }

        internal string uri;
        internal AudioClip clip;

        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// Does the work at once; the coroutine that yields the request resumes on the next frame.
        /// </summary>
        public UnityWebRequest SendWebRequest()
        {
            try
            {
                using (var reader = new VorbisReader(new Uri(uri).LocalPath))
                {
                    var buffer = new float[reader.SampleRate * reader.Channels];
                    long samples = 0;
                    for (int read; (read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0;)
                        samples += read;
                    clip = new AudioClip { length = (float)samples / reader.Channels / reader.SampleRate };
                }
                result = Result.Success;
            }
            catch (Exception ex)
            {
                result = Result.DataProcessingError;
                error = ex.Message;
            }
            return this;
        }

        public void Dispose()
        {
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
