/*
 * Tests world points against island ground for movement, using per-island bounding circles, blobs
 * and a bay wedge at each port. MoveWithLand uses IsLand to block steps into land one axis at a
 * time.
 */
using UnityEngine;

public static class Land
{
    public class Blob
    {
        public float x, y, r;
    }

    public class Island
    {
        public int portId;
        public float cx, cy;
        public float radius;
        public float bayAngle;
        public float bayHalfWidth;
        public float portX, portY;

        public Blob[] blobs;
    }

    public static Island[] Islands = new Island[0];

    private static bool InBay(Island isl, float x, float y)
    {
        var dx = x - isl.portX;
        var dy = y - isl.portY;
        var dist = Mathf.Sqrt(dx * dx + dy * dy);
        if (dist > BayLength) return false;
        var d = Mathf.Atan2(dy, dx) - isl.bayAngle;
        while (d > Mathf.PI) d -= 2f * Mathf.PI;
        while (d < -Mathf.PI) d += 2f * Mathf.PI;
        var widen = 1f + (1f - dist / BayLength) * 1.1f;
        return Mathf.Abs(d) < isl.bayHalfWidth * widen;
    }

    public static bool IsLand(float x, float y, float pad = 0f)
    {
        // Bays win: a point inside any island's bay counts as water even if it lies over another
        // island's blobs.
        foreach (var i in Islands)
        {
            if (InBay(i, x, y))
                return false;
        }
        foreach (var i in Islands)
        {
            var dx = x - i.cx;
            var dy = y - i.cy;
            // Pad enlarges both the bounding radius and each blob, keeping movers that far off
            // shore.
            var R = i.radius + pad;
            if (dx * dx + dy * dy > R * R)
                continue;
            foreach (var b in i.blobs)
            {
                var bdx = x - b.x;
                var bdy = y - b.y;
                var br = b.r + pad;
                if (bdx * bdx + bdy * bdy < br * br)
                    return true;
            }
        }
        return false;
    }

    public static Vector2 MoveWithLand(float x, float y, float dx, float dy, float pad)
    {
        // The axes are tried separately so a blocked step slides along the coast: a step of (1, 1)
        // against land to the east still moves y.
        var nx = x + dx;
        if (IsLand(nx, y, pad))
            nx = x;
        var ny = y + dy;
        if (IsLand(nx, ny, pad))
            ny = y;
        return new Vector2(nx, ny);
    }

    public static float BayLength = 1000f;

}
