/*
 * Synthesises an endless looping tune into interleaved audio buffers: a swelling bass pad, a
 * detuned chord drone and a plucked melody over an eight-bar progression. Each sample is computed
 * from absolute time, and the sample counter carries that time across Fill calls of any buffer
 * size. Melody notes come from a hash of the eighth index, so a given step always yields the same
 * note.
 */
using System;
using UnityEngine;

public class MusicGen
{
    public const int Rate = 44100;

    private const double Eighth = 0.357;

    private const int EighthsPerBar = 6;

    /// <summary>
    /// Six eighths of 0.357 s make a 2.142 s bar.
    /// </summary>
    private const double BarLen = Eighth * EighthsPerBar;

    private const double RootHz = 293.665;

    private static readonly int[] Progression = { 0, -3, -7, -2, 0, -3, -2, 0 };
    private static readonly int[] Scale = { 0, 2, 3, 5, 7, 8, 10, 12, 14, 15, 17, 19 };

    private long sample;

    private static double Hz(int semitones)
    {
        // Gives an equal-tempered offset from RootHz: +12 doubles it and -24 quarters it.
        return RootHz * Math.Pow(2.0, semitones / 12.0);
    }

    private static uint Rand(uint s)
    {
        return s * 1664525u + 1013904223u;
    }

    private static int MelodyStep(long eighth)
    {
        var bar = eighth / EighthsPerBar;
        var index = (int)(eighth % EighthsPerBar);
        var root = Progression[(int)((bar % Progression.Length + Progression.Length) % Progression.Length)];
        var h = Rand((uint)((ulong)eighth * 2654435761UL));
        h = Rand(h);

        // Positions 0 and 3 take a chord tone an octave up. The rest take Scale degrees 4 to 8,
        // which are 7 to 14 semitones above the root.
        if (index == 0 || index == 3)
        {
            int[] chord = { 0, 3, 7 };
            return root + chord[h % 3] + 12;
        }

        var degree = 4 + (int)(h % 5);
        return root + Scale[degree];
    }

    private static double Pluck(double hz, double age)
    {
        if (age < 0.0) return 0.0;

        // The note is cut to zero below 8e-4, about 2.23 s after onset.
        var env = Math.Exp(-age * 3.2);
        if (env < 8e-4)
        {
            return 0.0;
        }

        var ph = 2.0 * Math.PI * hz * age;
        return (Math.Sin(ph) + Math.Sin(ph * 2.0) * 0.32 + Math.Sin(ph * 3.0) * 0.14) * env;
    }

    public void Fill(float[] data, int channels)
    {
        var frames = data.Length / channels;
        for (var i = 0; i < frames; i++)
        {
            var t = (sample + i) / (double)Rate;

            var step = (long)(t / Eighth);
            var bar = (long)(t / BarLen);
            var root = Progression[(int)((bar % Progression.Length + Progression.Length) % Progression.Length)];
            var inBar = t - bar * BarLen;

            var swell = (1.0 - Math.Exp(-inBar * 8.0)) * Math.Exp(-inBar * 0.75);
            var pad = Math.Sin(2.0 * Math.PI * Hz(root - 24) * t) * swell * 0.3;

            double dome = 0;
            dome += Math.Sin(2.0 * Math.PI * Hz(root - 12) * t);
            dome += Math.Sin(2.0 * Math.PI * (Hz(root - 12 + 3) + 0.17) * t);
            dome += Math.Sin(2.0 * Math.PI * (Hz(root - 12 + 7) - 0.23) * t);
            dome *= 0.055;

            double note = 0;
            var age = t - step * Eighth;
            // The previous step's pluck is still ringing, so it is added with its age shifted by
            // one eighth; older notes are dropped.
            note += Pluck(Hz(MelodyStep(step)), age) * 0.17;
            if (step > 0)
            {
                note += Pluck(Hz(MelodyStep(step - 1)), age + Eighth) * 0.17;
            }

            var s = pad + dome + note;
            // The three layers can sum past ±0.9, so the sum is clamped.
            if (s > 0.9)
            {
                s = 0.9;
            }
            else if (s < -0.9)
            {
                s = -0.9;
            }

            var v = (float)s;
            for (var c = 0; c < channels; c++)
            {
                data[i * channels + c] = v;
            }
        }
        sample += frames;
    }

    public long Position { get { return sample; } }
}
