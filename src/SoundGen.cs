using System;

// Процедурные звуки боя, без ресурсов — как у волны.
//
// Все записаны в одноканальный поток 44.1 кГц значений [-1, 1].
//
public static class SoundGen
{
    public const int Rate = 44100;

    /// <summary>
    /// Hard limit to [-1, 1] before the float cast so that summed layers cannot exceed full scale.
    /// </summary>
    static float Clip(double v) => v > 1 ? 1 : v < -1 ? -1 : (float)v;

    /// <summary>
    /// For example 0.9 s gives Math.Round(44100*0.9) = 39690 samples.
    /// </summary>
    static float[] Buffer(float seconds) => new float[(int)Math.Round(Rate * seconds)];

    // Выстрел пушки.
    // Тело — тон, падающий с 90 до 38 Гц за полсекунды и затухающий.
    // Отдача — сглаженный шум с быстрым спадом.
    public static float[] Cannon()
    {
        var d = Buffer(0.9f);
        var rng = new Noise(20250914);
        double smooth = 0, phase = 0;
        for (int i = 0; i < d.Length; i++)
        {
            double t = (double)i / Rate;
            // Pitch falls linearly from 90 to 38 Hz over the first 0.5 s, then stays at 38 Hz.
            double drop = 90 + (-52) * Math.Min(1, t / 0.5);

            double body = Math.Sin(phase) * Math.Exp(-t * 5.5);
            phase += 2 * Math.PI * drop / Rate;   // фаза копит частоту, а не частота × время

            double n = rng.Next();
            // One-pole low-pass with factor 0.25 damps the white noise into a dull rumble.
            smooth += (n - smooth) * 0.25;
            double recoil = smooth * Math.Exp(-t * 9);

            d[i] = Clip(body * 0.75 + recoil * 1.1);
        }
        return Fade(d);
    }

    // Попадание в борт: резкий треск из шума и короткий глухой удар на 120 Гц.
    public static float[] Hit()
    {
        var d = Buffer(0.35f);
        var rng = new Noise(777);
        double low = 0, prev = 0;
        for (int i = 0; i < d.Length; i++)
        {
            double t = (double)i / Rate;
            double n = rng.Next();
            low += (n - low) * 0.5;
            // Subtracting the previous low-passed value keeps only the high part of the same
            // noise.
            double crack = low - prev;               // верх от того же шума — не второй шум
            prev = low;
            double thud = Math.Sin(2 * Math.PI * 120 * t) * Math.Exp(-t * 22);

            d[i] = Clip((crack * 3.2 + thud * 0.5) * Math.Exp(-t * 14));
        }
        return Fade(d);
    }

    // Всплеск: шум с атакой 30 мс и затухающим хвостом,
    // без щелчка.
    public static float[] Splash()
    {
        var d = Buffer(0.7f);
        var rng = new Noise(31337);
        double prev = 0;
        for (int i = 0; i < d.Length; i++)
        {
            double t = (double)i / Rate;
            double n = rng.Next();
            double flat = n - prev;                  // разность соседних — шум выше
            prev = n;
            // Gain ramps from 0 to 1 over the first 30 ms, so the start has no step.
            double attack = Math.Min(1, t / 0.030);
            d[i] = Clip(flat * attack * Math.Exp(-t * 5) * 0.9);
        }
        return Fade(d);
    }

    // Склянки — два тона с затуханием.
    public static float[] Bell()
    {
        var d = Buffer(0.9f);
        for (int i = 0; i < d.Length; i++)
        {
            double t = (double)i / Rate;
            double ring = Math.Sin(2 * Math.PI * 784 * t)          // G5
                        + Math.Sin(2 * Math.PI * 1174 * t) * 0.5   // примерно * 3/2
                        ;
            d[i] = Clip((ring) * Math.Exp(-t * 4.5) * 0.55);
        }
        return Fade(d);
    }

    // Окно до 64 сэмплов с обоих концов и нормировка:
    // иначе щелчок на стыке, где окончание обрывается.
    static float[] Fade(float[] d)
    {
        // For clips shorter than 256 samples the ramp is limited to a quarter of the length, so
        // the two ramps never overlap.
        int n = Math.Min(64, d.Length / 4);
        for (int i = 0; i < n; i++)
        {
            float k = (float)i / n;
            // k starts at 0, so the first and last samples become exactly zero.
            d[i] *= k;
            d[d.Length - 1 - i] *= k;
        }

        // Нормировка к общему пику, чтобы звуки были одной громкости.
        float peak = 0;
        for (int i = 0; i < d.Length; i++) peak = Math.Max(peak, Math.Abs(d[i]));
        // Near-silent buffers are left as they are rather than amplified to 0.92.
        if (peak > 1e-4f)
        {
            // Every clip peaks at 0.92 regardless of its layer mix.
            float gain = 0.92f / peak;                          // минус 0.7 дБ перед клипом
            for (int i = 0; i < d.Length; i++) d[i] *= gain;
        }

        return d;
    }

    // Детерминированный шум: звук одинаков при каждом запуске.
    struct Noise
    {
        uint s;
        /// <summary>
        /// Seed 0 is replaced by 1 so that every struct starts from a nonzero state.
        /// </summary>
        public Noise(uint seed) => s = seed == 0 ? 1 : seed;

        public float Next()
        {
            s = s * 1664525u + 1013904223u;
            // The top 24 bits divided by 2^23 give 0..2, so the output lies in [-1, 1).
            return ((float)(s >> 8) / 8388608f) - 1f;
        }
    }
}
