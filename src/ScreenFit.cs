using System;
using UnityEngine;

// Sizes the whole UI to the device. The 460x400 window space is laid out at a
// fixed size and scaled by the factor worked out here to suit the actual screen.
// Pure maths here so it can be tested without a UI camera.
public static class ScreenFit
{
    public const float WindowW = 460f;
    public const float WindowH = 400f;
    public const float Margin = 40f;
    public const float MinScale = 0.5f;
    public const float MaxScale = 3f;

    // Sizes used for touch targets.
    public const float TouchEdge = 18f;
    public const float TouchButton = 72f;
    public const float MinFieldShare = 0.55f;

    private static float Min(float first, float second)
    {
        return first < second ? first : second;
    }

    private static float Max(float first, float second)
    {
        return first > second ? first : second;
    }

    public enum Kind
    {
        Desktop,
        Tablet,
        Phone,
    }

    // Without touch it is a desktop. Otherwise the diagonal in inches decides:
    // under seven inches is a phone, anything larger a tablet. An unreported DPI
    // falls back to 160.
    public static Kind Which(int w, int h, float dpi, bool touch)
    {
        if (!touch)
        {
            return Kind.Desktop;
        }

        // A zero or negative DPI would make the diagonal infinite or negative.
        if (dpi < 1f)
        {
            dpi = 160f;
        }

        // The casts to double keep w*w from overflowing int. For example, 1080x2400 at 400 dpi
        // gives about 2632/400 = 6.58 inches, so it counts as a phone.
        double diagonal = Math.Sqrt((double)w * w + (double)h * h) / dpi;
        return diagonal < 7d ? Kind.Phone : Kind.Tablet;
    }

    // Largest scale that fits the window with Margin to spare. Without touch it
    // follows the screen against 1280x800 and stays at 1 or more unless the window
    // cannot fit; with touch it is the fit itself. Either way the result is kept
    // between half and 3.
    public static float Scale(int w, int h, float dpi, bool touch)
    {
        if (w < 1)
        {
            w = 1;
        }

        if (h < 1)
        {
            h = 1;
        }

        // On screens smaller than Margin the fit goes negative, and the final clamp lifts it to
        // MinScale.
        float fit = Min((w - Margin) / WindowW, (h - Margin) / WindowH);
        // Desktop starts from the 1280x800 ratio but never exceeds the fit. For example, at
        // 1920x1080 the fit is min(1880/460, 1040/400) = 2.6 and the ratio is min(1.5, 1.35) =
        // 1.35, so the result is 1.35.
        float floor = Min(touch ? fit : Max(1f, Min(w / 1280f, h / 800f)), fit);
        return Max(MinScale, Min(floor, MaxScale));
    }

    public static float Width(int w, float scale)
    {
        // Scale never returns less than 0.5, so dividing by it here is defined.
        return w / scale;
    }

    public static float Height(int h, float scale)
    {
        return h / scale;
    }
}
