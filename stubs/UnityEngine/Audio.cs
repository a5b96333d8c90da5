// Part of the stand-in for the Unity engine: audio clips, audio sources and a mixer that plays them in real time.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        internal int samples, channels, frequency;
        internal bool stream;
        internal PCMReaderCallback reader;
        internal float[] data;

        /// <summary>
        /// Zero or negative lengths, channel counts or frequencies are not rejected here, while
        /// Unity throws. Pull reads a non-streamed clip only from data, not from the reader, so
        /// such a clip stays silent until SetData fills it; Unity calls the reader to fill a
        /// non-streamed clip when it is created.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback reader)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, stream = stream, reader = reader, data = new float[lengthSamples * channels] };
        }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null);

        /// <summary>
        /// Always returns true, and copies only as many values as fit before the clip's end; Unity
        /// returns false and logs an error when the data cannot be set.
        /// </summary>
        public bool SetData(float[] d, int offsetSamples)
        {
            Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels));
            return true;
        }

        // Следующие n кадров (моно) с позиции pos, как их отдало бы устройство.
        internal float[] Pull(ref double pos, int n, bool loop, out bool ended)
        {
            var outp = new float[n];
            ended = false;
            double step = frequency / (double)Mixer.Rate;
            int need = (int)Math.Ceiling(n * step) + 1;
            float[] src;
            if (reader != null && stream)
            {
                src = new float[need * channels];
                reader(src);
                for (int i = 0; i < n; i++) outp[i] = Mono(src, (int)(i * step));
                pos += n * step;
                if (!loop && pos >= samples) ended = true;
                return outp;
            }
            for (int i = 0; i < n; i++)
            {
                int at = (int)pos;
                if (at >= samples)
                {
                    if (!loop || samples == 0) { ended = true; break; }
                    pos -= samples; at = (int)pos;
                }
                outp[i] = Mono(data, at);
                pos += step;
            }
            return outp;
        }

        float Mono(float[] src, int frame)
        {
            float s = 0;
            int b = frame * channels;
            if (b + channels > src.Length) return 0;
            for (int c = 0; c < channels; c++) s += src[b + c];
            return s / channels;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public float volume = 1f, spatialBlend;
        public int priority = 128;
        [NonSerialized] internal bool playing;
        [NonSerialized] internal double pos;
        [NonSerialized] internal readonly List<(AudioClip clip, double pos, float scale)> shots = new List<(AudioClip, double, float)>();

        public void Play() { playing = clip != null; pos = 0; }
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) shots.Add((c, 0, volumeScale)); }
    }

    static class Mixer
    {
        internal const int Rate = 44100;
        static long made;
        static List<short> wav;

        internal static void Reset() { made = -1; wav = null; }

        /// <summary>
        /// The mix is a single mono channel, shaped only by volume, loop and the one-shot scale.
        /// spatialBlend and priority play no part in it, unlike Unity's 3D attenuation and voice
        /// priority.
        /// </summary>
        internal static void Mix(double seconds)
        {
            long due = (long)(seconds * Rate);
            if (made < 0) made = due;
            int n = (int)Math.Min(due - made, Rate);
            made = due;
            if (n <= 0) return;
            var mix = new float[n];
            foreach (var s in Engine.Live<AudioSource>())
            {
                if (!s.enabled) continue;
                if (s.playing && s.clip != null)
                {
                    float[] part = s.clip.Pull(ref s.pos, n, s.loop, out bool ended);
                    for (int i = 0; i < n; i++) mix[i] += part[i] * s.volume;
                    if (ended) s.playing = false;
                }
                for (int k = s.shots.Count - 1; k >= 0; k--)
                {
                    var sh = s.shots[k];
                    float[] part = sh.clip.Pull(ref sh.pos, n, false, out bool ended);
                    for (int i = 0; i < n; i++) mix[i] += part[i] * s.volume * sh.scale;
                    if (ended) s.shots.RemoveAt(k); else s.shots[k] = sh;
                }
            }
            if (Engine.WavPath == null) return;
            wav ??= new List<short>();
            foreach (float f in mix) wav.Add((short)(Math.Clamp(f, -1f, 1f) * 32767));
        }

        internal static void Write()
        {
            if (Engine.WavPath == null || wav == null) return;
            using var w = new BinaryWriter(File.Create(Engine.WavPath));
            int bytes = wav.Count * 2;
            w.Write("RIFF"u8.ToArray()); w.Write(36 + bytes); w.Write("WAVE"u8.ToArray());
            w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8.ToArray()); w.Write(bytes);
            foreach (short s in wav) w.Write(s);
        }
    }
}
