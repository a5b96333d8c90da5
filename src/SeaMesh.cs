using UnityEngine;

// Море — сетка, которая следует за камерой.
//
// Почему не один огромный квад: волна нужна мелкой ВБЛИЗИ и длинной ВДАЛИ. Квад на 4 км
// либо слишком грубый, либо тысяча вершин на кораблик. Кольца растут наружу, и вся
// сетка плывёт за камерой — так край никогда не показывается.
public class SeaMesh : MonoBehaviour
{
    [Header("Вид")]
    public Material material;

    [Header("Размер")]
    public float near = 2.6f;
    /// <summary>
    /// Each side has rings nodes past the centre, so the grid is (2*rings+1)^2 vertices; 96 gives
    /// 193*193 = 37249.
    /// </summary>
    public int rings = 96;
    /// <summary>
    /// Outer edge is near*(grow^rings-1)/(grow-1); values at or below 1 stop the rings growing
    /// outward.
    /// </summary>
    public float grow = 1.055f;

    // Направление ветра: от него бегут гребни.
    public static float WindAngle;

    // Одно на всех
    public static readonly Wave.Part[] Parts = new Wave.Part[Wave.Count];
    public static float WaveTime;

    /// <summary>
    /// Static, so HeightAt and SlopeAt return flat water until some SeaMesh has finished Start.
    /// </summary>
    private static bool ready;

    private Mesh mesh;
    private Vector3[] verts;
    private Transform cam;
    private Vector2 anchor;

    // ---------- То же, что рисует шейдер ----------

    public static float HeightAt(float x, float z)
    {
        // Before Start the CPU reports flat sea, which matches the shader only once Parts is
        // filled.
        if (!ready) return 0f;
        return Wave.Height(Parts, x, z, WaveTime);
    }

    public static void SlopeAt(float x, float z, out float dx, out float dz)
    {
        if (!ready) { dx = 0f; dz = 0f; return; }
        Wave.Slope(Parts, x, z, WaveTime, out dx, out dz);
    }

    // ---------- Построение ----------

    void Start()
    {
        // The mesh is built before the shader check, so the grid exists even when the component
        // disables itself.
        Build();

        if (material == null)
        {
            var shader = Resources.Load<Shader>("Shaders/Sea");
            if (shader == null) shader = Shader.Find("Sea/Water");
            if (shader == null)
            {
                Debug.LogError("Не нашёл шейдер Sea/Water — море будет плоским");
                enabled = false;
                return;
            }
            material = new Material(shader);
        }
        GetComponent<MeshRenderer>().sharedMaterial = material;

        // Parts must be filled before ready is set, or ships would read zero lengths and divide by
        // zero.
        Wave.Build(Parts, WindAngle);
        ready = true;
    }

    // Шахматка квадов, координаты узлов растут наружу с шагом
    // near * grow^k. Самое ближнее кольцо — шаг near.
    void Build()
    {
        int n = rings * 2 + 1;
        verts = new Vector3[n * n];

        float[] pos = new float[rings + 1];
        float step = near;
        float at = 0f;
        for (int i = 1; i <= rings; i++)
        {
            at += step;
            pos[i] = at;
            step *= grow;
        }

        // Maps index 0..2*rings to mirrored coordinates: i = rings is the centre, i = rings+3 is
        // pos[3], i = rings-3 is -pos[3].
        float side(int i)
        {
            int k = i - rings;
            return k >= 0 ? pos[k] : -pos[-k];
        }

        for (int row = 0; row < n; row++)
            for (int col = 0; col < n; col++)
            {
                float x = side(col), z = side(row);
                verts[row * n + col] = new Vector3(x, 0f, z);
            }

        // Two triangles per quad over (2*rings)^2 quads, six indices each.
        var tris = new int[rings * 2 * rings * 2 * 6];
        int t = 0;
        for (int row = 0; row < n - 1; row++)
            for (int col = 0; col < n - 1; col++)
            {
                int a = row * n + col;
                tris[t++] = a;   tris[t++] = a + n;   tris[t++] = a + n + 1;
                tris[t++] = a;   tris[t++] = a + n + 1; tris[t++] = a + 1;
            }

        mesh = new Mesh();
        // UInt16 indexes at most 65535 vertices, so larger grids need UInt32.
        mesh.indexFormat = verts.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.vertices = verts;
        mesh.triangles = tris;

        // Размах волны — сумма амплитуд, так что живёт внутри куба из этой ширины и 400 по вертикали.
        mesh.bounds = new Bounds(Vector3.zero, new Vector3(pos[rings] * 2f, 400f, pos[rings] * 2f));
        mesh.name = "Море";

        GetComponent<MeshFilter>().sharedMesh = mesh;
    }

    void LateUpdate()
    {
        if (cam == null && Camera.main != null) cam = Camera.main.transform;
        if (cam == null || material == null) return;

        // WaveTime is static and advanced by every enabled SeaMesh, so two instances would run the
        // waves twice as fast.
        WaveTime += Time.deltaTime;
        Wave.Build(Parts, WindAngle);    // ветер может меняться во время игры
        Push();

        // Сетка прыгает за камерой шагом ближнего кольца, чтобы узлы не ползли по воде.
        float step = near;
        // Snapping to the near step keeps inner nodes on the same world grid; outer rings use
        // larger steps and still shift by one inner step.
        anchor.x = Mathf.Round(cam.position.x / step) * step;
        anchor.y = Mathf.Round(cam.position.z / step) * step;
        transform.position = new Vector3(anchor.x, 0f, anchor.y);
    }

    void Push()
    {
        // Shader slots A to D take Parts 0 to 3; Pack reads indices up to 3, so Wave.Count must
        // stay at least 4.
        material.SetVector("_WaveA", Pack(0));
        material.SetVector("_WaveB", Pack(1));
        material.SetVector("_WaveC", Pack(2));
        material.SetVector("_WaveD", Pack(3));
        material.SetFloat("_WaveTime", WaveTime);
    }

    static Vector4 Pack(int i)
    {
        var p = Parts[i];
        // Packed as (dx, dy, length, height); the shader must read the same component order.
        return new Vector4(p.dx, p.dy, p.length, p.height);
    }
}
