using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SeaClient : MonoBehaviour
{
    void NoteSnapshot()
    {
        // Unscaled time, so a slowed or paused game clock does not stretch the measured gap
        // between server messages.
        float now = Time.unscaledTime;
        // between-snapshot gap, smoothed; gaps that are too short or too long are left out;
        // the render delay is set from it
        if (lastSnapAt > 0f)
        {
            float gap = now - lastSnapAt;
            // The 0.2 factor moves the estimate a fifth of the way to each new gap. With snapGap
            // 0.1 and a gap of 0.15, it becomes 0.11.
            if (gap > 0.02f && gap < 2f) snapGap += (gap - snapGap) * 0.2f;
        }
        lastSnapAt = now;
        // The ships are drawn this far in the past, so a snapshot usually has a later one to glide
        // toward. The delay is kept between DelayMin and DelayMax however the gaps drift.
        renderDelay = Mathf.Clamp(snapGap * DelayMargin, DelayMin, DelayMax);
    }

    void MoveShips()
    {
        // Time.time is used here while NoteSnapshot uses unscaled time. The two only agree while
        // the time scale is 1.
        float now = Time.time - renderDelay;
        foreach (KeyValuePair<uint, ShipView> kv in ships)
        {
            ShipView v = kv.Value;
            if (v.tr == null || !v.seenOnce) continue;      // seenOnce: nothing to interpolate from before the first position
            // between two snapshots; the span is a snapshot period,
            // not "until the next", so the ship cannot reach the target early and stand still
            float span = v.toAt - v.fromAt;
            // A zero or near-zero span would divide by almost nothing, so such a ship jumps
            // straight to its target. Clamp01 holds the ship at the target once the span has run
            // out, with no extrapolation past it.
            float t = span > 0.001f ? Mathf.Clamp01((now - v.fromAt) / span) : 1f;
            float x = Mathf.Lerp(v.fromX, v.toX, t);
            float y = Mathf.Lerp(v.fromY, v.toY, t);
            // LerpAngle takes the short way round, so a heading passing through ±180 degrees does
            // not spin the long way. It works in degrees, hence the conversions on both sides.
            float h = Mathf.LerpAngle(v.fromH * Mathf.Rad2Deg, v.toH * Mathf.Rad2Deg, t) * Mathf.Deg2Rad;
            Quaternion rock;
            // The class is clamped so that an id beyond the Ships table still finds a radius.
            v.tr.position = Afloat(GameSpace.Point(x, y, 0f), GameSpace.Facing(h), Ships[Mathf.Clamp(v.cls, 0, Ships.Length - 1)].radius, out rock);
            v.tr.rotation = rock;
            // The drawn position is stored here, and BlockOnHulls later tests against these values
            // rather than the raw snapshot.
            v.atX = x; v.atY = y; v.atH = h;
            if (v.label != null) v.label.position = v.tr.position + Vector3.up * v.labelUp;
        }
    }

    // A live hull against another is pushed out along the line between them
    void BlockOnHulls()
    {
        // The own class is clamped to the hull tables, which ReadTables may have resized.
        int cls = Mathf.Clamp(myClass, 0, Paint.Length.Length - 1);
        float len = Paint.Length[cls], beam = Paint.Beam[cls];
        if (len <= 0f || beam <= 0f) return;
        // Half our length plus half the longest hull is the farthest two centres can be and still
        // touch. Anything beyond that skips the exact HullGap test.
        float reach = len * 0.5f + MaxHullLength * 0.5f;
        float reach2 = reach * reach;
        foreach (KeyValuePair<uint, ShipView> kv in ships)
        {
            ShipView v = kv.Value;
            if (v == null || !v.seenOnce || kv.Key == myId) continue;
            float dx = v.atX - myX, dy = v.atY - myY;
            if (dx * dx + dy * dy > reach2) continue;                  // beyond any two hulls' reach
            int oc = Mathf.Clamp(v.cls, 0, Paint.Length.Length - 1);
            float oLen = Paint.Length[oc], oBeam = Paint.Beam[oc];
            if (oLen <= 0f || oBeam <= 0f) continue;
            // A negative gap is the depth of overlap, so adding it along the line toward the other
            // ship moves us away by that depth.
            float gap = Collide.HullGap(myX, myY, myHeading, len, beam, v.atX, v.atY, v.atH, oLen, oBeam);
            if (gap >= 0f) continue;                                   // clear
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            // With the centres almost on top of each other the direction is undefined, and
            // dividing by d would blow up.
            if (d < 1e-3f) { dx = 1f; dy = 0f; d = 1f; }               // coincident: any direction will do
            myX += dx / d * gap; myY += dy / d * gap;                  // out by the overlap
            // And take off most of the way that still points into it, so the ship does not
            // re-enter the hull this very frame. A way already pointing away is untouched.
            float inward = (Mathf.Cos(myHeading) * dx + Mathf.Sin(myHeading) * dy) / d * mySpeed;
            // Removing 0.8 of the inward part leaves a little way on. Max(0) keeps the speed from
            // going negative. For example, speed 10 straight in becomes 10 - 8 = 2.
            if (inward > 0f) mySpeed = Mathf.Max(0f, mySpeed - inward * Collide.RamDamping);
        }
    }

    // Resources.Load: no Inspector slot to forget. No model, box as before.
    GameObject ModelFor(int cls)
    {
        // The class is clamped, so unknown server classes reuse the last model.
        cls = Mathf.Clamp(cls, 0, ModelNames.Length - 1);
        GameObject m;
        if (!models.TryGetValue(cls, out m))
        {
            m = Resources.Load<GameObject>("Ships/" + ModelNames[cls]);
            if (m == null) Debug.LogWarning("Нет модели Ships/" + ModelNames[cls] + " — беру коробку");
            // A null result is cached on purpose, so TryGetValue succeeds from then on and the
            // fallback box is returned without another load.
            models[cls] = m;                  // kept: a miss is asked once, not every ship
        }
        return m != null ? m : shipPrefab;
    }

    ShipView MakeShip(uint id, int cls)
    {
        // Each remote ship is its own instance of the cached prefab, or of shipPrefab when no
        // model was found.
        GameObject go = UnityEngine.Object.Instantiate(ModelFor(cls));
        go.name = "Ship_" + id;
        var rb = go.GetComponent<Rigidbody>();              // remote ships are
        if (rb != null) Destroy(rb);                        // visual: gravity
        var ctl = go.GetComponent<ShipControl>();           // must not touch them
        if (ctl != null) Destroy(ctl);

        // caption without a prefab: own child, faces the camera
        GameObject lbl = new GameObject("Подпись " + id);
        var tm = lbl.AddComponent<TextMesh>();
        tm.fontSize = 48; tm.characterSize = 1.4f;
        tm.anchor = TextAnchor.LowerCenter; tm.alignment = TextAlignment.Center;
        WorldLabel.Apply(tm);
        lbl.AddComponent<Billboard>();

        var v = new ShipView { tr = go.transform, label = lbl.transform, text = tm,
                               body = go.GetComponentInChildren<Renderer>(),
                               renderers = go.GetComponentsInChildren<Renderer>(), cls = cls };
        // The renderer set never changes after creation, so the flag convention is decided once
        // here.
        v.hasFlag = HasFlag(v.renderers);                   // read once
        // The label sits 4 units above the height of the first child renderer's bounds, measured
        // at spawn.
        if (v.body != null) v.labelUp = v.body.bounds.size.y + 4;   // over its own head
        ships[id] = v;
        return v;
    }


    // dressed again only when the name, the own-ship flag or the off-deck flag changed
    void DressShip(uint id, ShipView v, int flags)
    {
        bool mine = (flags & FlagAlly) != 0;
        bool offDeck = (flags & FlagSinking) != 0;
        NameInfo n;
        shipNames.TryGetValue(id, out n);
        // every dressing input is in the revision: the name's own revision, mine, off deck
        int rev = (n != null ? n.rev * 4 : 0) + (mine ? 1 : 0) + (offDeck ? 2 : 0);
        // This runs every update, so an unchanged ship costs only the revision comparison.
        if (v.shownRev == rev) return;                     // dressed from the CURRENT name, flag and mode
        v.shownRev = rev;

        if (n == null) v.text.text = "";                   // no name yet — no caption
        else
        {
            string role = RoleName(n.role);
            v.text.text = (string.IsNullOrEmpty(n.tag) ? "" : "[" + n.tag + "] ") + n.nick
                        + (string.IsNullOrEmpty(role) ? "" : "\n" + role);
        }
        Color c = mine ? new Color(0.45f, 0.95f, 0.5f) : NationColor(n != null ? n.nation : 0);
        if (offDeck) c *= 0.45f;       // dimmed so the ships on the water read first
        v.text.color = c;
        // The "0000000" livery is the default when no name has arrived yet.
        PaintShip(v, c, n != null ? n.nation : 0, n != null ? n.paint : Paint.None);
    }

    // The ensign texture of each nation, loaded once. No texture means no overlay at all:
    // the prefab's own 'Flag' look is left untouched rather than darkened.
    Texture FlagOf(int nation)
    {
        Texture t;
        if (flagTex.TryGetValue(nation, out t)) return t;
        // An out-of-range nation falls back to the first entry. The cache is keyed on the raw
        // nation, though, so each bad value gets its own entry.
        string name = nation >= 0 && nation < NationFlags.Length ? NationFlags[nation] : NationFlags[0];
        t = Resources.Load<Texture>("Ships/" + name);   // null is cached too: no per-ship disk probing
        flagTex[nation] = t;
        return t;
    }

    static string RoleName(int role)
    { return role >= 0 && role < RoleNames.Length ? RoleNames[role] : ""; }

    static Color NationColor(int nation)
    { return NationColors[Mathf.Clamp(nation, 0, NationColors.Length - 1)]; }

    // Two conventions:
    //   with materials named 'Flag*' — the flags get the ensign, the rest its livery
    //   without — the first material of each part is tinted
    static bool HasFlag(Renderer[] rs)
    {
        if (rs == null) return false;
        foreach (Renderer r in rs)
            foreach (UnityEngine.Material m in r.sharedMaterials)
                if (m != null && m.name.StartsWith("Flag")) return true;
        return false;
    }


    // the livery: which part a material belongs to, by its name
    static int PartOfMaterial(string name)
    {
        // The first prefix that matches wins, so the order of PaintMats matters when one name
        // starts with another.
        for (int p = 0; p < PaintMats.Length; p++) if (name.StartsWith(PaintMats[p])) return p;
        return -1;
    }

    void PaintShip(ShipView v, Color c, int nation, string livery)
    {
        if (v.renderers == null) return;
        Texture flag = FlagOf(nation);
        int pattern = Paint.PatternOf(livery);
        // Pattern 0 means plain sails, so no texture is loaded.
        Texture sail = pattern > 0 ? SailOf(pattern) : null;
        foreach (Renderer r in v.renderers)
        {
            // Materials are only reassigned when touched, so untouched renderers keep sharing the
            // prefab materials.
            var mats = r.sharedMaterials;                   // a new array on write, the prefab's is never edited
            bool touched = false;
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (m == null) continue;
                string n = m.name;
                int part = PartOfMaterial(n);               // or -1 for none

                // Under the flag convention, flags get the ensign and other parts get livery.
                // Without a loaded ensign, Flag materials fall through to the livery branch.
                if (flag != null && v.hasFlag && n.StartsWith("Flag")) { mats[i] = Dressed(flag, m); touched = true; }
                else if (!v.hasFlag)
                {
                    // Without Flag materials, only slot 0 of each renderer gets the nation tint.
                    // Other slots stay as authored.
                    if (i == 0) { mats[i] = Tinted(c, m); touched = true; }
                }
                else if (part >= 0)
                {
                    int colour = Paint.At(livery, part);
                    Texture tex = part == Paint.Sail ? sail : null;    // part 5 is the sailcloth
                    // A livery copy from an earlier dressing goes back to the prefab's own material,
                    // so colour 0 with no texture leaves the part as authored.
                    if (liveryBase.TryGetValue(m, out Material own)) { mats[i] = m = own; touched = true; }
                    if (colour != 0 || tex != null) { mats[i] = Livery(colour, tex, m); touched = true; }
                }
            }
            if (touched) r.sharedMaterials = mats;
        }
    }

    Texture SailOf(int pattern)
    {
        Texture t;
        if (sailTex.TryGetValue(pattern, out t)) return t;
        t = Resources.Load<Texture>("Ships/" + Paint.SailTexture(pattern));
        sailTex[pattern] = t;
        return t;
    }

    Material Livery(int color, Texture tex, Material template)
    {
        // The template id is shifted 24 bits, the colour sits at bit 16, and the texture id is cut
        // to 16 bits. XOR joins them, so different combinations could in principle share a key.
        long key = ((long)template.GetInstanceID() << 24) ^ ((long)color << 16) ^ (tex != null ? tex.GetInstanceID() & 0xFFFF : 0);
        Material mat;
        if (liveryMats.TryGetValue(key, out mat)) return mat;
        // The copy keeps the template's name. Without it, a re-dress would not find the part in
        // PartOfMaterial and would not recolour it.
        mat = new Material(template) { name = template.name };   // keep the part's identity on re-dress: PartOfMaterial reads the name
        if (color > 0)
        {
            // Colour indices start at 1, with 0 meaning "keep", so index 1 reads row 0.
            float[] rgb = Paint.ColorRgb[color - 1];             // 1..6, not 0..5
            mat.color = new Color(rgb[0], rgb[1], rgb[2]);
        }
        if (tex != null) mat.mainTexture = tex;
        liveryMats[key] = mat;
        liveryBase[mat] = template;
        return mat;
    }

    Material Dressed(Texture flag, Material template)
    {
        long key = ((long)template.GetInstanceID() << 24) ^ flag.GetInstanceID();
        Material mat;
        if (flagMats.TryGetValue(key, out mat)) return mat;

        mat = new Material(template) { name = template.name };   // re-dress finds the flag by its 'Flag' name
        mat.color = Color.white;                 // pure ensign colours, not darkened
        mat.mainTexture = flag;
        flagMats[key] = mat;
        return mat;
    }

    Material Tinted(Color c, Material template)
    {
        // The colour is packed as 8 bits per channel: red at bit 16, green at bit 8, blue at bit
        // 0.
        int key32 = Mathf.RoundToInt(c.r * 255) << 16 | Mathf.RoundToInt(c.g * 255) << 8 | Mathf.RoundToInt(c.b * 255);
        long key = ((long)template.GetInstanceID() << 24) ^ key32;
        Material m;
        if (!hullMats.TryGetValue(key, out m)) { m = new Material(template) { color = c, name = template.name }; hullMats[key] = m; }  // name kept on re-dress
        return m;
    }

    // --- clan names ------------------------------------------------------------

    // A change marks that player's ship for dressing again.
    void ReadNames(byte[] d, ref int p)
    {
        // A one-byte count, so at most 255 names fit in one message.
        int n = d[p++];
        for (int i = 0; i < n; i++)
        {
            uint id = U32(d, ref p);
            // Fields are separated by U+0001, in the order tag, nation, role, paint, nick. Missing
            // fields take defaults.
            string[] f = Str(d, ref p).Split('\u0001');
            NameInfo info;
            if (!shipNames.TryGetValue(id, out info)) { info = new NameInfo(); shipNames[id] = info; }
            info.tag = f.Length > 0 ? f[0] : "";
            info.nation = f.Length > 1 ? ParseInt(f[1]) : 0;
            info.role = f.Length > 2 ? ParseInt(f[2]) : 0;
            info.paint = f.Length > 3 ? Paint.Clean(f[3]) : Paint.None;
            // Everything from the fifth field on is joined back, so a U+0001 inside the nick
            // survives.
            info.nick = f.Length > 4 ? string.Join("\u0001", f, 4, f.Length - 4) : "";   // kept whole even if it ever contains one
            // Bumping the revision changes the value computed in DressShip, so this player's ship
            // is dressed again.
            info.rev++;

            ShipView v;
            // Setting -1 forces a re-dress even if rev*4 happens to repeat.
            if (ships.TryGetValue(id, out v)) v.shownRev = -1;   // a renamed ship does not keep the old nation's rig
            if (id == myId) DressMyShip();                       // my own caption
        }
    }
    static int ParseInt(string s) { int x; return int.TryParse(s, out x) ? x : 0; }

    // How heavy a gun's strike reads, from its range
    static float PowerOf(float range) { return Mathf.Clamp01((range - 330f) / 390f); }
    // and a hit's, from its damage
    static float HitPower(int dmg) { return Mathf.Clamp01(dmg / 40f); }

    // --- tables from the server -------------------------------------------------

    /// True when the last tables message carried at least one usable row.
    public bool TablesFromServer { get; private set; }

    void ReadTables(byte[] d, ref int p)
    {
        // The tables arrive as JSON with a 16-bit length prefix. A parse that yields nothing keeps
        // the client's own tables.
        TablesMsg tb = JsonUtility.FromJson<TablesMsg>(Str16(d, ref p));
        if (tb == null) { Debug.LogWarning("Таблицы не разобрались — остаюсь на своих"); return; }

        int shipsOk = 0, cannonsOk = 0;
        int had = Ships.Length;

        // A server that knows more classes than the client grows the table; the client draws
        // the ships it has prefabs for (ModelFor clamps), so the larger table is safe.
        if (tb.ships != null && tb.ships.Length >= had)
        {
            if (tb.ships.Length > had)                      // grow, then fill
            {
                var grown = new ShipDef[tb.ships.Length];
                Array.Copy(Ships, grown, had);
                Ships = grown;
                Debug.Log("Сервер знает кораблей: " + tb.ships.Length + ", было " + had + " — дорастаю");
            }
            // hull sizes from the rows; zero falls back to the client's own
            float[] L = new float[tb.ships.Length], B = new float[tb.ships.Length];
            int[] M = new int[tb.ships.Length], G = new int[tb.ships.Length];
            // Looping to Ships.Length is safe, because that length now equals tb.ships.Length.
            for (int k = 0; k < Ships.Length; k++)
            {
                TblShipRow r = tb.ships[k];
                // A null row leaves that class's ShipDef unchanged but still takes a zero length
                // and beam. A later update then skips collision for that class.
                if (r == null) continue;
                Ships[k] = new ShipDef
                {
                    // a class the client knew keeps its own name; a new one takes the row's
                    name = k < had && !string.IsNullOrEmpty(Ships[k].name) ?
                           Ships[k].name : r.name,
                    maxSpeed = r.maxSpeed, accel = r.accel, decel = r.decel,
                    maxTurnRate = r.maxTurnRate, radius = r.radius,
                    gunsPerSide = r.gunsPerSide, cargoCap = r.cargoCap,
                };
                L[k] = r.length > 0 ? r.length : (k < Paint.Length.Length ? Paint.Length[k] : 0f);
                B[k] = r.beam > 0 ? r.beam : (k < Paint.Beam.Length ? Paint.Beam[k] : 0f);
                M[k] = r.masts > 0 ? r.masts : (k < Paint.Masts.Length ? Paint.Masts[k] : 1);
                G[k] = r.gunsPerSide > 0 ? r.gunsPerSide : (k < Paint.GunsPerSide.Length ? Paint.GunsPerSide[k] : 0);
                shipsOk++;
            }
            // The hull arrays are replaced together, so all of them match the new class count.
            Paint.Length = L; Paint.Beam = B; Paint.Masts = M; Paint.GunsPerSide = G;
            // the hull reach test follows the largest hull
            float longest = 0f;
            for (int k = 0; k < L.Length; k++) if (L[k] > longest) longest = L[k];
            if (longest > 0f) MaxHullLength = longest;
        }
        else
            Debug.LogWarning("Классов у сервера " + (tb.ships == null ? 0 : tb.ships.Length) +
                             ", у клиента " + had + " — оставляю свои");
        // Cannon rows are taken only when the count matches exactly, since the index is the ammo
        // id.
        if (tb.cannons != null && tb.cannons.Length == Cannons.Length)
        {
            for (int i = 0; i < Cannons.Length; i++)
            {
                TblCannonRow r = tb.cannons[i];
                if (r == null) continue;
                Cannons[i] = new CannonDef { range = r.range, ballSpeed = r.ballSpeed, spread = r.spread, span = r.span };
                cannonsOk++;
            }
        }
        else
            Debug.LogWarning("Орудий у сервера " + (tb.cannons == null ? 0 : tb.cannons.Length) +
                             ", у клиента " + Cannons.Length + " — оставляю свои");
        // Only positive values override these. Zero or missing JSON fields keep the current
        // values.
        if (tb.windTail > 0f) windTail = tb.windTail;
        if (tb.windHead > 0f) windHead = tb.windHead;
        if (tb.windBeam > 0f) windBeam = tb.windBeam;
        if (tb.broadsideArc > 0f) broadsideArc = tb.broadsideArc;
        if (tb.dockRadius > 0f) dockRadius = tb.dockRadius;

        TablesFromServer = shipsOk > 0 || cannonsOk > 0;
        if (tb.v != TablesVersion)
            Debug.LogWarning(string.Format("Набор таблиц v{0}, клиент знает v{1}. ", tb.v, TablesVersion) +
                (tb.v > TablesVersion ? "Сервер новее: беру, что понимаю, остальное своё."
                          : "Сервер старее: недостающие числа остаются своими."));
        Debug.Log("Таблицы с сервера: корпусов " + shipsOk + ", орудий " + cannonsOk + ", набор v" + tb.v);
    }

    // --- volleys, balls, hits ---------------------------------------------------

    void ReadVolley(byte[] d, ref int p)
    {
        uint id = U32(d, ref p); uint owner = U32(d, ref p);
        float x = F32(d, ref p), y = F32(d, ref p), heading = Angle(d, ref p);
        // The side is a signed byte: positive fires to one side, and zero or negative to the
        // other.
        int sign = (sbyte)d[p++]; int ammo = d[p++]; int shots = d[p++];
        int look = d[p++];                                   // how the balls look
        uint salt = U32(d, ref p);
        CannonDef gun = Cannons[Mathf.Clamp(ammo, 0, Cannons.Length - 1)];

        // The same seed gives the same scatter as the server, so the balls drawn match the hits it
        // reports.
        var m = new Mulberry32(salt);                        // same seed, same sequence as the server
        // Life is the flight time to full range. For example, range 600 at ball speed 300 gives 2
        // seconds.
        Volley vol = new Volley { id = id, bornTime = Time.time, life = gun.range / gun.ballSpeed, power = PowerOf(gun.range) };
        PlayAt(SeaSound.Cannon, x, y, 1f);
        // Setting fireUntil to -9 puts the deadline in the past.
        if (owner == myId) { lastSalvoSide = sign; lastSalvoAt = Time.time; tutorial.NoteVolley(sign); fireUntil = -9f; }
        // mirrorGunSide flips the side, for remote salvoes too
        float inwards = sign > 0 ? 1f : -1f;
        if (mirrorGunSide) inwards = -inwards;
        float dir = heading + inwards * Mathf.PI / 2f;
        for (int i = 0; i < shots; i++)
        {
            float ang = dir + (m.Next() * 2f - 1f) * gun.spread;
            // The balls are spread evenly from -1 to +1 along the hull. A single shot gives -1,
            // the stern end, not the middle.
            float along = (i / Mathf.Max(1f, shots - 1f) - 0.5f) * 2f;
            var b = new Ball
            {
                x0 = x + Mathf.Cos(heading) * along * gun.span,
                y0 = y + Mathf.Sin(heading) * along * gun.span,
                vx = Mathf.Cos(ang) * gun.ballSpeed,
                vy = Mathf.Sin(ang) * gun.ballSpeed
            };
            b.view = TakeBallView(look);
            b.view.transform.position = GameSpace.Point(b.x0, b.y0, 6f);
            // a puff of smoke at the muzzle
            AddPuff(GameSpace.Point(b.x0 + Mathf.Cos(dir) * 6f, b.y0 + Mathf.Sin(dir) * 6f, 5f), 7f, 0.9f, 5f, SmokeColor);
            vol.balls.Add(b);
        }
        volleys.Add(vol);
    }

    void StepVolleys()
    {
        // The loop runs backwards so RemoveAt does not skip the next volley.
        for (int i = volleys.Count - 1; i >= 0; i--)
        {
            Volley vol = volleys[i];
            float age = Time.time - vol.bornTime;
            if (age > vol.life)
            {
                int splashSounds = 0;
                foreach (Ball b in vol.balls)
                {
                    if (b.alive)
                    {
                        float fx = b.x0 + b.vx * vol.life, fy = b.y0 + b.vy * vol.life;
                        Vector3 at = GameSpace.Point(fx, fy, 1f);
                        Impact(at, StrikeAt(fx, fy, at), vol.power);
                        // Only two splash sounds play per volley, so a full broadside does not
                        // stack its audio.
                        if (splashSounds < 2)
                        { PlayAt(SeaSound.Splash, fx, fy, 0.55f); splashSounds++; }
                    }
                    // Every ball view is released here. Views already released by ReadHits are
                    // null and are ignored.
                    ReleaseBallView(b.view);
                }
                volleys.RemoveAt(i);
                continue;
            }
            foreach (Ball b in vol.balls)
                if (b.alive) b.view.transform.position = GameSpace.Point(b.x0 + b.vx * age, b.y0 + b.vy * age, 6f);
        }
    }

    void ReadHits(byte[] d, ref int p)
    {
        int n = d[p++];
        // A salvo may strike a ship with every ball, so only a couple of strokes sound per message.
        int struck = 0;
        for (int i = 0; i < n; i++)
        {
            uint vid = U32(d, ref p); int idx = d[p++];
            uint target = U32(d, ref p);                    // the struck ship, known in the same message that removes the ball
            float hx = F32(d, ref p), hy = F32(d, ref p);
            int dmg = U16(d, ref p);
            // Kind 1 always means a ship hit, so the effect does not check for land.
            Impact(GameSpace.Point(hx, hy, 3f), StrikeShip, HitPower(dmg));
            if (struck < 2) { PlayAt(SeaSound.Hit, hx, hy, 0.9f); struck++; }
            for (int j = 0; j < volleys.Count; j++)
            {
                Volley v = volleys[j];
                if (v.id != vid) continue;
                // An index past the volley's list drops the removal, though the impact effect has
                // already played.
                if (idx >= v.balls.Count) break;
                Ball b = v.balls[idx];
                b.alive = false;
                ReleaseBallView(b.view);
                b.view = null;
                break;
            }
            // A hit matching no volley, for example one that already expired, still records damage
            // to the own ship.
            if (target == myId) { lastHitAt = Time.time; lastHitDmg = dmg; }
        }
    }

    static Color AmmoColor(int ammo)
    {
        switch (ammo)
        {
            case 1: return new Color(0.7f, 0.75f, 0.85f);   // grape — bright
            case 2: return new Color(0.85f, 0.8f, 0.55f);   // chain
            case 3: return new Color(1f, 0.55f, 0.25f);     // heated
            default: return new Color(0.35f, 0.35f, 0.38f); // round — dark
        }
    }

    // --- impacts and the ball pool -------------------------------------------------

    // Smoke and splashes, drawn with the pooled ball spheres in a material of their own colour,
    // with a soft mask when one was loaded.
    void AddPuff(Vector3 at, float size, float life, float rise, Color c) { AddPuff(at, size, life, rise, c, Vector3.zero, 0f, null); }

    // fly: the drift per second; heavy: how fast it settles back.
    void AddPuff(Vector3 at, float size, float life, float rise, Color c, Vector3 fly, float heavy) { AddPuff(at, size, life, rise, c, fly, heavy, null); }

    void AddPuff(Vector3 at, float size, float life, float rise, Color c, Vector3 fly, float heavy, Texture mask)
    {
        // Puffs are capped at 220. Above that, new effects are dropped rather than growing the
        // pool.
        if (puffs.Count > 220) return;
        var p = new Puff { at = at, born = Time.time, life = life,
                           from = size * 0.35f, to = size, rise = rise,
                           fly = fly, heavy = heavy, color = c,
                           view = TakeBallView(-1) };   // from the cached ball pool
        p.view.GetComponent<Renderer>().sharedMaterial = PuffMaterial(c, mask);
        p.view.transform.position = at;
        p.view.transform.localScale = Vector3.one * p.from;
        puffs.Add(p);
    }

    void StepPuffs()
    {
        for (int i = puffs.Count - 1; i >= 0; i--)
        {
            Puff p = puffs[i];
            float age = Time.time - p.born;
            float k = age / p.life;
            if (k >= 1f)
            {
                // The scale is reset to the template's size, since the same pooled sphere later
                // serves as a ball.
                p.view.transform.localScale = Vector3.one * 2f;
                ReleaseBallView(p.view); puffs.RemoveAt(i); continue;
            }
            // The puff rises linearly over its life, drifts with fly, and falls with heavy times
            // age squared.
            Vector3 q = p.at + Vector3.up * (p.rise * k) + p.fly * age - Vector3.up * (p.heavy * age * age);
            if (q.y < 0f) q.y = 0f;          // carried sideways, but not down through the sea
            p.view.transform.position = q;
            p.view.transform.localScale = Vector3.one * Mathf.Lerp(p.from, p.to, k);
        }
    }

    /// 0 open water, 2 land with no fort near it, 3 land with a fort.
    int StrikeAt(float gx, float gy, Vector3 world)
    {
        if (!Land.IsLand(gx, gy, 0f)) return StrikeWater;
        return WorldBuilder.NearFort(world, FortStrikeRadius) ? StrikeFort : StrikeLand;
    }

    // Scatter from an own xorshift, apart from Unity's global random state
    float Spark()
    {
        sparkSeed ^= sparkSeed << 13; sparkSeed ^= sparkSeed >> 17; sparkSeed ^= sparkSeed << 5;
        // The low 24 bits are divided by 2^24-1, giving a value from 0 to 1 inclusive.
        return (sparkSeed & 0xFFFFFF) / 1.6777215e7f;
    }

    Vector3 Scatter(float side, float up)
    {
        // The outward distance starts at 0.4 plus up to 0.6. The up part is scaled from 0.5
        // to 1.3.
        float a = Spark() * Mathf.PI * 2f, far = 0.4f + Spark() * 0.6f;
        return new Vector3(Mathf.Cos(a) * side * far, up * (0.5f + Spark() * 0.8f), Mathf.Sin(a) * side * far);
    }

    void Impact(Vector3 at, int kind, float power)
    {
        float hard = Mathf.Clamp01(power);
        EnsurePuffTextures();
        switch (kind)
        {
            case StrikeShip:   // ship: flash, smoke for a while, a few splinters of its own
                AddPuff(at, 5f + 4f * hard, 0.12f, 1f, FlashColor);
                AddPuff(at, 9f + 7f * hard, 0.75f, 9f, SootColor, Vector3.zero, 0f, puffSmoke);
                int splinters = 4 + Mathf.RoundToInt(hard * 3f);                     // a harder hit, more splinters
                for (int i = 0; i < splinters; i++)
                    AddPuff(at, 2.4f, 0.5f + Spark() * 0.3f, 0f, WoodColor, Scatter(26f, 22f), 34f);
                break;
            case StrikeLand:   // land, no fort: dust
                AddPuff(at, 8f + 6f * hard, 0.8f, 7f, DustColor, Vector3.zero, 0f, puffSmoke);
                for (int i = 0; i < 4; i++)
                    AddPuff(at, 2.2f, 0.45f + Spark() * 0.3f, 0f, DustColor, Scatter(20f, 20f), 34f);
                break;
            case StrikeFort:   // fort: flash, stone dust and chips of stone
                AddPuff(at, 5f + 3f * hard, 0.1f, 1f, FlashColor);
                AddPuff(at, 10f + 7f * hard, 1f, 8f, StoneColor, Vector3.zero, 0f, puffSmoke);
                for (int i = 0; i < 5; i++)
                    AddPuff(at, 2.6f, 0.55f + Spark() * 0.3f, 0f, StoneColor, Scatter(24f, 24f), 34f);
                break;
            default:  // water: a column of foam and a wider splash
                AddPuff(at, 6f + 5f * hard, 0.55f, 26f + 14f * hard, FoamColor, Vector3.zero, 0f, puffFoam);
                AddPuff(at, 10f + 6f * hard, 0.45f, 5f, SplashColor, Vector3.zero, 0f, puffFoam);
                for (int i = 0; i < 5; i++)
                    AddPuff(at, 2f, 0.5f + Spark() * 0.25f, 0f, FoamColor, Scatter(16f, 26f), 34f);
                break;
        }
    }

    // Masks for smoke and foam, tried once per client, never per AddPuff.
    void EnsurePuffTextures()
    {
        if (puffTexTried) return;
        puffTexTried = true;
        puffSmoke = Resources.Load<Texture>("Ships/puff_smoke");
        puffFoam = Resources.Load<Texture>("Ships/puff_foam");
    }

    Material PuffMaterial(Color c) { return PuffMaterial(c, null); }

    Material PuffMaterial(Color c, Texture mask)
    {
        // The colour occupies bits 20 and up, and the mask id takes the low 20 bits.
        long key = ((long)(Mathf.RoundToInt(c.r * 255) << 16 | Mathf.RoundToInt(c.g * 255) << 8 | Mathf.RoundToInt(c.b * 255)) << 20)
                   ^ (mask != null ? mask.GetInstanceID() & 0xFFFFF : 0);
        Material m;
        if (!puffMats.TryGetValue(key, out m))
        {
            EnsureBallAssets();                      // the ball's material, reused
            m = new Material(ballTemplate.GetComponent<Renderer>().sharedMaterial) { color = c };
            if (mask != null) m.mainTexture = mask;  // one material per colour and mask
            puffMats[key] = m;
        }
        return m;
    }

    void EnsureBallAssets()
    {
        if (ballTemplate != null) return;
        ballRoot = new GameObject("Ядра").transform;
        ballTemplate = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        ballTemplate.name = "Ядро (заготовка)";
        ballTemplate.transform.SetParent(ballRoot, false);
        // The scale is set on the template so pooled copies inherit it. StepPuffs restores it.
        ballTemplate.transform.localScale = Vector3.one * 2f;  // every ball of every ammo is the same size
        Collider col = ballTemplate.GetComponent<Collider>();
        if (col != null) col.enabled = false;        // visual only
        ballTemplate.SetActive(false);               // parked until asked for

        Material baseMat = ballTemplate.GetComponent<Renderer>().sharedMaterial;
        ammoMats = new Material[4];
        // Each ammo gets its own material copy, so recolouring one never changes the others.
        for (int i = 0; i < 4; i++) // colour belongs to the material, and a material may be shared
            ammoMats[i] = new Material(baseMat) { color = AmmoColor(i) };
    }

    GameObject TakeBallView(int ammo)
    {
        EnsureBallAssets();
        // A new instance goes under ballRoot and starts out inactive like the template, so
        // SetActive below is required.
        GameObject go = ballPool.Count > 0 ? ballPool.Pop() : UnityEngine.Object.Instantiate(ballTemplate, ballRoot);
        go.GetComponent<Renderer>().sharedMaterial = ammoMats[Mathf.Clamp(ammo, 0, 3)];   // per-ammo colour
        go.SetActive(true);
        return go;
    }

    void ReleaseBallView(GameObject go)
    {
        if (go == null) return;
        go.SetActive(false);
        // Views beyond BallPoolCap are destroyed rather than kept.
        if (ballPool.Count < BallPoolCap) ballPool.Push(go);
        else Destroy(go);
    }


    void FindNearestPort()
    {
        nearPort = -1; nearPortName = "";
        // With no ports, nearPort stays -1 and the distance stays at MaxValue.
        nearPortDist = float.MaxValue;
        foreach (WorldBuilder.PortRef pr in WorldBuilder.Ports)
        {
            float dx = pr.dockX - myX, dy = pr.dockY - myY;   // measured to the dock
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            if (d < nearPortDist) { nearPortDist = d; nearPort = pr.id; nearPortName = pr.name; }
        }
    }
}
