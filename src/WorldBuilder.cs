/*
 * Reads world.json from Resources and builds the visible world from it: a flat far sea and the
 * wave mesh object, one object per island holding the shore mesh, palms and rocks, harbour
 * buildings, buoys and flag pole, and a floating label for each port. Along the way it fills
 * static registries that other code reads (fort spots, doors, harbour views, flag poles and their
 * nations), and Start clears those before rebuilding. It then converts the same data into units
 * for Land.Islands and the Ports array. Fort levels passed to SetFort are kept in fortWanted, so a
 * level that arrives before the town exists is applied once BuildHarbour places the fort.
 */
using System.Collections.Generic;
using UnityEngine;

/// Рассаживает порты по миру и собирает остров вокруг каждого из кучки
/// кругов. Пляж у воды, трава чуть выше — всё один раз, в сетке; пальмы и
/// камни — уже объектами.
public class WorldBuilder : MonoBehaviour
{
    [Header("Из чего строим")]
    public Material landMaterial;  // устарело: цвета у пляжа, травы и камня свои
    public GameObject portMarker;

    [Header("Берег")]
    public float landHeight = 40.0f;
    /// <summary>
    /// When false, BuildWater is skipped, so neither the far sea quad nor the wave mesh object is
    /// created.
    /// </summary>
    public bool buildWater = true;
    /// <summary>
    /// These counts and propScale go straight to IslandMesh.Scatter, and whatever it returns is
    /// summed into the log's total of palms and rocks.
    /// </summary>
    public int palmsPerIsland = 60;
    public int rocksPerIsland = 24;
    public float propScale = 2.5f;

    [Header("Гавань")]
    public bool buildTowns = true;
    /// <summary>
    /// buoyScale also sets how deep each buoy's Bobber sinks: 0.40 × buoyScale, which is 0.88 for
    /// the default 2.2.
    /// </summary>
    public bool buildBuoys = true;
    public float buoyScale = 2.2f;
    /// <summary>
    /// townScale also drives the town radius, the flag pole's offset (14 × townScale), the pier
    /// deck height (0.6 × townScale) and the divisor of the door box size.
    /// </summary>
    public float townScale = 2.5f;           // здания масштабируем у нас, не в Blender
    /// <summary>
    /// Start copies this into fortScaleStatic, because the static Raise cannot read an instance
    /// field.
    /// </summary>
    public float fortScale = 1.5f;
    /// <summary>
    /// When false, no port labels are built; FillLand and FillPorts still run.
    /// </summary>
    public bool markers = true;              // подписи портов
    public float portLabelUp = 34.0f;        // высота подписи над городом

    public const float DockRangeUnits = 520f;

    /// Порты мира в юнитах, с точками причала.
    public static PortRef[] Ports = new PortRef[0];

    // Как стоит каждый форт: по порту, чтобы его присланный уровень нашёлся и
    // когда город уже построен.
    private static readonly Dictionary<int, FortSpot> fortSpots = new Dictionary<int, FortSpot>();
    /// <summary>
    /// Port id to requested fort level, always 1 to 3; Start does not clear it, so a level
    /// requested earlier survives a rebuild.
    /// </summary>
    private static readonly Dictionary<int, int> fortWanted = new Dictionary<int, int>();
    /// <summary>
    /// Holds 1.5 until Start copies fortScale into it.
    /// </summary>
    private static float fortScaleStatic = 1.5f;

    /// Вымпел с порта: порт → флагшток. По нему видно, чей дом.
    public static readonly Dictionary<int, Transform> Flags = new Dictionary<int, Transform>();
    /// Цвет, в котором вымпел подраскрашен, — порт → нация (0 если не размечен).
    public static readonly Dictionary<int, int> FlagNation = new Dictionary<int, int>();
    /// <summary>
    /// The index into this array is the nation id that NationId returns, so 0 is neutral and 5 is
    /// the pirates, the same number as Flags.Pirates.
    /// </summary>
    private static readonly string[] NationWords = { "Нейтрал", "Испания", "Англия", "Франция",
                                                     "Голландия", "Пираты", "Португалия" };

    /// Есть ли форт не дальше radius от точки (по горизонтали).
    public static bool NearFort(Vector3 at, float radius)
    {
        // Compares squared distances, so no square root is taken; height is ignored.
        float r2 = radius * radius;
        // Only forts that BuildHarbour has already placed are checked, so before any are placed
        // the answer is always false.
        foreach (FortSpot s in fortSpots.Values)
        {
            float dx = at.x - s.pos.x;
            float dz = at.z - s.pos.z;
            if (dx * dx + dz * dz <= r2)
            {
                return true;
            }
        }
        return false;
    }

    /// Поставить над портом форт нужного уровня (1–3). Если город ещё не
    /// построен, уровень запомнится до постройки.
    public static void SetFort(int portId, int level)
    {
        // Out-of-range levels are clamped, not refused: 0 becomes 1 and 7 becomes 3.
        if (level < 1) level = 1;
        if (level > 3) level = 3;
        // The level is stored even when the port has no spot yet; BuildHarbour reads it later.
        fortWanted[portId] = level;
        FortSpot spot;
        if (fortSpots.TryGetValue(portId, out spot))
        {
            Raise(spot, level);
        }
    }

    /// <summary>
    /// Swaps the spot's model for the prefab Port/Fort1, Fort2 or Fort3. Does nothing if that level
    /// is already shown; if the prefab is missing, the old model and level stay as they were.
    /// </summary>
    private static void Raise(FortSpot spot, int level)
    {
        if (spot.model != null && spot.level == level)
        {
            return;
        }

        GameObject prefab = Resources.Load<GameObject>("Port/Fort" + level);
        if (prefab == null)
        {
            return;
        }

        if (spot.model != null)
        {
            // Destroy takes effect at the end of the frame, so for the rest of this frame the old
            // and new forts both exist.
            Destroy(spot.model);
        }
        spot.model = Instantiate(prefab, spot.parent);
        spot.model.name = "Форт " + level;
        // Position and rotation are set in world space after parenting, so the parent's transform
        // does not shift them.
        spot.model.transform.position = spot.pos;
        spot.model.transform.rotation = spot.rot;
        spot.model.transform.localScale = Vector3.one * fortScaleStatic;
        spot.level = level;
    }

    /// <summary>
    /// Order matters: the static registries are cleared before any build step writes to them, and
    /// FillLand and FillPorts run last, after the meshes.
    /// </summary>
    private void Start()
    {
        TextAsset json = Resources.Load<TextAsset>("world");
        if (json == null)
        {
            Debug.LogError("Не нашёл world.json в Resources");
            return;
        }

        // JsonUtility fills only fields whose names match the JSON keys, so the nested classes
        // below must keep those names.
        WorldData w = JsonUtility.FromJson<WorldData>(json.text);
        Debug.Log(string.Format("Мир {0} м, портов {1}, островов {2}",
                                w.worldSize, w.ports.Length, w.islands.Length));

        Debug.Log(string.Format("проверка: первый круг r={0} юнитов",
            w.islands[0].blobs[0].rUnits));

        fortScaleStatic = fortScale;
        // fortWanted is left alone here on purpose: requested levels outlive the rebuild and are
        // reapplied by BuildHarbour.
        fortSpots.Clear();
        Doors.Clear();
        townViews.Clear();
        Flags.Clear();
        FlagNation.Clear();
        if (buildWater)
        {
            BuildWater(w.worldSize);
        }

        // Each of the three materials is created once and shared by every island's shore mesh.
        Material sand = IslandMesh.Paint(IslandMesh.Sand);
        Material grass = IslandMesh.Paint(IslandMesh.Grass);
        Material rock = IslandMesh.Paint(IslandMesh.Rock);
        GameObject palmSrc = Resources.Load<GameObject>("Port/Palm");
        GameObject rockSrc = Resources.Load<GameObject>("Port/Rock");
        if (palmSrc == null)
        {
            Debug.LogWarning("Нет Resources/Port/Palm — берег будет голым");
        }

        int treesTotal = 0;
        int trisTotal = 0;
        for (int k = 0; k < w.islands.Length; ++k)
        {
            Island island = w.islands[k];
            // Find returns null when no port has this id; BayOf, BuildHarbour and BuildFlag all
            // fall back for a null port.
            Port port = Find(w.ports, island.portId);
            treesTotal += BuildIsland(w, island, port, sand, grass, rock,
                                      palmSrc, rockSrc, ref trisTotal);
        }

        if (markers)
        {
            for (int p = 0; p < w.ports.Length; ++p)
            {
                // Picks the first island with this port's id; if there is none, BuildPort puts the
                // label at the port's own coordinates.
                Island island = null;
                for (int k = 0; k < w.islands.Length; ++k)
                {
                    if (w.islands[k].portId == w.ports[p].id)
                    {
                        island = w.islands[k];
                        break;
                    }
                }
                BuildPort(w.ports[p], island);
            }
        }

        Debug.Log(string.Format("Берег готов: треугольников {0}, пальм и камней {1}",
                                trisTotal, treesTotal));

        // дальше — область действия и вход в бухту, это уже мозг, не вид
        FillLand(w);
        // Ports is replaced as a whole array here, after all the visual building is done.
        FillPorts(w);
    }

    /// <summary>
    /// Linear search that returns the first port with a matching id, or null.
    /// </summary>
    private static Port Find(Port[] ports, int id)
    {
        for (int i = 0; i < ports.Length; ++i)
        {
            if (ports[i].id == id)
            {
                return ports[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Island blobs are in x and z metres; IslandShape works on a 2D plane, so each blob's z
    /// becomes the circle's y.
    /// </summary>
    private static IslandShape.Circle[] Circles(Island isl)
    {
        IslandShape.Circle[] c = new IslandShape.Circle[isl.blobs.Length];
        for (int b = 0; b < isl.blobs.Length; ++b)
        {
            c[b].x = isl.blobs[b].x;
            c[b].y = isl.blobs[b].z;
            c[b].r = isl.blobs[b].r;
        }
        return c;
    }

    /// Створ порта на месте — расчищенная гавань. Если порта нет, створ идёт
    /// от центра острова.
    private static IslandShape.Bay BayOf(WorldData w, Island isl, Port port)
    {
        IslandShape.Bay bay;
        bay.x = port != null ? port.x : isl.cx;
        bay.y = port != null ? port.z : isl.cz;
        bay.angle = isl.bayAngle;
        bay.halfWidth = isl.bayHalfWidth;
        // bayLength is kept in units (FillLand hands it to Land unchanged), so it is scaled into
        // metres here for the shore mesh.
        bay.length = w.bayLength * GameSpace.Scale;
        return bay;
    }

    /// Один остров: берег, пальмы и камни, гавань, буи и флагшток.
    private int BuildIsland(WorldData w, Island island, Port port,
                            Material sand, Material grass, Material rock,
                            GameObject palmSrc, GameObject rockSrc, ref int tris)
    {
        // Every object for this island goes under this root, which sits under the builder.
        GameObject isl = new GameObject("Остров " + island.portName);
        isl.transform.parent = transform;

        IslandShape.Circle[] circles = Circles(island);

        // Створ в сторону от гавани: вход в бухту — разрыв берега как раз там,
        // куда смотрит причал. Без этого из гавани никуда не выйти.
        IslandShape.Bay bay = BayOf(w, island, port);

        IslandShape.Profile prof = IslandShape.Default();
        // Only the top height is changed from the default profile.
        prof.top = landHeight;

        if (buildTowns)
        {
            // выровнять берег под город
            prof = IslandShape.WithTown(prof, island.townX, island.townZ,
                                        Harbour.TownRadius(townScale), circles, bay);
        }

        GameObject mesh = IslandMesh.Build("Берег " + island.portName,
            island.cx, island.cz,
            circles, bay, prof,
            sand, grass, rock);
        mesh.transform.parent = isl.transform;
        // The log's triangle count adds vertexCount / 3 for each shore mesh.
        tris += mesh.GetComponent<MeshFilter>().sharedMesh.vertexCount / 3;

        // The number returned, which goes into treesTotal, is what BuildIsland returns.
        int trees = IslandMesh.Scatter(isl.transform, island.portId,
            island.cx, island.cz, island.radius,
            circles, bay, prof,
            palmSrc, rockSrc, palmsPerIsland, rocksPerIsland, propScale);

        if (buildTowns)
        {
            BuildHarbour(island, port, circles, bay, prof, isl.transform);
        }
        if (buildBuoys)
        {
            BuildBuoys(island, circles, bay, isl.transform);
        }
        if (buildTowns)
        {
            BuildFlag(island, port, circles, bay, prof, isl.transform);
        }

        return trees;
    }

    private void BuildFlag(Island isl, Port port,
                           IslandShape.Circle[] blobs, IslandShape.Bay bay,
                           IslandShape.Profile prof, Transform parent)
    {
        GameObject prefab = Resources.Load<GameObject>("Port/FlagPole");
        if (prefab == null)
        {
            return;
        }

        // на ту сторону гавани, куда смотрит пристань: оттуда видно корабль,
        // а не заднюю стену
        float dx = isl.dockX - isl.townX;
        float dz = isl.dockZ - isl.townZ;
        float len = Mathf.Sqrt(dx * dx + dz * dz);
        // If the dock is within 1 m of the town there is no usable direction, so the pole faces
        // +z.
        if (len < 1f)
        {
            dx = 0f; dz = 1f; len = 1f;
        }
        dx /= len;
        dz /= len;

        // The pole stands toward the dock, 14 × townScale metres from the town: 35 m at the
        // default scale of 2.5.
        float lx = isl.townX + dx * 14.0f * townScale;
        float lz = isl.townZ + dz * 14.0f * townScale;

        GameObject pole = Instantiate(prefab, parent);
        pole.name = "Флагшток " + isl.portName;
        pole.transform.position = GameSpace.Meters(lx, lz,
            Ground(lx, lz, blobs, bay, prof));
        pole.transform.rotation = GameSpace.FaceDirection(dx, dz);
        pole.transform.localScale = Vector3.one * townScale;

        // With every collider switched off, the pole is only visual and is not hit by physics or
        // raycasts.
        foreach (Collider c in pole.GetComponentsInChildren<Collider>())
        {
            c.enabled = false;
        }

        Flags[isl.portId] = pole.transform;
        // Ports without a port record get nation 0, the neutral one.
        FlagNation[isl.portId] = port != null ? NationId(port.nation) : 0;
    }

    /// Номер нации по её названию; пустое или незнакомое — 0, нейтрал.
    public static int NationId(string word)
    {
        // The match is exact and case-sensitive, so any spelling other than an entry in
        // NationWords also gives 0.
        if (string.IsNullOrEmpty(word))
        {
            return 0;
        }
        for (int i = 0; i < NationWords.Length; ++i)
        {
            if (NationWords[i] == word)
            {
                return i;
            }
        }
        return 0;
    }

    private void BuildBuoys(Island isl, IslandShape.Circle[] blobs, IslandShape.Bay bay, Transform parent)
    {
        GameObject prefab = Resources.Load<GameObject>("Port/Buoy");
        if (prefab == null)
        {
            return;
        }

        // буи — кольцом вокруг пристани, в открытой воде, чтобы вход был виден
        // издалека
        const float standoff = 364f;
        // Eighteen buoys, one every 20°, on a 364 m circle around the dock.
        const int count      = 18;
        int laid = 0;
        for (int i = 0; i < count; ++i)
        {
            float ang = i * Mathf.PI * 2.0f / count;
            float x = isl.dockX + Mathf.Cos(ang) * standoff;
            float y = isl.dockZ + Mathf.Sin(ang) * standoff;

            // на суше буй не ставим, в бухте — можно
            if (IslandShape.Depth(x, y, blobs) > 0.0f && !IslandShape.InBay(bay, x, y))
            {
                continue;
            }

            GameObject buoy = Instantiate(prefab, parent);
            buoy.name = "Буй " + i;
            // Placed at height 0; the Bobber then moves the buoy up and down with the waves.
            buoy.transform.position = GameSpace.Meters(x, y, 0);
            buoy.transform.rotation = Quaternion.Euler(
                0.0f, ang * Mathf.Rad2Deg, 0.0f);
            buoy.transform.localScale = Vector3.one * buoyScale;

            foreach (Collider c in buoy.GetComponentsInChildren<Collider>())
            {
                c.enabled = false;
            }

            // Bobber reads its rest rotation and base height in its own Start, after this method,
            // so the transform must be final before then.
            buoy.AddComponent<Bobber>().sink = 0.40f * buoyScale;
            laid++;
        }

        // Only a warning; the port still works without buoys.
        if (laid == 0)
        {
            Debug.LogWarning("У порта " + isl.portName + " не встало ни одного буя");
        }
    }

    private void BuildHarbour(Island isl, Port port,
                              IslandShape.Circle[] blobs, IslandShape.Bay bay,
                              IslandShape.Profile prof, Transform parent)
    {
        // Верфь ставим, только если она в порту есть.
        Harbour.Spot[] spots = Harbour.Plan(
            isl.townX, isl.townZ,
            isl.dockX, isl.dockZ,
            isl.fortX, isl.fortZ,
            isl.bayAngle, port != null && port.shipyard,
            townScale, blobs, bay);

        // Направление от города к пристани; без пристани — по створу бухты.
        float dx = isl.dockX - isl.townX;
        float dz = isl.dockZ - isl.townZ;
        float len = Mathf.Sqrt(dx * dx + dz * dz);
        // If dock and town nearly coincide, the bay angle gives the direction instead; for
        // bayAngle 0 that is +x.
        if (len < 1f)
        {
            dx = Mathf.Cos(isl.bayAngle);
            dz = Mathf.Sin(isl.bayAngle);
            len = 1f;
        }
        dx /= len;
        dz /= len;

        // Точка вида гавани — у города.
        GameObject view = new GameObject("Вид гавани " + isl.portName);
        view.transform.parent = parent;
        view.transform.position = GameSpace.Meters(
            isl.townX, isl.townZ, Ground(isl.townX, isl.townZ, blobs, bay, prof));
        // The view faces against the town-to-dock direction; TownView hands it out by port id.
        view.transform.rotation = GameSpace.FaceDirection(-dx, -dz);
        townViews[isl.portId] = view.transform;

        for (int i = 0; i < spots.Length; ++i)
        {
            Harbour.Spot s = spots[i];

            // Forts are not loaded here by model name: the spot is stored and Raise builds it at
            // the remembered level, or at level 1 if none was asked for.
            if (s.model == "Fort")
            {
                FortSpot fort = new FortSpot();
                fort.parent = parent;
                fort.pos = GameSpace.Meters(s.x, s.y, Ground(s.x, s.y, blobs, bay, prof));
                fort.rot = GameSpace.FaceDirection(s.dirX, s.dirY);
                // This overwrites any earlier spot for the port, so SetFort and NearFort see only
                // the latest one.
                fortSpots[isl.portId] = fort;

                int level;
                Raise(fort, fortWanted.TryGetValue(isl.portId, out level) ? level : 1);
                continue;
            }

            GameObject prefab = Resources.Load<GameObject>("Port/" + s.model);
            if (prefab == null)
            {
                // Buildings whose prefab is missing are skipped without a warning.
                continue;
            }

            // на пирсе — по высоте настила, иначе по земле
            float py = s.onPier
                ? 0.6f * townScale
                : Ground(s.x, s.y, blobs, bay, prof);

            GameObject thing = Instantiate(prefab, parent);
            thing.name = s.model;
            thing.transform.position = GameSpace.Meters(s.x, s.y, py);
            thing.transform.rotation = GameSpace.FaceDirection(s.dirX, s.dirY);
            thing.transform.localScale = Vector3.one * townScale;

            // у заведения — дверь
            if (s.tab >= 0)
            {
                MakeDoor(thing, isl.portId, s.tab, s.name);
            }
        }
    }

    /// Дверь заведения: коллайдер по габаритам модели и запись в список дверей.
    private void MakeDoor(GameObject obj, int portId, int tab, string name)
    {
        Renderer[] rs = obj.GetComponentsInChildren<Renderer>();
        if (rs.Length == 0)
        {
            return;
        }
        // Габариты меряем без поворота: так оси границ — оси модели.
        Quaternion turn = obj.transform.rotation;
        obj.transform.rotation = Quaternion.identity;
        Bounds b = rs[0].bounds;
        for (int i = 1; i < rs.Length; ++i)
        {
            b.Encapsulate(rs[i].bounds);
        }

        BoxCollider box = obj.AddComponent<BoxCollider>();
        // With rotation at identity, InverseTransformPoint removes only position and scale, so the
        // centre lines up with the model's own axes.
        box.center = obj.transform.InverseTransformPoint(b.center);
        // The bounds are taken unturned; dividing by townScale gives local size for uniform scale
        // only, plus a 15% margin.
        box.size = b.size
                   / townScale * 1.15f; // чуть больше модели
        obj.transform.rotation = turn;

        Door d = new Door();
        d.portId = portId;
        d.tab = tab;
        d.name = name;
        d.tr = obj.transform;
        // Doors is cleared only in Start, so rebuilding without Start would add each door twice.
        Doors.Add(d);
    }

    /// Дверь заведения в порту: какой порт, какая вкладка и где стоит.
    public class Door
    {
        public int portId;
        public int tab;
        public string name;
        public Transform tr;
    }

    public static readonly List<Door> Doors = new List<Door>();
    private static readonly Dictionary<int, Transform> townViews = new Dictionary<int, Transform>();

    /// Точка вида гавани порта или null, если её нет.
    public static Transform TownView(int portId)
    {
        // Returns null for a port whose town was never built, for example when buildTowns is
        // false.
        Transform t;
        return townViews.TryGetValue(portId, out t) ? t : null;
    }

    /// Высота суши в точке, но не ниже 0.4 — чтобы не уйти под воду.
    private static float Ground(float x, float y,
                                IslandShape.Circle[] blobs, IslandShape.Bay bay,
                                IslandShape.Profile prof)
    {
        float h = IslandShape.Height(x, y, blobs, bay, prof);
        // For example, a point in the bay with height -3 gives 0.4, so buildings and the pole stay
        // above the water.
        return h < 0.4f ? 0.4f : h;
    }

    private void FillPorts(WorldData w)
    {
        // The array has one entry per port and keeps the order of w.ports.
        Ports = new PortRef[w.ports.Length];
        for (int i = 0; i < w.ports.Length; ++i)
        {
            Port p = w.ports[i];
            Island isl = null;
            for (int k = 0; k < w.islands.Length; ++k)
            {
                if (w.islands[k].portId == p.id) { isl = w.islands[k]; break; }
            }
            PortRef r;
            r.id   = p.id;
            r.name = p.name;
            r.x    = p.xUnits;
            r.y    = p.yUnits;
            // пристань — из метров в юниты
            r.dockX = isl != null ? isl.dockX / GameSpace.Scale : p.xUnits;
            r.dockY = isl != null ? isl.dockZ / GameSpace.Scale : p.yUnits;
            Ports[i] = r;
        }
    }

    /// <summary>
    /// Each blob has metres for the local mesh and units for Land; FillLand uses only the unit
    /// fields.
    /// </summary>
    [System.Serializable] public class Blob
    {
        public float x, z, r;
        // в юнитах — ими живёт сервер
        public float xUnits, yUnits, rUnits;
    }

    [System.Serializable] public class Island
    {
        public int portId;
        public string portName;
        /// <summary>
        /// Only cx, cz and radius are in metres; the fields ending in Units hold the same values in
        /// units.
        /// </summary>
        public float cx, cz, radius;              // метры
        public float cxUnits, cyUnits, radiusUnits;
        public float bayAngle, bayHalfWidth;
        public float dockX, dockZ, townX, townZ;  // метры
        public float fortX, fortZ;
        public Blob[] blobs;
    }

    [System.Serializable] public class Port
    {
        public int id;
        public string name;
        /// <summary>
        /// This name is turned into a nation number by NationId and is printed as-is on the port
        /// label.
        /// </summary>
        public string nation;
        public float x, z;
        public float xUnits, yUnits;
        public bool shipyard;
    }

    /// <summary>
    /// worldSize is in metres and sizes the far sea; bayLength is in units.
    /// </summary>
    [System.Serializable] public class WorldData
    {
        public float worldSize;
        public float worldSizeUnits;
        public float scale;
        public float bayLength;
        public Port[] ports;
        public Island[] islands;
    }

    /// <summary>
    /// A class, not a struct, so a change Raise makes to the model or level shows up through the
    /// fortSpots entry.
    /// </summary>
    private class FortSpot
    {
        public Vector3 pos;
        public Quaternion rot;
        public Transform parent;
        public GameObject model;
        public int level;
    }

    /// Порты из world.json.
    public struct PortRef
    {
        public int id;
        public string name;
        public float x, y;
        /// Куда причаливать — к пристани городка, в юнитах. Без неё — к самому порту.
        public float dockX, dockY;
    }

    // ---- вход в бухту: области действия -------------------------------------

    /// Юниты: область действия определяет сервер, и локальная береговая линия
    /// должна соответствовать его полигонам.
    private void FillLand(WorldData w)
    {
        // Every island is converted, whether or not it has a port; without one, portX and portY
        // stay 0.
        List<Land.Island> list = new List<Land.Island>();
        for (int i = 0; i < w.islands.Length; ++i)
        {
            Island src = w.islands[i];
            Port port = Find(w.ports, src.portId);

            Land.Blob[] blobs = new Land.Blob[src.blobs.Length];
            for (int b = 0; b < src.blobs.Length; ++b)
            {
                blobs[b] = new Land.Blob
                {
                    x = src.blobs[b].xUnits,
                    y = src.blobs[b].yUnits,
                    r = src.blobs[b].rUnits
                };
            }

            Land.Island isl = new Land.Island();
            isl.portId      = src.portId;
            isl.cx          = src.cxUnits;
            isl.cy          = src.cyUnits;
            isl.radius      = src.radiusUnits;
            isl.bayAngle    = src.bayAngle;
            isl.bayHalfWidth = src.bayHalfWidth;
            isl.portX       = port != null ? port.xUnits : 0.0f;
            isl.portY       = port != null ? port.yUnits : 0.0f;
            isl.blobs       = blobs;
            list.Add(isl);
        }
        // Land.Islands is replaced as a whole array, not added to.
        Land.Islands = list.ToArray();
        Land.BayLength = w.bayLength;
        Debug.Log(string.Format("Суша готова: островов {0}, створ {1} юнитов",
                                Land.Islands.Length, Land.BayLength));
    }

    // ---- море вдали, порты на карте -----------------------------------------

    private void BuildWater(float size)
    {
        // A quad of side size, centred on its own origin.
        float h = size / 2.0f;
        Mesh m = new Mesh();
        m.name = "Дальнее море";
        m.vertices = new Vector3[]
        {
            new Vector3(-h, 0, -h), new Vector3(-h, 0, h),
            new Vector3( h, 0,  h), new Vector3( h, 0, -h)
        };
        // The order of both triangles is clockwise seen from above, which Unity treats as the
        // front, so the quad shows from the sky.
        m.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
        m.normals = new Vector3[]
        {
            Vector3.up, Vector3.up, Vector3.up, Vector3.up
        };
        m.RecalculateBounds();

        // Ниже уровня нулевой воды.
        const float sea = -1.2f;
        GameObject place = new GameObject("Море вдали");
        place.transform.parent = transform;
        // Its centre goes to metre point (h, h), 1.2 below zero, so the wave mesh lies above it.
        place.transform.position = GameSpace.Meters(h, h, sea);

        MeshFilter mf = place.AddComponent<MeshFilter>();
        mf.sharedMesh = m;

        MeshRenderer mr = place.AddComponent<MeshRenderer>();
        mr.material = IslandMesh.Paint(new Color(0.04f, 0.15f, 0.25f));

        // Вблизи — волнующееся море.
        GameObject close = new GameObject("Море");
        close.transform.parent = transform;
        // MeshFilter and MeshRenderer are added empty before SeaMesh.
        close.AddComponent<MeshFilter>();
        close.AddComponent<MeshRenderer>();
        close.AddComponent<SeaMesh>();
    }

    /// Подпись над портом: название и нация.
    private void BuildPort(Port port, Island isl)
    {
        float x = isl != null ? isl.townX : port.x;
        float z = isl != null ? isl.townZ : port.z;

        // Without an island the label uses the port's metre coordinates; either way it hangs
        // portLabelUp metres up.
        Vector3 where = GameSpace.Meters(x, z, portLabelUp);
        GameObject named = new GameObject("Подпись " + port.name);
        named.transform.parent = transform;
        named.transform.position = where;

        TextMesh text = named.AddComponent<TextMesh>();
        // Two lines: port name above, nation below.
        text.text = port.name + "\n" + port.nation;
        text.fontSize = 64;
        text.characterSize = 3.0f;
        text.anchor = TextAnchor.LowerCenter;
        text.alignment = TextAlignment.Center;
        // Ports with a shipyard get a gold label; all others are white.
        text.color = port.shipyard
            ? new Color(0.95f, 0.85f, 0.55f)
            : Color.white;
        WorldLabel.Apply(text);

        // Billboard turns the label to the camera every frame, so it is readable from any side.
        named.AddComponent<Billboard>();
    }
}
