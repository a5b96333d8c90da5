// Part of the stand-in for the game's server: the captain's windows — captain book, brotherhood, people (rating and mail), diplomacy, sieges, daily reward.
using System.Text.Json.Nodes;

namespace SeaServer;

public partial class Game
{
    /// <summary>Капитан для окон: у каждого счёта свой, у ботов — без счёта.</summary>
    class Cap
    {
        public int Id, Level = 1, Xp, Kills, Deaths, Earned, Traded, Rank, Streak;
        public string BotNick, InviteFrom;
        public Account Acc;
        public double Since;
        public int[] Skills = new int[SkillT.Length];
        public HashSet<int> Seen = new HashSet<int>();
        public HashSet<string> Paid = new HashSet<string>();   // достижения, за которые уже заплачено
        public Bh Bh, Invite;
        public List<Note> Notes = new List<Note>();
        public DateTime Claimed = DateTime.MinValue;
        public string Nick => Acc?.Nick ?? BotNick;
        public Player P => Acc?.Player;
    }
    /// <summary>Братство; Serve — держава, которой оно служит (-1 — никому), Apps — заявки капитанов.</summary>
    class Bh { public int Id, Treasury, Nation, Sieges, Serve = -1; public string Name, Tag; public Cap Founder; public List<Cap> Members = new List<Cap>(), Apps = new List<Cap>(); }
    class Note { public int Id; public string Text; public long At; public bool Read; }
    class Letter { public int Id; public Cap From, To; public string Text; public long At; public bool Read; }
    /// <summary>Порт, что держит братство: Treasury — пошлина с торга в нём, её обоз можно забрать после CollectAt.</summary>
    class Hold { public Bh Owner; public int Level = 1, Tax = 5, Treasury; public double CollectAt; }
    /// <summary>Осада; гарнизон кончился (Men 0) — порт взят, до Ends победитель выбирает награду.</summary>
    class SiegeRec { public Port Port; public Bh By; public double Ends, LandAt; public int Men, MenMax; public HashSet<Cap> Joined = new HashSet<Cap>(); }

    record SkillDef(int Branch, string Name, string Desc, int Per);
    static readonly SkillDef[] SkillT =
    {
        new SkillDef(0, "Канонир", "перезарядка быстрее", 4), new SkillDef(0, "Меткость", "ядра ложатся кучнее", 3),
        new SkillDef(0, "Абордаж", "десант сильнее", 5), new SkillDef(1, "Навигатор", "ход под парусами", 2),
        new SkillDef(1, "Торговец", "цены на рынке", 2), new SkillDef(1, "Плотник", "ремонт дешевле", 5),
        new SkillDef(2, "Литейщик", "отливка пушек дешевле", 5), new SkillDef(2, "Мастер", "передел на складе", 5),
    };
    static readonly string[] RankNames = { "Матрос", "Помощник", "Глава" };
    static readonly string[] StanceNames = { "мир", "война", "союз" };
    static readonly int[] DailyT = { 1, 1, 2, 2, 3, 3, 5 };
    /// <summary>Державы между собой: (a, b, отношение); пираты воюют со всеми.</summary>
    static readonly (int, int, int)[] NationSeed = { (1, 2, -60), (1, 3, 20), (1, 6, 50), (2, 3, -20), (2, 4, 60), (3, 4, 10) };
    const int SkillMax = 5, MaxLevel = 30, RenameCost = 300, BhCost = 800, MaxMembers = 20, SiegeCost = 200, MinRank = 1, MaxFort = 5, TaxMax = 15;
    /// <summary>Шлюпки идут от причала не дальше, чем к нему можно пристать.</summary>
    const float LandingRadius = DockRadius;
    const double ClaimSeconds = 600, CollectSeconds = 1800;
    /// <summary>Секунд, пока шлюпки готовятся к новой высадке.</summary>
    public double LandSeconds = 30;

    readonly Dictionary<Account, Cap> caps = new Dictionary<Account, Cap>();
    readonly List<Cap> botCaps = new List<Cap>();
    readonly List<Bh> bhs = new List<Bh>();
    readonly Dictionary<(Bh, Bh), int> stances = new Dictionary<(Bh, Bh), int>();
    readonly Dictionary<(Bh, Bh), int> offers = new Dictionary<(Bh, Bh), int>();   // 1 мир, 2 союз
    readonly HashSet<(Cap, Cap)> asks = new HashSet<(Cap, Cap)>();                 // кто кого позвал в друзья
    readonly List<Letter> letters = new List<Letter>();
    readonly Dictionary<int, Hold> holds = new Dictionary<int, Hold>();
    readonly List<SiegeRec> sieges = new List<SiegeRec>();
    Cap bot;
    int nextCap = 1, nextBh = 1, nextNote = 1;
    double siegePush;

    /// <summary>Запрос окна капитана; false — такого запроса здесь нет.</summary>
    private partial bool OnWindowPacket(Player p, byte op, PacketReader r)
    {
        SeedWindows();
        var c = CapOf(p.Account);
        if (p.DockedAt >= 0) c.Seen.Add(p.DockedAt);
        switch (op)
        {
            case 13: break;
            case 14:
                int s = r.U8();
                if (s >= SkillT.Length || Points(c) <= 0 || c.Skills[s] >= SkillMax) Error(p, "Вложить очко нельзя");
                else c.Skills[s]++;
                break;
            case 27:
                if (Rename(p, r.Str8().Trim()) is string e) Error(p, e);
                break;
            case 11: OnBh(p, c, r.U8(), Body(r)); return true;
            case 17: Send(p, new PacketWriter(25).Json(Rating()).Done()); return true;
            case 37: OnSocial(p, c, r.U8(), (int)r.U32(), r.Str8()); return true;
            case 32: OnDiplo(p, c, r.U8(), r.U16()); return true;
            case 16: OnSiege(p, c, r.U8(), Body(r)); return true;
            case 41: OnDaily(p, c, r.U8()); return true;
            default: return false;
        }
        Send(p, new PacketWriter(16).Json(CaptainState(p, c)).Done());
        return true;
    }

    // ---- сиды и общее ------------------------------------------------------------

    void SeedWindows()
    {
        if (bot != null) return;
        bot = BotCap("Седой Маркус", 7, 42, 25000, 900);
        Cap wolf = BotCap("Морской Волк", 5, 30, 12000, 300), bill = BotCap("Одноглазый Билл", 3, 12, 5000, 100);
        var rival = new Bh { Id = nextBh++, Name = "Морские волки", Tag = "ВОЛК", Founder = wolf, Nation = 5, Sieges = 2 };
        bhs.Add(rival);
        Enlist(wolf, rival, 2); Enlist(bill, rival, 1);
        holds[World.Ports.OrderByDescending(x => Dist(x.DockX, x.DockY, 6000f, 6000f)).First().Id] = new Hold { Owner = rival, Level = 2 };
    }

    Cap BotCap(string nick, int level, int kills, int earned, int traded)
    {
        var c = new Cap { Id = nextCap++, BotNick = nick, Level = level, Kills = kills, Deaths = kills / 6, Earned = earned, Traded = traded };
        botCaps.Add(c);
        return c;
    }

    Cap CapOf(Account a)
    {
        if (!caps.TryGetValue(a, out var c)) caps[a] = c = new Cap { Id = nextCap++, Acc = a, Since = Now };
        return c;
    }

    IEnumerable<Cap> AllCaps() => botCaps.Concat(Accounts.Values.Where(a => a.Player != null).Select(CapOf));
    Cap CapById(int id) => AllCaps().FirstOrDefault(x => x.Id == id);
    Cap CapByNick(string n) => botCaps.FirstOrDefault(x => Eq(x.Nick, n)) ?? (Accounts.Values.FirstOrDefault(a => Eq(a.Nick, n)) is Account a ? CapOf(a) : null);
    static bool Eq(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    static long Ms() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    int Points(Cap c) => c.Level + 1 - c.Skills.Sum();
    void Tell(Cap c, string text) => c.Notes.Add(new Note { Id = nextNote++, Text = text, At = Ms() });
    void Push(Cap c, byte op, object o) { if (c.P != null && c.P.Online) Send(c.P, new PacketWriter(op).Json(o).Done()); }

    static JsonNode Body(PacketReader r)
    {
        try { return JsonNode.Parse(r.Str16()) ?? new JsonObject(); } catch { return new JsonObject(); }
    }
    static int Int(JsonNode a, string k) => a[k] is JsonValue v && v.TryGetValue(out int i) ? i : 0;
    static string Str(JsonNode a, string k) => a[k] is JsonValue v && v.TryGetValue(out string s) ? s.Trim() : "";

    // ---- книга капитана ----------------------------------------------------------

    string Rename(Player p, string nick)
    {
        if (nick.Length < 3 || nick.Length > 16) return "Имя капитана — от 3 до 16 знаков";
        if (Accounts.Values.Any(a => a != p.Account && Eq(a.Nick, nick)) || botCaps.Any(x => Eq(x.Nick, nick)) || Bots.Any(x => Eq(x.Nick, nick)))
            return "Это имя уже носит другой капитан";
        if (Short(RenameCost, p) is string e) return e;
        p.Gold -= RenameCost;
        p.Account.Nick = p.Nick = nick;
        SendAll(Names(AllShips()));
        return null;
    }

    (string, string, int, int, bool)[] Achievements(Player p, Cap c) => new (string, string, int, int, bool)[]
    {
        ("Первый выход", "выйти в море", 10, 0, true), ("Первая победа", "потопить судно", 50, 100, c.Kills > 0),
        ("Под флагом", "вступить в братство", 30, 0, c.Bh != null), ("Верный друг", "завести друга", 20, 0, asks.Any(x => x.Item1 == c && asks.Contains((x.Item2, c)))),
        ("Завсегдатай", "забрать награду за вход", 10, 0, c.Streak > 0), ("Богач", "скопить 10000 золота", 100, 0, p.Gold + p.Bank >= 10000),
    };
    static object AchRow((string, string, int, int, bool) a) => new { name = a.Item1, desc = a.Item2, got = a.Item5, xp = a.Item3, gold = a.Item4 };
    /// <summary>Опыт, с которого начинается уровень: на уровень L нужно L * 100 сверх прошлых.</summary>
    static int XpFloor(int level) => 50 * level * (level - 1);

    /// <summary>Награда (op 17): опыт, достигнутые достижения платят один раз, уровень растёт, пока опыт не ниже нужного.</summary>
    void Award(Player p, int xp)
    {
        var c = CapOf(p.Account);
        var got = Achievements(p, c).Where(a => a.Item5 && c.Paid.Add(a.Item1)).ToList();
        if (xp == 0 && got.Count == 0) return;
        xp += got.Sum(a => a.Item3);
        p.Gold += got.Sum(a => a.Item4);
        c.Xp += xp;
        int was = c.Level;
        while (c.Level < MaxLevel && c.Xp >= XpFloor(c.Level + 1)) c.Level++;
        Purse(p);
        Send(p, new PacketWriter(17).Json(new { xp, levelUp = c.Level > was ? c.Level : 0, achievements = got.Select(AchRow) }).Done());
    }

    object CaptainState(Player p, Cap c)
    {
        var cls = ShipT[p.Cls];
        int need = c.Level * 100, cur = c.Xp - XpFloor(c.Level);
        return new
        {
            nick = p.Nick, ship = cls.Name, paint = p.Paint, accountId = c.Id, level = c.Level, maxLevel = MaxLevel, xp = c.Xp,
            xpCur = cur, xpNeed = need, xpRatio = cur / (float)need, gold = p.Gold, goldEarned = p.Gold + p.Bank, tokens = p.Tokens,
            shipClass = p.Cls, hp = p.Hp, maxHp = p.MaxHp, kills = c.Kills, deaths = c.Deaths, streak = c.Streak, goodsTraded = c.Traded,
            portsVisited = c.Seen.Count, portsTotal = World.Ports.Count, hours = ((Now - c.Since) / 3600).ToString("0.0"),
            brotherhood = c.Bh == null ? "" : $"[{c.Bh.Tag}] {c.Bh.Name}", bhId = c.Bh?.Id ?? 0, renameCost = RenameCost,
            skillPoints = Points(c), spent = c.Skills.Sum(),
            skills = SkillT.Select((s, i) => new { id = i, branch = s.Branch, rank = c.Skills[i], maxRank = SkillMax, bonus = c.Skills[i] * s.Per, name = s.Name, desc = s.Desc }),
            achievements = Achievements(p, c).Select(AchRow),
            reputation = Enumerable.Range(1, 6).Select(n =>
            {
                int v = Rep(TabsOf(p), n);
                return new { id = n, value = v, nation = World.NationNames[n], label = v >= 70 ? "почёт" : v >= 10 ? "приязнь" : v >= -10 ? "безразличие" : "вражда", hostile = v < -10 };
            }),
            crew = new { now = p.Crew, max = p.CrewMax }, guns = new { now = p.GunsPort + p.GunsStar, max = cls.Guns * 2 },
        };
    }

    // ---- братство ----------------------------------------------------------------

    void OnBh(Player p, Cap c, int sub, JsonNode a)
    {
        var b = c.Bh;
        var touched = new List<Cap>(b?.Members ?? new List<Cap>());
        var t = sub is 6 or 7 ? b?.Members.FirstOrDefault(x => x.Id == Int(a, "id")) : null;
        var app = sub is 11 or 12 ? b?.Apps.FirstOrDefault(x => x.Id == Int(a, "captainId")) : null;
        int amount = Int(a, "amount");
        string err = sub switch
        {
            0 => null,
            1 => Found(p, c, Str(a, "name"), Str(a, "tag")),
            2 => InviteTo(c, CapByNick(Str(a, "nick")), touched),
            3 => c.Bh != null ? "Вы уже в братстве" : c.Invite == null || !bhs.Contains(c.Invite) ? "Приглашения нет" : Enlist(c, c.Invite, 0),
            4 => c.Invite == null ? "Приглашения нет" : Do(() => c.Invite = null),
            5 => b == null ? "Вы не в братстве" : Quit(c),
            6 => b == null || c.Rank < 1 || t == null || t.Rank >= c.Rank ? "Исключить может только старший по рангу" : Quit(t),
            7 => b == null || c.Rank < 2 || t == null || t.Rank >= 2 ? "Ранги назначает глава" : Do(() => t.Rank = Int(a, "rank") >= 1 ? 1 : 0),
            8 => b == null ? "Вы не в братстве" : amount <= 0 ? "Укажите сумму" : Short(amount, p) ?? Do(() => { p.Gold -= amount; b.Treasury += amount; }),
            9 => b == null || c.Rank < 1 ? "Снимать из казны может помощник и выше" : amount <= 0 ? "Укажите сумму"
                : b.Treasury < amount ? $"В казне столько нет: {b.Treasury}" : Do(() => { p.Gold += amount; b.Treasury -= amount; }),
            11 or 12 when b == null || c.Rank < 1 => "Заявки разбирает помощник и выше",
            11 or 12 when app == null => "Такой заявки нет",
            11 => b.Members.Count >= MaxMembers ? "Мест в братстве нет" : Enlist(app, b, 0),
            12 => Do(() => b.Apps.Remove(app)),
            _ => "Не знаю такого действия",
        };
        if (sub != 0) Send(p, new PacketWriter(15).Json(new { ok = err == null, error = err ?? "" }).Done());
        Send(p, new PacketWriter(14).Json(BhState(c)).Done());
        Purse(p);
        foreach (var m in touched.Concat(c.Bh?.Members ?? new List<Cap>()).Distinct()) if (m != c) Push(m, 14, BhState(m));
    }

    string Found(Player p, Cap c, string name, string tag)
    {
        if (c.Bh != null) return "Вы уже в братстве";
        if (name.Length < 3 || name.Length > 24) return "Название — от 3 до 24 знаков";
        if (tag.Length < 2 || tag.Length > 5 || !tag.All(char.IsLetterOrDigit)) return "Тег — от 2 до 5 букв и цифр";
        if (bhs.Any(x => Eq(x.Tag, tag))) return $"Тег [{tag}] уже занят";
        if (bhs.Any(x => Eq(x.Name, name))) return "Братство с таким названием уже есть";
        if (Short(BhCost, p) is string e) return e;
        p.Gold -= BhCost;
        var b = new Bh { Id = nextBh++, Name = name, Tag = tag, Founder = c, Nation = p.Nation };
        bhs.Add(b);
        b.Apps.AddRange(botCaps.Where(x => x.Bh == null));   // вольные капитаны-боты просятся в новое братство
        return Enlist(c, b, 2);
    }

    string InviteTo(Cap c, Cap t, List<Cap> touched)
    {
        if (c.Bh == null) return "Вы не в братстве";
        if (c.Rank < 1) return "Звать может помощник и выше";
        if (t == null) return "Нет такого капитана";
        if (t.Bh != null) return t.Bh == c.Bh ? "Он уже с вами" : "Капитан уже в братстве";
        if (c.Bh.Members.Count >= MaxMembers) return "Мест в братстве нет";
        touched.Add(t);
        if (t.Acc == null) { Tell(c, $"{t.Nick} принял приглашение в [{c.Bh.Tag}]"); return Enlist(t, c.Bh, 0); }   // бот соглашается сразу
        t.Invite = c.Bh; t.InviteFrom = c.Nick;
        Tell(t, $"{c.Nick} зовёт вас в братство «{c.Bh.Name}»");
        return null;
    }

    string Enlist(Cap c, Bh b, int rank)
    {
        c.Bh = b; c.Rank = rank; c.Invite = null;
        b.Members.Add(c);
        foreach (var x in bhs) x.Apps.Remove(c);
        Tag(c, b.Tag);
        return null;
    }

    /// <summary>Уход из братства; уходит глава — братство распускается.</summary>
    string Quit(Cap c)
    {
        var b = c.Bh;
        foreach (var m in c.Rank >= 2 ? b.Members.ToList() : new List<Cap> { c })
        {
            b.Members.Remove(m); m.Bh = null; m.Rank = 0;
            if (m.P != null) m.P.Tag = "";
        }
        SendAll(Names(AllShips()));
        if (b.Members.Count > 0) return null;
        bhs.Remove(b);
        foreach (var k in holds.Where(h => h.Value.Owner == b).Select(h => h.Key).ToList()) holds.Remove(k);
        sieges.RemoveAll(s => s.By == b);
        foreach (var k in stances.Keys.Where(k => k.Item1 == b || k.Item2 == b).ToList()) stances.Remove(k);
        foreach (var k in offers.Keys.Where(k => k.Item1 == b || k.Item2 == b).ToList()) offers.Remove(k);
        return null;
    }

    void Tag(Cap c, string tag)
    {
        if (c.P == null) return;
        c.P.Tag = tag;
        SendAll(Names(AllShips()));
    }

    object BhState(Cap c)
    {
        var b = c.Bh;
        int gold = c.P?.Gold ?? 0;
        var invite = c.Invite != null && bhs.Contains(c.Invite) ? new { bhId = c.Invite.Id, from = c.InviteFrom, name = c.Invite.Name } : null;
        if (b == null) return new { inBrotherhood = false, gold, cost = BhCost, invite };
        return new
        {
            inBrotherhood = true, gold, cost = BhCost, invite, id = b.Id, treasury = b.Treasury, myRank = c.Rank, maxMembers = MaxMembers,
            name = b.Name, tag = b.Tag, founder = b.Founder.Nick, nationName = World.NationNames[b.Nation],
            members = b.Members.Select(m => new { id = m.Id, nick = m.Nick, rank = m.Rank, rankName = RankNames[m.Rank] }),
            deputies = b.Members.Where(m => m.Rank == 1).Select(m => m.Nick),
            ports = holds.Where(h => h.Value.Owner == b).Select(h => new { name = World.PortById(h.Key)?.Name, level = h.Value.Level, treasury = h.Value.Treasury }),
            applications = b.Apps.Select(x => new { captainId = x.Id, nick = x.Nick }),
        };
    }

    // ---- люди: рейтинг и почта ---------------------------------------------------

    object Rating()
    {
        var all = AllCaps().ToList();
        int Earned(Cap c) => c.P != null ? c.P.Gold + c.P.Bank : c.Earned;
        IEnumerable<object> Top(Func<Cap, int> by) => all.OrderByDescending(by).Take(10).Select(c => new
        {
            id = c.Id, nick = c.Nick, level = c.Level, kills = c.Kills, deaths = c.Deaths, gold = c.P?.Gold ?? c.Earned, earned = Earned(c), traded = c.Traded,
        });
        return new
        {
            players = new { kills = Top(c => c.Kills), level = Top(c => c.Level * 100000 + c.Xp), gold = Top(Earned), trade = Top(c => c.Traded) },
            brotherhoods = bhs.Select(b =>
            {
                int ports = holds.Values.Count(h => h.Owner == b), kills = b.Members.Sum(m => m.Kills);
                return new { name = b.Name, tag = b.Tag, members = b.Members.Count, kills, ports, sieges = b.Sieges, score = kills + ports * 50 + b.Sieges * 10 };
            }).OrderByDescending(x => x.score),
            portsTotal = World.Ports.Count,
        };
    }

    void OnSocial(Player p, Cap c, int sub, int id, string text)
    {
        var t = CapById(id);
        bool none = t == null || t == c;
        string err = sub switch
        {
            0 => null,
            1 => none ? "Нет такого капитана" : asks.Contains((c, t)) ? "Уже звали" : Befriend(c, t),
            2 => none || !asks.Contains((t, c)) ? "Вас не звали" : Befriend(c, t),
            3 => none ? "Нет такого капитана" : Do(() => { asks.Remove((c, t)); asks.Remove((t, c)); }),
            4 => none ? "Нет такого капитана" : text.Trim().Length == 0 ? "Письмо пустое" : Write(c, t, text.Trim()),
            5 => none ? "Нет такого капитана" : Do(() => MarkRead(t, c)),
            6 => c.Notes.RemoveAll(n => n.Id == id) > 0 ? null : "Нет такой вести",
            _ => "Не знаю такого действия",
        };
        if (err != null) Error(p, err);
        Send(p, new PacketWriter(34).Json(SocialState(c)).Done());
        foreach (var n in c.Notes) n.Read = true;
        if (t != null && t != c && sub is 1 or 2 or 4) Push(t, 34, SocialState(t));
    }

    string Befriend(Cap c, Cap t)
    {
        asks.Add((c, t));
        if (t.Acc == null) asks.Add((t, c));   // бот дружит со всеми
        if (asks.Contains((t, c))) Tell(t.Acc == null ? c : t, $"{(t.Acc == null ? t : c).Nick} теперь в друзьях");
        else Tell(t, $"{c.Nick} зовёт вас в друзья");
        return null;
    }

    string Write(Cap c, Cap t, string text)
    {
        MarkRead(t, c);   // ответил — значит прочёл
        letters.Add(new Letter { Id = letters.Count + 1, From = c, To = t, Text = text, At = Ms() });
        return null;
    }

    void MarkRead(Cap from, Cap to) { foreach (var l in letters.Where(l => l.From == from && l.To == to)) l.Read = true; }

    object SocialState(Cap c)
    {
        var mine = letters.Where(l => l.From == c || l.To == c).ToList();
        return new
        {
            dialogs = mine.GroupBy(l => l.From == c ? l.To : l.From).Select(g => new
            {
                id = g.Key.Id, nick = g.Key.Nick, unread = g.Count(l => l.To == c && !l.Read), preview = g.Last().Text,
                messages = g.Select(l => new { id = l.Id, mine = l.From == c, text = l.Text, at = l.At, read = l.Read || l.From == c }),
            }),
            notices = c.Notes.Select(n => new { id = n.Id, text = n.Text, at = n.At, read = n.Read }),
            friends = asks.Where(x => x.Item1 == c).Select(x => new { id = x.Item2.Id, nick = x.Item2.Nick, waiting = !asks.Contains((x.Item2, c)) }),
            requests = asks.Where(x => x.Item2 == c && !asks.Contains((c, x.Item1))).Select(x => new { id = x.Item1.Id, nick = x.Item1.Nick, waiting = false }),
            unread = mine.Count(l => l.To == c && !l.Read) + c.Notes.Count(n => !n.Read),
        };
    }

    // ---- дипломатия --------------------------------------------------------------

    static (Bh, Bh) Pair(Bh a, Bh b) => a.Id < b.Id ? (a, b) : (b, a);
    int Stance(Bh a, Bh b) => stances.GetValueOrDefault(Pair(a, b));

    void OnDiplo(Player p, Cap c, int sub, int id)
    {
        Bh me = c.Bh, them = bhs.FirstOrDefault(x => x.Id == id);
        if (sub != 0)
        {
            string err = me == null || c.Rank < 2 ? "Дипломатию ведёт глава братства" : them == null || them == me ? "Нет такого братства" : Diplo(me, them, sub);
            if (err != null) Error(p, err);
        }
        Send(p, new PacketWriter(31).Json(DiploState(c)).Done());
    }

    string Diplo(Bh me, Bh them, int sub)
    {
        int s = Stance(me, them);
        int offered = offers.GetValueOrDefault((them, me));
        void Set(int v) { stances[Pair(me, them)] = v; offers.Remove((me, them)); offers.Remove((them, me)); }
        string err = sub switch
        {
            1 => s == 1 ? "Война уже идёт" : Do(() => Set(1)),
            2 => s != 1 ? "Мир предлагают только врагу" : Do(() => offers[(me, them)] = 1),
            3 => offered != 1 ? "Мира вам не предлагали" : Do(() => Set(0)),
            4 => s != 0 ? "Союз — только из мира" : Do(() => offers[(me, them)] = 2),
            5 => offered != 2 ? "Союза вам не предлагали" : Do(() => Set(2)),
            6 => s != 2 ? "Союза нет" : Do(() => Set(0)),
            _ => "Не знаю такого действия",
        };
        if (err == null) foreach (var m in them.Members) Tell(m, $"[{me.Tag}] {me.Name}: {new[] { "", "объявили войну", "предлагают мир", "приняли мир", "предлагают союз", "приняли союз", "разорвали союз" }[sub]}");
        return err;
    }

    object DiploState(Cap c)
    {
        var me = c.Bh;
        var nations = new List<object>();
        for (int a = 1; a <= 6; a++)
            for (int b = a + 1; b <= 6; b++)
            {
                int v = a == 5 || b == 5 ? -100 : NationSeed.Where(x => x.Item1 == a && x.Item2 == b).Select(x => x.Item3).FirstOrDefault();
                nations.Add(new { a = World.NationNames[a], b = World.NationNames[b], value = v, war = v <= -50 });
            }
        return new
        {
            nations,
            brotherhoods = bhs.Where(b => b != me).Select(b =>
            {
                int s = me == null ? 0 : Stance(me, b);
                return new { id = b.Id, name = b.Name, tag = b.Tag, stance = s, stanceName = StanceNames[s],
                             offerFromThem = me == null ? 0 : offers.GetValueOrDefault((b, me)), offerFromUs = me == null ? 0 : offers.GetValueOrDefault((me, b)) };
            }),
            myNations = me == null ? new object[0] : Enumerable.Range(1, 6).Select(n => (object)new
                { nation = World.NationNames[n], value = me.Members.Where(m => m.P != null).Sum(m => Rep(TabsOf(m.P), n)) }).ToArray(),
            canAct = me != null && c.Rank >= 2,
        };
    }

    // ---- осады -------------------------------------------------------------------

    void OnSiege(Player p, Cap c, int sub, JsonNode a)
    {
        var b = c.Bh;
        var port = World.PortById(Int(a, "portId"));
        var h = port == null ? null : holds.GetValueOrDefault(port.Id);
        bool mine = b != null && h != null && h.Owner == b;
        string err = sub switch
        {
            0 => null,
            1 => Declare(c, port),
            2 => sieges.FirstOrDefault(s => s.Port == port) is SiegeRec s2 ? (Side(s2, c) != 0 ? "Вы уже в этой осаде" : Do(() => s2.Joined.Add(c))) : "Здесь осады нет",
            3 => Spoil(p, c, Int(a, "spoil")),
            5 => !mine || c.Rank < MinRank ? "Укреплять может помощник братства-хозяина" : h.Level >= MaxFort ? "Укреплено до предела"
                : b.Treasury < 300 * h.Level ? $"В казне мало золота: нужно {300 * h.Level}, есть {b.Treasury}" : Do(() => { b.Treasury -= 300 * h.Level; h.Level++; }),
            6 => !mine || c.Rank < MinRank ? "Обоз забирает помощник братства-хозяина" : h.Treasury <= 0 ? "В казне порта пусто"
                : Now < h.CollectAt ? "Обоз ещё не собран" : Do(() => { b.Treasury += h.Treasury; h.Treasury = 0; h.CollectAt = Now + CollectSeconds; }),
            7 => !mine || c.Rank < MinRank ? "Пошлину назначает помощник братства-хозяина" : Do(() => h.Tax = Math.Clamp(Int(a, "percent"), 0, TaxMax)),
            8 => LandParty(p, c),
            _ => "Не знаю такого действия",
        };
        if (sub != 0) Send(p, new PacketWriter(21).Json(new { result = new { ok = err == null, error = err ?? "" } }).Done());
        Send(p, new PacketWriter(20).Json(SiegeState(c)).Done());
    }

    string Why(Port x, SiegeRec s) => x == home ? "учебные воды — осаждать нельзя" : s != null ? "уже в осаде" : "";

    string Declare(Cap c, Port port)
    {
        var b = c.Bh;
        if (b == null) return "Осаду объявляет братство";
        if (c.Rank < MinRank) return "Объявлять может помощник и выше";
        if (port == null) return "Нет такого порта";
        var h = holds.GetValueOrDefault(port.Id);
        if (h != null && h.Owner == b) return "Порт и так ваш";
        if (Why(port, sieges.FirstOrDefault(s => s.Port == port)) is string why && why.Length > 0) return why;
        if (b.Treasury < SiegeCost) return $"В казне мало золота: нужно {SiegeCost}, есть {b.Treasury}";
        b.Treasury -= SiegeCost; b.Sieges++;
        int men = 40 * (h?.Level ?? 1);
        sieges.Add(new SiegeRec { Port = port, By = b, Ends = Now + 1800, Men = men, MenMax = men });
        if (h != null) foreach (var m in h.Owner.Members) Tell(m, $"[{b.Tag}] осаждает {port.Name}");
        return null;
    }

    int Side(SiegeRec s, Cap c) => c.Bh == s.By || s.Joined.Contains(c) ? 1 : c.Bh != null && holds.GetValueOrDefault(s.Port.Id)?.Owner == c.Bh ? 2 : 0;

    string LandParty(Player p, Cap c)
    {
        var s = sieges.FirstOrDefault(x => Side(x, c) == 1 && x.Men > 0);
        if (s == null) return "Вы не осаждаете ни один порт";
        if (Dist(p.X, p.Y, s.Port.DockX, s.Port.DockY) > LandingRadius) return $"До {s.Port.Name} далеко: шлюпки идут не дальше {LandingRadius:0}";
        if (Now < s.LandAt) return "Шлюпки ещё не готовы";
        s.Men = Math.Max(0, s.Men - p.Crew);
        s.LandAt = Now + LandSeconds;
        if (s.Men > 0) return null;
        // Гарнизон кончился — порт за осаждающими; осада висит, пока победитель выбирает награду.
        holds[s.Port.Id] = new Hold { Owner = s.By };
        s.Ends = Now + ClaimSeconds;
        foreach (var m in s.By.Members) Tell(m, $"{s.Port.Name} взят братством [{s.By.Tag}]");
        return null;
    }

    /// <summary>Награды за взятый порт — по числу побеждённой пехоты: золото в казну братства или жетоны себе.</summary>
    static (string Name, int Gold, int Tokens)[] Spoils(SiegeRec s) =>
        new[] { ($"{s.MenMax * 10} зол. в казну", s.MenMax * 10, 0), ($"{s.MenMax / 8} жетонов себе", 0, s.MenMax / 8) };

    SiegeRec Won(Bh b) => sieges.FirstOrDefault(s => s.Men == 0 && s.By == b && s.Ends > Now);

    string Spoil(Player p, Cap c, int i)
    {
        var s = Won(c.Bh);
        if (s == null) return "Выбирать нечего";
        var spoils = Spoils(s);
        if (i < 0 || i >= spoils.Length) return "Нет такой награды";
        c.Bh.Treasury += spoils[i].Gold;
        p.Tokens += spoils[i].Tokens;
        sieges.Remove(s);
        Purse(p);
        return null;
    }

    /// <summary>Раз в секунду — свежее состояние осады её сторонам: своих часов у окна нет.</summary>
    void SiegeTick(double now)
    {
        if (sieges.Count == 0 || now < siegePush) return;
        siegePush = now + 1;
        foreach (var c in AllCaps().Where(c => sieges.Any(s => Side(s, c) != 0)).ToList()) Push(c, 20, SiegeState(c));
    }

    object SiegeState(Cap c)
    {
        var b = c.Bh;
        sieges.RemoveAll(s => s.Ends <= Now);
        int myPorts = b == null ? 0 : holds.Values.Count(h => h.Owner == b);
        string[] Garrison(Hold h) => h == null ? new[] { "сторожевой бриг", "сторожевой шлюп" } : h.Owner.Members.Select(m => m.Nick).ToArray();
        return new
        {
            cost = SiegeCost, treasury = b?.Treasury ?? 0, myBh = b?.Id ?? 0, myRank = c.Rank, minRank = MinRank, maxLevel = MaxFort,
            myPorts, upkeep = 50 * myPorts, income = 0, landingRadius = LandingRadius, spoils = Won(b) is SiegeRec w ? Spoils(w).Select(x => x.Name) : null,
            ports = World.Ports.Select(x =>
            {
                var h = holds.GetValueOrDefault(x.Id);
                var s = sieges.FirstOrDefault(y => y.Port == x);
                int level = h?.Level ?? 1;
                bool mine = b != null && h?.Owner == b;
                var garrison = Garrison(h);
                return new
                {
                    id = x.Id, name = x.Name, owner = h == null ? x.NationName : $"[{h.Owner.Tag}] {h.Owner.Name}", mine, underSiege = s != null, level,
                    garrison, garrisonHp = garrison.Length * 130, garrisonNpc = h == null, treasury = h?.Treasury ?? 0,
                    taxPercent = h?.Tax ?? 0, taxMax = TaxMax, collectInMs = (long)Math.Max(0, ((h?.CollectAt ?? 0) - Now) * 1000), windowOpen = true, windowMsLeft = 0L, immuneMsLeft = 0L,
                    why = mine ? "" : Why(x, s), nextLevel = level < MaxFort ? level + 1 : 0, fortifyCost = 300 * level,
                };
            }),
            sieges = sieges.Select(s =>
            {
                var h = holds.GetValueOrDefault(s.Port.Id);
                int g = Garrison(h).Length;
                return new
                {
                    portId = s.Port.Id, portName = s.Port.Name, tag = s.By.Tag, name = s.By.Name, phase = s.Men > 0 ? 1 : 2, phaseName = s.Men > 0 ? "штурм" : "взят",
                    msLeft = (long)((s.Ends - Now) * 1000), level = h?.Level ?? 1, garrisonLeft = s.Men > 0 ? g : 0, garrisonTotal = g,
                    fortHp = 1000, fortMaxHp = 1000, landingPct = 100 - 100 * s.Men / s.MenMax, garrisonMen = s.Men, garrisonMenMax = s.MenMax,
                    landReadyInMs = (long)Math.Max(0, (s.LandAt - Now) * 1000), myParty = c.P?.Crew ?? 0, mySide = Side(s, c),
                    mine = s.By == b, outcome = s.Men > 0 ? 0 : 1, claimMsLeft = s.Men > 0 ? 0L : (long)((s.Ends - Now) * 1000),
                };
            }),
        };
    }

    // ---- награда за вход ---------------------------------------------------------

    void OnDaily(Player p, Cap c, int sub)
    {
        var today = DateTime.UtcNow.Date;
        bool can = c.Claimed != today, cont = c.Claimed >= today.AddDays(-1);
        if (sub == 1 && !can) Error(p, "Награда за сегодня уже получена — приходите завтра");
        else if (sub == 1)
        {
            c.Streak = cont ? c.Streak + 1 : 1;
            c.Claimed = today;
            p.Tokens += DailyT[(c.Streak - 1) % DailyT.Length];
            can = false; cont = true;
            Purse(p);
        }
        int day = can ? (cont ? c.Streak % DailyT.Length + 1 : 1) : (c.Streak - 1) % DailyT.Length + 1;
        object Reward(int d) => new { day = d, amount = DailyT[d - 1], title = "жетоны" };
        Send(p, new PacketWriter(36).Json(new
        {
            can, streak = cont ? c.Streak : 0, day, reward = Reward(day), cycle = Enumerable.Range(1, DailyT.Length).Select(Reward), tokens = p.Tokens,
        }).Done());
    }
}
