using System;

// Море: сумма синусоидальных волн. CPU считает те же смещения, что и шейдер
// вершин, чтобы знать высоту воды без чтения текстуры.
public static class Wave
{
    // Коэффициенты наборов. Шейдер рисует по ним.
    static readonly float[] Lengths = { 63f, 31f, 17f, 9f };
    /// <summary>
    /// Heights sum to 1.23, which is the value Reach returns.
    /// </summary>
    static readonly float[] Heights = { 0.62f, 0.34f, 0.18f, 0.09f };
    /// <summary>
    /// Offsets in radians that are added to the wind angle, one for each of the four sets.
    /// </summary>
    static readonly float[] Spread = { 0f, 0.42f, -0.58f, 0.95f };   // отклонение от ветра

    public const int Count = 4;

    public struct Part
    {
        public float length, height, dx, dy;
    }

    // dx,dy — куда бегут гребни: по ветру, но с разбросом направлений
    // — иначе море выглядит лентой.
    public static void Build(Part[] into, float windAngle)
    {
        // Each array must have at least Count entries; shorter arrays are filled only up to their
        // length.
        for (int i = 0; i < Count && i < into.Length; i++)
        {
            float a = windAngle + Spread[i];
            into[i].length = Lengths[i];
            into[i].height = Heights[i];
            into[i].dx = (float)Math.Cos(a);
            into[i].dy = (float)Math.Sin(a);
        }
    }

    public const float G = 9.81f;

    public static float Height(Part[] w, float x, float y, float time)
    {
        float h = 0f;
        for (int i = 0; i < Count && i < w.Length; i++)
        {
            // Wavenumber k = 2π/length; for length 63, k ≈ 0.0997.
            float k = (float)(Math.PI * 2) / w[i].length;
            // Deep-water dispersion ω = √(g·k); for the 63 length ω ≈ 0.989 rad/s, a period of
            // about 6.4 s.
            float f = (x * w[i].dx + y * w[i].dy) * k + time * (float)Math.Sqrt(G * k);
            h += w[i].height * (float)Math.Sin(f);
        }
        return h;
    }

    // Производная высоты по x и по y — чтобы наклонять корабль по нормали.
    public static void Slope(Part[] w, float x, float y, float time, out float dhdx, out float dhdy)
    {
        dhdx = 0f;
        dhdy = 0f;
        for (int i = 0; i < Count && i < w.Length; i++)
        {
            float k = (float)(Math.PI * 2) / w[i].length;
            float f = (x * w[i].dx + y * w[i].dy) * k + time * (float)Math.Sqrt(G * k);
            // The derivative of h·sin(f) is h·k·cos(f) times the direction component, so Slope
            // must use the same f as Height.
            float dh = w[i].height * k * (float)Math.Cos(f);
            dhdx += dh * w[i].dx;
            dhdy += dh * w[i].dy;
        }
    }

    // Наибольшая высота волны — сумма амплитуд наборов.
    public static float Reach()
    {
        float r = 0;
        for (int i = 0; i < Count; i++) r += Heights[i];
        return r;
    }
}
