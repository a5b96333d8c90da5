/*
 * Turns an IslandShape grid into a Unity mesh with three submeshes (sand, grass and rock
 * materials) and scatters palm and rock props over the island. Positions pass through
 * GameSpace.Meters, so grid x, y become scene x and -z without scaling.
 */
using UnityEngine;

public static class IslandMesh
{
    public static readonly Color Sand = new Color(0.86f, 0.78f, 0.58f);
    public static readonly Color Grass = new Color(0.34f, 0.48f, 0.24f);
    public static readonly Color Rock = new Color(0.56f, 0.54f, 0.5f);

    /// <summary>
    /// Copied from the default quad material on first use and reused for every later Paint.
    /// </summary>
    static Material template;

    public static Material Paint(Color c)
    {
        if (template == null)
        {
            GameObject o = GameObject.CreatePrimitive(PrimitiveType.Quad);
            template = o.GetComponent<Renderer>().sharedMaterial;
            o.SetActive(false);
            Object.Destroy(o);
        }
        return new Material(template) { color = c };
    }

    public static GameObject Build(string name, float cx, float cy,
        IslandShape.Circle[] blobs, IslandShape.Bay bay, IslandShape.Profile prof,
        Material sand, Material grass, Material rock)
    {
        IslandShape.Grid grid = IslandShape.Mesh(cx, cy, blobs, bay, prof);
        Vector3[] vtx = new Vector3[grid.x.Length];
        for (int i = 0; i < vtx.Length; i++)
            vtx[i] = GameSpace.Meters(grid.x[i], grid.y[i], grid.h[i]);

        int[] count = new int[3];
        // Each triangle i owns vertices 3i to 3i+2 and has a slot from 0 to 2 choosing its
        // submesh; the counts size each index array exactly.
        for (int i = 0; i < grid.slot.Length; i++) count[grid.slot[i]]++;
        int[][] idx = new int[3][];
        int[] n = new int[3];
        for (int s = 0; s < 3; s++) idx[s] = new int[count[s] * 3];
        for (int i = 0; i < grid.slot.Length; i++)
        {
            int s = grid.slot[i];
            idx[s][n[s]++] = i * 3;
            idx[s][n[s]++] = i * 3 + 1;
            idx[s][n[s]++] = i * 3 + 2;
        }

        Mesh mesh = new Mesh();
        // Above 65000 vertices, 32-bit indices are used, since 16-bit ones stop at 65535.
        mesh.indexFormat = vtx.Length > 65000
            ? UnityEngine.Rendering.IndexFormat.UInt32
            : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.vertices = vtx;
        mesh.subMeshCount = 3;
        for (int s = 0; s < 3; s++) mesh.SetTriangles(idx[s], s);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        mesh.name = name;

        GameObject o = new GameObject(name);
        o.AddComponent<MeshFilter>().sharedMesh = mesh;
        o.AddComponent<MeshRenderer>().sharedMaterials = new Material[] { sand, grass, rock };
        return o;
    }

    public static int Scatter(Transform parent, int seed, float cx, float cy, float radius,
        IslandShape.Circle[] blobs, IslandShape.Bay bay, IslandShape.Profile prof,
        GameObject palm, GameObject rock, int palms, int rocks, float scale)
    {
        if (palm == null && rock == null) return 0;
        // The same seed always gives the same layout. There are 40 tries per requested item, the
        // square root spreads points evenly over the disk, and palms are placed before rocks.
        System.Random rnd = new System.Random(seed * 7919 + 13);
        int made = 0;
        for (int tries = (palms + rocks) * 40; tries > 0 && made < palms + rocks; tries--)
        {
            float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
            float r = Mathf.Sqrt((float)rnd.NextDouble()) * radius;
            float px = cx + Mathf.Cos(a) * r, py = cy + Mathf.Sin(a) * r;
            float deep = IslandShape.Depth(px, py, blobs);
            // Points shallower than 12 or inside the bay are rejected; palms are also rejected
            // deeper than 220.
            if (deep < 12f || IslandShape.InBay(bay, px, py)) continue;
            bool isPalm = made < palms;
            GameObject src = isPalm ? palm : rock;
            // A missing prefab still counts its item as made, so the remaining count can move on
            // to rocks.
            if (src == null) { made++; continue; }
            if (isPalm && deep > 220f) continue;

            float h = IslandShape.Height(px, py, blobs, bay, prof);
            GameObject o = Object.Instantiate(src, parent);
            o.name = (isPalm ? "Пальма " : "Камень ") + made;
            o.transform.position = GameSpace.Meters(px, py, h);
            o.transform.rotation = Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f);
            // Each prop gets between 0.75 and 1.35 times the given scale.
            float s = scale * (0.75f + (float)rnd.NextDouble() * 0.6f);
            o.transform.localScale = new Vector3(s, s, s);
            made++;
        }
        return made;
    }
}
