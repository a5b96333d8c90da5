// Part of the stand-in for the game's server: the port window's commands (market, magazine, armory, ship, store, shipyard, workshop, tavern, auction, residence, buildings, bank, dyeworks).

namespace SeaServer;

public partial class Game
{
    /// <summary>Судно флота, что стоит в порту; Lost — свой корабль, потопленный в море (ждёт капитального ремонта).</summary>
    class Spare { public int Id, Cls, Port, Hp, Crew, GunsPort, GunsStar, Cannon; public bool Wrecked, Lost; }
    class ShipOrder { public int Id, Cls, Port; public double ReadyAt; }
    class Stash { public int Level = 1; public Dictionary<int, int> Goods = new(), Guns = new(); }
    class Works { public int Id, Good, Port, Level = 1; }
    /// <summary>Лот: Kind 0 товар, 1 судно, 2 пушка; 3..5 — заказ того же (платят вперёд).</summary>
    class LotRec { public int Id, Kind, Port, Item, Qty, Price; public Player Owner; public string Nick; public Spare Ship; }
    /// <summary>Что у капитана есть по заведениям порта.</summary>
    class Tabs
    {
        public Dictionary<int, Stash> Stores = new();
        public List<Spare> Fleet = new();
        public List<ShipOrder> Orders = new();
        public List<Works> Works = new();
        public Dictionary<int, int> Rep = new();
        public int Licences, Flag, Serve = -1, CargoTo = -1;
        public bool Pirate, GovTask;
    }
    readonly Dictionary<Player, Tabs> tabs = new();
    List<LotRec> lots;
    int nextTabId = 1;
    const int StorePrice = 500, StoreMax = 3, HirePrice = 10, LicencePrice = 500, WorksPrice = 300, Fee = 5, AmmoCap = 200;
    /// <summary>Служба губернатору: скидка на покупку и надбавка к продаже, в процентах.</summary>
    const int ServeDiscount = 10, ServeBonus = 5;
    // Передел на складе: выход, его число, сырьё (товар, сколько), работа.
    static readonly (int Out, int Count, (int Good, int Need)[] From, int Gold)[] Recipes =
    {
        (0, 1, new[] { (1, 2) }, 3), (7, 1, new[] { (6, 1), (5, 1) }, 5),
    };
    static readonly byte[] PortOps = { 7, 8, 10, 18, 19, 20, 21, 24, 25, 26, 28, 29, 30, 31, 33, 34, 35, 38, 39, 40, 43 };

    Tabs TabsOf(Player p)
    {
        if (tabs.TryGetValue(p, out var t)) return t;
        // В родном порту ждут пустой бриг и разбитый шлюп — есть что водить и что разбирать.
        tabs[p] = t = new Tabs();
        t.Fleet.Add(new Spare { Id = nextTabId++, Cls = 1, Port = home.Id, Hp = ShipT[1].Hp });
        t.Fleet.Add(new Spare { Id = nextTabId++, Cls = 0, Port = home.Id, Wrecked = true });
        return t;
    }

    List<LotRec> Lots => lots ??= World.Ports.Select(x => new LotRec
        { Id = nextTabId++, Kind = 0, Port = x.Id, Item = 3, Qty = 20, Price = 600, Nick = "Чёрный Ворон" }).ToList();

    static void Add(Dictionary<int, int> d, int k, int n) { n += d.GetValueOrDefault(k); if (n == 0) d.Remove(k); else d[k] = n; }
    static string Short(int need, Player p) => p.Gold < need ? $"Не хватает золота: нужно {need}, есть {p.Gold}" : null;
    /// <summary>Плата золотом и досками из трюма (верфь, капитальный ремонт): отказ или null, когда уплачено.</summary>
    static string PayWithBoards(Player p, int gold, int boards)
    {
        if (p.Hold.GetValueOrDefault(5) < boards) return $"Нужно досок: {boards}";
        if (Short(gold, p) is string e) return e;
        p.Gold -= gold; Add(p.Hold, 5, -boards);
        return null;
    }
    static int RepairCost(Player p) => (p.MaxHp - p.Hp) * 2;
    static int Boards(int cls) => 20 * (cls + 1);
    static int BuildMinutes(int cls) => 10 + cls * 10;
    const int StoreLevels = 3;
    static int StoreCap(int level) => 200 * level;
    static int StoreUpgrade(int level) => 1000 * level;
    /// <summary>Литьё одной пушки (железо, доски, золото) или одной партии ядер (железо, порох, золото).</summary>
    static (int Iron, int Other, int Gold) CastCost(bool gun, int what) => gun ? (5 + 5 * what, 5, CannonT[what].Price / 4) : (5, 2, 10);
    const int AmmoBatch = 50;
    /// <summary>Судно флота у этого причала: целое или разбитое.</summary>
    static Spare Berthed(Tabs t, int port, int id, bool wrecked = false) => t.Fleet.FirstOrDefault(x => x.Id == id && x.Port == port && x.Wrecked == wrecked);
    /// <summary>Пушки встают по бортам поровну.</summary>
    static void Mount(Player p, int n) { for (int i = 0; i < n; i++) if (p.GunsPort <= p.GunsStar) p.GunsPort++; else p.GunsStar++; }
    int Rep(Tabs t, int nation) => t.Rep.GetValueOrDefault(nation, 20);
    /// <summary>Цены рынка для капитана: на службе у державы порта — со скидкой и надбавкой губернатора.</summary>
    int Buy(Player p, Port port, int good) => BuyPrice(port, good) * (100 - (TabsOf(p).Serve == port.Nation ? ServeDiscount : 0)) / 100;
    int Sell(Player p, Port port, int good) => SellPrice(port, good) * (100 + (TabsOf(p).Serve == port.Nation ? ServeBonus : 0)) / 100;
    /// <summary>Свой разбитый корабль у этого причала и его капитальный ремонт: золото и доски из трюма.</summary>
    static Spare Lost(Tabs t, int port) => t.Fleet.LastOrDefault(x => x.Port == port && x.Lost);
    static (int Gold, int Boards) MendCost(int cls) => (ShipT[cls].Hp * 2, Boards(cls) / 2);

    private partial bool OnPortPacket(Player p, byte op, PacketReader r)
    {
        if (Array.IndexOf(PortOps, op) < 0) return false;
        var port = World.PortById(p.DockedAt);
        if (port == null) { PortResult(p, false, "Вы не в порту"); return true; }
        var t = TabsOf(p);
        int sub = op is 18 or 24 or 31 or 35 or 40 ? r.U8() : -1;
        string err = sub == 0 ? null : op switch
        {
            7 => Trade(p, port, r.U16(), r.I32()),
            8 => Short(RepairCost(p), p) ?? (p.Hp >= p.MaxHp ? "Корпус цел" : Do(() => { p.Gold -= RepairCost(p); p.Hp = p.MaxHp; })),
            19 => Mend(p, t),
            10 => Cannon(p, r.U8(), r.U8() == 1),
            29 => Ammo(p, r.U8(), r.U16()),
            30 => SetAmmo(p, r.U8()),
            25 => Crew(p, t, r.U16(), r.S16()),
            33 => Order(p, port, t, r.U16()),
            34 => Claim(p, t, r.U16()),
            21 => Switch(p, t, r.U16()),
            20 => Scrap(p, t, r.U16()),
            24 => Store(p, port, t, sub, r.U16(), r.U16()),
            26 => Craft(t, port, p, r.U8(), r.U16()),
            38 or 39 => Cast(p, port, t, op == 38, r.U8(), r.U16()),
            28 => Bank(p, r.I32()),
            18 => Tavern(p, port, t, sub, r.U16()),
            35 => Auction(p, port, t, sub, r.U16(), r.U16(), (int)Math.Min(r.U32(), int.MaxValue)),
            31 => Governor(p, port, t, sub, r.Left > 0 ? r.U8() : 0),
            40 => Production(p, port, t, sub, r.U16()),
            _ => PaintShip(p, r.Str8()),
        };
        if (sub != 0) PortResult(p, err == null, err);
        if (op == 18) Send(p, new PacketWriter(26).Json(TavernState(p, port, t)).Done());
        if (op == 24) Send(p, new PacketWriter(27).Json(StoreState(p, port, t)).Done());
        if (op == 31) Send(p, new PacketWriter(30).Json(GovState(p, port, t)).Done());
        if (op == 35) Send(p, new PacketWriter(32).Json(AuctionState(p, port, t)).Done());
        if (op == 40) Send(p, new PacketWriter(35).Json(ProdState(p, port, t)).Done());
        SendPortState(p);
        Purse(p);
        return true;
    }

    static string Do(Action a) { a(); return null; }
    string SetAmmo(Player p, int type) => p.Ammo.GetValueOrDefault(type) > 0 ? Do(() => p.AmmoType = type) : "Таких ядер нет";

    string Mend(Player p, Tabs t)
    {
        var w = Lost(t, p.DockedAt);
        if (w == null) return "Капитальный ремонт нужен только разбитому кораблю";
        var (gold, boards) = MendCost(w.Cls);
        if (PayWithBoards(p, gold, boards) is string e) return e;
        w.Wrecked = w.Lost = false; w.Hp = ShipT[w.Cls].Hp;
        return null;
    }

    /// <summary>Потопленный корабль ложится разбитым у причала родного порта, в море выходят на даровом шлюпе (так пишет игра).</summary>
    void LoseShip(Player p)
    {
        TabsOf(p).Fleet.Add(new Spare { Id = nextTabId++, Cls = p.Cls, Port = home.Id, Wrecked = true, Lost = true });
        var s = ShipT[0];
        p.Cls = 0; p.CrewMax = s.Crew; p.Crew = Math.Min(p.Crew, s.Crew);
        p.GunsPort = Math.Min(p.GunsPort, s.Guns); p.GunsStar = Math.Min(p.GunsStar, s.Guns);
    }

    /// <summary>Пошлина с торга в порту братства — в казну порта.</summary>
    void Duty(Port port, int sum)
    {
        SeedWindows();
        if (holds.GetValueOrDefault(port.Id) is Hold h) h.Treasury += sum * h.Tax / 100;
    }

    string Scrap(Player p, Tabs t, int id)
    {
        var w = Berthed(t, p.DockedAt, id, true);
        if (w == null) return "Здесь нет такого разбитого судна";
        t.Fleet.Remove(w); p.Gold += 50;
        return null;
    }

    string Trade(Player p, Port port, int good, int qty)
    {
        if (good >= Goods.Length || qty == 0) return "Нет такого товара";
        int sum = qty > 0 ? Buy(p, port, good) * qty : Sell(p, port, good) * -qty;
        if (qty > 0)
        {
            if (Stock[(port.Id, good)] < qty) return "В порту столько нет";
            if (p.CargoUsed + qty > ShipT[p.Cls].Cargo) return "Трюм полон";
            if (Short(sum, p) is string e) return e;
            p.Gold -= sum;
        }
        else if (p.Hold.GetValueOrDefault(good) < -qty) return "Столько нет в трюме";
        else p.Gold += sum;
        Duty(port, sum);
        Stock[(port.Id, good)] -= qty;
        Add(p.Hold, good, qty);
        CapOf(p.Account).Traded += Math.Abs(qty);   // «товара» в книге капитана и рейтинг «Торговля»
        return null;
    }

    string Cannon(Player p, int type, bool rearm)
    {
        if (type >= CannonT.Length) return "Нет таких орудий";
        int guns = p.GunsPort + p.GunsStar, price = CannonT[type].Price;
        if (rearm)
        {
            if (type == p.Cannon) return "Эти орудия уже стоят";
            return Short(guns * price / 2, p) ?? Do(() => { p.Gold -= guns * price / 2; p.Cannon = type; });
        }
        if (type != p.Cannon && guns > 0) return "Сначала перевооружитесь на " + CannonT[type].Name;
        if (guns >= ShipT[p.Cls].Guns * 2) return "Все порты заняты";
        return Short(price, p) ?? Do(() =>
        {
            p.Gold -= price; p.Cannon = type;
            Mount(p, 1);
        });
    }

    string Ammo(Player p, int type, int count)
    {
        if (type >= AmmoT.Length || count <= 0) return "Нет таких ядер";
        if (p.Ammo.Values.Sum() + count > AmmoCap) return "Погреб полон";
        return Short(AmmoT[type].Price * count, p) ?? Do(() => { p.Gold -= AmmoT[type].Price * count; Add(p.Ammo, type, count); });
    }

    string Crew(Player p, Tabs t, int id, int count)
    {
        var s = Berthed(t, p.DockedAt, id);
        if (s == null) return "Здесь нет такого судна";
        // count > 0 — с моего судна на то, меньше нуля — обратно.
        int n = count > 0 ? Math.Min(count, Math.Min(p.Crew, ShipT[s.Cls].Crew - s.Crew))
                          : -Math.Min(-count, Math.Min(s.Crew, p.CrewMax - p.Crew));
        if (n == 0) return "Переводить некого или некуда";
        p.Crew -= n; s.Crew += n;
        return null;
    }

    string Order(Player p, Port port, Tabs t, int cls)
    {
        if (!port.Shipyard) return "Верфи здесь нет";
        if (cls < 1 || cls >= ShipT.Length) return "Такого судна не строят";
        if (PayWithBoards(p, ShipT[cls].Price, Boards(cls)) is string e) return e;
        t.Orders.Add(new ShipOrder { Id = nextTabId++, Cls = cls, Port = port.Id, ReadyAt = Now + BuildMinutes(cls) * 60 });
        return null;
    }

    string Claim(Player p, Tabs t, int id)
    {
        var o = t.Orders.FirstOrDefault(x => x.Id == id && x.Port == p.DockedAt);
        if (o == null) return "Здесь такого заказа нет";
        if (Now < o.ReadyAt) return "Судно ещё строится";
        t.Orders.Remove(o);
        t.Fleet.Add(new Spare { Id = nextTabId++, Cls = o.Cls, Port = o.Port, Hp = ShipT[o.Cls].Hp });
        return null;
    }

    string Switch(Player p, Tabs t, int id)
    {
        var s = Berthed(t, p.DockedAt, id);
        if (s == null) return "Здесь нет такого судна";
        if (p.CargoUsed > ShipT[s.Cls].Cargo) return "Груз в тот трюм не влезет";
        t.Fleet.Remove(s);
        t.Fleet.Add(new Spare { Id = nextTabId++, Cls = p.Cls, Port = p.DockedAt, Hp = p.Hp, Crew = p.Crew, GunsPort = p.GunsPort, GunsStar = p.GunsStar, Cannon = p.Cannon });
        p.Cls = s.Cls; p.Hp = s.Hp; p.MaxHp = ShipT[s.Cls].Hp; p.CrewMax = ShipT[s.Cls].Crew;
        p.Crew = s.Crew; p.GunsPort = s.GunsPort; p.GunsStar = s.GunsStar; p.Cannon = s.Cannon;
        return null;
    }

    string Store(Player p, Port port, Tabs t, int sub, int a, int n)
    {
        var st = t.Stores.GetValueOrDefault(port.Id);
        if (sub == 1)
        {
            int price = st == null ? StorePrice : StoreUpgrade(st.Level);
            if (st == null && t.Stores.Count >= StoreMax) return "Больше складов держать нельзя";
            if (st != null && st.Level >= StoreLevels) return "Склад уже самый большой";
            return Short(price, p) ?? Do(() => { p.Gold -= price; if (st == null) t.Stores[port.Id] = new Stash(); else st.Level++; });
        }
        if (st == null) return "Склада здесь нет";
        switch (sub)
        {
            case 2:
                n = Math.Min(n, p.Hold.GetValueOrDefault(a));
                if (n <= 0) return "В трюме этого нет";
                if (st.Goods.Values.Sum() + n > StoreCap(st.Level)) return "Склад полон";
                Add(p.Hold, a, -n); Add(st.Goods, a, n); return null;
            case 3:
                n = Math.Min(n, st.Goods.GetValueOrDefault(a));
                if (n <= 0) return "На складе этого нет";
                if (p.CargoUsed + n > ShipT[p.Cls].Cargo) return "Трюм полон";
                Add(st.Goods, a, -n); Add(p.Hold, a, n); return null;
            case 4:
                if (p.GunsPort + p.GunsStar == 0) return "Орудий на корабле нет";
                Add(st.Guns, p.Cannon, p.GunsPort + p.GunsStar); p.GunsPort = p.GunsStar = 0; return null;
            case 5:
                if (p.GunsPort + p.GunsStar > 0 && p.Cannon != a) return "Сначала снимите орудия";
                n = Math.Min(st.Guns.GetValueOrDefault(a), ShipT[p.Cls].Guns * 2 - p.GunsPort - p.GunsStar);
                if (n <= 0) return "Ставить нечего или некуда";
                Add(st.Guns, a, -n); p.Cannon = a;
                Mount(p, n);
                return null;
        }
        return "Не знаю такого действия";
    }

    object StoreState(Player p, Port port, Tabs t)
    {
        var st = t.Stores.GetValueOrDefault(port.Id);
        return new
        {
            exists = st != null, canBuild = t.Stores.Count < StoreMax, built = t.Stores.Count, max = StoreMax, price = StorePrice,
            firstCap = StoreCap(1), gold = p.Gold, level = st?.Level ?? 0, maxLevel = StoreLevels, cap = StoreCap(st?.Level ?? 0), used = st?.Goods.Values.Sum() ?? 0,
            upgrade = st == null || st.Level >= StoreLevels ? null : new { price = StoreUpgrade(st.Level), cap = StoreCap(st.Level + 1) },
            hold = new { used = p.CargoUsed, cap = ShipT[p.Cls].Cargo },
            goods = Goods.Where(g => p.Hold.ContainsKey(g.Id) || (st?.Goods.ContainsKey(g.Id) ?? false))
                .Select(g => new { id = g.Id, name = g.Name, stored = st?.Goods.GetValueOrDefault(g.Id) ?? 0, held = p.Hold.GetValueOrDefault(g.Id) }),
            guns = st?.Guns.Select(kv => new { type = kv.Key, name = CannonT[kv.Key].Name, stored = kv.Value }),
            onShip = new { type = p.Cannon, name = CannonT[p.Cannon].Name, guns = p.GunsPort + p.GunsStar, slots = ShipT[p.Cls].Guns * 2 },
        };
    }

    string Craft(Tabs t, Port port, Player p, int index, int count)
    {
        var st = t.Stores.GetValueOrDefault(port.Id);
        if (st == null) return "Склада здесь нет";
        if (index >= Recipes.Length || count <= 0) return "Нет такого передела";
        var c = Recipes[index];
        if (c.From.Any(f => st.Goods.GetValueOrDefault(f.Good) < f.Need * count)) return "Сырья на складе мало";
        if (Short(c.Gold * count, p) is string e) return e;
        p.Gold -= c.Gold * count;
        foreach (var f in c.From) Add(st.Goods, f.Good, -f.Need * count);
        Add(st.Goods, c.Out, c.Count * count);
        return null;
    }

    string Cast(Player p, Port port, Tabs t, bool gun, int what, int count)
    {
        var st = t.Stores.GetValueOrDefault(port.Id);
        if (st == null) return "Склада здесь нет";
        if (what >= (gun ? CannonT.Length : AmmoT.Length) || count <= 0) return "Такого не льют";
        var (iron, other, gold) = CastCost(gun, what);
        iron *= count; other *= count; gold *= count;
        int kind = gun ? 5 : 7;
        if (st.Goods.GetValueOrDefault(6) < iron || st.Goods.GetValueOrDefault(kind) < other) return "Сырья на складе мало";
        if (!gun && p.Ammo.Values.Sum() + AmmoBatch * count > AmmoCap) return "Погреб полон";
        if (Short(gold, p) is string e) return e;
        p.Gold -= gold; Add(st.Goods, 6, -iron); Add(st.Goods, kind, -other);
        if (gun) Add(st.Guns, what, count); else Add(p.Ammo, what, AmmoBatch * count);
        return null;
    }

    string Bank(Player p, int amount)
    {
        if (amount == 0) return "Введите сумму";
        if (amount > 0 && Short(amount, p) is string e) return e;
        if (amount < 0 && p.Bank < -amount) return $"В банке только {p.Bank}";
        p.Gold -= amount; p.Bank += amount;
        return null;
    }

    Port CargoPort(Port port) => World.Ports[(World.Ports.IndexOf(port) + 1) % World.Ports.Count];

    string Tavern(Player p, Port port, Tabs t, int sub, int arg)
    {
        switch (sub)
        {
            case 1:
                int n = Math.Min(arg, p.CrewMax - p.Crew);
                if (n <= 0) return "Команда полна";
                return Short(n * HirePrice, p) ?? Do(() => { p.Gold -= n * HirePrice; p.Crew += n; });
            case 2:
                if (t.CargoTo >= 0) return "Контракт уже есть";
                t.CargoTo = CargoPort(port).Id; return null;
            case 3:
                if (t.CargoTo < 0) return "Контракта нет";
                t.CargoTo = -1; return null;
            case 4:
                if (t.CargoTo != port.Id || p.Hold.GetValueOrDefault(1) < 10) return "Сдать можно в порту назначения, с 10 шт. сахара в трюме";
                Add(p.Hold, 1, -10); p.Gold += 300; t.CargoTo = -1; return null;
        }
        return "Не знаю такого действия";
    }

    object TavernState(Player p, Port port, Tabs t)
    {
        object Job(Port to) => new { kind = "груз", title = "Сахар в " + to.Name, detail = "10 шт. сахара", reward = 300, done = false };
        return new
        {
            gold = p.Gold, crew = p.Crew, crewMax = p.CrewMax, hirePrice = HirePrice,
            contract = t.CargoTo >= 0 ? Job(World.PortById(t.CargoTo)) : null,
            offer = t.CargoTo < 0 ? Job(CargoPort(port)) : null,
            canDeliver = t.CargoTo == port.Id && p.Hold.GetValueOrDefault(1) >= 10,
            rumors = World.Ports.Where(x => x != port).Select(x => $"В {x.Name} нужен товар: {Goods[Deficit(x)].Name}"),
        };
    }

    string Auction(Player p, Port port, Tabs t, int sub, int a, int n, int price)
    {
        var st = t.Stores.GetValueOrDefault(port.Id);
        var lot = Lots.FirstOrDefault(l => l.Id == a && l.Port == port.Id);
        LotRec New(int kind, int item, int qty) => new LotRec { Id = nextTabId++, Kind = kind, Port = port.Id, Item = item, Qty = qty, Price = price, Owner = p, Nick = p.Nick };
        switch (sub)
        {
            case 1:
                if (st == null || n <= 0 || st.Goods.GetValueOrDefault(a) < n) return "На складе столько нет";
                Add(st.Goods, a, -n); Lots.Add(New(0, a, n)); return null;
            case 2:
                var s = Berthed(t, port.Id, a);
                if (s == null) return "Здесь нет такого судна";
                t.Fleet.Remove(s); var l2 = New(1, s.Cls, 1); l2.Ship = s; Lots.Add(l2); return null;
            case 3:
                if (lot == null || lot.Kind >= 3) return "Такого лота нет";
                if (Short(lot.Price, p) is string e) return e;
                if (lot.Kind == 0 && p.CargoUsed + lot.Qty > ShipT[p.Cls].Cargo) return "Трюм полон";
                p.Gold -= lot.Price;
                if (lot.Owner != null) lot.Owner.Gold += lot.Price * (100 - Fee) / 100;
                if (lot.Kind == 0) Add(p.Hold, lot.Item, lot.Qty); else t.Fleet.Add(lot.Ship);
                Lots.Remove(lot); return null;
            case 4:
                if (lot == null || lot.Owner != p) return "Это не ваш лот";
                if (lot.Kind >= 3) p.Gold += lot.Price;
                else if (lot.Kind == 1) t.Fleet.Add(lot.Ship);
                else if (st != null) Add(st.Goods, lot.Item, lot.Qty);
                else Add(p.Hold, lot.Item, lot.Qty);
                Lots.Remove(lot); return null;
            case 5: case 6: case 7:
                if (price <= 0) return "Назначьте цену";
                if (sub == 5 && n <= 0) return "Сколько заказать?";
                if (Short(price, p) is string e2) return e2;
                p.Gold -= price; Lots.Add(New(sub == 5 ? 3 : sub == 6 ? 5 : 4, a, sub == 5 ? n : 1)); return null;
            case 8:
                if (lot == null || lot.Kind < 3) return "Такого заказа нет";
                var to = lot.Owner == null ? null : TabsOf(lot.Owner);
                var dst = to == null ? null : to.Stores.TryGetValue(port.Id, out var d) ? d : to.Stores[port.Id] = new Stash();
                if (lot.Kind == 3)
                {
                    if (p.Hold.GetValueOrDefault(lot.Item) < lot.Qty) return "В трюме столько нет";
                    Add(p.Hold, lot.Item, -lot.Qty); if (dst != null) Add(dst.Goods, lot.Item, lot.Qty);
                }
                else if (lot.Kind == 5)
                {
                    if (st == null || st.Guns.GetValueOrDefault(lot.Item) < 1) return "На складе таких орудий нет";
                    Add(st.Guns, lot.Item, -1); if (dst != null) Add(dst.Guns, lot.Item, 1);
                }
                else
                {
                    var sh = t.Fleet.FirstOrDefault(x => x.Cls == lot.Item && x.Port == port.Id && !x.Wrecked);
                    if (sh == null) return "Такого судна здесь нет";
                    t.Fleet.Remove(sh); to?.Fleet.Add(sh);
                }
                p.Gold += lot.Price; Lots.Remove(lot); return null;
        }
        return "Не знаю такого действия";
    }

    object AuctionState(Player p, Port port, Tabs t)
    {
        var st = t.Stores.GetValueOrDefault(port.Id);
        string[] kinds = { "товар", "судно", "орудие" };
        return new
        {
            port = port.Name, gold = p.Gold, feePercent = Fee, hasStore = st != null,
            lots = Lots.Where(l => l.Port == port.Id).Select(l => new
            {
                id = l.Id, kind = l.Kind, price = l.Price, side = 0, seller = l.Nick, mine = l.Owner == p,
                title = (l.Kind >= 3 ? "Заказ: " : "") + (l.Kind % 3 == 0 ? Goods[l.Item].Name : l.Kind % 3 == 1 ? ShipT[l.Item].Name : CannonT[l.Item].Name),
                detail = kinds[l.Kind % 3] + (l.Kind % 3 == 0 ? ", " + l.Qty + " шт." : ""),
            }),
            cargo = st?.Goods.Select(kv => new { good = kv.Key, name = Goods[kv.Key].Name, qty = kv.Value }),
            ships = t.Fleet.Where(s => s.Port == port.Id && !s.Wrecked).Select(s => new { id = s.Id, cls = s.Cls, name = ShipT[s.Cls].Name, detail = $"корпус {s.Hp}, экипаж {s.Crew}" }),
            orderGoods = Goods.Select(g => new { good = g.Id, name = g.Name, min = SellPrice(port, g.Id) }),
            orderGuns = CannonT.Select((c, i) => new { cannon = i, name = c.Name, min = c.Price / 2 }),
            orderShips = ShipT.Select((c, i) => new { cls = i, name = c.Name, min = c.Price / 2 }).Skip(1),
        };
    }

    string Governor(Player p, Port port, Tabs t, int sub, int arg)
    {
        int rep = Rep(t, port.Nation);
        switch (sub)
        {
            case 1:
                if (t.Serve == port.Nation) return "Вы уже на службе";
                if (rep < 10) return "Мало репутации: нужно 10";
                t.Serve = port.Nation; return null;
            case 2:
                if (t.Serve != port.Nation) return "Вы не на службе здесь";
                t.Serve = -1; t.GovTask = false; return null;
            case 3:
                if (t.Serve != port.Nation) return "Поручения — только тем, кто служит";
                t.GovTask = true; return null;
            case 4:
                if (!t.GovTask || p.Hold.GetValueOrDefault(2) < 10) return "Нужно 10 шт. табака в трюме";
                Add(p.Hold, 2, -10); p.Gold += 250; t.Rep[port.Nation] = rep + 5; t.GovTask = false; return null;
            case 7:
                if (arg > 2) return "Нет такого флага";
                t.Flag = arg; return null;
            case 8:
                if (t.Pirate) return "Чёрный флаг уже поднят";
                t.Pirate = true; t.Serve = -1; p.Nation = 5; t.Rep[port.Nation] = -100;
                SendAll(Names(AllShips())); return null;
            case 5:
            case 6:
                var c = CapOf(p.Account);
                if (c.Bh == null) break;
                if (c.Rank < 2) return "Службу братства решает глава";
                if ((c.Bh.Serve == port.Nation) == (sub == 5)) return sub == 5 ? "Братство уже на службе" : "Братство здесь не служит";
                c.Bh.Serve = sub == 5 ? port.Nation : -1; return null;
        }
        return "Братства у вас нет";
    }

    object GovState(Player p, Port port, Tabs t)
    {
        int rep = Rep(t, port.Nation);
        object GovJob(bool done) => new { title = "Табак губернатору", detail = "10 шт. табака", reward = 250, done };
        return new
        {
            exists = true, why = "",
            flag = new { kind = t.Flag, own = t.Serve >= 0 ? World.NationNames[t.Serve] : "", pirate = t.Pirate, mayPirate = !t.Pirate, pirateRep = -100 },
            nationName = port.NationName, rep, repLabel = rep >= 50 ? "почёт" : rep >= 10 ? "приязнь" : rep >= -10 ? "безразличие" : "вражда",
            need = 10, canEnlist = rep >= 10 && t.Serve != port.Nation, serving = t.Serve == port.Nation,
            servingOther = t.Serve >= 0 && t.Serve != port.Nation ? World.NationNames[t.Serve] : "",
            discount = t.Serve == port.Nation ? ServeDiscount : 0, sellBonus = t.Serve == port.Nation ? ServeBonus / 100f : 0f,
            bh = CapOf(p.Account).Bh is Bh b ? new { name = b.Name, tag = b.Tag, nationName = b.Serve >= 0 ? World.NationNames[b.Serve] : "", mine = b.Serve == port.Nation } : null,
            contract = t.GovTask ? GovJob(p.Hold.GetValueOrDefault(2) >= 10) : null,
            offer = t.GovTask ? null : GovJob(false),
        };
    }

    string Production(Player p, Port port, Tabs t, int sub, int arg)
    {
        var w = t.Works.FirstOrDefault(x => x.Id == arg && x.Port == port.Id);
        switch (sub)
        {
            case 1:
                if (Rep(t, port.Nation) < 10) return "Мало репутации: нужно 10";
                return Short(LicencePrice, p) ?? Do(() => { p.Gold -= LicencePrice; t.Licences++; });
            case 2:
                if (arg >= Goods.Length) return "Такого не строят";
                if (t.Licences <= t.Works.Count) return "Нужна лицензия";
                if (t.Works.Any(x => x.Port == port.Id && x.Good == arg)) return "Такая постройка здесь уже есть";
                return Short(WorksPrice, p) ?? Do(() => { p.Gold -= WorksPrice; t.Works.Add(new Works { Id = nextTabId++, Good = arg, Port = port.Id }); });
            case 3:
                if (w == null) return "Здесь нет такой постройки";
                return Short(200 * w.Level, p) ?? Do(() => { p.Gold -= 200 * w.Level; w.Level++; });
            case 4:
                if (w == null) return "Здесь нет такой постройки";
                t.Works.Remove(w); return null;
        }
        return "Не знаю такого действия";
    }

    object ProdState(Player p, Port port, Tabs t) => new
    {
        port = port.Name, gold = p.Gold, licences = t.Licences, slots = t.Works.Count, max = Math.Max(1, t.Licences),
        licencePrice = LicencePrice, licenceRep = 10, rep = Rep(t, port.Nation), victuals = p.Hold.GetValueOrDefault(0), settled = "",
        buildings = t.Works.Select(x => new
        {
            id = x.Id, good = x.Good, name = "Промысел: " + Goods[x.Good].Name, level = x.Level, here = x.Port == port.Id,
            portName = World.PortById(x.Port)?.Name, perHour = 10 * x.Level, goldPerUnit = Goods[x.Good].Price / 2, upgrade = 200 * x.Level,
        }),
        canBuild = new[] { Surplus(port), Deficit(port) }.Select(g => new
            { good = g, name = "Промысел: " + Goods[g].Name, material = "Доски", cost = WorksPrice, already = t.Works.Any(x => x.Port == port.Id && x.Good == g) }),
    };

    string PaintShip(Player p, string paint)
    {
        if (paint.Length != 7 || paint.Any(c => !char.IsAsciiLetterOrDigit(c))) return "Нет такой окраски";
        int cost = Paint.Cost(p.Cls, p.Paint, paint);   // цена та же, что видит игра
        if (cost == 0) return "Окраска та же";
        if (Short(cost, p) is string e) return e;
        p.Gold -= cost; p.Paint = paint;
        SendAll(Names(AllShips()));
        // Своя окраска приходит клиенту с состоянием капитана.
        SeedWindows();
        Send(p, new PacketWriter(16).Json(CaptainState(p, CapOf(p.Account))).Done());
        return null;
    }
}
