/*
 * Turns circles plus one wedge-shaped bay into island terrain. Depth gives a signed distance into
 * the circle union, and Signed turns bay ground into water. Height maps that distance to seabed,
 * beach, slopes, hills, terraces and an optional flattened town. Mesh samples Height over the
 * circles' bounds padded by shelf, drops cells lying wholly on the deep floor, and emits two
 * unshared triangles per kept cell, each with a surface slot.
 */
using System;
using UnityEngine;

public static class IslandShape
{
    public struct Circle { public float x, y, r; }

    public struct Bay { public float x, y, angle, halfWidth, length; }

    public struct Profile
    {
        public float beach, lip, rise, top, hill, seabed, shelf;
        public float sandUpTo, rockFrom, terrace, cells;
        public float soft, townX, townY, townR, townH;
    }

    public static Profile Default()
    {
        var p = new Profile();
        p.beach = 45f;
        p.lip = 4f;
        p.rise = 140f;
        p.top = 40f;
        p.hill = 55f;
        p.seabed = 60f;
        p.shelf = 90f;
        p.sandUpTo = 5f;
        p.rockFrom = 74f;
        p.terrace = 9f;
        p.cells = 60f;
        p.soft = 0f;
        p.townX = p.townY = p.townR = p.townH = 0f;
        return p;
    }

    /// <summary>
    /// Returns a copy with the town set. townH is sampled at the centre with townR zeroed, since a
    /// live town would blend toward a townH not yet assigned.
    /// </summary>
    public static Profile WithTown(
        Profile p, float x, float y, float radius, Circle[] blobs, Bay bay)
    {
        var noTown = p;
        noTown.townR = 0f;
        p.townX = x;
        p.townY = y;
        p.townR = radius;
        p.townH = Height(x, y, blobs, bay, noTown);
        return p;
    }

    /// <summary>
    /// Takes the maximum of r minus distance over all circles: positive inside the union, negative
    /// outside. With no circles it stays at -1e9.
    /// </summary>
    public static float Depth(float x, float y, Circle[] blobs)
    {
        var d = -1e9f;
        for (var i = 0; i < blobs.Length; i++)
        {
            var dx = x - blobs[i].x;
            var dy = y - blobs[i].y;
            var di = blobs[i].r - Mathf.Sqrt(dx * dx + dy * dy);
            if (di > d)
                d = di;
        }
        return d;
    }

    public static bool InBay(Bay bay, float x, float y)
    {
        var dx = x - bay.x;
        var dy = y - bay.y;
        var dist = Mathf.Sqrt(dx * dx + dy * dy);
        if (dist > bay.length) return false;
        var d = Mathf.Atan2(dy, dx) - bay.angle;
        while (d > Math.PI) d -= 2f * Mathf.PI;
        while (d < -Math.PI) d += 2f * Mathf.PI;
        // The allowed half-angle widens from halfWidth at full length to 2.1 times it at the
        // centre; at half length it is 1.55 times.
        var width = bay.halfWidth * (1f + (1f - dist / bay.length) * 1.1f);
        return Mathf.Abs(d) < width;
    }

    public static float BaySlack(Bay bay, float x, float y)
    {
        var dx = x - bay.x;
        var dy = y - bay.y;
        var dist = Mathf.Sqrt(dx * dx + dy * dy);
        var d = Mathf.Atan2(dy, dx) - bay.angle;
        while (d > Math.PI) d -= 2f * Mathf.PI;
        while (d < -Math.PI) d += 2f * Mathf.PI;
        var width = bay.halfWidth * (1f + (1f - dist / bay.length) * 1.1f);
        // Angle margin times distance approximates the sideways room to the edge, with distance
        // floored at 1. Taking the minimum with the radial room makes the result positive only
        // inside the bay.
        var slack = (width - Mathf.Abs(d)) * Mathf.Max(dist, 1f);
        return Mathf.Min(slack, bay.length - dist);
    }

    public static float Signed(float x, float y, Circle[] blobs, Bay bay, float soft)
    {
        var d = Depth(x, y, blobs);
        if (d <= 0f)
            return d;

        var slack = BaySlack(bay, x, y);
        if (soft <= 0f)
        {
            if (slack > 0f)
                return -d;
            return d;
        }

        // Blends the sign flip over slack from -soft to +soft. With soft 2, slack 0 gives t 0.5
        // and returns 0, which puts a shoreline on the bay edge.
        var t = (slack + soft) / (2f * soft);
        if (t <= 0f) return d;
        if (t >= 1f) return -d;
        return d * (1f - 2f * t);
    }

    public static float Height(
        float x, float y, Circle[] blobs, Bay bay, Profile p)
    {
        var d = Signed(x, y, blobs, bay, p.soft);
        var beach = p.beach;
        // The beach band is linear from -lip to +lip: defaults with d 22.5 give 4 * 22.5 / 45 = 2.
        if (d > -beach && d < beach)
            return p.lip * d / beach;
        if (d <= -beach)
        {
            // The seabed sinks from -lip to -seabed over shelf units. Defaults with d -90 give t
            // 0.5 and a height of -32; beyond -135 it stays at -60.
            var t = (-d - beach) / p.shelf;
            if (t > 1f) t = 1f;
            return -p.lip - (p.seabed - p.lip) * t;
        }

        var t2 = (d - beach) / p.rise;
        if (t2 > 1f) t2 = 1f;
        var h = p.lip + (p.top - p.lip) * t2 * t2 * (3f - 2f * t2);
        var ease = (d - beach) / p.rise;
        if (ease > 1f) ease = 1f;
        // Every circle adds a hill peaking at its centre, faded in by ease from the beach edge.
        for (var i = 0; i < blobs.Length; i++)
        {
            var dx = x - blobs[i].x;
            var dy = y - blobs[i].y;
            var far = 1f - Mathf.Sqrt(dx * dx + dy * dy) / blobs[i].r;
            if (far > 0f)
                h += p.hill * far * far * ease;
        }

        // In each band the lower 82% flattens to the band floor and the rest ramps to the next
        // level. For example, h 20 with terrace 9 is level 2, frac 0.22, giving 18. Only results
        // above one terrace apply, so h 12 (e 9) stays 12.
        if (p.terrace > 0f && h > p.terrace)
        {
            var level = (float)Math.Floor(h / p.terrace);
            var frac = h / p.terrace - level;
            var levelFrac = (frac < 0.82f) ? 0f : (frac - 0.82f) / 0.18f;
            var e = (level + levelFrac) * p.terrace;
            if (e > p.terrace)
                h = e;
        }

        if (p.townR > 0f)
        {
            var dx = x - p.townX;
            var dy = y - p.townY;
            var u = Mathf.Sqrt(dx * dx + dy * dy);
            if (u < p.townR && d > p.beach)
            {
                var v = 1f - u / p.townR;
                v = v * v * (3f - 2f * v);              // гаснет к краю
                var e = (d - p.beach) / p.beach;        // и от берега тоже
                if (e < 1f) v *= e;
                h += (p.townH - h) * v;
            }
        }
        return h;
    }

    public static Grid Mesh(
        float cx, float cy, Circle[] blobs, Bay bay, Profile p)
    {
        var x0 = 1e9f;
        var x1 = -1e9f;
        var y0 = 1e9f;
        var y1 = -1e9f;
        for (var i = 0; i < blobs.Length; i++)
        {
            if (blobs[i].x - blobs[i].r < x0) x0 = blobs[i].x - blobs[i].r;
            if (blobs[i].x + blobs[i].r > x1) x1 = blobs[i].x + blobs[i].r;
            if (blobs[i].y - blobs[i].r < y0) y0 = blobs[i].y - blobs[i].r;
            if (blobs[i].y + blobs[i].r > y1) y1 = blobs[i].y + blobs[i].r;
        }
        x0 -= p.shelf;
        x1 += p.shelf;
        y0 -= p.shelf;
        y1 += p.shelf;

        // Fits cells steps across the longer side: a 300 by 200 box with cells 60 gives cell 5, nx
        // 60, ny 40.
        var cell = Math.Max(x1 - x0, y1 - y0) / p.cells;
        var nx = (int)Math.Ceiling((x1 - x0) / cell);
        var ny = (int)Math.Ceiling((y1 - y0) / cell);
        // Changes only this copy, softening the bay edge over one cell width.
        p.soft = cell;
        var hs = new float[(nx + 1) * (ny + 1)];
        for (var j = 0; j <= ny; j++)
        {
            for (var i = 0; i <= nx; i++)
            {
                hs[j * (nx + 1) + i] = Height(x0 + i * cell, y0 + j * cell, blobs, bay, p);
            }
        }

        // Cells with all four corners at or below 95% of seabed depth are dropped. This first pass
        // counts the kept cells so the arrays are sized exactly.
        var floorAt = -p.seabed * 0.95f;
        var alive = 0;
        for (var j = 0; j < ny; j++)
        {
            for (var i = 0; i < nx; i++)
            {
                if (Alive(hs, nx, i, j, floorAt))
                    alive++;
            }
        }

        var g = new Grid();
        g.cell = cell;
        g.minX = x0;
        g.minY = y0;
        g.nx = nx;
        g.ny = ny;
        g.x = new float[alive * 6];
        g.y = new float[alive * 6];
        g.h = new float[alive * 6];
        g.slot = new int[alive * 2];
        var n = 0;
        var t = 0;
        for (var j = 0; j < ny; j++)
        {
            for (var i = 0; i < nx; i++)
            {
                if (!Alive(hs, nx, i, j, floorAt)) continue;
                var ax = x0 + i * cell;
                var bx = ax + cell;
                var ay = y0 + j * cell;
                var by = ay + cell;
                var ah = hs[j * (nx + 1) + i];
                var bh = hs[j * (nx + 1) + i + 1];
                var dh = hs[(j + 1) * (nx + 1) + i + 1];
                var eh = hs[(j + 1) * (nx + 1) + i];
                // Both triangles split the cell along the (ax, ay)-(bx, by) diagonal and share the
                // same winding.
                Face(g, ref n, ref t, ax, ay, ah, bx, ay, bh, bx, by, dh, p);
                Face(g, ref n, ref t, ax, ay, ah, bx, by, dh, ax, by, eh, p);
            }
        }

        return g;
    }

    private static bool Alive(
        float[] hs, int nx, int i, int j, float floorAt)
    {
        return hs[j * (nx + 1) + i] > floorAt
            || hs[j * (nx + 1) + i + 1] > floorAt
            || hs[(j + 1) * (nx + 1) + i] > floorAt
            || hs[(j + 1) * (nx + 1) + i + 1] > floorAt;
    }

    private static void Face(
        Grid g, ref int n, ref int t,
        float ax, float ay, float ah,
        float bx, float by, float bh,
        float cx, float cy, float ch,
        Profile p)
    {
        g.x[n] = ax;
        g.y[n] = ay;
        g.h[n] = ah;
        n++;
        g.x[n] = bx;
        g.y[n] = by;
        g.h[n] = bh;
        n++;
        g.x[n] = cx;
        g.y[n] = cy;
        g.h[n] = ch;
        n++;

        // Slot 0 when every corner is below sandUpTo, else 2 when the mean exceeds rockFrom, else
        // 1.
        var top = Math.Max(ah, Math.Max(bh, ch));
        var mid = (ah + bh + ch) / 3f;
        g.slot[t++] = top < p.sandUpTo ? 0 : mid > p.rockFrom ? 2 : 1;
    }

    public class Grid
    {
        /// <summary>
        /// Holds three entries per triangle in emission order; slot holds one per triangle.
        /// </summary>
        public float[] x;
        public float[] y;
        public float[] h;     // высота в каждой вершине сетки
        public int[] slot;
        public float cell;
        public float minX;
        public float minY;
        public int nx;
        public int ny;

        public int Triangles { get { return slot.Length; } }
    }
}
