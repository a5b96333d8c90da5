/*
 * Converts game coordinates to Unity scene space, lays out harbour buildings, pier sections and a
 * fort around a town, and computes screen rectangles for the HUD. Harbour.Plan builds a
 * row-and-column grid of town slots along the town-to-dock direction and nudges each one with
 * Ashore. It then runs a pier from the shore out to the dock. HudLayout.Compute fills a Hud in a
 * fixed order: card, window bar, corner controls, status strip, dock button, chat, minimap,
 * tutorial, hint, zone and news. That order matters because later boxes read the positions of
 * earlier ones. It finishes by collecting the non-empty boxes into Hud.items.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameSpace
{
    /// <summary>
    /// Point and ToGame are inverses: game (10, 20) becomes scene x 7, z -14, and ToGame turns that
    /// back into (10, 20).
    /// </summary>
    public const float Scale = 0.7f;

    public static Vector3 Point(float gx, float gy, float height)
    {
        // Game y maps to negative scene z, so growing y moves toward -z.
        return new Vector3(gx * Scale, height, -gy * Scale);
    }

    public static UnityEngine.Vector2 ToGame(Vector3 scene)
    {
        return new UnityEngine.Vector2(scene.x / Scale, -scene.z / Scale);
    }

    public static Vector3 Meters(float mx, float mz, float height)
    {
        // Same axis flip as Point, but Scale is not applied.
        return new Vector3(mx, height, -mz);
    }

    public static Quaternion FaceDirection(float dx, float dy)
    {
        return Quaternion.Euler(0f, Harbour.FacingDegrees(dx, dy), 0f);
    }

    public static Quaternion Facing(float heading)
    {
        // Heading is in radians and gets a quarter turn added, so heading 0 gives a yaw of 90
        // degrees.
        return Quaternion.Euler(0f, heading * Mathf.Rad2Deg + 90f, 0f);
    }
}

public static class Harbour
{
    /// <summary>
    /// Step, Back and PierStep are multiplied by townScale in Plan, and PierMax caps the pier at
    /// that many PierSteps.
    /// </summary>
    public const float Step = 13f;

    public const float Back = 14f;

    public const float PierStep = 4f;

    public const float PierMax = 6f;

    /// <summary>
    /// With townScale 1 this gives 123.5.
    /// </summary>
    public static float TownRadius(float townScale) { return 59.5f * townScale + 64f; }

    /// <summary>
    /// Row counts back from the dock and col runs across it; tab is carried unchanged into the
    /// placed Spot.
    /// </summary>
    public struct Slot
    {
        public string model;
        public int tab;
        public string name;
        public int row;
        public int col;
    }

    /// <summary>
    /// Each row is centred by counting its own columns in Plan, so adding a slot to a row shifts
    /// the others in that row.
    /// </summary>
    public static readonly Slot[] Town = new Slot[]
    {
        S("Market",    0,  "Рынок",         0, 0),
        S("Tavern",    7,  "Таверна",       0, 1),
        S("Warehouse", 4,  "Склад",         0, 2),
        S("Shipyard",  5,  "Верфь",         0, 3),
        S("Armory",    2,  "Оружейная",     1, 0),
        S("Magazine",  1,  "Погреб",        1, 1),
        S("Auction",   8,  "Аукцион",       1, 2),
        S("Workshop",  6,  "Мастерская",    1, 3),
        S("Bank",      11, "Банк",          2, 0),
        S("Governor",  9,  "Резиденция",    2, 1),
        S("Architect", 10, "Архитектор",    2, 2),
        S("Dyeworks",  12, "Красильня",     2, 3),
    };

    /// <summary>
    /// A placed object in game coordinates with a facing vector; Plan uses tab -1 and an empty name
    /// for objects without a tab.
    /// </summary>
    public struct Spot
    {
        public string model;
        public int tab;
        public string name;
        public float x;
        public float y;
        public float dirX;
        public float dirY;
        public bool onPier;
    }

    static Slot S(string model, int tab, string name, int row, int col)
    {
        Slot s; s.model = model; s.tab = tab; s.name = name; s.row = row; s.col = col; return s;
    }

    public static float FacingDegrees(float dx, float dy)
    {
        if (dx == 0f && dy == 0f) return 0f;
        // A zero vector returns 0 instead of reaching Atan2 with (0, 0); (0, 1) gives 0 degrees
        // and (1, 0) gives -90.
        return (float)(Math.Atan2(-dx, dy) * 180.0 / Math.PI);
    }

    /// <summary>
    /// Returns the town slots first, then the pier sections from shore to dock, then the fort last.
    /// </summary>
    public static Spot[] Plan(float townX, float townY, float dockX, float dockY,
        float fortX, float fortY, float bayAngle, bool shipyard, float townScale,
        IslandShape.Circle[] blobs, IslandShape.Bay bay)
    {
        // Unit direction from town to dock; if the dock is within 1 unit of the town, bayAngle
        // supplies the direction instead.
        float nx = dockX - townX, ny = dockY - townY;
        float len = (float)Math.Sqrt(nx * nx + ny * ny);
        if (len < 1f) { nx = (float)Math.Cos(bayAngle); ny = (float)Math.Sin(bayAngle); len = 1f; }
        nx /= len; ny /= len;

        // Perpendicular to the dock direction, used to spread columns across a row.
        float tx = -ny, ty = nx;
        float step = Step * townScale, back = Back * townScale;
        float pierStep = PierStep * townScale;

        int[] cols = new int[8];
        // Counts the slots in each row so every row can be centred on the town.
        foreach (Slot s in Town) if (s.row < cols.Length) cols[s.row]++;

        List<Spot> list = new List<Spot>();
        foreach (Slot s in Town)
        {
            Spot sp;
            sp.model = s.model; sp.tab = s.tab; sp.name = s.name;
            // A four-column row has centre 1.5, so its columns sit at -1.5, -0.5, 0.5 and 1.5
            // steps across.
            float center = (cols[s.row] - 1) / 2f;
            // Rows move away from the dock by row times back, so row 0 is nearest the water.
            sp.x = townX + tx * (s.col - center) * step - nx * s.row * back;
            sp.y = townY + ty * (s.col - center) * step - ny * s.row * back;
            sp.dirX = nx; sp.dirY = ny;
            sp.onPier = false;
            // Ashore runs before the shipyard swap, so a replacement house keeps the adjusted
            // position.
            Ashore(ref sp, nx, ny, blobs, bay);
            if (s.model == "Shipyard" && !shipyard)
            {
                sp.model = "HouseSmall"; sp.tab = -1; sp.name = "";
            }
            list.Add(sp);
        }

        // With blobs, the pier start walks back from the dock toward the town half a PierStep at a
        // time, for at most 48 steps, until IslandShape.Signed turns positive. Without blobs it
        // starts a fixed four steps back.
        float fromX = dockX, fromY = dockY;
        if (blobs != null && blobs.Length > 0)
            for (int i = 0; i < 48; i++)
            {
                if (IslandShape.Signed(fromX, fromY, blobs, bay, 0f) > 0f) break;
                fromX -= nx * pierStep * 0.5f;
                fromY -= ny * pierStep * 0.5f;
            }
        else
        {
            fromX = dockX - nx * pierStep * 4f;
            fromY = dockY - ny * pierStep * 4f;
        }

        float ddx = dockX - fromX, ddy = dockY - fromY;
        float dist = (float)Math.Sqrt(ddx * ddx + ddy * ddy);
        float maxLen = PierMax * pierStep;
        // Caps the pier length; at townScale 1 the cap is 6 × 4 = 24 units, and the start is
        // pulled toward the dock to match.
        if (dist > maxLen && dist > 0.01f)
        {
            ddx *= maxLen / dist; ddy *= maxLen / dist;
            dist = maxLen;
            fromX = dockX - ddx; fromY = dockY - ddy;
        }
        // A 24-unit pier with PierStep 4 gets 7 sections at t = 0, 1/6 … 1. The minimum of 2 keeps
        // n - 1 above zero in the division below.
        int n = (int)(dist / pierStep) + 1;
        if (n < 2) n = 2;
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / (n - 1);
            Spot sp;
            // Only the middle section, index n / 2, gets tab 3 and a name.
            sp.model = "PierSection"; sp.tab = i == n / 2 ? 3 : -1; sp.name = i == n / 2 ? "Корабль" : "";
            sp.x = fromX + ddx * t; sp.y = fromY + ddy * t; sp.dirX = nx; sp.dirY = ny;
            sp.onPier = true;
            list.Add(sp);
        }

        Spot fort;
        fort.model = "Fort"; fort.tab = -1; fort.name = "";
        fort.x = fortX; fort.y = fortY;
        // The fort faces along bayAngle rather than the dock direction.
        fort.dirX = (float)Math.Cos(bayAngle); fort.dirY = (float)Math.Sin(bayAngle);
        fort.onPier = false;
        list.Add(fort);
        return list.ToArray();
    }

    /// <summary>
    /// Moves the spot 8 units against the given direction, at most 8 times (64 units), stopping as
    /// soon as IslandShape.Signed reaches 6. With no blobs the spot is left unchanged.
    /// </summary>
    static void Ashore(ref Spot s, float wx, float wy, IslandShape.Circle[] blobs, IslandShape.Bay bay)
    {
        if (blobs == null || blobs.Length == 0) return;
        for (int i = 0; i < 8; i++)
        {
            if (IslandShape.Signed(s.x, s.y, blobs, bay, 0f) >= 6f) return;
            s.x -= wx * 8f; s.y -= wy * 8f;
        }
    }
}

/// <summary>
/// Screen rectangle with y growing downward. default(HudBox) has zero size, is Empty, and is used
/// throughout to mean "not shown".
/// </summary>
public struct HudBox
{
    public float x, y, w, h;

    public HudBox(float x, float y, float w, float h) { this.x = x; this.y = y; this.w = w; this.h = h; }
    public float xMax { get { return x + w; } }
    public float yMax { get { return y + h; } }
    public bool Empty { get { return w <= 0f || h <= 0f; } }

    public bool Overlaps(HudBox o)
    {
        // Edges that only touch don't count, and an empty box never overlaps anything.
        return !Empty && !o.Empty && x < o.xMax && o.x < xMax && y < o.yMax && o.y < yMax;
    }

    /// <summary>
    /// True when the box's horizontal range crosses [a, b); Below and Above rely on this.
    /// </summary>
    public bool SpansX(float a, float b) { return !Empty && x < b && a < xMax; }
    public bool SpansY(float a, float b) { return !Empty && y < b && a < yMax; }
}

/// <summary>
/// Output of HudLayout.Compute. Every box is rewritten on each call and items is rebuilt from
/// scratch.
/// </summary>
public sealed class Hud
{
    public float vw, vh;
    public HudState state;

    public HudBox card;
    public HudBox bar;

    public int barRows;
    public int barPerRow;
    public float barButtonW, barButtonH;
    public bool barLetters;
    public bool netInBar;

    public HudBox net;
    public HudBox hover;

    public HudBox minimap;

    public int statusRows, statusPerRow;
    public HudBox status;

    public HudBox dock;
    public HudBox chat;

    public HudBox salvo, news;
    public HudBox tutorial;
    public HudBox zone;
    public HudBox hint;
    public int newsMax;
    public bool zoneHidesNews;

    public HudBox rudderL, rudderR, sailUp, sailDown, sailLabel;
    /// <summary>
    /// Lowest y reached by the bar, the net readout and the hover hint; set in PlaceBar.
    /// </summary>
    public float topBottom;

    public readonly List<HudItem> items = new List<HudItem>(32);
}

public static class HudLayout
{
    public const float M = 12f;
    public const int TopFont = 13;
    public const float TopPadH = 4f;
    public const float TopPadV = 2f;

    const float NetW = 150f;
    const float BarMaxW = 84f;
    const int BarN = 8;
    /// <summary>
    /// BarN is 8 buttons, one for each BarLabels entry.
    /// </summary>
    const float BarGap = 3f, BarPadL = 6f, BarPadR = 3f, BarPadV = 3f;

    /// <summary>
    /// Minimum physical sizes in millimetres, enforced through Phys.
    /// </summary>
    public const float MainMm = 9f, SmallMm = 5f;

    /// <summary>
    /// With two status rows, the first three buttons go in the first row.
    /// </summary>
    public const int StatusSplit = 3;

    public const float SalvoPc = 132f;
    public const float SalvoTouch = 118f;

    public const float SailButton = 60f;
    public const float ChatButtonW = 72f, ChatButtonH = 30f;

    public static readonly string[] BarLabels = new string[] { "Карта", "Капитан", "Братство", "Люди", "Дипло", "Осады", "Награда", "Настр" };
    public static readonly float[] StatusPc = new float[] { 118f, 96f, 76f, 104f, 116f, 120f };
    public static readonly float[] StatusTouch = new float[] { 96f, 76f, 56f, 88f, 80f };

    /// <summary>
    /// Minimum width of one bar button that still fits its full label.
    /// </summary>
    public static float BarMinFull(float labelW) { return labelW + 8f + 3f + 2f; }

    public static float StatusRowH(bool touch) { return touch ? 36f : 40f; }

    public static float Phys(float units, float mm, float mmPerUnit)
    {
        // A missing, zero, negative or NaN mmPerUnit leaves units unchanged. With 9 mm at 0.1 mm
        // per unit, a 60-unit button grows to 90.
        if (!(mmPerUnit > 0f)) return units;
        return Math.Max(units, mm / mmPerUnit);
    }

    public static float TextW(string s, int font)
    {
        // Rough estimate at 0.58 of the font size per character: 10 characters at size 13 come to
        // 75.4.
        return s.Length * font * 0.58f;
    }

    public static void Compute(Hud h, float vw, float vh, HudState s)
    {
        h.vw = vw;
        h.vh = vh;
        h.state = s;
        h.items.Clear();
        bool touch = s.touch;
        bool sea = !s.docked;
        float edge = touch ? ScreenFit.TouchEdge : 20f;

        h.card = new HudBox(M, M, touch ? 210f : 250f, 78f);

        // The bar is placed relative to the card, so the card must be set first.
        float barBottom = PlaceBar(h, vw, touch, s.barLabelW, s.mmPerUnit);

        // Cleared here so that PC and docked layouts leave these boxes empty.
        h.rudderL = h.rudderR = h.sailUp = h.sailDown = h.sailLabel = default(HudBox);
        float mpu = s.mmPerUnit;

        // These values bound the band the status strip may occupy and the height it must stay
        // under.
        float chatTop, cornersTop, rightEdge, rightLimit;
        if (touch)
        {
            float pBtn = Phys(ChatButtonW, MainMm, mpu), sBtn = Phys(SailButton, MainMm, mpu), cs = Phys(SalvoTouch, MainMm, mpu), ch = Phys(ChatButtonH, SmallMm, mpu);
            h.salvo = new HudBox(vw - edge - cs, vh - edge - cs, cs, cs);
            // The chat button sits above the rudder row in the lower-left corner.
            h.chat = new HudBox(edge, vh - edge - pBtn - 8f - ch, Math.Max(ChatButtonW, pBtn), ch);

            chatTop = h.chat.y;
            rightEdge = edge;
            if (sea)
            {
                h.rudderL = new HudBox(edge, vh - edge - pBtn, pBtn, pBtn);
                h.rudderR = new HudBox(edge + pBtn + 10f, vh - edge - pBtn, pBtn, pBtn);
                rightEdge = h.rudderR.xMax;
                // The sail buttons stack just left of the salvo button, with the label above them
                // sized for a fixed word.
                h.sailDown = new HudBox(h.salvo.x - 10f - sBtn, vh - edge - sBtn, sBtn, sBtn);
                h.sailUp = new HudBox(h.sailDown.x, h.sailDown.y - 8f - sBtn, sBtn, sBtn);
                float lw = TextW("Средний", TopFont);
                h.sailLabel = new HudBox(h.sailUp.x + (sBtn - lw) / 2f, h.sailUp.y - 20f, lw, 18f);
                cornersTop = h.sailLabel.y;
                rightLimit = Math.Min(h.sailUp.x, h.sailLabel.x);
            }
            else
            {
                cornersTop = h.salvo.y;
                rightLimit = h.salvo.x;
            }
        }
        else
        {
            h.salvo = new HudBox(vw - SalvoPc - 20f, vh - SalvoPc - 20f, SalvoPc, SalvoPc);
            h.chat = default(HudBox);
            // On PC, chat is placed later, so chatTop = vh puts no limit on the status strip.
            chatTop = vh;
            cornersTop = h.salvo.y;
            rightEdge = 0f;
            rightLimit = h.salvo.x;
        }
        PlaceStatus(h, vw, vh, touch, edge, rightEdge + (touch ? 10f : M), rightLimit - 10f,
            Math.Min(chatTop, cornersTop), chatTop);

        h.dock = default(HudBox);
        if (s.nearPort || s.docked)
        {
            float dh = touch ? Phys(ChatButtonH, SmallMm, mpu) : ChatButtonH;
            bool single = h.statusPerRow == 1;
            // The dock button sits 8 above the status strip, or above the corner controls when the
            // status is stacked one button per row.
            float dy = (single ? cornersTop : h.status.y) - 8f - dh;
            float x0 = M, x1 = vw - M;
            // Shrinks the x0..x1 range to clear neighbours at the same height.
            if (touch && h.chat.SpansY(dy, dy + dh)) x0 = Math.Max(x0, h.chat.xMax + 8f);
            if (h.rudderR.SpansY(dy, dy + dh)) x0 = Math.Max(x0, h.rudderR.xMax + 8f);
            if (h.sailLabel.SpansY(dy, dy + dh)) x1 = Math.Min(x1, h.sailLabel.x - 8f);
            if (h.sailUp.SpansY(dy, dy + dh)) x1 = Math.Min(x1, h.sailUp.x - 8f);
            if (h.salvo.SpansY(dy, dy + dh)) x1 = Math.Min(x1, h.salvo.x - 8f);
            if (single && h.status.SpansY(dy, dy + dh)) x0 = Math.Max(x0, h.status.xMax + 8f);
            // Width stays between 220 and 260 whatever the room; if x1 - dw falls below x0, Clamp
            // pins the button to x0.
            float dw = Math.Max(220f, Math.Min(260f, x1 - x0));
            float dx = Clamp((single ? vw / 2f : h.status.x + h.status.w / 2f) - dw / 2f, x0, x1 - dw);
            h.dock = new HudBox(dx, dy, dw, dh);
        }

        if (!touch)
        {
            // If the status strip reaches the bottom margin and at least 160 units remain to its
            // left, chat goes bottom-left; otherwise it goes above the status strip and dock.
            bool full = h.status.yMax >= vh - M - 0.5f;
            float chatRight = h.status.x - 24f;
            if (full && chatRight >= 160f)
                h.chat = new HudBox(M, vh - M - 28f, Math.Min(430f, chatRight), 28f);
            else
            {
                float top = h.dock.Empty ? h.status.y : Math.Min(h.status.y, h.dock.y);
                h.chat = new HudBox(M, top - 8f - 28f, Math.Min(430f, vw - 24f), 28f);
            }
        }

        h.minimap = default(HudBox);
        if (s.minimap)
        {
            float size = touch ? Clamp(Math.Min(vw, vh) * 0.36f, 110f, 250f) : 250f;
            float mapTop = barBottom + 8f;
            float below = vh;
            // The map shrinks to end 8 above the highest box that crosses its columns, and it is
            // dropped entirely when less than 80 remains.
            below = Below(below, h.chat, M, M + size);
            below = Below(below, h.status, M, M + size);
            below = Below(below, h.dock, M, M + size);
            below = Below(below, h.rudderL, M, M + size);
            size = Math.Min(size, below - 8f - mapTop);
            if (size >= 80f) h.minimap = new HudBox(M, mapTop, size, size);
        }

        h.tutorial = default(HudBox);
        if (s.tutorial)
        {
            float ty = h.topBottom + 8f;
            float left = LeftColumnRight(h, ty, ty + 76f) + 8f;
            float tw = Math.Min(560f, vw - M - left);
            // When the tutorial is too narrow beside the left column, it drops below the card and
            // minimap at full width.
            if (tw < 380f)
            {
                ty = Math.Max(h.topBottom, Math.Max(h.card.yMax, h.minimap.Empty ? 0f : h.minimap.yMax)) + 8f;
                left = M;
                tw = Math.Min(560f, vw - 24f);
            }
            h.tutorial = new HudBox(Math.Max((vw - tw) / 2f, left), ty, tw, 76f);
        }

        float upper = (s.tutorial ? h.tutorial.yMax : h.topBottom) + 8f;

        h.hint = default(HudBox);
        if (s.docked)
        {
            // Width comes from the text length, and the text differs between touch and PC.
            float hw = TextW(touch ? "Гавань: нажмите по зданию" : "Гавань: нажмите по зданию. E — отшвартоваться", 12);
            float hy = upper - 4f;
            float left = LeftColumnRight(h, hy, hy + 18f) + 8f;
            h.hint = new HudBox(Math.Max((vw - hw) / 2f, left), hy, hw, 18f);
        }

        // On touch, open chat replaces the chat button with a wide bar near the top.
        if (touch && s.chatOpen)
        {
            float cy = h.hint.Empty ? upper : h.hint.yMax + 6f;
            float left = LeftColumnRight(h, cy, cy + 40f) + 8f;
            h.chat = new HudBox(left, cy, Math.Min(460f, vw - M - left), 40f);
        }

        h.zone = default(HudBox);
        if (sea && (!touch || !s.chatOpen))
        {
            // The zone sits at 28% of the height or below the top content, then moves up to clear
            // the bottom boxes under it.
            float zy = Math.Max(vh * 0.28f, upper);
            float left = LeftColumnRight(h, zy, zy + 34f) + 8f;
            float zw = Math.Min(520f, vw - M - left);
            float zx = Math.Max((vw - zw) / 2f, left);
            float zb = vh;
            zb = Below(zb, h.status, zx, zx + zw);
            zb = Below(zb, h.dock, zx, zx + zw);
            zb = Below(zb, h.sailLabel, zx, zx + zw);
            zb = Below(zb, h.salvo, zx, zx + zw);
            zy = Math.Min(zy, zb - 8f - 34f);
            h.zone = new HudBox(zx, zy, zw, 34f);
        }

        float right = touch ? M : 20f;
        // The news column stays right of 60% of the width and is at most 420 wide. At vw 1280 the
        // formula gives 484, so width 420 and colX 840.
        float colW = Math.Min(420f, vw - right - (vw * 0.6f + 8f));
        float colX = vw - right - colW;
        float nBottom = cornersTop;
        nBottom = Below(nBottom, h.status, colX, colX + colW);
        nBottom = Below(nBottom, h.dock, colX, colX + colW);
        nBottom -= 8f;
        float nTop = h.topBottom;
        nTop = Above(nTop, h.tutorial, colX, colX + colW);
        nTop = Above(nTop, h.hint, colX, colX + colW);
        if (touch && s.chatOpen) nTop = Above(nTop, h.chat, colX, colX + colW);
        nTop += 8f;

        // Lines are 18 tall after 6 of padding: 150 units of room fits 8 lines. The count is
        // capped at 3 on touch and 8 on PC, and a negative result becomes 0.
        int fit = (int)Math.Floor((nBottom - nTop - 6f) / 18f);
        fit = Math.Min(fit, touch ? 3 : 8);
        h.newsMax = Math.Max(fit, 0);
        float newsH = 6f + h.newsMax * 18f;
        h.news = h.newsMax <= 0 ? default(HudBox) : new HudBox(colX, nBottom - newsH, colW, newsH);

        h.zoneHidesNews = h.zone.Overlaps(h.news);

        Collect(h, touch, sea);
    }

    /// <summary>
    /// Tries layouts from widest to narrowest: one row beside the card with net inside; one row
    /// beside the card; two rows beside the card; one full-width row below the card; and finally
    /// two rows with letters only if still too narrow. It returns the card bottom when the bar is
    /// right of the card, else the bar or net bottom.
    /// </summary>
    static float PlaceBar(Hud h, float vw, bool touch, float labelW, float mmu)
    {
        float bh = touch ? Phys(ChatButtonH, SmallMm, mmu) : 24f;
        float full = BarMinFull(labelW);
        float right = vw - M, left = h.card.xMax + 10f, room = right - left;
        float whole = vw - 24f;
        float bw;
        if ((bw = (room - BarPadL - NetW - 8f) / BarN) >= full) SetBar(h, bh, 1, bw, true, true, right);
        else if ((bw = (room - BarPadL - BarGap) / BarN) >= full) SetBar(h, bh, 1, bw, false, true, right);
        else if ((bw = (room - BarPadL - BarGap) / (BarN / 2)) >= full) SetBar(h, bh, 2, bw, false, true, right);
        else if ((bw = (whole - BarPadL - BarGap) / BarN) >= full) SetBar(h, bh, 1, bw, false, false, right);
        else
        {
            bw = (whole - BarPadL - BarGap) / (BarN / 2);
            // Buttons never shrink below 28 wide.
            SetBar(h, bh, 2, Math.Max(bw, 28f), false, false, right);
            h.barLetters = bw < full;
        }

        h.net = default(HudBox);
        if (!h.netInBar)
        {
            float nw = TextW("130 в море   999 мс", 12);
            h.net = new HudBox(h.bar.xMax - BarPadR - nw, h.bar.yMax + 2f, nw, 16f);
        }

        h.hover = default(HudBox);
        if (!touch)
        {
            float hw = TextW("Рейтинги и почта (P)", 12);
            float hy = (h.netInBar ? h.bar.yMax : h.net.yMax) + 2f;
            h.hover = new HudBox(h.bar.xMax - BarPadR - hw, hy, hw, 18f);
        }

        h.topBottom = h.bar.yMax;
        if (!h.net.Empty) h.topBottom = Math.Max(h.topBottom, h.net.yMax);
        if (!h.hover.Empty) h.topBottom = Math.Max(h.topBottom, h.hover.yMax);

        // When the bar is beside the card the minimap can start right under the card; otherwise it
        // must clear the bar and net.
        return h.bar.x >= h.card.xMax ? h.card.yMax : Math.Max(h.bar.yMax, h.net.Empty ? 0f : h.net.yMax);
    }

    static void SetBar(Hud h, float bh, int rows, float bw, bool netIn, bool besideCard, float right)
    {
        // One row at the maximum width of 84 with net inside comes to 6 + 8 × 84 + 158 = 836 wide.
        // Height is rows × (bh + 3) + 3, so 30 for one row at bh 24.
        bw = Math.Min(bw, BarMaxW);
        int per = BarN / rows;
        h.barRows = rows;
        h.barPerRow = per;
        h.barButtonW = bw;
        h.barButtonH = bh;
        h.barLetters = false;
        h.netInBar = netIn;
        float w = BarPadL + per * bw + (netIn ? NetW + 8f : BarPadR);
        float hh = rows * (bh + BarGap) + BarPadV - BarGap + BarPadV;
        float x = besideCard ? right - w : M;
        float y = besideCard ? M : h.card.yMax + 8f;
        h.bar = new HudBox(x, y, w, hh);
    }

    public static HudBox BarButton(Hud h, int i)
    {
        // With four buttons per row, index 5 lands in row 1, column 1; the width drops BarGap to
        // leave the spacing.
        int row = i / h.barPerRow, col = i % h.barPerRow;
        return new HudBox(h.bar.x + BarPadL + col * h.barButtonW,
            h.bar.y + BarPadV + row * (h.barButtonH + BarGap),
            h.barButtonW - BarGap, h.barButtonH);
    }

    public static HudBox NetInBar(Hud h)
    {
        // Meaningful only when netInBar is set, since then net is empty.
        return new HudBox(h.bar.xMax - NetW - 6f, h.bar.y + (h.bar.h - 18f) / 2f, NetW, 18f);
    }

    static void PlaceStatus(Hud h, float vw, float vh, bool touch, float edge,
        float bandL, float bandR, float cornersTop, float leftTop)
    {
        // PC buttons total 630, so one row is 660 wide, and two rows take max(290, 340) + 30 =
        // 370. Touch buttons total 396, giving 426, or 228 + 30 = 258 for two rows.
        float[] btn = touch ? StatusTouch : StatusPc;
        float single = 0f, firstRow = 0f;
        for (int i = 0; i < btn.Length; i++)
        {
            single += btn[i];
            if (i < StatusSplit) firstRow += btn[i];
        }
        float w1 = single + 30f;
        float w2 = Math.Max(firstRow, single - firstRow) + 30f;
        float rh = StatusRowH(touch);
        float statusBottom = vh - (touch ? edge : M);
        float width = bandR - bandL;
        int rows, perRow;
        float w, x, y;

        if (width >= w1 || width >= w2)
        {
            rows = width >= w1 ? 1 : 2;
            perRow = rows == 1 ? btn.Length : StatusSplit;
            w = rows == 1 ? w1 : w2;
            x = Clamp((vw - w) / 2f, bandL, bandR - w);
            y = statusBottom - (rows * rh + 4f);
        }
        else
        {
            if (touch)
            {
                // If even two rows don't fit, touch stacks one button per row at the left above
                // chat, while PC centres the strip above the corner controls and ignores the band.
                float maxRow = 0f;
                for (int i = 0; i < btn.Length; i++) maxRow = Math.Max(maxRow, btn[i]);
                rows = btn.Length; perRow = 1;
                w = maxRow + 30f;
                x = M;
                y = leftTop - 8f - (rows * rh + 4f);
            }
            else
            {
                rows = (vw - 24f) >= w1 ? 1 : 2;
                perRow = rows == 1 ? btn.Length : StatusSplit;
                w = rows == 1 ? w1 : w2;
                x = (vw - w) / 2f;
                y = cornersTop - 8f - (rows * rh + 4f);
            }
        }

        h.statusRows = rows;
        h.statusPerRow = perRow;
        h.status = new HudBox(x, y, w, rows * rh + 4f);
    }

    static float Clamp(float v, float lo, float hi)
    {
        // When hi < lo the result is lo, so a box too wide for its range stays at the left limit.
        return hi < lo ? lo : (v < lo ? lo : (v > hi ? hi : v));
    }

    static float Below(float limit, HudBox b, float x0, float x1)
    {
        // Lowers the limit to the top of b when b crosses columns x0..x1; an empty b never does.
        return b.SpansX(x0, x1) ? Math.Min(limit, b.y) : limit;
    }

    static float Above(float limit, HudBox b, float x0, float x1)
    {
        return b.SpansX(x0, x1) ? Math.Max(limit, b.yMax) : limit;
    }

    static float LeftColumnRight(Hud h, float y0, float y1)
    {
        // Gives the rightmost x of left-side boxes crossing rows y0..y1, and at least 4. The bar
        // counts only when it sits below the card rather than beside it.
        float w = 4f;
        if (h.card.SpansY(y0, y1)) w = Math.Max(w, h.card.xMax);
        if (h.minimap.SpansY(y0, y1)) w = Math.Max(w, h.minimap.xMax);
        if (h.statusPerRow == 1 && h.status.SpansY(y0, y1)) w = Math.Max(w, h.status.xMax);
        if (h.bar.x < h.card.xMax && h.bar.SpansY(y0, y1)) w = Math.Max(w, h.bar.xMax);
        return w;
    }

    static void Add(Hud h, string name, HudBox b, bool steady)
    {
        // Empty boxes are never listed.
        if (b.Empty) return;
        h.items.Add(new HudItem { name = name, box = b, steady = steady });
    }

    static void Collect(Hud h, bool touch, bool sea)
    {
        HudState s = h.state;
        Add(h, "карточка", h.card, true);
        Add(h, "полоса окон", h.bar, true);
        Add(h, "связь", h.net, true);
        Add(h, "подсказка кнопки", h.hover, false);
        Add(h, "миникарта", h.minimap, true);
        Add(h, "полоса состояния", h.status, true);
        Add(h, "залп", h.salvo, true);
        Add(h, "вестник", h.news, true);
        Add(h, "швартовка", h.dock, false);
        Add(h, "обучение", h.tutorial, false);
        Add(h, "учебные воды", h.zone, false);
        Add(h, "подсказка гавани", h.hint, false);
        // On touch, chat is listed as either the open bar or the button; on PC with chat closed, a
        // small box for the chat hint text inside the chat area is listed instead.
        if (touch)
            Add(h, s.chatOpen ? "чат открыт" : "кнопка чата", h.chat, !s.chatOpen);
        else if (s.chatOpen)
            Add(h, "чат открыт", h.chat, true);
        else
            Add(h, "подсказка чата", new HudBox(h.chat.x + 4f, h.chat.y + 6f, TextW("Enter — чат", 11), 18f), true);
        if (touch && sea)
        {
            Add(h, "руль влево", h.rudderL, true);
            Add(h, "руль вправо", h.rudderR, true);
            Add(h, "паруса +", h.sailUp, true);
            Add(h, "паруса −", h.sailDown, true);
            Add(h, "подпись парусов", h.sailLabel, true);
        }
    }
}
