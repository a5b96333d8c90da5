/*
 * Encodes a ship paint scheme as a string of base-36 digits, one colour digit per part followed by
 * a pattern digit, and prices repainting it. Clean rebuilds any input through At and Pack, so
 * null, short or malformed strings become valid codes with zeros for missing or unknown
 * characters. Cost compares two cleaned codes and charges each changed part by its area for the
 * ship class.
 */
using System;

public static class Paint
{
    public const int Parts = 6;
    public const int Colors = 10;
    public const int Patterns = 5;
    /// <summary>
    /// Six colour digits, then the pattern digit.
    /// </summary>
    public const int Len = Parts + 1;
    public const string None = "0000000";

    public const int Hull = 0;
    public const int Deck = 1;
    public const int Port = 2;
    public const int Trim = 3;
    public const int Mast = 4;
    public const int Sail = 5;
    private const string Digits = "0123456789abcdefghijklmnopqrstuvwxyz";

    public static readonly string[] PartNames =
    {
        "Борт", "Палуба", "Порты", "Обводка", "Мачты", "Паруса",
    };

    public static readonly string[] PartHints =
    {
        "обшивка борта выше воды",
        "настил палубы и марсы",
        "крышки орудийных портов",
        "пояса, лжеборты, отделка кормы",
        "мачты и реи",
        "полотнища парусов",
    };

    public static readonly string[] ColorNames =
    {
        "Смоляной", "Кровавый", "Охра", "Песочный", "Белёный",
        "Медянка", "Индиго", "Винный", "Табачный", "Золотой",
    };

    public static readonly float[][] ColorRgb = new float[Colors][]
    {
        new float[] { 0.11f, 0.10f, 0.10f },
        new float[] { 0.62f, 0.17f, 0.13f },
        new float[] { 0.76f, 0.52f, 0.18f },
        new float[] { 0.84f, 0.76f, 0.58f },
        new float[] { 0.92f, 0.91f, 0.87f },
        new float[] { 0.25f, 0.46f, 0.36f },
        new float[] { 0.20f, 0.28f, 0.52f },
        new float[] { 0.40f, 0.16f, 0.26f },
        new float[] { 0.35f, 0.26f, 0.16f },
        new float[] { 0.78f, 0.63f, 0.24f },
    };

    public static readonly string[] PatternNames =
    {
        "Без рисунка", "Полосы", "Крест", "Косой крест", "Роза ветров", "Череп",
    };

    public static string Pack(int[] parts, int pattern)
    {
        var chars = new char[Len];
        for (var i = 0; i < Parts; i++)
        {
            // Missing parts read as 0. Colours are clamped to 0..Colors and the pattern to
            // 0..Patterns before lookup.
            var v = parts != null && i < parts.Length ? parts[i] : 0;
            if (v < 0) v = 0;
            if (v > Colors) v = Colors;
            chars[i] = Digits[v];
        }

        if (pattern < 0) pattern = 0;
        if (pattern > Patterns) pattern = Patterns;

        chars[Len - 1] = Digits[pattern];
        return new string(chars);
    }

    /// <summary>
    /// Gives 0 for null, out-of-range positions and characters not in Digits. Lookup is
    /// case-sensitive, so 'A' reads as 0.
    /// </summary>
    public static int At(string s, int part)
    {
        if (s == null || part < 0 || part >= Len || part >= s.Length)
            return 0;
        var d = Digits.IndexOf(s[part]);
        return d < 0 ? 0 : d;
    }

    public static string Clean(string s)
    {
        // For example, Clean("12") gives "1200000" and Clean(null) gives None.
        var p = new int[Parts];
        for (var i = 0; i < Parts; i++)
        {
            p[i] = At(s, i);
        }

        return Pack(p, At(s, Parts));
    }

    public static int PatternOf(string s)
    {
        return At(s, Parts);
    }

    public static string SailTexture(int pattern)
    {
        // Pattern 0 and out-of-range values map to the plain sail name.
        return pattern <= 0 || pattern > Patterns ? "sail" : "sail_" + pattern;
    }

    /// <summary>
    /// Per-class tables indexed by cls. Area checks cls against Length only, so all four tables
    /// need equal length.
    /// </summary>
    public static float[] Length = { 20f, 28f, 42f, 50f, 32f, 60f };
    public static float[] Beam = { 6f, 8f, 11f, 13f, 9f, 15f };
    public static int[] Masts = { 1, 2, 3, 3, 2, 3 };
    public static int[] GunsPerSide = { 4, 8, 16, 20, 8, 40 };

    public const float AreaHull = 0.68f;
    public const float AreaDeck = 0.75f;
    public const float AreaTrim = 0.08f;
    public const float AreaMastEach = 0.158f;

    public const float AreaSailEach = 1.11f;

    public const float AreaPortLid = 0.8f;

    public const float Coverage = 125f;

    public const int Labour = 4;
    public const int DyePrice = 52;

    public static float Area(int cls, int part)
    {
        if (cls < 0 || cls >= Length.Length)
            return 0f;

        // Every part except the ports scales with length times beam, and masts and sails also
        // scale with mast count. Port lids count the guns on both sides.
        var side = Length[cls] * Beam[cls];
        switch (part)
        {
            case Hull:
                return side * AreaHull;
            case Deck:
                return side * AreaDeck;
            case Trim:
                return side * AreaTrim;
            case Mast:
                return side * AreaMastEach * Masts[cls];
            case Sail:
                return side * AreaSailEach * Masts[cls];
            case Port:
                return GunsPerSide[cls] * 2 * AreaPortLid;
            default:
                return 0f;
        }
    }

    public static int PartCost(int cls, int part)
    {
        // Dye units round up: the class 0 hull is 20 * 6 * 0.68 = 81.6, so 0.65 units become 1,
        // costing 1 * 52 * 4 = 208.
        var n = Area(cls, part) / Coverage;
        var i = (int)n;
        if (i < n)
            i++;
        return i * DyePrice * Labour;
    }

    public static int Cost(int cls, string from, string to)
    {
        var a = Clean(from);
        var b = Clean(to);
        var sum = 0;
        for (var i = 0; i < Parts; i++)
        {
            if (At(a, i) != At(b, i))
                sum += PartCost(cls, i);
        }

        // A pattern change charges a sail repaint, added on top of any sail colour change.
        if (PatternOf(a) != PatternOf(b))
            sum += PartCost(cls, Sail);

        return sum;
    }
}
