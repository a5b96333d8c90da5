// Part of the stand-in for the Unity engine: renderers, meshes, colliders, rigidbodies, the camera and raycasts.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        Material[] mats = new Material[1];
        [NonSerialized] bool own;

        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { mats = new[] { value }; own = false; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])value.Clone(); own = false; } }
        public Material material
        {
            get
            {
                // Как в Unity: первое обращение даёт этому рендереру свою копию.
                if (!own && mats.Length > 0 && mats[0] != null) { mats = (Material[])mats.Clone(); mats[0] = new Material(mats[0]); own = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; own = true; }
        }

        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                Bounds local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                Vector3 lo = local.min, hi = local.max;
                var b = new Bounds(transform.TransformPoint(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        readonly List<int[]> subs = new List<int[]> { new int[0] };
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;
        public Vector3[] normals;

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int vertexCount => verts.Length;
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new int[0]); while (subs.Count > value) subs.RemoveAt(subs.Count - 1); }
        }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); }
            set { subs.Clear(); subs.Add((int[])value.Clone()); }
        }
        public void SetTriangles(int[] tris, int submesh)
        {
            if (submesh >= subs.Count) subMeshCount = submesh + 1;
            subs[submesh] = (int[])tris.Clone();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        internal static Mesh UnitCube()
        {
            var m = new Mesh { name = "Cube" };
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            m.vertices = v;
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return m;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public float mass = 1f;
        [NonSerialized] internal Vector3 force;
        public void AddForce(Vector3 f) => force += f;

        internal void Step(float dt)
        {
            linearVelocity += force / mass * dt;
            force = Vector3.zero;
            transform.position += linearVelocity * dt;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        public static Camera main
        {
            get
            {
                foreach (var c in Engine.Live<Camera>()) if (c.enabled) return c;
                return null;
            }
        }

        float Focal => Screen.height * 0.5f / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3(Screen.width * 0.5f + l.x / z * Focal, Screen.height * 0.5f + l.y / z * Focal, l.z);
        }

        public Ray ScreenPointToRay(Vector3 s)
        {
            var d = new Vector3(s.x - Screen.width * 0.5f, s.y - Screen.height * 0.5f, Focal);
            return new Ray(transform.position, transform.rotation * d);
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            float best = maxDistance;
            bool any = false;
            foreach (var box in Engine.Live<BoxCollider>())
            {
                if (!box.enabled) continue;
                Transform t = box.transform;
                // Луч — в пространство коробки, там обычная проверка по плитам.
                Vector3 o = t.InverseTransformPoint(ray.origin), e = t.InverseTransformPoint(ray.origin + ray.direction);
                Vector3 d = e - o, lo = box.center - box.size * 0.5f, hi = box.center + box.size * 0.5f;
                float t0 = 0, t1 = float.MaxValue;
                if (!Slab(o.x, d.x, lo.x, hi.x, ref t0, ref t1) || !Slab(o.y, d.y, lo.y, hi.y, ref t0, ref t1) || !Slab(o.z, d.z, lo.z, hi.z, ref t0, ref t1)) continue;
                // t в долях направления луча единичной длины, то есть в метрах мира.
                if (t0 > best) continue;
                best = t0; any = true;
                hit = new RaycastHit { transform = t, distance = t0, point = ray.GetPoint(t0) };
            }
            return any;
        }

        static bool Slab(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            if (Math.Abs(d) < 1e-9f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            if (a > b) (a, b) = (b, a);
            t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
            return t0 <= t1;
        }
    }
}
