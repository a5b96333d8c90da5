/*
 * Gathers frame timings into a window of about one second and publishes a summary in Line. Callers
 * bracket Update and GUI work with StartSpan and EndUpdate or EndGui, then call FrameDone once per
 * frame. FrameDone hands the per-frame totals to Feed and clears them. Feed reports and restarts
 * the window once frame time reaches 1000 ms.
 */
using System.Diagnostics;

public static class Perf
{
    public static bool Shown;
    public static bool Uncapped;

    private static readonly System.Diagnostics.Stopwatch clock;

    private static double updMs;

    private static double guiMs;

    private static int guiCalls;

    private static double winTime;

    private static double winUpd;
    private static double winGui;
    private static double winWorst;
    private static int winFrames;
    private static int winGuiCalls;
    private static int gcStart;
    public static string Line;

    private static double Now()
    {
        return clock.Elapsed.TotalMilliseconds;
    }

    static Perf()
    {
        clock = new Stopwatch();
        clock.Start();
        gcStart = System.GC.CollectionCount(0);
        Line = "замер копится…";
    }

    public static double StartSpan()
    {
        return Now();
    }

    public static void EndUpdate(double t0)
    {
        updMs += Now() - t0;
    }

    /// <summary>
    /// Each EndGui counts as one GUI call, averaged per frame in the report.
    /// </summary>
    public static void EndGui(double t0)
    {
        guiMs += Now() - t0;
        guiCalls++;
    }

    /// <param name="dtSeconds">Delta Time кадра, в секундах.</param>
    public static void FrameDone(float dtSeconds)
    {
        var upd = updMs;
        var gui = guiMs;
        var calls = guiCalls;
        updMs = 0;
        guiMs = 0;
        guiCalls = 0;

        Feed(dtSeconds * 1000.0, upd, gui, calls, System.GC.CollectionCount(0));
    }

    public static void Feed(double frameMs, double upd, double gui, int calls, int gcTotal)
    {
        // Zero-length frames are ignored so they don't inflate the frame count.
        if (frameMs <= 0)
            return;

        winTime += frameMs;
        winUpd += upd;
        winGui += gui;
        winGuiCalls += calls;
        winFrames++;
        if (frameMs > winWorst)
            winWorst = frameMs;
        // For example, 60 frames summing 1000 ms report FPS 60 and 16.7 ms per frame.
        if (winTime < 1000.0)
            return;

        // Counts generation-0 collections since the previous report.
        var gcDelta = gcTotal - gcStart;
        var avgFrame = winTime / winFrames;
        var fps = winFrames * 1000.0 / winTime;
        var avgUpd = winUpd / winFrames;
        var avgGui = winGui / winFrames;
        var guiShare = avgFrame > 0 ? 100.0 * avgGui / avgFrame : 0;
        var guiPerFrame = (double)winGuiCalls / winFrames;

        var tag = Uncapped ? "[без огранич.] " : "[с синхр.] ";
        // The last timing is the frame time outside the measured Update and GUI spans, floored at
        // zero.
        Line = tag
            + string.Format(
                "FPS {0:F0} · кадр {1:F1} мс, худший {2:F1} · Update {3:F2} мс "
                + "· интерфейс {4:F2} мс ({5:F0}%, вызовов {6:F1}) "
                + "· прочее {7:F1} мс · сборок мусора {8}",
                fps, avgFrame, winWorst, avgUpd, avgGui, guiShare, guiPerFrame,
                System.Math.Max(0, avgFrame - avgUpd - avgGui), gcDelta);
        winTime = winUpd = winGui = winWorst = 0;
        winFrames = winGuiCalls = 0;
        gcStart = gcTotal;
    }

    /// <summary>
    /// Clears the window and per-frame totals and takes gcTotal as the baseline, so Feed can be
    /// driven with chosen values.
    /// </summary>
    public static void ResetForTest(int gcTotal)
    {
        winTime = winUpd = winGui = winWorst = 0;
        winFrames = winGuiCalls = 0;
        updMs = guiMs = 0;
        guiCalls = 0;
        gcStart = gcTotal;
        Line = "замер копится…";
    }
}
