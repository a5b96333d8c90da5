// Part of the stand-in for the game's server: players, bots, the tick, the dispatch of client packets.
//
// The port tabs (PortTabs.cs) and the windows (Windows.cs) run under `lock (Gate)`
// (the dispatch already holds it). A captain is a Player: Gold, Tokens, Hold (good → qty), Ammo,
// AmmoType, Cannon, GunsPort/GunsStar, Crew/CrewMax, Hp/MaxHp, Cls, DockedAt (-1 at sea), Bank, Account
// (Login, Nick, TutorialDone). Answer with Send(p, new PacketWriter(op).Json(obj).Done()), or the
// helpers PortResult(p, ok, error), SendPortState(p), Purse(p), Error(p, text). Seeds: Goods, CannonT,
// AmmoT, ShipT, World.Ports, Stock[(port, good)].
using System.Diagnostics;
using UnityEngine;

namespace SeaServer;

public class Account
{
    public string Login, Password, Nick, Email;
    public bool TutorialDone;
    public Player Player;
}

/// <summary>Судно в море: игрок или бот.</summary>
public class Ship
{
    public uint Id;
    public string Nick = "", Tag = "", Paint = "0000000";
    public int Nation, Role = 4, Cls, Cannon, Hp, MaxHp;
    public float X, Y, Heading, Speed;
    public bool Sunk;
    public double FightUntil, SunkAt;
}

public class Bot : Ship
{
    public float HomeX, HomeY, Radius;   // Radius > 0 — ходит кругом около Home
    public double RespawnAt;
    public int StartHp;
}

public class Player : Ship
{
    public Account Account;
    public Conn Conn;
    public uint LastSeq;
    public int Gold = 1000, Tokens, Bank, DockedAt = -1;
    public int Crew = 20, CrewMax = 20, GunsPort = 4, GunsStar = 4, AmmoType;
    public Dictionary<int, int> Hold = new Dictionary<int, int>();
    public Dictionary<int, int> Ammo = new Dictionary<int, int> { [0] = 100 };
    public double ReadyPort, ReadyStar;
    public bool Online => Conn != null;
    public int CargoUsed => Hold.Values.Sum();
}

public partial class Game
{
    public readonly object Gate = new object();
    /// <summary>Версия протокола, которую сервер принимает (у игры ProtocolVersion = 1).</summary>
    public int Version = 1;
    public readonly World World;
    public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
    public readonly Dictionary<string, Account> Tokens = new Dictionary<string, Account>();
    /// <summary>Коды сброса пароля: код → логин (их же сервер пишет в консоль).</summary>
    public readonly Dictionary<string, string> ResetCodes = new Dictionary<string, string>();
    public readonly List<Bot> Bots = new List<Bot>();
    public readonly float StartX, StartY, StartHeading;
    /// <summary>Ближний к учебным водам порт: там стартуют и ждут суда флота.</summary>
    readonly Port home;
    public const float DockRadius = 520f, DockMaxSpeed = 14f;
    public const float WindDir = 0.9f, WindTail = 1.18f, WindHead = 0.58f, WindBeam = 1f;

    readonly Stopwatch clock = Stopwatch.StartNew();
    public double Now => clock.Elapsed.TotalSeconds;
    uint nextId = 1;
    uint snapSeq;
    CancellationTokenSource stop = new CancellationTokenSource();

    // ---- seeds --------------------------------------------------------------
    public record Good(int Id, string Name, int Price, string Kind);
    public static readonly Good[] Goods =
    {
        new Good(0, "Ром", 30, "Провизия"), new Good(1, "Сахар", 20, "Провизия"), new Good(2, "Табак", 35, "Колониальные"),
        new Good(3, "Пряности", 60, "Колониальные"), new Good(4, "Ткани", 45, "Мануфактура"), new Good(5, "Доски", 15, "Материалы"),
        new Good(6, "Железо", 25, "Материалы"), new Good(7, "Порох", 40, "Материалы"),
    };
    public record CannonType(string Name, int Price, int Damage, float Range, float BallSpeed, float Spread, float Span, float Reload);
    public static readonly CannonType[] CannonT =
    {
        new CannonType("6 ф", 200, 10, 330f, 440f, 0.045f, 12f, 4f), new CannonType("9 ф", 350, 12, 400f, 430f, 0.050f, 12f, 4.5f),
        new CannonType("12 ф", 500, 14, 470f, 420f, 0.055f, 12f, 5f), new CannonType("батарея", 900, 9, 880f, 470f, 0.020f, 14f, 6f),
        new CannonType("18 ф", 800, 18, 560f, 410f, 0.060f, 14f, 6f), new CannonType("24 ф", 1100, 22, 640f, 400f, 0.065f, 14f, 7f),
        new CannonType("32 ф", 1500, 28, 720f, 390f, 0.070f, 16f, 8f),
    };
    public record AmmoKind(string Name, int Price, string Note);
    public static readonly AmmoKind[] AmmoT =
    {
        new AmmoKind("Ядра", 1, "по корпусу"), new AmmoKind("Картечь", 2, "по команде"),
        new AmmoKind("Книппели", 2, "по парусам"), new AmmoKind("Калёные", 3, "поджигают"),
    };
    public record ShipClass(string Name, float MaxSpeed, float Accel, float Decel, float TurnRate, float Radius, int Guns, int Cargo,
        float Length, float Beam, int Masts, int Hp, int Crew, int Price);
    public static readonly ShipClass[] ShipT =
    {
        new ShipClass("Шлюп", 62f, 16f, 22f, 1.05f, 15f, 4, 40, 20f, 6f, 1, 100, 20, 0),
        new ShipClass("Бриг", 52f, 12f, 18f, 0.78f, 19f, 8, 95, 28f, 8f, 2, 160, 40, 3000),
        new ShipClass("Фрегат", 46f, 9f, 14f, 0.60f, 23f, 16, 150, 42f, 11f, 3, 260, 80, 9000),
        new ShipClass("Галеон", 37f, 6f, 10f, 0.42f, 29f, 20, 280, 50f, 13f, 3, 380, 120, 15000),
        new ShipClass("Флейт", 44f, 10f, 15f, 0.52f, 27f, 8, 420, 32f, 9f, 2, 220, 50, 7000),
        new ShipClass("Линейный корабль", 34f, 6f, 11f, 0.34f, 36f, 40, 200, 60f, 15f, 3, 600, 200, 30000),
    };
    /// <summary>Запас товара в порту: (порт, товар) → штук.</summary>
    public readonly Dictionary<(int, int), int> Stock = new Dictionary<(int, int), int>();
    public int Surplus(Port p) => Math.Abs(p.Id) % Goods.Length;
    public int Deficit(Port p) => (Math.Abs(p.Id) + 3) % Goods.Length;

    public Game(World world)
    {
        World = world;
        foreach (var p in world.Ports)
            foreach (var g in Goods)
                Stock[(p.Id, g.Id)] = g.Id == Surplus(p) ? 300 : g.Id == Deficit(p) ? 10 : 100;
        // Старт — в учебных водах как можно ближе к пристани ближнего порта, носом к ней.
        home = world.Ports.OrderBy(p => Dist(p.DockX, p.DockY, 6000f, 6000f)).FirstOrDefault();
        float sh = 0f, far = 0f;
        if (home != null)
        {
            sh = MathF.Atan2(home.DockY - 6000f, home.DockX - 6000f);
            far = MathF.Max(0f, MathF.Min(1880f, Dist(home.DockX, home.DockY, 6000f, 6000f) - 150f));
        }
        (StartX, StartY) = Water(6000f + MathF.Cos(sh) * far, 6000f + MathF.Sin(sh) * far, 40f);
        // Нос на 20° в сторону от пристани.
        sh += 0.35f;
        StartHeading = NormAngle(sh);
        // Мишень стоит по правому борту, второй бот ходит кругом за кормой.
        var (tx, ty) = Water(StartX + MathF.Cos(sh + MathF.PI / 2) * 200f, StartY + MathF.Sin(sh + MathF.PI / 2) * 200f, 40f);
        Bots.Add(new Bot { Id = 900, Nick = "Санта-Мария", Nation = 1, Role = 0, Cls = 1, Cannon = 0, Hp = 30, MaxHp = 160, StartHp = 30,
                           X = tx, Y = ty, HomeX = tx, HomeY = ty, Heading = StartHeading });
        var (cx, cy) = Water(StartX - MathF.Cos(sh) * 650f, StartY - MathF.Sin(sh) * 650f, 260f);
        Bots.Add(new Bot { Id = 901, Nick = "Чёрный Ворон", Nation = 5, Role = 3, Cls = 0, Hp = 100, MaxHp = 100, StartHp = 100,
                           X = cx + 220f, Y = cy, HomeX = cx, HomeY = cy, Radius = 220f, Heading = MathF.PI / 2, Speed = 30f });
    }

    static float Dist(float ax, float ay, float bx, float by) => MathF.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));

    /// <summary>Ближняя к точке вода с запасом pad.</summary>
    static (float, float) Water(float x, float y, float pad)
    {
        for (float r = 0; r < 3000f; r += 40f)
            for (int k = 0; k < 16; k++)
            {
                float a = k * MathF.PI / 8f, px = x + MathF.Cos(a) * r, py = y + MathF.Sin(a) * r;
                if (!Land.IsLand(px, py, pad)) return (px, py);
                if (r == 0) break;
            }
        return (x, y);
    }

    public void Start() => Task.Run(Loop);
    public void Stop() => stop.Cancel();

    async Task Loop()
    {
        var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
        int n = 0;
        try
        {
            while (await timer.WaitForNextTickAsync(stop.Token).ConfigureAwait(false))
            {
                try { lock (Gate) { Tick(0.05f); if (++n % 2 == 0) Snapshots(); } }
                catch (Exception e) { Console.WriteLine("Такт: " + e); }
            }
        }
        catch (OperationCanceledException) { }
    }

    // ---- вход в море ---------------------------------------------------------

    /// <summary>Токен принят — игрок в море со всеми стартовыми пакетами; null — токен не знаю.</summary>
    public Player Join(string token, Conn conn)
    {
        lock (Gate)
        {
            if (token == null || !Tokens.TryGetValue(token, out var acc)) return null;
            var p = acc.Player;
            if (p == null)
            {
                acc.Player = p = new Player { Id = nextId++, Account = acc, Nick = acc.Nick };
                Afloat(p);
            }
            // Та же игра с тем же пропуском — просто новая связь; вход с другим пропуском закрывает старую кодом 4001
            // и гасит её пропуск, чтобы старая игра не входила снова.
            bool elsewhere = p.Conn != null && p.Conn.Token != token;
            if (elsewhere) Tokens.Remove(p.Conn.Token);
            p.Conn?.Close(elsewhere ? 4001 : 1000, "Вход с другого места");
            p.Conn = conn;
            conn.Token = token;
            p.LastSeq = 0;
            Send(p, new PacketWriter(1).U32(p.Id).F32(p.X).F32(p.Y).Angle(p.Heading).U8(0).F32(World.Size)
                .U8(p.Cls).U8(p.Cannon).U16(p.MaxHp).U32((uint)p.Gold).Str8(p.Nick).Done());
            Send(p, Tables());
            SendAll(Names(AllShips()));
            Send(p, new PacketWriter(19).Angle(WindDir).Done());
            OnlineChanged();
            Send(p, new PacketWriter(18).Str16(PacketWriter.ToJson(World.Ports.Select(x => new
            {
                id = x.Id, nation = x.Nation, x = x.FortX, y = x.FortY, hp = 1000f, maxHp = 1000f, siege = false,
                level = 1, guns = 6, ownerBh = 0, ownerTag = "", ownerName = "", crew = 40,
            }))).Done());
            Send(p, new PacketWriter(22).Str16(PacketWriter.ToJson(World.Ports.Select(x => new
            {
                id = x.Id, deficit = new[] { Deficit(x) }, surplus = new[] { Surplus(x) }, owner = "",
            }))).Done());
            Send(p, new PacketWriter(28).U8(0).Done());
            Purse(p);
            Send(p, Wrecks());
            if (!acc.TutorialDone) Send(p, new PacketWriter(12).Json(new { ok = true, tutorial = true }).Done());
            if (p.DockedAt >= 0) { Send(p, new PacketWriter(13).U16(p.DockedAt).Done()); SendPortState(p); }
            return p;
        }
    }

    public void Leave(Player p, Conn conn)
    {
        lock (Gate)
        {
            if (p.Conn != conn) return;
            p.Conn = null;
            OnlineChanged();
        }
    }

    void Afloat(Player p)
    {
        var c = ShipT[p.Cls];
        p.X = StartX; p.Y = StartY; p.Heading = StartHeading; p.Speed = 0;
        p.MaxHp = c.Hp; p.Hp = c.Hp; p.Sunk = false; p.DockedAt = -1;
    }

    public IEnumerable<Ship> AllShips() => Online.Cast<Ship>().Concat(Bots);
    IEnumerable<Player> Online => Accounts.Values.Select(a => a.Player).Where(p => p != null && p.Online);

    public Player PlayerOf(string login) => Accounts.TryGetValue(login, out var a) ? a.Player : null;

    // ---- отправка ------------------------------------------------------------

    public void Send(Player p, byte[] packet) => p?.Conn?.Send(packet);
    public void SendAll(byte[] packet) { lock (Gate) foreach (var p in Online) Send(p, packet); }
    public void Error(Player p, string text) => Send(p, new PacketWriter(9).Str8(text).Done());
    public void Purse(Player p) => Send(p, new PacketWriter(37).U32((uint)p.Gold).U16(p.Tokens).Done());
    public void PortResult(Player p, bool ok, string error = null) =>
        Send(p, new PacketWriter(12).Json(new { ok, error = error ?? "" }).Done());

    void OnlineChanged() => SendAll(new PacketWriter(24).U16(Online.Count()).U16(Bots.Count).Done());

    byte[] Names(IEnumerable<Ship> ships)
    {
        var list = ships.ToList();
        var w = new PacketWriter(10).U8(list.Count);
        foreach (var s in list) w.U32(s.Id).Str8(string.Join("\u0001", s.Tag, s.Nation, s.Role, s.Paint, s.Nick));
        return w.Done();
    }

    byte[] Tables() => new PacketWriter(39).Json(new
    {
        v = 2,
        ships = ShipT.Select(c => new
        {
            name = c.Name, maxSpeed = c.MaxSpeed, accel = c.Accel, decel = c.Decel, maxTurnRate = c.TurnRate, radius = c.Radius,
            gunsPerSide = c.Guns, cargoCap = c.Cargo, length = c.Length, beam = c.Beam, masts = c.Masts,
        }),
        cannons = CannonT.Select(c => new { range = c.Range, ballSpeed = c.BallSpeed, spread = c.Spread, span = c.Span }),
        windTail = WindTail, windHead = WindHead, windBeam = WindBeam, broadsideArc = (float)Math.PI / 4.5f, dockRadius = DockRadius,
    }).Done();

    // ---- разбор пакетов клиента ------------------------------------------------

    public void OnPacket(Player p, Conn conn, byte[] d)
    {
        if (d.Length == 0) return;
        lock (Gate)
        {
            if (p.Conn != conn) return;
            var r = new PacketReader(d);
            byte op = d[0];
            try
            {
                switch (op)
                {
                    case 1: Input(p, r); break;
                    case 2:
                        string text = r.Str8().Trim();
                        if (text.Length > 0) SendAll(new PacketWriter(6).Str8(p.Nick).Str8(text).Done());
                        break;
                    case 3: Send(p, new PacketWriter(7).U32(r.U32()).Done()); break;
                    case 4: Respawn(p); break;
                    case 5: Dock(p); break;
                    case 6:
                        if (p.DockedAt < 0) break;
                        p.DockedAt = -1; p.Speed = 0;
                        Send(p, new PacketWriter(13).U16(0xFFFF).Done());
                        break;
                    case 12: p.Account.TutorialDone = true; break;
                    case 36: WorldMap(p); break;
                    default:
                        if (!OnPortPacket(p, op, r) && !OnWindowPacket(p, op, r))
                            Console.WriteLine($"Пакет {op} от {p.Nick} ({d.Length} байт) не знаю");
                        break;
                }
            }
            catch (Exception e) { Console.WriteLine($"Пакет {op} от {p.Nick}: {e.Message}"); }
        }
    }

    private partial bool OnPortPacket(Player p, byte op, PacketReader r);
    private partial bool OnWindowPacket(Player p, byte op, PacketReader r);

    void Input(Player p, PacketReader r)
    {
        uint seq = r.U32();
        bool auto = r.U8() == 1;
        float dt = r.U8() * 4f / 1000f;
        float th, rd; bool fire; int side = 0;
        if (auto)
        {
            float wx = r.F32(), wy = r.F32();
            fire = r.U8() == 1;
            Autopilot(p.X, p.Y, p.Heading, p.Speed, wx, wy, out th, out rd);
        }
        else { th = r.S8() / 100f; rd = r.S8() / 100f; fire = r.U8() == 1; side = r.U8(); }
        p.LastSeq = seq;
        if (p.Sunk || p.DockedAt >= 0) return;
        StepShip(p, th, rd, dt);
        if (fire) Fire(p, side);
    }

    // ---- движение: тот же шаг, что предсказывает клиент (SeaClient.StepShip) ----

    public void StepShip(Ship sh, float throttle, float rudder, float dt)
    {
        var s = ShipT[sh.Cls];
        float speed = sh.Speed, heading = sh.Heading, x = sh.X, y = sh.Y;
        float t = Mathf.Clamp(throttle, -0.3f, 1f);
        float wind = t > 0f ? WindMult(heading, WindDir) : 1f;
        float target = s.MaxSpeed * t * wind;
        if (target > speed) speed = Mathf.Min(target, speed + s.Accel * dt);
        else
        {
            float step = target < 0 && speed > 0 ? s.Decel * 1.9f : s.Decel;
            speed = Mathf.Max(target, speed - step * dt);
        }
        float eff = Mathf.Min(1f, Mathf.Abs(speed) / s.MaxSpeed);
        float turn = s.TurnRate * Mathf.Clamp(rudder, -1f, 1f) * eff;
        heading = NormAngle(heading + turn * dt);
        float moveX = Mathf.Cos(heading) * speed * dt;
        float moveY = Mathf.Sin(heading) * speed * dt;
        var resolved = Land.MoveWithLand(x, y, moveX, moveY, s.Radius);   // суша останавливает, как у Land игры
        bool hitX = Mathf.Abs(moveX) > 1e-6f && resolved.x != x + moveX;
        bool hitY = Mathf.Abs(moveY) > 1e-6f && resolved.y != y + moveY;
        sh.X = Mathf.Clamp(resolved.x, 0f, World.Size);
        sh.Y = Mathf.Clamp(resolved.y, 0f, World.Size);
        if (hitX || hitY) speed *= 0.55f;
        sh.Speed = speed; sh.Heading = heading;
    }

    static float WindMult(float heading, float wind)
    {
        float rel = heading - wind;
        while (rel > Mathf.PI) rel -= 2f * Mathf.PI;
        while (rel < -Mathf.PI) rel += 2f * Mathf.PI;
        float c = Mathf.Cos(rel);
        return c >= 0f ? WindBeam + (WindTail - WindBeam) * c : WindBeam + (WindBeam - WindHead) * c;
    }

    static float NormAngle(float a)
    {
        a %= Mathf.PI * 2f;
        return a < 0f ? a + Mathf.PI * 2f : a;
    }

    static void Autopilot(float x, float y, float heading, float speed, float tx, float ty, out float throttle, out float rudder)
    {
        float dx = tx - x, dy = ty - y;
        float dist = Mathf.Sqrt(dx * dx + dy * dy);
        if (dist < 34f)
        {
            throttle = Mathf.Abs(speed) > 2.5f ? -0.3f : 0f;
            rudder = 0f;
            return;
        }
        float off = NormAngle(Mathf.Atan2(dy, dx) - heading);
        if (off > Mathf.PI) off -= Mathf.PI * 2f;   // цель слева — руль влево, а не круг через правый борт
        rudder = Mathf.Clamp(off * 2.2f, -1f, 1f);
        float turning = Mathf.Min(1f, Mathf.Abs(off) / 1.2f);
        throttle = Mathf.Clamp((1f - turning * 0.55f) * Mathf.Min(1f, dist / 160f), 0f, 1f);
    }

    // ---- такт: боты, попадания, перезарядка, слепки -----------------------------

    void Tick(float dt)
    {
        double now = Now;
        SiegeTick(now);
        foreach (var b in Bots)
        {
            if (b.Sunk)
            {
                if (now >= b.RespawnAt)
                {
                    b.Sunk = false; b.Hp = b.StartHp; b.X = b.Radius > 0 ? b.HomeX + b.Radius : b.HomeX; b.Y = b.HomeY;
                    b.Heading = b.Radius > 0 ? MathF.PI / 2 : b.Heading;
                }
                continue;
            }
            if (b.Radius <= 0) continue;
            // круг: угловая скорость = ход / радиус
            float a = MathF.Atan2(b.Y - b.HomeY, b.X - b.HomeX) + b.Speed / b.Radius * dt;
            b.X = b.HomeX + MathF.Cos(a) * b.Radius; b.Y = b.HomeY + MathF.Sin(a) * b.Radius;
            b.Heading = NormAngle(a + MathF.PI / 2);
        }
        CombatTick(now);
        foreach (var p in Online) Award(p, 0);   // достижение платит, как только достигнуто
    }

    void Snapshots()
    {
        snapSeq++;
        double now = Now;
        var ships = AllShips().Where(s => !(s is Bot b && b.Sunk && now - b.SunkAt > 3)).ToList();
        foreach (var p in Online)
        {
            var w = new PacketWriter(2).U32(snapSeq).U32(p.LastSeq).U16(ships.Count);
            foreach (var s in ships)
            {
                int flags = (now < s.FightUntil ? 1 : 0) | (s.Sunk ? 2 : 0) | (s == p ? 4 : 0);
                w.U32(s.Id).F32(s.X).F32(s.Y).Angle(s.Heading).U16((ushort)(short)MathF.Round(s.Speed))
                 .U16(Math.Max(0, s.Hp)).U16(s.MaxHp).U8(s.Cls).U8(flags);
            }
            Send(p, w.Done());
        }
    }

    // ---- причал и карта ---------------------------------------------------------

    void Dock(Player p)
    {
        if (p.DockedAt >= 0 || p.Sunk) return;
        var port = World.Ports.OrderBy(x => Dist(x.DockX, x.DockY, p.X, p.Y)).FirstOrDefault();
        if (port == null || Dist(port.DockX, port.DockY, p.X, p.Y) > DockRadius) { Error(p, "До причала далеко — подойдите ближе"); return; }
        if (MathF.Abs(p.Speed) > DockMaxSpeed) { Error(p, $"Сбросьте ход: {MathF.Abs(p.Speed):0} из {DockMaxSpeed:0}"); return; }
        p.DockedAt = port.Id; p.Speed = 0;
        Send(p, new PacketWriter(13).U16(port.Id).Done());
        SendPortState(p);
    }

    public void SendPortState(Player p)
    {
        var port = World.PortById(p.DockedAt);
        if (port != null) Send(p, new PacketWriter(11).Json(PortState(p, port, TabsOf(p))).Done());
    }

    public int BuyPrice(Port port, int good) => Goods[good].Price * (good == Surplus(port) ? 6 : good == Deficit(port) ? 15 : 10) / 10;
    public int SellPrice(Port port, int good) => BuyPrice(port, good) * 8 / 10;

    /// <summary>Состояние порта (PortStateMsg клиента) с тем, что ведут вкладки: склад, флот, заказы, передел.</summary>
    object PortState(Player p, Port port, Tabs t)
    {
        var cls = ShipT[p.Cls];
        var st = t.Stores.GetValueOrDefault(port.Id);
        int Have(int good) => st?.Goods.GetValueOrDefault(good) ?? 0;
        var lost = Lost(t, port.Id);
        var (mendGold, mendBoards) = lost == null ? (0, 0) : MendCost(lost.Cls);
        object Fleet(Spare s) => new
        {
            id = s.Id, cls = s.Cls, name = ShipT[s.Cls].Name, portName = World.PortById(s.Port)?.Name, here = s.Port == port.Id,
            wrecked = s.Wrecked, hp = s.Hp, maxHp = ShipT[s.Cls].Hp, guns = s.GunsPort + s.GunsStar, gunSlots = ShipT[s.Cls].Guns * 2,
            crew = s.Crew, crewMax = ShipT[s.Cls].Crew, cargo = 0, cargoCap = ShipT[s.Cls].Cargo, cannon = CannonT[s.Cannon].Name,
        };
        return new
        {
            port = new { id = port.Id, name = port.Name, nation = port.NationName, shipyard = port.Shipyard },
            goods = Goods.Select(g => new
            {
                id = g.Id, name = g.Name, buy = Sell(p, port, g.Id), sell = Buy(p, port, g.Id), stock = Stock[(port.Id, g.Id)],
                held = p.Hold.GetValueOrDefault(g.Id), kind = g.Kind,
                role = g.Id == Surplus(port) ? "производит" : g.Id == Deficit(port) ? "требует" : "",
            }),
            gold = p.Gold, cargoUsed = p.CargoUsed, cargoCap = cls.Cargo, owner = "",
            hp = p.Hp, maxHp = p.MaxHp, repair = new { hp = p.MaxHp - p.Hp, cost = RepairCost(p) }, wrecked = lost != null,
            capitalRepair = lost == null ? null : new
            {
                gold = mendGold, parts = new[] { new { name = "Доски", need = mendBoards, have = p.Hold.GetValueOrDefault(5) } },
            },
            crew = p.Crew, crewMax = p.CrewMax, ammoType = p.AmmoType, ammoTotal = p.Ammo.Values.Sum(), ammoCap = AmmoCap,
            ammo = AmmoT.Select((a, i) => new { type = i, name = a.Name, price = a.Price, held = p.Ammo.GetValueOrDefault(i), note = a.Note }),
            guns = p.GunsPort + p.GunsStar, gunSlots = cls.Guns * 2, gunsPort = p.GunsPort, gunsStarboard = p.GunsStar,
            cannons = CannonT.Select((c, i) => new
            {
                type = i, name = c.Name, price = c.Price, damage = c.Damage, range = (int)c.Range, reload = c.Reload,
                owned = i == p.Cannon, full = cls.Guns * 2, fits = cls.Guns * 2 - (p.GunsPort + p.GunsStar),
                allowed = true, rearm = (p.GunsPort + p.GunsStar) * c.Price / 2, inShop = true,
                canAdd = i == p.Cannon && p.GunsPort + p.GunsStar < cls.Guns * 2,
            }),
            hasStore = st != null, bank = p.Bank,
            build = !port.Shipyard ? new object[0] : ShipT.Select((c, i) => new
            {
                cls = i, gold = c.Price, minutes = BuildMinutes(i), name = c.Name,
                parts = new[] { new { name = "Доски", need = Boards(i), have = p.Hold.GetValueOrDefault(5) } },
            }).Skip(1).ToArray<object>(),
            orders = t.Orders.Select(x => new
            {
                id = x.Id, name = ShipT[x.Cls].Name, portName = World.PortById(x.Port)?.Name, here = x.Port == port.Id,
                leftMs = (int)Math.Max(0, (x.ReadyAt - Now) * 1000), ready = Now >= x.ReadyAt,
            }),
            fleet = t.Fleet.Where(s => s.Port == port.Id).Select(Fleet), fleetAll = t.Fleet.Select(Fleet),
            craft = Recipes.Select((c, i) => new
            {
                index = i, count = c.Count, gold = c.Gold, @out = Goods[c.Out].Name,
                can = c.From.Min(f => Have(f.Good) / f.Need),
                from = c.From.Select(f => new { name = Goods[f.Good].Name, need = f.Need, have = Have(f.Good) }),
            }),
            cast = new
            {
                iron = Have(6), boards = Have(5), powder = Have(7),
                guns = CannonT.Select((c, i) =>
                {
                    var k = CastCost(true, i);
                    return new { cannon = i, name = c.Name, iron = k.Iron, boards = k.Other, gold = k.Gold, buyPrice = c.Price,
                        can = Math.Min(Have(6) / k.Iron, Have(5) / k.Other) };
                }),
                ammo = AmmoT.Select((a, i) =>
                {
                    var k = CastCost(false, i);
                    return new { ammo = i, name = a.Name, batch = AmmoBatch, iron = k.Iron, powder = k.Other, gold = k.Gold, buyPrice = a.Price * AmmoBatch,
                        can = Math.Min(Have(6) / k.Iron, Have(7) / k.Other) };
                }),
            },
        };
    }

    void WorldMap(Player p) => Send(p, new PacketWriter(33).Json(new
    {
        ports = World.Ports.Select(x => new
        {
            id = x.Id, name = x.Name, x = x.X, y = x.Y, nation = x.Nation, owner = "", shipyard = x.Shipyard,
            surplus = new[] { Goods[Surplus(x)].Name }, deficit = new[] { Goods[Deficit(x)].Name },
            store = false, fleet = 0, windowOpen = false, windowInMs = 0f, level = 1, mine = false, taxPercent = 5f,
        }),
    }).Done());
}
