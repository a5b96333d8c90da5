/*
 * Builds each combat sound from SoundGen's samples the first time its property is read. It then
 * keeps the clip in a static field and returns that same clip on later reads.
 */
using UnityEngine;

// Звуки пушек и взрывов — собираются из SoundGen при первом обращении.
public static class SeaSound
{
    static AudioClip cannon, hit, splash, bell;

    public static AudioClip Cannon
    {
        get
        {
            if (cannon == null) cannon = Wrap("Выстрел", SoundGen.Cannon());
            return cannon;
        }
    }

    public static AudioClip Hit
    {
        get
        {
            if (hit == null) hit = Wrap("Попадание", SoundGen.Hit());
            return hit;
        }
    }

    public static AudioClip Splash
    {
        get
        {
            if (splash == null) splash = Wrap("Всплеск", SoundGen.Splash());
            return splash;
        }
    }

    public static AudioClip Bell
    {
        get
        {
            if (bell == null) bell = Wrap("Склянки", SoundGen.Bell());
            return bell;
        }
    }

    /// <summary>
    /// Makes a one-channel, non-streamed clip at SoundGen.Rate whose sample count equals the array
    /// length, then copies the samples in from offset zero.
    /// </summary>
    static AudioClip Wrap(string name, float[] data)
    {
        var c = AudioClip.Create(name, data.Length, 1, SoundGen.Rate, false);
        c.SetData(data, 0);
        return c;
    }
}
