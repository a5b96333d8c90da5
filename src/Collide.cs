using UnityEngine;

/// Столкновения кораблей: масса по длине и ширине, корпус — капсула вдоль
/// киля, сила удара и урон от тарана.
public static class Collide
{
    /// Масса корпуса по длине и ширине.
    public static float Mass(float length, float beam)
    {
        // Mass grows with the square of the beam: length 40, beam 10 gives 40*100/4.4*1.025 ≈ 932.
        return length * beam * beam / 4.4f * 1.025f;
    }

    /// Отрезок киля по курсу корабля и радиус капсулы корпуса.
    public static void Keel(float x, float y, float heading, float length, float beam,
                            out float ax, out float ay, out float bx, out float by, out float r)
    {
        // The beam covers both end caps, so the segment is length − beam; a hull shorter than its
        // beam becomes a circle.
        float half = Mathf.Max(0.0f, (length - beam) * 0.5f);
        float dx = Mathf.Cos(heading) * half;
        float dy = Mathf.Sin(heading) * half;

        ax = x - dx; ay = y - dy;
        bx = x + dx; by = y + dy;
        r  = beam * 0.5f;
    }

    /// Зазор между корпусами-капсулами; меньше нуля — борта касаются.
    public static float HullGap(float x1, float y1, float h1, float len1, float beam1,
                                float x2, float y2, float h2, float len2, float beam2)
    {
        float ax, ay, bx, by, ra;
        Keel(x1, y1, h1, len1, beam1, out ax, out ay, out bx, out by, out ra);

        float cx, cy, dx, dy, rc;
        Keel(x2, y2, h2, len2, beam2, out cx, out cy, out dx, out dy, out rc);

        return Mathf.Sqrt(SegDist2(ax, ay, bx, by, cx, cy, dx, dy)) - (ra + rc);
    }

    public static float SegDist2(float ax, float ay, float bx, float by,
                                 float cx, float cy, float dx, float dy)
    {
        float ux = bx - ax, uy = by - ay;
        float vx = dx - cx, vy = dy - cy;
        float wx = ax - cx, wy = ay - cy;

        float a = ux * ux + uy * uy;    // квадраты отрезков
        float b = ux * vx + uy * vy;
        float c = vx * vx + vy * vy;
        float d = ux * wx + uy * wy;
        float e = vx * wx + vy * wy;

        // When the determinant is near zero, the segments are parallel and the closest point is
        // found from p = 0.
        float den = a * c - b * b;      // 0 — отрезки параллельны
        float p, q;
        if (den < 1e-9f)
        {
            p = 0.0f;
            q = c > 1e-9f ? e / c : 0.0f;
        }
        else
        {
            p = (b * e - c * d) / den;
            q = (a * e - b * d) / den;
        }

        p = Mathf.Clamp01(p);
        q = Mathf.Clamp01(q);

        // на краю — поправляем зажатую координату
        q = c > 1e-9f ? (e + p * b) / c : 0.0f;
        q = Mathf.Clamp01(q);
        p = a > 1e-9f ? (q * b - d) / a : 0.0f;
        p = Mathf.Clamp01(p);

        float ex = ax + p * ux - (cx + q * vx);
        float ey = ay + p * uy - (cy + q * vy);
        return ex * ex + ey * ey;
    }

    /// Скорость сближения, при которой удар идёт в полную силу.
    public const float RamRefSpeed = 100.0f;

    /// Доля прочности корпуса, которую снимает удар в полную силу.
    public const float RamFraction = 0.25f;

    public const float RamDamping = 0.8f;

    public static float Severity(float vClose)
    {
        // расходятся — удара нет
        if (vClose <= 0.0f)
        {
            return 0.0f;
        }
        float k = vClose / RamRefSpeed;
        // Damage grows with the square of the speed and is capped at 1: at 50 it is 0.25, at 100
        // and above it is 1.
        return Mathf.Min(1.0f, k * k);
    }

    /// Урон корпусу в единицах здоровья: чем тяжелее противник, тем сильнее.
    public static float Damage(float severity, float hullHp, float mine, float other)
    {
        if (severity <= 0.0f)
        {
            return 0.0f;
        }

        // У равных по массе множитель 1.
        float k = 2.0f * other / (mine + other);
        return severity * RamFraction * hullHp * k;
    }
}
