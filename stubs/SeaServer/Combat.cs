// Part of the stand-in for the game's server: volleys, hits, sinking, prizes, wrecks, respawn.
using UnityEngine;

namespace SeaServer;

public partial class Game
{
    class Hit { public double At; public uint Volley; public int Ball; public Ship Target; public Ship Shooter; public float X, Y; public int Dmg; }
    class Wreck { public uint Id; public float X, Y; public double Until; }

    readonly List<Hit> flying = new List<Hit>();
    readonly List<Wreck> wrecks = new List<Wreck>();
    uint nextVolley = 1, nextWreck = 1;
    readonly System.Random rng = new System.Random();
    const float FightSeconds = 15f;

    /// <summary>Залп готовым бортом: 1 — левый, 2 — правый, 0 — борт, что смотрит на ближнее судно.</summary>
    void Fire(Player p, int side)
    {
        double now = Now;
        if (side == 0)
        {
            var near = AllShips().Where(s => s != p && !s.Sunk).OrderBy(s => Dist(s.X, s.Y, p.X, p.Y)).FirstOrDefault();
            float rel = near == null ? 0f : NormAngle(MathF.Atan2(near.Y - p.Y, near.X - p.X) - p.Heading);
            side = rel < MathF.PI ? 2 : 1;
            if ((side == 2 ? p.ReadyStar : p.ReadyPort) > now) side = 3 - side;
        }
        bool star = side == 2;
        int guns = star ? p.GunsStar : p.GunsPort;
        if (guns <= 0 || (star ? p.ReadyStar : p.ReadyPort) > now) return;
        var gun = CannonT[Mathf.Clamp(p.Cannon, 0, CannonT.Length - 1)];
        if (star) p.ReadyStar = now + gun.Reload; else p.ReadyPort = now + gun.Reload;
        p.FightUntil = now + FightSeconds;
        uint salt = (uint)rng.Next(), id = nextVolley++;
        int sign = star ? 1 : -1;
        SendAll(new PacketWriter(3).U32(id).U32(p.Id).F32(p.X).F32(p.Y).Angle(p.Heading)
            .U8((byte)(sbyte)sign).U8(p.Cannon).U8(guns).U8(p.AmmoType).U32(salt).Done());
        Reload(p);
        // Ядра летят так же, как их рисует клиент: тот же посев, тот же разброс.
        var m = new Mulberry32(salt);
        float dir = p.Heading + sign * Mathf.PI / 2f, life = gun.Range / gun.BallSpeed;
        // в учебных водах игроков не топят (так пишет игра)
        var targets = AllShips().Where(s => s != p && !s.Sunk && !(s is Player && Dist(s.X, s.Y, 6000f, 6000f) <= 2000f)).ToList();
        for (int i = 0; i < guns; i++)
        {
            float ang = dir + (m.Next() * 2f - 1f) * gun.Spread;
            float along = (i / Mathf.Max(1f, guns - 1f) - 0.5f) * 2f;
            float x0 = p.X + Mathf.Cos(p.Heading) * along * gun.Span, y0 = p.Y + Mathf.Sin(p.Heading) * along * gun.Span;
            float vx = Mathf.Cos(ang) * gun.BallSpeed, vy = Mathf.Sin(ang) * gun.BallSpeed;
            Hit best = null;
            foreach (var s in targets)
            {
                // ближняя точка пути ядра к центру судна
                float t = Mathf.Clamp(((s.X - x0) * vx + (s.Y - y0) * vy) / (gun.BallSpeed * gun.BallSpeed), 0f, life);
                float hx = x0 + vx * t, hy = y0 + vy * t;
                if (Dist(hx, hy, s.X, s.Y) > ShipT[s.Cls].Radius) continue;
                if (best == null || now + t < best.At)
                    best = new Hit { At = now + t, Volley = id, Ball = i, Target = s, Shooter = p, X = hx, Y = hy, Dmg = gun.Damage };
            }
            if (best != null) flying.Add(best);
        }
    }

    void Reload(Player p)
    {
        double now = Now;
        int ms(double ready) => (int)Math.Clamp((ready - now) * 1000, 0, 65535);
        Send(p, new PacketWriter(8).U16(ms(p.ReadyPort)).U16(ms(p.ReadyStar)).Done());
    }

    void CombatTick(double now)
    {
        var due = flying.Where(h => h.At <= now).ToList();
        if (due.Count > 0)
        {
            flying.RemoveAll(h => h.At <= now);
            var live = due.Where(h => !h.Target.Sunk).ToList();
            var w = new PacketWriter(4).U8(live.Count);
            foreach (var h in live)
                w.U32(h.Volley).U8(h.Ball).U32(h.Target.Id).F32(h.X).F32(h.Y).U16(h.Dmg);
            if (live.Count > 0) SendAll(w.Done());
            foreach (var h in live)
            {
                if (h.Target.Sunk) continue;
                h.Target.Hp -= h.Dmg;
                h.Target.FightUntil = now + FightSeconds;
                if (h.Target.Hp <= 0) Sink(h.Target, h.Shooter);
            }
        }
        // перезарядка: раз в такт, пока борт не готов, и последний раз нулями
        foreach (var p in Online)
            if (p.ReadyPort > now - 0.06 || p.ReadyStar > now - 0.06) Reload(p);
        if (wrecks.RemoveAll(x => x.Until <= now) > 0) SendAll(Wrecks());
    }

    /// <summary>Судно идёт ко дну: приз и опыт потопившему, обломки на месте.</summary>
    public void Sink(Ship victim, Ship killer)
    {
        double now = Now;
        victim.Hp = 0; victim.Sunk = true; victim.SunkAt = now; victim.Speed = 0;
        int prize = 100 + victim.MaxHp / 2, cargo = victim is Player vp ? vp.CargoUsed : 20;
        SendAll(new PacketWriter(5).U32(victim.Id).U32(killer?.Id ?? 0).U32((uint)prize).U16(cargo).Done());
        wrecks.Add(new Wreck { Id = nextWreck++, X = victim.X, Y = victim.Y, Until = now + 120 });
        SendAll(Wrecks());
        if (victim is Bot b) b.RespawnAt = now + 20;
        if (victim is Player v) { v.Hold.Clear(); CapOf(v.Account).Deaths++; }
        if (killer is Player k)
        {
            CapOf(k.Account).Kills++;   // для книги капитана и рейтинга
            k.Gold += prize;
            Award(k, 50);
        }
    }

    void Respawn(Player p)
    {
        if (!p.Sunk) return;
        LoseShip(p);
        Afloat(p);
        p.ReadyPort = p.ReadyStar = 0;
    }

    byte[] Wrecks()
    {
        var w = new PacketWriter(29).U8(Math.Min(255, wrecks.Count));
        foreach (var x in wrecks.Take(255)) w.U32(x.Id).F32(x.X).F32(x.Y);
        return w.Done();
    }

    /// <summary>Тот же генератор разброса, что у клиента.</summary>
    class Mulberry32
    {
        uint a;
        public Mulberry32(uint seed) { a = seed; }
        public float Next()
        {
            a += 0x6D2B79F5u;
            uint t = a;
            t = (t ^ (t >> 15)) * (t | 1u);
            t = t + (t ^ (t >> 7)) * (t | 61u) ^ t;
            return (float)((t ^ (t >> 14)) / 4294967296.0);
        }
    }
}
