/*
 * Turns incoming server packets into the client's state fields, and packs outgoing commands into
 * small byte arrays that go to Send with a Russian label. Readers share a cursor passed by ref.
 * Each one moves p past exactly the bytes it read, using the U16/U32/F32/Angle/Str/Str16 helpers
 * near the end, so fields must be read in the order the server wrote them. Many replies are a
 * Str16-framed JSON body that JsonUtility parses into a state field for the UI to read later.
 * Refusals and results feed portError/portErrorAt and the six-line Say log, while Probe logs
 * per-opcode packets and locates text inside them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

// Packet readers, senders and log text helpers.
public partial class SeaClient
{
    // Docking change: the port id, or a negative value when leaving.
    void ReadDocked(byte[] d, ref int p)
    {
        // The id arrives as an unsigned 16-bit value and is reinterpreted as signed, so 0xFFFF
        // reads as -1 and takes the leaving branch.
        short id = (short)U16(d, ref p);
        dockedAt = id;
        if (id >= 0)
        {
            dockedName = PortName(id);
            // Entering a town clears what is pending and stops the ship.
            pending.Clear();
            mySpeed = 0;
            sailWanted = 1;
            autoOn = false;
            PlayAt(SeaSound.Bell, myX, myY, 0.8f);
            // EnterTown runs only after the pending list, speed and autopilot have been reset
            // above.
            EnterTown();
            Debug.Log("Пришвартовались: " + dockedName);
        }
        else
        {
            dockedName = "";
            // portState is dropped on leaving, so nothing from this port remains until the next
            // state message arrives.
            portState = null;
            LeaveTown();
            Debug.Log("Отшвартовались");
        }
    }

    void ReadPortState(byte[] d, ref int p)
    {
        // The body is UTF-8 JSON with a 16-bit length in front.
        string json = Str16(d, ref p);
        portState = JsonUtility.FromJson<PortStateMsg>(json);
        // A failed or empty parse returns before gold, guns or goodNames are touched, so their
        // earlier values stay; only the first 200 characters are logged.
        if (portState == null || portState.goods == null || portState.goods.Length == 0)
        {
            Debug.LogWarning("Состояние порта разобрано пустым. Первые знаки: " + json.Substring(0, Mathf.Min(200, json.Length)));
            return;
        }
        myGold = portState.gold;
        myGuns = portState.guns;
        myGunSlots = portState.gunSlots;
        myGunsPort = portState.gunsPort;
        myGunsStarboard = portState.gunsStarboard;
        // goodNames is only added to or overwritten here, never cleared, so names learnt at one
        // port stay available to GoodName later; rows with an empty name are skipped.
        foreach (GoodRow g in portState.goods)
        {
            if (!string.IsNullOrEmpty(g.name)) goodNames[g.id] = g.name;
        }
        // The first cannon row marked owned wins; if none is owned, myCannon keeps its previous
        // value.
        if (portState.cannons != null)
        {
            foreach (CannonRow x in portState.cannons)
            {
                if (x.owned) { myCannon = x.type; break; }
            }
        }
    }

    void ReadPortResult(byte[] d, ref int p)
    {
        PortResultMsg r = JsonUtility.FromJson<PortResultMsg>(Str16(d, ref p));
        if (r == null) return;
        if (r.tutorial) tutorial.Start();
        // A failure that carries no error text leaves portError unchanged.
        if (!r.ok && !string.IsNullOrEmpty(r.error))
        {
            portError = r.error;
            portErrorAt = Time.time;
            Debug.Log("Порт отказал: " + r.error);
        }
        // tradeWaiting holds the qty from the last Trade call: positive marks a purchase for the
        // tutorial, negative a sale. It is reset on every result, success or not, so one result
        // settles one trade.
        if (r.ok && tradeWaiting != 0)
        {
            if (tradeWaiting > 0) tutorial.ctx.bought = true; else tutorial.ctx.sold = true;
        }
        tradeWaiting = 0;
    }

    void Trade(int good, int qty)
    {
        // The sign of qty is remembered as the trade direction for ReadPortResult.
        tradeWaiting = qty;
        // Layout: the opcode, the good id as 16 bits with the low byte first, then qty as a 4-byte
        // int at offset 3, seven bytes in all.
        byte[] b = new byte[7];
        b[0] = C2S_Trade; b[1] = (byte)(good & 0xFF); b[2] = (byte)(good >> 8);
        BitConverter.GetBytes(qty).CopyTo(b, 3);
        Send(b, "торговля");
    }

    void Repair() { Send(new byte[] { C2S_Repair }, "ремонт"); }

    void CapitalRepair() { Send(new byte[] { C2S_CapitalRepair }, "капитальный ремонт"); }

    /// <summary>
    /// The skill index is cut to one byte, so values above 255 wrap.
    /// </summary>
    void SpendSkill(int skill)
    {
        byte[] b = new byte[2];
        b[0] = C2S_SpendSkill; b[1] = (byte)skill;
        Send(b, "вложить очко");
    }

    void MoveCrew(int fleetId, int count)
    {
        byte[] b = new byte[5];
        // fleetId goes as 16 bits with the low byte first, and count is cast to short, so counts
        // outside the short range wrap.
        b[0] = C2S_MoveCrew; b[1] = (byte)(fleetId & 0xFF); b[2] = (byte)(fleetId >> 8);
        BitConverter.GetBytes((short)count).CopyTo(b, 3);
        Send(b, "перевод экипажа");
    }

    /// <summary>
    /// A generic three-byte port command: the opcode the caller supplies plus a 16-bit id. what is
    /// only the label passed on to Send.
    /// </summary>
    void PortCmd(byte op, int id, string what)
    {
        byte[] b = new byte[3];
        b[0] = op; b[1] = (byte)(id & 0xFF); b[2] = (byte)(id >> 8);
        Send(b, what);
    }

    void Bank(int amount)
    {
        byte[] b = new byte[5];
        b[0] = C2S_Bank;
        // amount is sent as a 4-byte int, with its sign passed through unchanged.
        BitConverter.GetBytes(amount).CopyTo(b, 1);
        Send(b, "банк");
    }

    void Make(byte op, int what, int count, string label)
    {
        byte[] b = new byte[4];
        // what fills one byte and count two bytes with the low byte first; a count above 65535
        // loses its high bits.
        b[0] = op; b[1] = (byte)what; b[2] = (byte)(count & 0xFF); b[3] = (byte)(count >> 8);
        Send(b, label);
    }

    void BuyAmmo(int type, int count)
    {
        byte[] b = new byte[4];
        b[0] = C2S_BuyAmmo; b[1] = (byte)type; b[2] = (byte)(count & 0xFF); b[3] = (byte)(count >> 8);
        Send(b, "покупка ядер");
    }

    void SetAmmo(int type)
    {
        byte[] b = new byte[4];
        b[0] = C2S_SetAmmo; b[1] = (byte)type;
        Send(b, "выбор ядер");
    }

    void BuyCannon(int type, bool rearm)
    {
        byte[] b = new byte[3];
        // rearm is sent as 0 or 1 and also chooses the label.
        b[0] = C2S_BuyCannon; b[1] = (byte)type; b[2] = (byte)(rearm ? 1 : 0);
        Send(b, rearm ? "перевооружение" : "покупка орудия");
    }

    void ReadStore(byte[] d, ref int p)
    {
        // Replaced wholesale; a failed parse leaves storeState null.
        storeState = JsonUtility.FromJson<StoreMsg>(Str16(d, ref p));
    }

    void Store(int op, int a, int n)
    {
        byte[] b = new byte[6];
        // op takes one byte, and a and n take two bytes each with the low byte first, six bytes in
        // total.
        b[0] = C2S_Store; b[1] = (byte)op; b[2] = (byte)(a & 0xFF); b[3] = (byte)(a >> 8);
        b[4] = (byte)(n & 0xFF); b[5] = (byte)(n >> 8);
        Send(b, "склад");
    }

    void ReadAward(byte[] d, ref int p)
    {
        AwardMsg a = JsonUtility.FromJson<AwardMsg>(Str16(d, ref p));
        if (a == null) return;
        if (a.xp > 0) Say("Опыт +" + a.xp);
        if (a.levelUp > 0) Say("Уровень " + a.levelUp + "!");
        if (a.achievements != null)
        {
            foreach (AchRow g in a.achievements)
            {
                // Achievements without a name are not announced.
                if (!string.IsNullOrEmpty(g.name))
                    Say(string.Format("Достижение: {0} (+{1} опыта, +{2} золота)", g.name, g.xp, g.gold));
            }
        }
        // Any XP or level change sends a captain-state request, so level and XP shown elsewhere
        // can be refreshed.
        if (a.levelUp > 0 || a.xp > 0) Send(new byte[] { C2S_Captain }, "состояние капитана");
    }

    void ReadOverview(byte[] d, ref int p)
    {
        string json = Str16(d, ref p);
        // The payload is a bare JSON array, which JsonUtility cannot parse at top level, so it is
        // wrapped as the items field of OverviewWrap.
        OverviewWrap w = JsonUtility.FromJson<OverviewWrap>("{\"items\":" + json + "}");
        if (w == null || w.items == null) return;
        // Cleared only after a successful parse, so a bad packet keeps the old overview; duplicate
        // ids keep the last row.
        overview.Clear();
        foreach (PortOverview x in w.items) overview[x.id] = x;
    }

    void ReadWorldMap(byte[] d, ref int p)
    {
        MapMsg m = JsonUtility.FromJson<MapMsg>(Str16(d, ref p));
        if (m == null || m.ports == null) return;
        // As with the overview, the old map survives a failed parse; this message is an object
        // with a ports field, so it needs no wrapping.
        mapPorts.Clear();
        foreach (MapPort x in m.ports) mapPorts[x.id] = x;
    }

    void ReadForts(byte[] d, ref int p)
    {
        string json = Str16(d, ref p);
        // Same array-wrapping as ReadOverview.
        FortsWrap w = JsonUtility.FromJson<FortsWrap>("{\"items\":" + json + "}");
        if (w == null || w.items == null) return;
        forts.Clear();
        foreach (FortInfo f in w.items)
        {
            forts[f.id] = f;
            // Each fort also pushes its level into WorldBuilder before the flags are repainted.
            WorldBuilder.SetFort(f.id, f.level);
        }
        // Runs after the whole list is stored, so every flag sees its fort's current owner.
        RaiseFlags();
    }

    // Wear the whole flag set in the owner's colours.
    void RaiseFlags()
    {
        // Every flag transform WorldBuilder knows is repainted. The nation comes from FlagNation,
        // or 0 if it has no entry, and a known fort with the same id overrides it.
        foreach (KeyValuePair<int, Transform> g in WorldBuilder.Flags)
        {
            // Flags whose objects have been destroyed are skipped.
            if (g.Value == null) continue;
            int nation;
            if (!WorldBuilder.FlagNation.TryGetValue(g.Key, out nation)) nation = 0;
            FortInfo f;
            if (forts.TryGetValue(g.Key, out f))
            {
                // Battle Brothers before nations: a club's holding shows the club colours.
                nation = f.ownerBh != 0 ? Flags.Pirates : f.nation;
            }
            Dress(g.Value, nation);
        }
    }

    /// <summary>
    /// Retextures, under root, each material whose name starts with Flag to the given nation's
    /// flag, and does nothing if FlagOf returns null. It works on sharedMaterials and writes the
    /// array back only when a slot changed.
    /// </summary>
    void Dress(Transform root, int nation)
    {
        Texture tex = FlagOf(nation);
        if (tex == null) return;
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
        {
            Material[] mats = r.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
            {
                // Only the flag materials; everything else keeps its look.
                if (mats[i] == null || mats[i].name.StartsWith("Flag") == false) continue;
                // A material already showing this texture is left alone, so Dressed is not called
                // again for it.
                if (mats[i].mainTexture == tex) continue;
                mats[i] = Dressed(tex, mats[i]);
                changed = true;
            }
            if (changed) r.sharedMaterials = mats;
        }
    }

    /// <summary>
    /// Returns hp over maxHp clamped to 0..1. It returns -1 when the port has no fort entry or
    /// maxHp is not positive, so callers can tell "no fort" from an empty bar.
    /// </summary>
    float FortShare(int portId)
    {
        FortInfo f;
        if (!forts.TryGetValue(portId, out f) || f.maxHp <= 0) return -1f;
        return Mathf.Clamp01(f.hp / f.maxHp);
    }

    /// <summary>
    /// Goods whose names have not arrived through ReadPortState get a numbered label instead.
    /// </summary>
    string GoodName(int id)
    {
        string n;
        if (goodNames.TryGetValue(id, out n)) return n;
        return "№" + id;
    }

    void ReadWrecks(byte[] d, ref int p)
    {
        // The count is one byte, so at most 255 wrecks per packet; each entry is a 4-byte id
        // followed by two 4-byte floats.
        int n = d[p++];
        // The packet is a full snapshot: ids collected in alive decide which views survive
        // afterwards.
        HashSet<uint> alive = new HashSet<uint>();
        for (int i = 0; i < n; i++)
        {
            uint id = U32(d, ref p);
            float x = F32(d, ref p), y = F32(d, ref p);
            wrecks[id] = new Vector2(x, y);
            alive.Add(id);
            Transform t;
            if (!wreckViews.TryGetValue(id, out t))
            {
                // Each wreck can wash up differently.
                GameObject prefab = Resources.Load<GameObject>("Port/Wreck" + ((int)(id % 3) + 1));
                GameObject w = prefab != null ? Instantiate(prefab)
                    : GameObject.CreatePrimitive(PrimitiveType.Cube);
                w.name = "Обломки " + id;
                w.transform.rotation = Quaternion.Euler(0, (id * 47) % 360, 0);
                // Without a prefab, the cube's scale is set again on the next line to a flat 3 by
                // 1 by 6 slab.
                w.transform.localScale = Vector3.one * (prefab != null ? 2.6f : 1f);
                if (prefab == null) w.transform.localScale = new Vector3(3f, 1f, 6f);
                // Colliders are switched off so wreck visuals take no part in physics.
                foreach (Collider c in w.GetComponentsInChildren<Collider>()) c.enabled = false;
                w.transform.position = GameSpace.Point(x, y, 0.3f);
                w.AddComponent<Bobber>().tilt = 0.8f;
                wreckViews[id] = t = w.transform;
            }
            // Existing views only move horizontally each packet.
            Vector3 at = GameSpace.Point(x, y, 0f);
            t.position = new Vector3(at.x, t.position.y, at.z);   // keep the height the bobber gives it
        }
        // No longer listed: it has gone.
        List<uint> stale = new List<uint>();
        // Stale ids are collected first because a Dictionary cannot be changed while it is being
        // enumerated.
        foreach (KeyValuePair<uint, Transform> w in wreckViews) if (!alive.Contains(w.Key)) stale.Add(w.Key);
        foreach (uint id in stale)
        {
            // The view may already be destroyed; the dictionary entries are removed either way.
            if (wreckViews[id] != null) Destroy(wreckViews[id].gameObject);
            wreckViews.Remove(id);
            wrecks.Remove(id);
        }
    }

    void ReadDaily(byte[] d, ref int p)
    {
        dailyState = JsonUtility.FromJson<DailyMsg>(Str16(d, ref p));
        // dailySaid is set here and never cleared in this file, so the hint appears at most once
        // even if later packets still report can.
        if (dailyState != null && dailyState.can && !dailySaid)
        {
            dailySaid = true;
            Say("Награда за вход ждёт — клавиша N");
        }
    }

    void Daily(int op)
    {
        byte[] b = new byte[2];
        b[0] = C2S_Daily; b[1] = (byte)op;
        Send(b, "награда за вход");
    }

    void ReadProduction(byte[] d, ref int p)
    {
        prodState = JsonUtility.FromJson<ProductionMsg>(Str16(d, ref p));
    }

    void Production(int op, int arg)
    {
        byte[] b = new byte[4];
        b[0] = C2S_Production; b[1] = (byte)op; b[2] = (byte)(arg & 0xFF); b[3] = (byte)(arg >> 8);
        Send(b, "производство");
    }

    void ReadDiplomacy(byte[] d, ref int p)
    {
        diploState = JsonUtility.FromJson<DiplomacyMsg>(Str16(d, ref p));
    }

    void Diplomacy(int op, int targetId)
    {
        byte[] b = new byte[4];
        // targetId goes as 16 bits with the low byte first.
        b[0] = C2S_Diplomacy; b[1] = (byte)op; b[2] = (byte)(targetId & 0xFF); b[3] = (byte)(targetId >> 8);
        Send(b, "дипломатия");
    }

    void ReadGovernor(byte[] d, ref int p)
    {
        govState = JsonUtility.FromJson<GovernorMsg>(Str16(d, ref p));
    }

    void Governor(int op)
    {
        byte[] b = new byte[2];
        b[0] = C2S_Governor; b[1] = (byte)op;
        Send(b, "губернатор");
    }

    void GovernorArg(int op, int arg)
    {
        byte[] b = new byte[3];
        // Same opcode as Governor with one extra argument byte, so arg is cut to 0..255.
        b[0] = C2S_Governor; b[1] = (byte)op; b[2] = (byte)arg;
        Send(b, "губернатор");
    }

    void ReadRating(byte[] d, ref int p)
    {
        ratingState = JsonUtility.FromJson<RatingMsg>(Str16(d, ref p));
    }

    void ReadSocial(byte[] d, ref int p)
    {
        socialState = JsonUtility.FromJson<SocialMsg>(Str16(d, ref p));
    }

    void Social(int op, int targetId, string text)
    {
        byte[] t = Encoding.UTF8.GetBytes(text ?? "");
        // The 200-byte cap keeps the length within the single length byte at offset 6; targetId
        // goes as 4 bytes at offset 2 and the text starts at offset 7.
        if (t.Length > 200) System.Array.Resize(ref t, 200);
        byte[] b = new byte[7 + t.Length];
        b[0] = C2S_Social; b[1] = (byte)op;
        BitConverter.GetBytes((uint)targetId).CopyTo(b, 2);
        b[6] = (byte)t.Length;
        t.CopyTo(b, 7);
        Send(b, "почта");
    }

    void ReadSiege(byte[] d, ref int p)
    {
        siegeState = JsonUtility.FromJson<SiegeMsg>(Str16(d, ref p));
    }

    void ReadSiegeEvent(byte[] d, ref int p)
    {
        SiegeEventMsg e = JsonUtility.FromJson<SiegeEventMsg>(Str16(d, ref p));
        if (e != null && e.result != null && !e.result.ok && !string.IsNullOrEmpty(e.result.error))
        {
            // Say this even if the war window is closed, otherwise you never learn why you lost.
            portError = e.result.error;
            portErrorAt = Time.time;
        }
    }

    void Siege(int sub, string json)
    {
        // A null json sends an empty object. The 16-bit length follows the opcode and sub with the
        // low byte first, so bodies over 65535 bytes lose the high bits of their length.
        byte[] body = Encoding.UTF8.GetBytes(json ?? "{}");
        byte[] b = new byte[4 + body.Length];
        b[0] = C2S_Siege; b[1] = (byte)sub;
        b[2] = (byte)(body.Length & 0xFF); b[3] = (byte)(body.Length >> 8);
        body.CopyTo(b, 4);
        Send(b, "осада");
    }

    void ReadAuction(byte[] d, ref int p)
    {
        auctionState = JsonUtility.FromJson<AuctionMsg>(Str16(d, ref p));
    }

    void Auction(int op, int a, int n, int price)
    {
        byte[] b = new byte[10];
        b[0] = C2S_Auction; b[1] = (byte)op;
        b[2] = (byte)(a & 0xFF); b[3] = (byte)(a >> 8);
        b[4] = (byte)(n & 0xFF); b[5] = (byte)(n >> 8);
        // A negative price is raised to 0 before going out as an unsigned 32-bit value.
        BitConverter.GetBytes((uint)Mathf.Max(0, price)).CopyTo(b, 6);
        Send(b, "аукцион");
    }

    void ReadTavern(byte[] d, ref int p)
    {
        tavernState = JsonUtility.FromJson<TavernMsg>(Str16(d, ref p));
    }

    void Tavern(int op, int arg)
    {
        byte[] b = new byte[4];
        b[0] = C2S_Tavern; b[1] = (byte)op; b[2] = (byte)(arg & 0xFF); b[3] = (byte)(arg >> 8);
        Send(b, "таверна");
    }

    void ReadWind(byte[] d, ref int p)
    {
        // windDir is nullable and holds a value in radians from here on; SeaMesh gets the negated
        // angle.
        windDir = Angle(d, ref p);
        SeaMesh.WindAngle = -windDir.Value;
    }

    void ReadPurse(byte[] d, ref int p)
    {
        // Gold arrives as unsigned 32 bits cast to int. ReadPortState and ReadCaptain also write
        // myGold, so whichever message arrives last wins.
        myGold = (int)U32(d, ref p);
        myTokens = U16(d, ref p);
    }

    void ReadCaptain(byte[] d, ref int p)
    {
        CaptainMsg c = JsonUtility.FromJson<CaptainMsg>(Str16(d, ref p));
        if (c == null) return;
        // Sections omitted this time keep whatever arrived before rather than blanking.
        if (captain != null)
        {
            if (c.crew == null) c.crew = captain.crew;
            if (c.guns == null) c.guns = captain.guns;
            if (c.reputation == null || c.reputation.Length == 0) c.reputation = captain.reputation;
            // Zero counts as absent for renameCost and bhId, so a zero sent by the server cannot
            // replace an earlier non-zero value.
            if (c.renameCost == 0) c.renameCost = captain.renameCost;
            if (c.bhId == 0) c.bhId = captain.bhId;
            if (string.IsNullOrEmpty(c.paint)) c.paint = captain.paint;
        }
        captain = c;
        // Mirrored to the fields the rest of the game already reads.
        if (!string.IsNullOrEmpty(c.nick)) myNick = c.nick;
        myLevel = c.level;
        myXpCur = c.xpCur;
        myXpNeed = c.xpNeed;
        myXpRatio = c.xpRatio;
        myGold = c.gold;
        myTokens = c.tokens;
        if (c.crew != null) { myCrew = c.crew.now; myCrewMax = c.crew.max; }
        if (c.guns != null) { myGuns = c.guns.now; myGunSlots = c.guns.max; }
        myPaint = Paint.Clean(c.paint);
        // The paint draft follows the server only while the paint tab is not open, so an edit in
        // progress is not overwritten.
        if (portTab != TabPaint) paintDraft = myPaint;
        DressMyShip();
    }

    void ReadBhState(byte[] d, ref int p)
    {
        bhState = JsonUtility.FromJson<BhStateMsg>(Str16(d, ref p));
        // The invite is announced every time a state message carries one with a name.
        if (bhState != null && bhState.invite != null && !string.IsNullOrEmpty(bhState.invite.name))
            Say("Приглашение в «" + bhState.invite.name + "» от " + bhState.invite.from);
    }

    void ReadBhResult(byte[] d, ref int p)
    {
        PortResultMsg r = JsonUtility.FromJson<PortResultMsg>(Str16(d, ref p));
        if (r == null) return;
        // Same handling as a refused port result, but with no tutorial or trade bookkeeping.
        if (!r.ok && !string.IsNullOrEmpty(r.error)) { portError = r.error; portErrorAt = Time.time; }
    }

    void Bh(int sub, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json ?? "{}");
        byte[] b = new byte[4 + body.Length];
        b[0] = C2S_Brotherhood; b[1] = (byte)sub;
        b[2] = (byte)(body.Length & 0xFF); b[3] = (byte)(body.Length >> 8);
        body.CopyTo(b, 4);
        Send(b, "братство");
    }

    // Strings are sent by hand, so quote and backslash need escaping by hand as well.
    static string Esc(string s)
    {
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again. For example, a\b becomes a\\b and a"b becomes a\"b.
        return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    void MaybePing(bool now = false)
    {
        // At most one ping every 2 seconds of unscaled time, unless now is true.
        if (!now && Time.unscaledTime - pingSentAt < 2f) return;
        pingSentAt = Time.unscaledTime;
        // The stamp is unscaled milliseconds since startup, kept so ReadPong can match its echo.
        pingStamp = (uint)(Time.unscaledTime * 1000);
        byte[] b = new byte[5];
        b[0] = C2S_Ping;
        BitConverter.GetBytes(pingStamp).CopyTo(b, 1);
        Send(b, "отклик");
    }

    void ReadPong(byte[] d, ref int p)
    {
        // Measured in the same local clock, so a stale answer from before is simply ignored.
        uint echo = U32(d, ref p);
        if (echo == pingStamp)
        {
            // The round trip is the current time in milliseconds minus the echoed stamp: sent at
            // 12000 and answered at 12085 gives 85.
            pingMs = Mathf.RoundToInt(Time.unscaledTime * 1000f - echo);
        }
    }

    void ReadReload(byte[] d, ref int p)
    {
        reloadPort = U16(d, ref p);
        reloadStarboard = U16(d, ref p);
    }

    void ReadSink(byte[] d, ref int p)
    {
        // Layout: a 4-byte victim id, 4-byte killer id, 4-byte prize and 2-byte cargo.
        uint victim = U32(d, ref p), killer = U32(d, ref p);
        int prize = (int)U32(d, ref p);
        int cargo = U16(d, ref p);
        string name = NickOf(victim);
        // For other ships the splash plays at their view's position, and only if a view exists.
        if (victim == myId) PlayAt(SeaSound.Splash, myX, myY, 1f);
        else
        {
            ShipView v;
            if (ships.TryGetValue(victim, out v) && v.tr != null)
            {
                Vector2 at = GameSpace.ToGame(v.tr.position);
                PlayAt(SeaSound.Splash, at.x, at.y, 1f);
            }
        }
        if (killer == myId)
        {
            Say(string.Format("Потопили {0}: приз {1} золота, груза {2}", name, prize, cargo));
            tutorial.ctx.sank = true;
        }
        else if (victim == myId)
        {
            amSunk = true;
            Say("Наш корабль потоплен");
        }
        else Say(name + " идёт ко дну");
    }

    void ReadChat(byte[] d, ref int p)
    {
        // Two strings, each with a one-byte length, so each is at most 255 bytes.
        string who = Str(d, ref p), text = Str(d, ref p);
        Say(who + ": " + text);
    }

    void CloseChat()
    {
        chatOpen = false;
        GUIUtility.keyboardControl = 0;   // free the field; otherwise it eats movement keys
    }

    void SendChat(string text)
    {
        // Whitespace-only text is not sent; SendText trims again before encoding.
        if ((text ?? "").Trim().Length == 0) return;
        SendText(C2S_Chat, text, 200, "сообщение в чат");
    }

    // UTF-8, cut on a character boundary.
    void SendText(byte op, string text, int limit, string what)
    {
        byte[] body = Encoding.UTF8.GetBytes((text ?? "").Trim());
        if (body.Length > limit)
        {
            // Backs up over UTF-8 continuation bytes (10xxxxxx) so the cut lands before a
            // character's first byte. With limit 200 and a two-byte letter at bytes 199–200, n
            // moves from 200 to 199 and the whole letter is dropped.
            int n = limit;
            while (n > 0 && (body[n] & 0xC0) == 0x80) n--;
            Array.Resize(ref body, n);
        }
        byte[] b = new byte[2 + body.Length];
        // The length is a single byte, so the limit must not exceed 255; SendChat passes 200.
        b[0] = op; b[1] = (byte)body.Length;
        body.CopyTo(b, 2);
        Send(b, what);
    }

    void Respawn()
    {
        Send(new byte[] { C2S_Respawn }, "возрождение");
    }

    void ReadServerError(byte[] d, ref int p)
    {
        // The server refused one of our commands outright: show it, because otherwise the only
        // sign would be that the thing we did simply never happened.
        portError = Str(d, ref p);
        portErrorAt = Time.time;
        Debug.LogWarning("Сервер: " + portError);
    }

    void ReadOnline(byte[] d, ref int p)
    {
        onlinePlayers = U16(d, ref p);
        onlineBots = U16(d, ref p);
    }

    void ReadAllies(byte[] d, ref int p)
    {
        // The list is rebuilt from scratch on each packet, up to 255 entries.
        int n = d[p++];
        allies.Clear();
        for (int i = 0; i < n; i++)
        {
            // Coordinates come as 16-bit values in steps of 4, so 0..65535 maps to 0..262140.
            float x = U16(d, ref p) * 4f, y = U16(d, ref p) * 4f;
            allies.Add(new Vector2(x, y));
        }
    }

    void Say(string line)
    {
        Debug.Log(line);
        // The same message can arrive many times over; say it once and count it.
        if (log.Count > 0 && StripCount(log[log.Count - 1]) == line)
        {
            sameCount++;
            // sameCount counts repeats after the first, so the third identical line shows as "line
            // ×3".
            log[log.Count - 1] = line + "  ×" + (sameCount + 1);
            return;
        }
        sameCount = 0;
        log.Add(line);
        // Only the six newest lines are kept.
        if (log.Count > 6) log.RemoveAt(0);
    }

    static string StripCount(string s)
    {
        // k > 0 rather than k >= 0, so a line that starts with the marker is not emptied.
        int k = s.LastIndexOf("  ×", StringComparison.Ordinal);
        return k > 0 ? s.Substring(0, k) : s;
    }

    string NickOf(uint id)
    {
        if (id == myId) return myNick;
        NameInfo n;
        return shipNames.TryGetValue(id, out n) && !string.IsNullOrEmpty(n.nick) ? n.nick : ("судно №" + id);
    }

    // Port names come from the world the client was built with, so no round trip is needed.
    static string PortName(int id)
    {
        foreach (var p in WorldBuilder.Ports) if (p.id == id) return p.name;
        return "порт №" + id;
    }

    /// <summary>
    /// Counts every packet per opcode but logs at most once every 5 seconds per opcode. The log
    /// shows text found by FindText, or failing that the first 48 bytes in hex.
    /// </summary>
    void Probe(byte op, byte[] d)
    {
        ProbeInfo pi;
        if (!probes.TryGetValue(op, out pi)) probes[op] = pi = new ProbeInfo();
        pi.seen++;
        float now = Time.unscaledTime;
        if (now - pi.lastLog < 5f) return;   // one line every few seconds, not one per packet
        pi.lastLog = now;
        string head = string.Format("Опкод {0}: пакетов {1}, длина {2}.", op, pi.seen, d.Length);
        int at; string text;
        if (FindText(d, out at, out text))
        {
            // Only 300 characters go to the console; DumpText saves the whole string.
            string shown = text.Length > 300 ? text.Substring(0, 300) + "…" : text;
            string file = DumpText(op, text, pi);
            Debug.Log(head + " Строка со смещения " + at + ", знаков " + text.Length + ".\n" + shown
                + (file == null ? "" : "\nЦеликом: " + file));
        }
        else Debug.Log(head + " Строки не нашёл. " + Hex(d, 48));
    }

    // Write the whole reply to disk so its shape can be read in full rather than from a
    // 300-character cut. Capped at three samples per opcode.
    string DumpText(byte op, string text, ProbeInfo pi)
    {
        // pi.dumped rises only on a successful write, so a failed write does not use up one of the
        // three.
        if (pi.dumped >= 3) return null;
        try
        {
            // The Protocol folder is created in the parent of Application.dataPath.
            string dir = System.IO.Path.Combine(
                System.IO.Directory.GetParent(Application.dataPath).FullName, "Protocol");
            System.IO.Directory.CreateDirectory(dir);
            string name = "op" + op + "-" + DateTime.Now.ToString("HH-mm-ss") + ".json";
            string path = System.IO.Path.Combine(dir, name);
            // Written as UTF-8 without a byte-order mark.
            System.IO.File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
            pi.dumped++;
            return path;
        }
        catch (Exception x) { Debug.LogWarning("Не записал пакет в файл: " + x.Message); return null; }
    }

    // A message with no length of its own is built by reading to the end, so its text is the tail
    // of the packet rather than the whole of it - it usually starts with the familiar '{'. Look for
    // a balanced bracket pair first, and only fall back to a length prefix if nothing like JSON is
    // there at all.
    public static bool FindText(byte[] d, out int at, out string text)
    {
        // Objects are tried first, then arrays, and only then a length-prefixed string.
        if (FindJson(d, (byte)'{', (byte)'}', out at, out text)) return true;
        if (FindJson(d, (byte)'[', (byte)']', out at, out text)) return true;
        if (FindStr16(d, out at, out text)) return true;
        at = -1; text = null; return false;
    }

    // The widest span, so `{"a":{"b":1}}` keeps its outer braces and what sits after them
    // (often `]}`) is not mistaken for a second, smaller document.
    static bool FindJson(byte[] d, byte open, byte close, out int at, out string text)
    {
        // The scan starts at index 1, so byte 0 is never taken as an opener.
        for (int i = 1; i < d.Length; i++)
        {
            if (d[i] != open)
            {
                continue;
            }
            // depth counts only the bracket kind being searched; quotes switch string mode so
            // brackets inside strings are ignored, and a backslash skips the next byte.
            int depth = 0; bool str = false; bool esc = false; int j = i;
            for (; j < d.Length; j++)
            {
                byte c = d[j];
                if (esc) { esc = false; continue; }
                if (str)
                {
                    if (c == (byte)'\\') esc = true; else if (c == (byte)'"') str = false;
                    continue;
                }
                if (c == (byte)'"') { str = true; continue; }
                if (c == open) depth++;
                else if (c == close)
                {
                    depth--;
                    if (depth == 0)
                    {
                        string s;
                        if (Decode(d, i, j - i + 1, out s) && LooksLikeJson(s))
                        {
                            at = i; text = s;
                            return true;
                        }
                        break;   // balanced but junk (e.g. `[]{x:1}` or binary): look at later openers
                    }
                }
            }
        }
        at = -1; text = null; return false;
    }

    // Rejects a bracket pair over binary that merely happens to balance.
    static bool LooksLikeJson(string s)
    {
        // Needs at least 8 characters and a quote, and rejects any control character other than
        // newline, carriage return and tab.
        if (s.Length < 8 || s.IndexOf('"') < 0) return false;
        foreach (char c in s) if (c < 32 && c != '\n' && c != '\r' && c != '\t') return false;
        return true;
    }

    static bool FindStr16(byte[] d, out int at, out string text)
    {
        // Every offset is tried as a 16-bit length with the low byte first. In a 20-byte packet,
        // len 10 at i=8 fits because 8+2+10 equals 20.
        for (int i = 1; i + 2 <= d.Length; i++)
        {
            int len = d[i] | (d[i + 1] << 8);
            if (len < 2 || i + 2 + len != d.Length) continue;   // must end the packet exactly
            byte c = d[i + 2];
            if (c < 32 || c > 126) continue;                     // text body, not binary from there on
            string s;
            if (Decode(d, i + 2, len, out s) && Printable(s)) { at = i; text = s; return true; }
        }
        at = -1; text = null; return false;
    }

    static bool Printable(string s)
    {
        int odd = 0;
        foreach (char c in s) if (c < 32 && c != '\n' && c != '\r' && c != '\t') odd++;
        // For example, 100 characters with 5 control characters pass, but 6 fail.
        return odd * 20 <= s.Length;   // under 5% control characters
    }

    static bool Decode(byte[] d, int at, int len, out string text)
    {
        // The strict decoder throws on invalid UTF-8, and its DecoderFallbackException derives
        // from ArgumentException, so bad bytes return false.
        try { text = new UTF8Encoding(false, true).GetString(d, at, len); return true; }
        catch (ArgumentException) { text = null; return false; }
    }

    static string Hex(byte[] d, int max)
    {
        StringBuilder sb = new StringBuilder();
        int n = Mathf.Min(d.Length, max);
        for (int i = 0; i < n; i++) sb.Append(d[i].ToString("X2")).Append(' ');
        // A trailing ellipsis marks a packet longer than max.
        if (n < d.Length) sb.Append('…');
        return sb.ToString();
    }

    static uint U32(byte[] d, ref int p)
    {
        // BitConverter reads in the machine's byte order and throws if fewer than four bytes
        // remain.
        uint v = BitConverter.ToUInt32(d, p);
        p += 4;
        return v;
    }

    static int U16(byte[] d, ref int p)
    {
        // Returned as an int in 0..65535, so callers that need a signed value cast it, as
        // ReadDocked does.
        ushort v = BitConverter.ToUInt16(d, p);
        p += 2;
        return v;
    }

    static float F32(byte[] d, ref int p)
    {
        float v = BitConverter.ToSingle(d, p);
        p += 4;
        return v;
    }

    static float Angle(byte[] d, ref int p)
    {
        // 65535 = a full turn; 65536 would wrap past the end and read back as zero.
        ushort u = BitConverter.ToUInt16(d, p);
        p += 2;
        // 0..65535 maps onto 0..2π radians: 16384 gives about 1.5708, a quarter turn.
        return (u / 65535f) * Mathf.PI * 2f;
    }

    static string Str(byte[] d, ref int p)
    {
        // A one-byte length, so at most 255 bytes of UTF-8.
        int len = d[p++];
        string s = Encoding.UTF8.GetString(d, p, len);
        p += len;
        return s;
    }

    static string Str16(byte[] d, ref int p)
    {
        // A two-byte length in front of the UTF-8 body.
        int len = BitConverter.ToUInt16(d, p);
        p += 2;
        string s = Encoding.UTF8.GetString(d, p, len);
        p += len;
        return s;
    }

    void FitUi()
    {
        // The scale is worked out again only when the screen size changes; uiW and uiH hold the
        // last size seen.
        if (uiW == Screen.width && uiH == Screen.height) return;
        uiW = Screen.width;
        uiH = Screen.height;
        uiScale = ScreenFit.Scale(uiW, uiH, Screen.dpi, Touch);
    }

    /// <summary>
    /// True when the Input System reports a touchscreen device.
    /// </summary>
    static bool Touch => UnityEngine.InputSystem.Touchscreen.current != null;

    /// <summary>
    /// Copies the HudBox fields into a Rect for GUI calls.
    /// </summary>
    static Rect R(HudBox b)
    {
        return new Rect(b.x, b.y, b.w, b.h);
    }
}
