/*
 * Holds the fixed data and nested types for a naval battle client. Ships, combat and most game
 * state come from the server as messages; the client handles input, animation and reload timing.
 * Static arrays give per-class, per-cannon, per-nation and per-view values, and sibling arrays
 * share an index: Ships with ModelNames, Cannons with CannonNames, SailLevels with SailNames, and
 * PortTabNames with PortTabW and PortTabH. The [System.Serializable] classes with public fields
 * match the server's message shapes. A few statics are not readonly, so table data that arrives
 * later can replace them.
 */
using System.Collections.Generic;
using UnityEngine;

/// Морской бой NEW SEA. Корабли и состояние боя ведёт сервер;
/// клиент — ввод, анимация и таймер отката.
public partial class SeaClient : MonoBehaviour
{
    // ===== визуальные константы (фиксированы, как в оффлайн-одиночке) =======

    static ShipDef[] Ships = new[]
    {
        new ShipDef { name = "Шлюп",             maxSpeed = 62f, accel = 16f, decel = 22f, maxTurnRate = 1.05f, radius = 15f, gunsPerSide = 4,  cargoCap = 40  },
        new ShipDef { name = "Бриг",             maxSpeed = 52f, accel = 12f, decel = 18f, maxTurnRate = 0.78f, radius = 19f, gunsPerSide = 8,  cargoCap = 95  },
        new ShipDef { name = "Фрегат",           maxSpeed = 46f, accel =  9f, decel = 14f, maxTurnRate = 0.60f, radius = 23f, gunsPerSide = 16, cargoCap = 150 },
        new ShipDef { name = "Галеон",           maxSpeed = 37f, accel =  6f, decel = 10f, maxTurnRate = 0.42f, radius = 29f, gunsPerSide = 20, cargoCap = 280 },
        new ShipDef { name = "Флейт",            maxSpeed = 44f, accel = 10f, decel = 15f, maxTurnRate = 0.52f, radius = 27f, gunsPerSide = 8,  cargoCap = 420 },
        new ShipDef { name = "Линейный корабль", maxSpeed = 34f, accel =  6f, decel = 11f, maxTurnRate = 0.34f, radius = 36f, gunsPerSide = 40, cargoCap = 200 },
    };

    /// <summary>
    /// These three lines are not readonly and start from class constants. TablesMsg has fields with
    /// the same names (windTail, windHead, windBeam, broadsideArc, dockRadius), so a tables message
    /// can overwrite these values at runtime.
    /// </summary>
    static float dockRadius = DockRange;
    /// <summary>
    /// π / 4.5 ≈ 0.698 rad, which is 40 degrees, since 180 / 4.5 = 40.
    /// </summary>
    static float broadsideArc = (float)System.Math.PI / 4.5f;
    static float windTail = WindTail, windHead = WindHead, windBeam = WindBeam;

    /// <summary>
    /// Throttle values by sail setting, five entries with the same order as SailNames. Index 0 is
    /// the only negative value (-0.3), index 1 is zero, and the values then rise to 1 at index 4.
    /// </summary>
    static readonly float[] SailLevels = { -0.3f, 0f, 0.35f, 0.7f, 1f };
    /// <summary>
    /// ViewDist, ViewPitch and ViewNames share one view index and each have three entries. For
    /// example, view 2 sits 172 away at a 72-degree pitch, which is the farthest and steepest of
    /// the three.
    /// </summary>
    static readonly float[] ViewDist = { 44f, 98f, 172f };
    static readonly float[] ViewPitch = { 26f, 34f, 72f };
    static readonly string[] ViewNames = { "Ближний", "Обычный", "Сверху" };

    /// <summary>
    /// Model names per ship class, in the same order as Ships (six each). Class 3 picks both
    /// Ships[3] and ModelNames[3].
    /// </summary>
    static readonly string[] ModelNames = { "Sloop", "Brig", "Frigate", "Galleon", "Fluyt", "ShipOfTheLine" };
    /// длина самого большого корпуса, м
    static float MaxHullLength = 60f;
    /// <summary>
    /// Indexed by nation number, with eight entries, matching the eight NationColors below. A
    /// nation id outside 0..7 has no entry in either array.
    /// </summary>
    static readonly string[] NationFlags = { "flag_neutral", "flag_spain", "flag_england", "flag_france", "flag_holland", "flag_pirate", "flag_portugal", "flag_trade" };
    /// <summary>
    /// Indexed by NameInfo.role. Index 4 holds an empty label.
    /// </summary>
    static readonly string[] RoleNames = { "Торговец", "Патруль", "Охрана порта", "Пират", "", "Гарнизон" };
    /// <summary>
    /// Same nation order as NationFlags. NationColors[i] and NationFlags[i] describe the same
    /// nation.
    /// </summary>
    static readonly Color[] NationColors =
    {
        new Color(0.79f, 0.64f, 0.15f), new Color(0.75f, 0.35f, 0.29f), new Color(0.35f, 0.50f, 0.75f),
        new Color(0.48f, 0.44f, 0.75f), new Color(0.75f, 0.54f, 0.29f), new Color(0.63f, 0.25f, 0.25f),
        new Color(0.35f, 0.66f, 0.45f), new Color(0.72f, 0.70f, 0.66f),
    };
    /// <summary>
    /// Six material names.
    /// </summary>
    static readonly string[] PaintMats = { "Hull", "Deck", "Port", "Trim", "Mast", "Sail" };

    /// <summary>
    /// Per-cannon ballistics: range, ball speed, angular spread and span.
    /// </summary>
    struct CannonDef { public float range, ballSpeed, spread, span; }
    /// <summary>
    /// Seven cannon types, in the same order as the seven CannonNames. Dividing range by ball speed
    /// gives flight time at full range: type 0 takes 330 / 440 = 0.75, and type 3 takes 880 / 470 ≈
    /// 1.87. Type 3 also has the tightest spread (0.020).
    /// </summary>
    static readonly CannonDef[] Cannons =
    {
        new CannonDef { range = 330f, ballSpeed = 440f, spread = 0.045f, span = 12f },
        new CannonDef { range = 400f, ballSpeed = 430f, spread = 0.050f, span = 12f },
        new CannonDef { range = 470f, ballSpeed = 420f, spread = 0.055f, span = 12f },
        new CannonDef { range = 880f, ballSpeed = 470f, spread = 0.020f, span = 14f },
        new CannonDef { range = 560f, ballSpeed = 410f, spread = 0.060f, span = 14f },
        new CannonDef { range = 640f, ballSpeed = 400f, spread = 0.065f, span = 14f },
        new CannonDef { range = 720f, ballSpeed = 390f, spread = 0.070f, span = 16f },
    };

    /// <summary>
    /// Opaque RGB tints for sea, wreck, gunfire and stone effects. The Color constructor with three
    /// arguments sets alpha to 1.
    /// </summary>
    static readonly Color FoamColor = new Color(0.93f, 0.96f, 0.98f);
    static readonly Color WoodColor = new Color(0.42f, 0.28f, 0.16f);
    static readonly Color SootColor = new Color(0.26f, 0.25f, 0.24f);
    static readonly Color FlashColor = new Color(1f, 0.78f, 0.34f);
    static readonly Color DustColor = new Color(0.80f, 0.72f, 0.54f);
    static readonly Color StoneColor = new Color(0.60f, 0.58f, 0.55f);
    static readonly Color SmokeColor = new Color(0.78f, 0.78f, 0.74f);
    static readonly Color SplashColor = new Color(0.72f, 0.86f, 0.92f);

    /// <summary>
    /// Tab label sets for three tabbed panels. The tab index picks the entry, so each array's
    /// length caps the number of tabs.
    /// </summary>
    static readonly string[] BranchNames = { "Бой", "Море и торг", "Производство" };
    static readonly string[] PeopleTabs = { "Потопления", "Уровень", "Заработок", "Торговля", "Братства", "Почта" };
    static readonly string[] BhTabs = { "Главное", "Состав" };

    /// <summary>
    /// Shared interface palette. Ink is the only entry with alpha below 1 (0.82), so what is behind
    /// it shows through slightly.
    /// </summary>
    static readonly Color Ink = new Color(0.05f, 0.08f, 0.12f, 0.82f);
    static readonly Color Gold = new Color(0.92f, 0.78f, 0.35f);
    static readonly Color Good = new Color(0.45f, 0.90f, 0.50f);
    static readonly Color Warn = new Color(1f, 0.62f, 0.45f);
    static readonly Color Dim = new Color(0.72f, 0.76f, 0.80f);
    /// <summary>
    /// A RectOffset with all four sides at 0, for styles that should add no padding or margin.
    /// </summary>
    static readonly RectOffset NoPadding = new RectOffset(0, 0, 0, 0);

    /// Правая шапка: вкладки в один ряд подписями — сколько короткое имя умещается; хватит ширины — подписи, нет — иконки с подсказкой.
    static readonly TopButton[] TopButtons =
    {
        new TopButton { full = HudLayout.BarLabels[0], hint = "Карта мира (K)", key = KeyCode.K },
        new TopButton { full = HudLayout.BarLabels[1], hint = "Книга капитана (C)", key = KeyCode.C },
        new TopButton { full = HudLayout.BarLabels[2], hint = "Братство (B)", key = KeyCode.B },
        new TopButton { full = HudLayout.BarLabels[3], hint = "Рейтинги и почта (P)", key = KeyCode.P },
        new TopButton { full = HudLayout.BarLabels[4], hint = "Дипломатия (L)", key = KeyCode.L },
        new TopButton { full = HudLayout.BarLabels[5], hint = "Осады (O)", key = KeyCode.O },
        new TopButton { full = HudLayout.BarLabels[6], hint = "Награда за вход (N)", key = KeyCode.N },
        new TopButton { full = HudLayout.BarLabels[7], hint = "Настройки (F1)", key = KeyCode.F1 },
    };
    /// <summary>
    /// One header button. The full label comes from HudLayout.BarLabels by the same index as its
    /// position in TopButtons, so reordering either list pairs labels with the wrong hint and key.
    /// </summary>
    struct TopButton { public string full, hint; public KeyCode key; }

    /// <summary>
    /// Static per-class ship stats. TblShipRow carries the same fields plus hull dimensions.
    /// </summary>
    struct ShipDef
    {
        public string name;
        public float maxSpeed, accel, decel, maxTurnRate, radius;
        public int gunsPerSide, cargoCap;
    }

    /// <summary>
    /// The trailing underscore keeps this name apart from UnityEngine.Screen, which a nested type
    /// called Screen would hide inside this class.
    /// </summary>
    enum Screen_ { Login, Register, Reset, Connecting, Playing }
    /// <summary>
    /// Per-ship view state kept between frames: scene objects, the label, which class model is
    /// loaded, and the from/to pose pair used to move between two server positions over time.
    /// </summary>
    class ShipView
    {
        /// <summary>
        /// Root transform that the interpolated position and heading move.
        /// </summary>
        public Transform tr;
        public Transform label;
        public TextMesh text;
        public Renderer body;
        public Renderer[] renderers;
        /// <summary>
        /// Tells whether this view currently has a flag attached.
        /// </summary>
        public bool hasFlag;
        /// какого класса ставится модель: смена класса меняет модель и размер
        public int cls = -1;
        /// подъём подписи над мачтами
        public float labelUp = 26f;
        /// под какую версию формы стоит метка: перерисовать её будет только при новой версии
        public int shownRev = -1;
        /// видел ли живой корабль: "впервые вижу" это не "мёртв"
        public bool seenOnce;
        /// точка, от которой корабль идёт к новой позиции с сервера
        public float fromX, fromY, fromH;
        /// в какое время начался переход
        public float fromAt;
        /// точка, к которой идёт корабль
        public float toX, toY, toH;
        /// <summary>
        /// A third position and heading triple, kept next to the from and to points.
        /// </summary>
        public float atX, atY, atH;
        public float toAt;
    }
    /// <summary>
    /// One input step tagged with a sequence number and its time slice dt. It holds the intent
    /// (throttle, rudder, autopilot) and the wind point exactly as the step used them.
    /// </summary>
    struct PendingStep
    {
        public uint seq;
        public float dt;
        /// намерение ровно как его читает шаг: ручка, руль, автопилот
        /// и точка ветра на момент этого шага
        public float throttle;
        public float rudder;
        public bool auto;
        public float wx, wy;
    }

    /// имя, нация и роль корабля приезжают отдельной строкой
    class NameInfo
    {
        public string tag = "";
        public string nick = "";
        public int nation;
        public int role;
        public string paint = Paint.None;
        /// версия строки: по ней клиент узнаёт, что её нужно перерисовать
        public int rev;
    }
    /// <summary>
    /// Reply to login, registration and similar auth requests. When ok is false, error holds the
    /// reason; token and nick belong to a successful reply.
    /// </summary>
    [System.Serializable] public class AuthMsg
    {
        public bool ok;
        public string error, token, nick;
        public bool tutorial;
    }
    /// <summary>
    /// Mulberry32 generator on 32-bit unsigned state. The same seed always gives the same sequence
    /// of floats, so visuals seeded from shared numbers repeat identically.
    /// </summary>
    class Mulberry32
    {
        uint a;
        public Mulberry32(uint seed) { a = seed; }
        public float Next()
        {
            // The state moves by a fixed odd step on each call. uint addition wraps modulo 2^32,
            // because C# is unchecked by default.
            a += 0x6D2B79F5u;
            uint t = a;
            t = (t ^ (t >> 15)) * (t | 1u);
            // In C#, + binds tighter than ^, so this is (t + product) ^ t, and all multiplication
            // wraps at 32 bits.
            t = t + (t ^ (t >> 7)) * (t | 61u) ^ t;
            // Dividing a uint by 2^32 gives a value from 0 up to just below 1. For example, t =
            // 2^31 gives 0.5.
            return (float)((t ^ (t >> 14)) / 4294967296.0);
        }
    }
    /// <summary>
    /// One cannonball: start point, constant velocity, its scene object, and a flag cleared once it
    /// is finished.
    /// </summary>
    class Ball
    {
        public float x0, y0, vx, vy;
        public GameObject view;
        public bool alive = true;
    }
    /// <summary>
    /// A group of balls fired together under one id. bornTime plus life gives the time the volley
    /// ends. The list reference is readonly, but its contents can still change.
    /// </summary>
    class Volley
    {
        public uint id;
        public float bornTime, life, power;
        public readonly List<Ball> balls = new List<Ball>();
    }

    // ===== таблицы кораблей и пушек с сервера ===============================

    [System.Serializable] public class TblShipRow
    {
        /// <summary>
        /// Mirrors ShipDef field for field, and adds length, beam and mast count.
        /// </summary>
        public string name;
        public float maxSpeed, accel, decel, maxTurnRate, radius;
        public int gunsPerSide, cargoCap;
        public float length, beam;
        public int masts;
    }

    /// <summary>
    /// Same four fields as CannonDef, so rows can map one-to-one onto Cannons.
    /// </summary>
    [System.Serializable] public class TblCannonRow
    {
        public float range, ballSpeed, spread, span;
    }

    /// Таблицы целиком: корабли, пушки, ветер, борт и радиус причала.
    [System.Serializable] public class TablesMsg
    {
        /// <summary>
        /// Tables message header number.
        /// </summary>
        public int v;
        public TblShipRow[] ships;
        public TblCannonRow[] cannons;
        public float windTail, windHead, windBeam;
        public float broadsideArc;
        public float dockRadius;
    }

    /// <summary>
    /// One smoke or dust cloud. Its age is the current time minus born, and it lasts for life.
    /// </summary>
    class Puff
    {
        public Vector3 at;            // местная точка, где встал дым
        public float born;
        public float life;            // сколько живёт облако
        public float from, to;        // размер: рождается from, растёт до to
        public float rise;
        public Vector3 fly;           // куда дрейфует
        public float heavy;
        public Color color;
        public GameObject view;
    }

    /// <summary>
    /// Here nation is a string, while MapPort and FortInfo carry nation as an int.
    /// </summary>
    [System.Serializable] public class PortBrief { public int id; public string name; public string nation; public bool shipyard; }

    /// <summary>
    /// One market line. stock is the port's supply and held is what the ship carries.
    /// </summary>
    [System.Serializable] public class GoodRow
    {
        public int id;
        public string name;
        /// сколько платит это место за штуку, сколько стоит купить
        public int buy, sell, stock, held;
        /// role — роль товара в порту, kind — группа товара
        public string role, kind;
    }

    static readonly string[] SailNames = { "Задний", "Убраны", "Малый", "Средний", "Полный" };
    static readonly string[] CannonNames = { "6 ф", "9 ф", "12 ф", "батарея", "18 ф", "24 ф", "32 ф" };

    /// <summary>
    /// Hull repair offer: hp to restore and its cost.
    /// </summary>
    [System.Serializable] public class RepairInfo { public int hp, cost; }
    /// <summary>
    /// One ammo type with price, amount carried, and a free-text note.
    /// </summary>
    [System.Serializable] public class AmmoRow { public int type; public string name; public int price, held; public string note; }
    /// <summary>
    /// One cannon offer. owned, fits, allowed, inShop and canAdd are separate server flags, so the
    /// client can show why a gun can or cannot be fitted.
    /// </summary>
    [System.Serializable] public class CannonRow
    {
        public int type;
        public string name;
        public int price, damage, range;
        public float reload;
        public bool owned;
        public int full;
        public int fits;
        public bool allowed;
        public int rearm;
        public bool inShop, canAdd;
    }
    /// деталь постройки: сколько нужно и сколько есть
    [System.Serializable] public class PartRow { public string name; public int need, have; }
    /// <summary>
    /// One ship class that can be built, its gold and time cost, and the parts it needs with
    /// need/have counts.
    /// </summary>
    [System.Serializable] public class BuildRow { public int cls, gold, minutes; public string name; public PartRow[] parts; }
    /// <summary>
    /// A ship order in progress. leftMs is the remaining time and ready marks completion.
    /// </summary>
    [System.Serializable] public class OrderRow { public int id; public string name, portName; public bool here; public int leftMs; public bool ready; }
    /// <summary>
    /// One ship in the fleet, with hp, guns, crew and cargo each given as a current and maximum
    /// pair.
    /// </summary>
    [System.Serializable] public class FleetRow { public int id, cls; public string name, portName; public bool here, wrecked; public int hp, maxHp, guns, gunSlots, crew, crewMax, cargo, cargoCap; public string cannon; }
    /// ремесло: рецепт и чего для него не хватает
    [System.Serializable] public class CraftRow { public int index, count, gold, can; public string @out; public PartRow[] from; }
    /// литейный двор: пушки и снаряды на отливку
    [System.Serializable] public class CastGunRow { public int cannon, iron, boards, gold, buyPrice, can; public string name; }
    /// <summary>
    /// Ammo cast in batches. can is the server's count or flag for what can be made now.
    /// </summary>
    [System.Serializable] public class CastAmmoRow { public int ammo, batch, iron, powder, gold, buyPrice, can; public string name; }
    /// <summary>
    /// Stocks of iron, boards and powder, plus the gun and ammo recipes that use them.
    /// </summary>
    [System.Serializable] public class CastList { public int iron, boards, powder; public CastGunRow[] guns; public CastAmmoRow[] ammo; }
    /// <summary>
    /// Cost of a full repair in gold and parts.
    /// </summary>
    [System.Serializable] public class CapitalRepairMsg { public int gold; public PartRow[] parts; }

    /// состояние порта целиком
    [System.Serializable] public class PortStateMsg
    {
        /// <summary>
        /// One message that carries the whole port screen: market, hold, hull, crew, ammo, guns,
        /// shipyard, fleet, crafting, casting and repair. Sections that don't apply may be null or
        /// empty.
        /// </summary>
        public PortBrief port;
        public GoodRow[] goods;
        public int gold, cargoUsed, cargoCap;
        public string owner;
        public int hp, maxHp;
        public RepairInfo repair;
        public bool wrecked;
        public int crew, crewMax, ammoType, ammoTotal, ammoCap;
        public AmmoRow[] ammo;
        public int guns, gunSlots, gunsPort, gunsStarboard;
        public CannonRow[] cannons;
        public bool hasStore;
        public int bank;
        public BuildRow[] build;
        public OrderRow[] orders;
        public FleetRow[] fleet, fleetAll;
        public CraftRow[] craft;
        public CastList cast;
        public CapitalRepairMsg capitalRepair;
    }
    /// <summary>
    /// Generic result of a port action. error explains a failure when ok is false.
    /// </summary>
    [System.Serializable] public class PortResultMsg { public bool ok; public string error; public bool tutorial; }

    // ===== склад и прокачка верфи ==========================================
    [System.Serializable] public class StoreGood { public int id; public string name; public int stored, held; }
    /// <summary>
    /// Count of guns stored by cannon type.
    /// </summary>
    [System.Serializable] public class StoreGun { public int type; public string name; public int stored; }
    /// <summary>
    /// Next storage upgrade: price and the capacity it gives.
    /// </summary>
    [System.Serializable] public class StoreUpgrade { public int price, cap; }
    [System.Serializable] public class StoreOnShip { public int type; public string name; public int guns, slots; }
    [System.Serializable] public class StoreHold { public int used, cap; }
    /// <summary>
    /// Warehouse state. exists and canBuild decide between showing the build offer and the
    /// contents. level and maxLevel bound the upgrades.
    /// </summary>
    [System.Serializable] public class StoreMsg
    {
        public bool exists, canBuild;
        public int built, max, price, firstCap, gold, level, maxLevel, cap, used;
        public StoreUpgrade upgrade;
        public StoreHold hold;
        public StoreGood[] goods;
        public StoreGun[] guns;
        public StoreOnShip onShip;
    }

    // ===== достижения =====================================================
    [System.Serializable] public class AchRow { public string name, desc; public bool got; public int xp, gold; }
    /// <summary>
    /// Experience and achievements awarded in one event.
    /// </summary>
    [System.Serializable] public class AwardMsg { public int xp, levelUp; public AchRow[] achievements; }

    /// Нехватка и избыток товаров порта.
    [System.Serializable] public class PortOverview
    {
        /// <summary>
        /// Here deficit and surplus are int arrays, while MapPort carries the same lists as string
        /// arrays.
        /// </summary>
        public int id;
        /// товары с нехваткой (порт берёт)
        public int[] deficit;
        /// товары с избытком (порт продаёт)
        public int[] surplus;
        /// хозяин порта: пустая строка значит порт ничей
        public string owner;
    }
    /// <summary>
    /// Wraps the array inside an object. Unity's JsonUtility, for one, cannot read a bare top-level
    /// array.
    /// </summary>
    [System.Serializable] public class OverviewWrap { public PortOverview[] items; }

    /// порт на карте мира: позиция, нация и что в нём есть
    [System.Serializable] public class MapPort
    {
        public int id;
        public string name;
        public float x, y;
        public int nation;
        public string owner;
        public bool shipyard;
        public string[] surplus, deficit;
        /// в этом порту есть свой склад
        public bool store;
        /// свой флот в этом порту
        public int fleet;
        public bool windowOpen;
        public float windowInMs;
        /// ранг укрепления
        public int level;
        /// этот порт держит моё братство
        public bool mine;
        /// налог гавани
        public float taxPercent;
    }
    /// <summary>
    /// Wrapper around the world map port list.
    /// </summary>
    [System.Serializable] public class MapMsg { public MapPort[] ports; }

    /// Форт у порта: прочность, осада, ранг, стволы и хозяин.
    [System.Serializable] public class FortInfo
    {
        /// <summary>
        /// Fort hp is a float, while ship hp fields elsewhere are ints.
        /// </summary>
        public int id, nation;
        public float x, y;
        public float hp, maxHp;
        public bool siege;
        /// ранг укрепления
        public int level;
        /// число стволов
        public int guns;
        public int ownerBh;
        public string ownerTag, ownerName;
        public int crew;
    }
    /// <summary>
    /// Object wrapper around the fort list, the same shape as OverviewWrap.
    /// </summary>
    [System.Serializable] public class FortsWrap { public FortInfo[] items; }

    /// Ежедневная награда за вход. `can` — забрать можно; `streak` — серия сейчас;
    /// `day` — какая награда идёт по счёту сегодня; `reward` — её состав; `cycle` — вся цепочка;
    /// `tokens` — жетоны в сумке.
    [System.Serializable] public class DailyReward { public int day; public int amount; public string title; }
    /// <summary>
    /// The reward shape used both for today's entry and for each entry of the full cycle.
    /// </summary>
    [System.Serializable] public class DailyMsg { public bool can; public int streak, day; public DailyReward reward; public DailyReward[] cycle; public int tokens; }

    // ===== производство ===================================================
    /// одна постройка порта — `good` различает строки
    [System.Serializable] public class BuildingRow
    {
        /// <summary>
        /// Output per hour and gold per unit of a building, plus the price of the next level in
        /// upgrade.
        /// </summary>
        public int id, good;
        public string name;
        public int level;
        /// постройка в этом порту
        public bool here;
        /// где постройка, если в другом порту; пустая строка — тут
        public string portName;
        public int perHour, goldPerUnit;
        /// во сколько монет встанет следующий уровень
        public int upgrade;
    }
    /// что в порту можно построить: материал, стоимость и уже ли стоит
    [System.Serializable] public class CanBuildRow { public int good; public string name, material; public int cost; public bool already; }
    /// <summary>
    /// Port production screen: licences and slots limit how many buildings can exist, and
    /// licencePrice and licenceRep are the cost of another licence.
    /// </summary>
    [System.Serializable] public class ProductionMsg
    {
        public string port;
        public int gold, licences, slots, max, licencePrice, licenceRep, rep, victuals;
        public string settled;
        public BuildingRow[] buildings;
        public CanBuildRow[] canBuild;
    }

    // ===== дипломатия наций и братств =====================================
    /// Отношение двух наций.
    [System.Serializable] public class NationRel { public string a, b; public int value; public bool war; }
    /// отношение братства: stance — уровень, stanceName — готовое слово сервера
    [System.Serializable] public class BhRel { public int id; public string name, tag; public int stance; public string stanceName; public int offerFromThem, offerFromUs; }
    /// моё отношение к нации
    [System.Serializable] public class MyNationRel { public string nation; public int value; }
    /// <summary>
    /// canAct tells whether the player may change diplomatic relations.
    /// </summary>
    [System.Serializable] public class DiplomacyMsg { public NationRel[] nations; public BhRel[] brotherhoods; public MyNationRel[] myNations; public bool canAct; }
    /// <summary>
    /// A governor contract, with the same fields as the tavern Contract minus kind.
    /// </summary>
    [System.Serializable] public class GovContract { public string title, detail; public int reward; public bool done; }
    [System.Serializable] public class GovBh { public string name, tag, nationName; public bool mine; }
    /// <summary>
    /// Flag choice. names and hints are parallel lists of choices; pirate, mayPirate and pirateRep
    /// cover the pirate flag option.
    /// </summary>
    [System.Serializable] public class GovFlag { public int kind; public string[] names, hints; public string own; public bool pirate, mayPirate; public int pirateRep; }
    /// Резиденция губернатора: флаг, репутация, служба и контракты.
    [System.Serializable] public class GovernorMsg
    {
        /// <summary>
        /// When exists is false, why holds the server's reason and most other fields are unused.
        /// </summary>
        public bool exists;
        public string why;
        public GovFlag flag;
        public string nationName;
        public int rep;
        public string repLabel;
        public int need;
        public bool canEnlist, serving;
        public string servingOther;
        public int discount;
        public float sellBonus;
        public GovBh bh;
        public GovContract contract, offer;
    }

    // ===== рейтинги: топы капитанов по четырём срезам + братства =====
    [System.Serializable] public class RatingPlayer { public int id; public string nick; public int level, kills, deaths, gold, earned, traded; }
    /// <summary>
    /// A brotherhood's ranking row and its total score.
    /// </summary>
    [System.Serializable] public class RatingBh { public string name, tag; public int members, kills, ports, sieges, score; }
    /// <summary>
    /// Four separate top lists, one per ranking category.
    /// </summary>
    [System.Serializable] public class RatingPlayers { public RatingPlayer[] kills, level, gold, trade; }
    /// portsTotal - сколько причалов всего в мире
    [System.Serializable] public class RatingMsg { public RatingPlayers players; public RatingBh[] brotherhoods; public int portsTotal; }

    // ===== письма ========================================================
    [System.Serializable] public class MailMsgRow { public int id; public bool mine; public string text; public long at; public bool read; }
    /// <summary>
    /// One mail thread with one correspondent. unread and preview summarise the messages.
    /// </summary>
    [System.Serializable] public class Dialog { public int id; public string nick; public MailMsgRow[] messages; public int unread; public string preview; }

    // ===== уведомления и друзья ==========================================
    [System.Serializable] public class Notice { public int id; public string text; public long at; public bool read; }
    /// <summary>
    /// waiting marks a pending friend request.
    /// </summary>
    [System.Serializable] public class FriendRow { public int id; public string nick; public bool waiting; }
    /// <summary>
    /// The social panel in one message: mail threads, notices, friends, incoming requests, and a
    /// total unread count.
    /// </summary>
    [System.Serializable] public class SocialMsg { public Dialog[] dialogs; public Notice[] notices; public FriendRow[] friends, requests; public int unread; }

    // ===== осады ==========================================================
    [System.Serializable] public class SiegeTribute { public string tag; public long msLeft; }
    /// `level` — уровень укрепления
    [System.Serializable] public class SiegePort
    {
        /// <summary>
        /// A port as the siege screen sees it. Durations are millisecond counts given as long.
        /// </summary>
        public int id;
        public string name, owner;
        public bool mine, underSiege;
        public int level;
        public string[] garrison;
        public int garrisonHp;
        public bool garrisonNpc;
        public int treasury;
        public int taxPercent, taxMax;
        public long collectInMs;
        public bool windowOpen;
        public long windowMsLeft, immuneMsLeft;
        public SiegeTribute tribute;
        public string why;
        /// следующий ранг укрепления и во сколько монет он встанет
        public int nextLevel;
        public int fortifyCost;
    }
    [System.Serializable] public class SiegeRow
    {
        /// <summary>
        /// One active siege, tracked by phase, time left, garrison and fort hp, landing progress as
        /// a percentage, and the player's own part and side.
        /// </summary>
        public int portId;
        public string portName, tag, name;
        public int phase;
        public string phaseName;
        public long msLeft;
        /// ранг укрепления
        public int level;
        public int garrisonLeft, garrisonTotal, fortHp, fortMaxHp;
        public int landingPct;
        public int garrisonMen, garrisonMenMax;
        public long landReadyInMs;
        public int myParty, mySide;
        public bool mine;
        public int outcome;
        public long claimMsLeft;
    }
    [System.Serializable] public class SiegeMsg
    {
        /// <summary>
        /// Siege-wide numbers for the player's brotherhood: rank limits, owned ports, upkeep
        /// against income, and the landing radius.
        /// </summary>
        public int cost, treasury, myBh, myRank, minRank, maxLevel, myPorts, upkeep, income;
        public string[] spoils;
        public SiegePort[] ports;
        public SiegeRow[] sieges;
        public float landingRadius;
    }
    /// <summary>
    /// Siege events carry only a PortResultMsg.
    /// </summary>
    [System.Serializable] public class SiegeEventMsg { public PortResultMsg result; }

    // ===== аукцион и заказы ===============================================
    /// лот: kind 0 товар / 1 судно / 2 пушка; у пушки сторона
    [System.Serializable] public class Lot
    {
        /// <summary>
        /// For kind 2 (a cannon), side tells which side of the ship it goes on. mine marks the
        /// player's own lots.
        /// </summary>
        public int id, kind;
        public string title, detail;
        public int price, side;
        public string seller;
        public bool mine;
    }
    /// <summary>
    /// Cargo the player can put up for sale, by good id and quantity.
    /// </summary>
    [System.Serializable] public class AuctionCargo { public int good; public string name; public int qty; }
    /// <summary>
    /// A ship the player can put up for sale.
    /// </summary>
    [System.Serializable] public class AuctionShip { public int id, cls; public string name, detail; }

    /// <summary>
    /// Buy-order options for goods, guns and ships. min is the lowest allowed order value.
    /// </summary>
    [System.Serializable] public class OrderGood { public int good; public string name; public int min; }
    [System.Serializable] public class OrderGun { public int cannon; public string name; public int min; }
    [System.Serializable] public class OrderShipRow { public int cls; public string name; public int min; }
    /// <summary>
    /// The auction panel: lots plus everything the player can list or order, and the fee
    /// percentage.
    /// </summary>
    [System.Serializable] public class AuctionMsg
    {
        public string port;
        public int gold, feePercent;
        public bool hasStore;
        public Lot[] lots;
        public AuctionCargo[] cargo;
        public AuctionShip[] ships;
        public OrderGood[] orderGoods;
        public OrderGun[] orderGuns;
        public OrderShipRow[] orderShips;
    }

    // ===== таверна и контракты ============================================
    [System.Serializable] public class Contract { public string kind; public string title, detail; public int reward; public bool done; }

    /// <summary>
    /// Tavern state: crew hiring, the current and offered contract, whether delivery is possible,
    /// and rumour lines.
    /// </summary>
    [System.Serializable] public class TavernMsg
    {
        public int gold, crew, crewMax, hirePrice;
        public Contract contract, offer;
        public bool canDeliver;
        public string[] rumors;
    }
    /// Пара «сейчас/максимум» для полос состояния.
    [System.Serializable] public class Pair { public int now, max; }
    /// <summary>
    /// One skill, with rank out of maxRank and its branch index.
    /// </summary>
    [System.Serializable] public class SkillRow { public int id, branch, rank, maxRank, bonus; public string name, desc; }
    [System.Serializable] public class RepRow { public int id, value; public string nation, label; public bool hostile; }
    /// <summary>
    /// The captain book. xpCur and xpNeed give progress to the next level, and xpRatio comes with
    /// them already computed.
    /// </summary>
    [System.Serializable] public class CaptainMsg
    {
        public string nick, ship, paint;
        public int accountId;
        public int level, maxLevel, xp, xpCur, xpNeed, gold, goldEarned, tokens;
        public float xpRatio;
        public int shipClass, hp, maxHp;
        public int kills, deaths, streak, goodsTraded, portsVisited, portsTotal;
        public string hours;
        public string brotherhood;
        public int bhId, renameCost;
        public int skillPoints, spent;
        public SkillRow[] skills;
        public AchRow[] achievements;
        public RepRow[] reputation;
        public Pair crew, guns;
    }
    /// <summary>
    /// A brotherhood member. rankName is sent alongside the numeric rank.
    /// </summary>
    [System.Serializable] public class BhMember { public int id; public string nick; public int rank; public string rankName; }
    [System.Serializable] public class BhApplication { public int captainId; public string nick; }
    [System.Serializable] public class BhInvite { public int bhId; public string from, name; }
    [System.Serializable] public class BhPort { public string name; public int level, treasury; }
    /// <summary>
    /// Before the player joins, only inBrotherhood, gold, cost and invite are meaningful.
    /// </summary>
    [System.Serializable] public class BhStateMsg
    {
        public bool inBrotherhood;
        public int gold, cost;
        public BhInvite invite;
        // поля ниже — только когда человек уже в братстве
        public int id, treasury, myRank, maxMembers;
        public string name, tag;
        /// сервер присылает читаемые имена рангов
        public BhMember[] members;
        public string founder;
        public string[] deputies;
        public string description;
        public string nationName;
        public BhPort[] ports;
        public BhApplication[] applications;
    }

    /// <summary>
    /// Counters: how many times seen, when last logged, and how many dumps.
    /// </summary>
    class ProbeInfo
    {
        public int seen;
        public float lastLog;
        public int dumped;
    }

    /// <summary>
    /// Reply to a password reset. via says how the reset was sent.
    /// </summary>
    [System.Serializable] class ResetReply
    {
        public bool ok;
        public string via;
        public string error;
    }

    /// <summary>
    /// Thirteen port tabs. PortTabW and PortTabH hold each tab's window size at the same index, so
    /// tab 11 opens at 430 × 230, the smallest window.
    /// </summary>
    static readonly string[] PortTabNames = { "Рынок", "Погреб", "Оружейная", "Корабль", "Склад", "Верфь",
        "Мастерская", "Таверна", "Аукцион", "Резиденция", "Здания", "Банк", "Красильня" };
    static readonly float[] PortTabW = { 660f, 520f, 660f, 620f, 620f, 640f, 620f, 560f, 660f, 560f, 620f, 430f, 640f };
    static readonly float[] PortTabH = { 470f, 380f, 430f, 470f, 440f, 470f, 430f, 420f, 460f, 400f, 440f, 230f, 500f };
    static readonly string[] AuctionTabs = { "Торг", "Выставить", "Заказать" };
    /// <summary>
    /// Eight compass points at 45-degree steps, starting from north and going clockwise. A
    /// direction maps to the sector whose index is its angle divided by 45, rounded.
    /// </summary>
    static readonly string[] WindNames = { "С", "СВ", "В", "ЮВ", "Ю", "ЮЗ", "З", "СЗ" };
}
