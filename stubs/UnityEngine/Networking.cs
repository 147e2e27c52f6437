// Stand-in for UnityEngine.Networking's web requests, for the local files the parts load: an OGG Vorbis
// file is decoded through NVorbis into an AudioClip with its real length.
using System;
using System.IO;
using NVorbis;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        public UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; }

        public DownloadHandler downloadHandler { get; set; }

        public bool isDone { get; private set; }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        // Local files are read at once, so the request is done when this returns.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Every URL is read as a local file path, so nothing is ever fetched over the network
            // as Unity would, and a failed read never gives ProtocolError.
            string path = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? url.Substring("file://".Length) : url;
            try
            {
                byte[] data = File.ReadAllBytes(path);
                downloadHandler?.Receive(data);
                result = Result.Success;
            }
            catch (IOException e)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host: " + e.Message;
            }
            catch (Exception e) when (e is InvalidDataException || e is ArgumentException || e is NotSupportedException || e is InvalidOperationException)
            {
                result = Result.DataProcessingError;
                error = "Data Processing Error: " + e.Message;
            }
            isDone = true;
            return new UnityWebRequestAsyncOperation(this);
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }

        public UnityWebRequest webRequest { get; }
    }

    public abstract class DownloadHandler
    {
        internal abstract void Receive(byte[] data);
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType audioType;
        private AudioClip clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { this.audioType = audioType; }

        public bool compressed { get; set; }

        internal override void Receive(byte[] data)
        {
            // Only OGG Vorbis is decoded here; any other type throws NotSupportedException, which
            // SendWebRequest reports as DataProcessingError, whereas Unity also decodes formats
            // such as WAV.
            if (audioType != AudioType.OGGVORBIS)
            {
                throw new NotSupportedException($"Audio type {audioType} is not decoded here.");
            }
            using var reader = new VorbisReader(new MemoryStream(data), true);
            var buffer = new float[4096];
            var samples = new System.Collections.Generic.List<float>();
            int read;
            while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
            {
                samples.AddRange(new ArraySegment<float>(buffer, 0, read));
            }
            clip = new AudioClip
            {
                samples = samples.Count / reader.Channels, frequency = reader.SampleRate, channels = reader.Channels, data = samples.ToArray(),
            };
        }

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).clip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
    }
}
