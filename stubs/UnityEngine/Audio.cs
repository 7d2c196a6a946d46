// Stands in for Unity's audio: clips keep their samples, sources play nothing but keep time over the clip, and there is no microphone.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        float[] data;
        PCMReaderCallback reader;
        PCMSetPositionCallback setPosition;
        bool stream;

        AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);

        /// <summary>A clip of lengthSamples frames; a non-streamed clip with a reader is filled by it at once, a streamed one is read as it plays.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                Debug.LogError("AudioClip.Create: length, channels and frequency must be larger than 0");
                return null;
            }
            var c = new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency, stream = stream,
                reader = pcmreadercallback, setPosition = pcmsetpositioncallback, data = new float[lengthSamples * channels],
            };
            if (!stream && c.reader != null) { c.setPosition?.Invoke(0); c.reader(c.data); }
            return c;
        }

        /// <summary>Writes data from frame offsetSamples, wrapping to the start past the end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (stream && reader != null) { Debug.LogError("Cannot set data on streamed samples for audio clip " + name); return false; }
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int at = offsetSamples * channels;
            for (int i = 0; i < data.Length && i < this.data.Length; i++) this.data[(at + i) % this.data.Length] = data[i];
            return true;
        }

        /// <summary>Reads into data from frame offsetSamples, wrapping to the start past the end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (stream && reader != null) { Debug.LogError("Cannot get data from streamed samples for audio clip " + name); return false; }
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int at = offsetSamples * channels;
            for (int i = 0; i < data.Length && i < this.data.Length; i++) data[i] = this.data[(at + i) % this.data.Length];
            return true;
        }
    }

    /// <summary>Plays nothing; keeps the play position over the clip's length (real time, scaled by pitch).</summary>
    public class AudioSource : Behaviour
    {
        bool playing, paused;
        float anchorTime, anchorPos, pitchValue = 1f;

        public AudioClip clip { get; set; }
        /// <summary>
        /// Any value is kept here; Unity clamps volume to the range 0 to 1.
        /// </summary>
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;
        public float pitch
        {
            get => pitchValue;
            set { if (playing) { anchorPos = Elapsed; anchorTime = Time.unscaledTime; } pitchValue = value; }
        }

        float Elapsed => anchorPos + (Time.unscaledTime - anchorTime) * pitchValue;

        public bool isPlaying
        {
            get
            {
                if (!playing || clip == null) return false;
                if (!loop && Elapsed >= clip.length) playing = false;
                return playing;
            }
        }

        public float time
        {
            get
            {
                if (clip == null || clip.length <= 0f) return 0f;
                if (paused) return anchorPos;
                if (!isPlaying) return 0f;
                return loop ? Elapsed % clip.length : Elapsed;
            }
            set { anchorPos = Math.Max(0f, value); anchorTime = Time.unscaledTime; }
        }
        public int timeSamples { get => clip != null ? (int)(time * clip.frequency) : 0; set => time = clip != null ? (float)value / clip.frequency : 0f; }

        public void Play()
        {
            if (clip == null) return;
            playing = true; paused = false;
            anchorPos = 0f; anchorTime = Time.unscaledTime;
        }
        public void Stop() { playing = paused = false; anchorPos = 0f; }
        public void Pause() { if (!isPlaying) return; anchorPos = Elapsed; playing = false; paused = true; }
        public void UnPause() { if (!paused) return; paused = false; playing = true; anchorTime = Time.unscaledTime; }

        internal override void EngineEnable() { if (playOnAwake && clip != null) Play(); }
        internal override void EngineDisable() { Stop(); }
    }

    /// <summary>No microphone is attached here.</summary>
    public static class Microphone
    {
        public static string[] devices => new string[0];
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            Debug.LogError("Microphone.Start: no microphone device " + deviceName);
            return null;
        }
        public static void End(string deviceName) { }
        public static int GetPosition(string deviceName) => 0;
        public static bool IsRecording(string deviceName) => false;
    }
}
