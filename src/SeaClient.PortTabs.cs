/*
 * Holds the client's connection, view and port-window state as fields, and draws the IMGUI tabs of
 * the port window: auction listing and ordering, the workshop with its foundry, and the warehouse.
 * Each tab reads a state object sent by the server (an AuctionMsg, portState or storeState) and
 * turns button clicks into requests through Auction, Make or Store; the listing and ordering
 * panels share the lotQty and lotPrice text fields. Buttons are greyed out through GUI.enabled
 * whenever the state shows the action can't be done, and GUI.enabled is set back to true after
 * each of them. Logging out first deletes the saved token, then a coroutine asks the server to
 * revoke it, closes the socket and reloads the scene.
 */
using System.Collections.Generic;
using NativeWebSocket;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;

public partial class SeaClient : MonoBehaviour {
    [Header("Сервер")]
    public string host = "game-server.example";
    float worldSize = 25000f;
    readonly Dictionary<uint, ShipView> ships = new Dictionary<uint, ShipView>();
    readonly Dictionary<uint, NameInfo> shipNames = new Dictionary<uint, NameInfo>();
    string myNick = "";
    readonly List<PendingStep> pending = new List<PendingStep>();
    int sail = 1, sailWanted = 1;
    /// <summary>
    /// -1 means the ship is not docked at any port.
    /// </summary>
    int dockedAt = -1;       // индекс порта, пока стоим у него
    string dockedName = "";
    int nearPort = -1;       // ближайший порт, для высадки
    string nearPortName = "";
    /// <summary>
    /// Starts at float.MaxValue so that any real distance measured to a port is smaller.
    /// </summary>
    float nearPortDist = float.MaxValue;
    string authError = "";
    string formLogin = "", formPass = "", formNick = "", formMail = "";
    bool remember = true;
    /// <summary>
    /// Seeded from the StaleSeconds constant, so it starts at that default.
    /// </summary>
    float staleLimit = StaleSeconds;
    float reconnectAt = -1f;
    string sessionToken = "";
    int myHullCls = -1;
    int dressedNation = -1;
    float lastComplaint = -99f;
    string hoverDoor = "";    // дверь под курсором — имя на экран
    bool showMinimap = true;
    int view = 1;
    float zoom = 1f;
    bool pitchFromView = true;
    float lastRight = -9f;     // двойное нажатие на правую кнопку
    [Header("Звук")] [Range(0, 1)] public float volume = 0.7f;
    [Header("Секторы обстрела")] public bool showArcs = true;
    readonly List<GameObject> arcParts = new List<GameObject>();
    readonly List<Renderer> arcSkins = new List<Renderer>();
    float fireUntil = -9f;
    readonly Tutorial tutorial = new Tutorial();
    bool wasSafe = true;
    string zoneWarn = "";
    float zoneWarnAt = -99f;
    float renderDelay = 0.25f;
    float snapGap = 0.25f;
    float lastSnapAt = -1f;

    readonly Dictionary<int, GameObject> models = new Dictionary<int, GameObject>();
    readonly Dictionary<int, Texture> flagTex = new Dictionary<int, Texture>();
    readonly Dictionary<long, Material> hullMats = new Dictionary<long, Material>();
    readonly Dictionary<int, Texture> sailTex = new Dictionary<int, Texture>();
    readonly Dictionary<long, Material> liveryMats = new Dictionary<long, Material>();
    readonly Dictionary<Material, Material> liveryBase = new Dictionary<Material, Material>();   // копия → материал префаба
    readonly Dictionary<long, Material> flagMats = new Dictionary<long, Material>();
    readonly List<Volley> volleys = new List<Volley>();
    float lastHitAt = -99f;
    float lastSalvoAt = -99f;
    readonly List<Puff> puffs = new List<Puff>();
    uint sparkSeed = 2463534242u;
    readonly Dictionary<long, Material> puffMats = new Dictionary<long, Material>();
    readonly Stack<GameObject> ballPool = new Stack<GameObject>(); // свободные ядра для повторного использования
    string portError = "";
    float portErrorAt = -99f;
    readonly Dictionary<int, PortOverview> overview = new Dictionary<int, PortOverview>();
    readonly Dictionary<int, MapPort> mapPorts = new Dictionary<int, MapPort>();
    readonly Dictionary<int, FortInfo> forts = new Dictionary<int, FortInfo>();
    readonly Dictionary<int, string> goodNames = new Dictionary<int, string>();
    readonly Dictionary<uint, Vector2> wrecks = new Dictionary<uint, Vector2>();
    readonly Dictionary<uint, Transform> wreckViews = new Dictionary<uint, Transform>();
    /// <summary>
    /// Text-field defaults for the auction panels; lotQty and lotPrice are shared by DrawListing
    /// and DrawOrdering, so a value typed in one panel is still there in the other.
    /// </summary>
    string taxPercent = "10", lotPrice = "1000", lotQty = "10";
    string bhName = "", bhTag = "", bhAmount = "1000", bhInviteNick = "";
    int pingMs = -1;       // пинг до сервера в миллисекундах
    float pingSentAt = -99f;
    string chatText = "";
    readonly List<Vector2> allies = new List<Vector2>();
    readonly List<string> log = new List<string>();
    readonly Dictionary<byte, ProbeInfo> probes = new Dictionary<byte, ProbeInfo>();
    float uiScale = 1f;
    readonly Hud hud = new Hud();
    float barLabelW = -1f;
    readonly List<Rect> uiAreas = new List<Rect>();
    int resetStep = 1;
    string resetWho = "", resetCode = "", resetNewPass = "", resetNote = "";
    string renameText = "";
    int talkWith = -1;
    string mailText = "";
    readonly List<string> newsLines = new List<string>(8);
    int portTab = -1; // -1: закрыто
    string bankAmount = "1000";
    string myPaint = Paint.None, paintDraft = Paint.None;

    /// <summary>
    /// Handles three store cases: no warehouse, an empty warehouse, or one row per good with a list
    /// button. The ship section below is drawn in every case, even when the port has no warehouse.
    /// </summary>
    void DrawListing(AuctionMsg a) {
        if (!a.hasStore) {
            GUILayout.Label("Склада здесь нет. Выставляют со склада этого порта, а не из трюма.");
        } else if (a.cargo == null || a.cargo.Length == 0) {
            GUILayout.Label("На складе пусто");
        } else {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Сколько", GUILayout.Width(60));
            // The second TextField argument caps input length: 6 characters for quantity, 9 for
            // price. Both are parsed by Amount only when a button is pressed.
            lotQty = GUILayout.TextField(lotQty, 6, GUILayout.Width(70));
            GUILayout.Label("Цена за лот", GUILayout.Width(90));
            lotPrice = GUILayout.TextField(lotPrice, 9, GUILayout.Width(90));
            GUILayout.EndHorizontal();
            foreach (var item in a.cargo) {
                GUILayout.BeginHorizontal();
                GUILayout.Label(item.name, GUILayout.Width(170));
                GUILayout.Label("на складе " + item.qty, GUILayout.Width(120));
                if (GUILayout.Button("Выставить", GUILayout.Width(110)))
                    Auction(AuctionOp_ListGoods, item.good, Amount(lotQty), Amount(lotPrice));
                GUILayout.EndHorizontal();
            }
        }
        GUILayout.Space(8);
        GUILayout.Label("Корабли в этом порту:");
        if (a.ships == null || a.ships.Length == 0) {
            GUILayout.Label("    нет");
            // With no ships there is nothing more to draw, so returning here also skips the loop.
            return;
        }
        foreach (var ship in a.ships) {
            GUILayout.BeginHorizontal();
            GUILayout.Label(ship.name, GUILayout.Width(170));
            GUILayout.Label(ship.detail, GUILayout.Width(230));
            if (GUILayout.Button("Выставить", GUILayout.Width(110)))
                Auction(AuctionOp_ListShip, ship.id, 0, Amount(lotPrice));
            GUILayout.EndHorizontal();
        }
    }

    /// <summary>
    /// The quantity and price fields sit above every group. Each of the three groups (goods, guns,
    /// ships) is skipped, header included, when its array is null.
    /// </summary>
    void DrawOrdering(AuctionMsg a) {
        GUILayout.BeginHorizontal();
        GUILayout.Label("Сколько", GUILayout.Width(60));
        lotQty = GUILayout.TextField(lotQty, 6, GUILayout.Width(70));
        GUILayout.Label("Плачу", GUILayout.Width(50));
        lotPrice = GUILayout.TextField(lotPrice, 9, GUILayout.Width(90));
        GUILayout.Label("вперёд, из своего золота", GUILayout.Width(200));
        GUILayout.EndHorizontal();
        if (a.orderGoods != null) {
            GUILayout.Space(4);
            GUILayout.Label("Товары:");
            foreach (var good in a.orderGoods) {
                GUILayout.BeginHorizontal();
                GUILayout.Label(good.name, GUILayout.Width(170));
                // Shows the row's min value next to the name, so the player can see it before
                // typing a price.
                GUILayout.Label("не ниже " + good.min, GUILayout.Width(120));
                if (GUILayout.Button("Заказать", GUILayout.Width(110)))
                    Auction(AuctionOp_OrderGoods, good.good, Amount(lotQty), Amount(lotPrice));
                GUILayout.EndHorizontal();
            }
        }
        if (a.orderGuns != null) {
            GUILayout.Space(6);
            GUILayout.Label("Орудия:");
            foreach (var gun in a.orderGuns) {
                GUILayout.BeginHorizontal();
                GUILayout.Label(gun.name, GUILayout.Width(170));
                GUILayout.Label("не ниже " + gun.min, GUILayout.Width(120));
                if (GUILayout.Button("Заказать", GUILayout.Width(110)))
                    Auction(AuctionOp_OrderGun, gun.cannon, 0, Amount(lotPrice));
                GUILayout.EndHorizontal();
            }
        }
        if (a.orderShips != null) {
            GUILayout.Space(6);
            GUILayout.Label("Корабли:");
            foreach (var row in a.orderShips) {
                GUILayout.BeginHorizontal();
                GUILayout.Label(row.name, GUILayout.Width(170));
                GUILayout.Label("не ниже " + row.min, GUILayout.Width(120));
                if (GUILayout.Button("Заказать", GUILayout.Width(110)))
                    Auction(AuctionOp_OrderShip, row.cls, 0, Amount(lotPrice));
                GUILayout.EndHorizontal();
            }
        }
    }

    /// <summary>
    /// Converts milliseconds to a short label using integer division, which truncates. For example,
    /// 45000 gives minutes 0, so the result is "45 с"; 125000 gives minutes 2, so the result is "2
    /// мин" and the extra 5 seconds are dropped.
    /// </summary>
    static string Left(int ms) {
        int minutes = ms / 60000;
        if (minutes < 1) return (ms / 1000) + " с";
        return minutes + " мин";
    }

    /// <summary>
    /// The workshop needs a warehouse because it takes raw materials from it, so the tab stops
    /// early without one. Crafting rows come first, then the foundry section, which is drawn only
    /// when portState.cast is present.
    /// </summary>
    void DrawWorkshopTab() {
        if (!portState.hasStore) {
            GUILayout.Label("Склада здесь нет. Мастерская берёт сырьё с него, а не из трюма.");
            return;
        }
        GUILayout.Label("Передел сырья:");
        if (portState.craft != null) {
            foreach (var c in portState.craft) {
                GUILayout.BeginHorizontal();
                GUILayout.Label(c.@out + " ×" + c.count, GUILayout.Width(150));
                GUILayout.Label(c.gold > 0 ? c.gold + " зол." : "—", GUILayout.Width(80));
                GUILayout.Label(PartsLine(c.from), GUILayout.Width(230));
                // Disables both buttons in the row when c.can is 0 or less; c.can is the count the
                // server says can be made.
                GUI.enabled = c.can > 0;
                if (GUILayout.Button("×1", GUILayout.Width(44)))
                    Make(C2S_Craft, c.index, 1, "передел");
                if (GUILayout.Button("всё " + c.can, GUILayout.Width(80)))
                    Make(C2S_Craft, c.index, c.can, "передел");
                // Resetting here keeps the next row and the controls after the loop from
                // inheriting the disabled state.
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }
        // Without foundry data only the crafting rows are shown.
        if (portState.cast == null) return;
        GUILayout.Space(10);
        GUILayout.Label($"Литейная. На складе: железо {portState.cast.iron}, доски {portState.cast.boards}, порох {portState.cast.powder}");
        if (portState.cast.guns != null) {
            foreach (var gun in portState.cast.guns) {
                GUILayout.BeginHorizontal();
                GUILayout.Label(gun.name, GUILayout.Width(150));
                GUILayout.Label($"железо {gun.iron}, доски {gun.boards}", GUILayout.Width(180));
                GUILayout.Label($"{gun.gold} зол. (в лавке {gun.buyPrice})", GUILayout.Width(180));
                GUI.enabled = gun.can > 0;
                if (GUILayout.Button("Отлить", GUILayout.Width(90)))
                    Make(C2S_CastGun, gun.cannon, 1, "отливка орудия");
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }
        if (portState.cast.ammo != null) {
            foreach (var shot in portState.cast.ammo) {
                GUILayout.BeginHorizontal();
                GUILayout.Label(shot.name + " ×" + shot.batch, GUILayout.Width(150));
                GUILayout.Label($"железо {shot.iron}, порох {shot.powder}", GUILayout.Width(180));
                GUILayout.Label($"{shot.gold} зол. (в лавке {shot.buyPrice})", GUILayout.Width(180));
                GUI.enabled = shot.can > 0;
                if (GUILayout.Button("Отлить", GUILayout.Width(90)))
                    Make(C2S_CastAmmo, shot.ammo, 1, "отливка ядер");
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }
    }

    void DrawStoreTab() {
        // Until the first store state arrives, a manual request, Store(StoreOp_State, 0, 0), can be sent to
        // fetch it.
        if (storeState == null) {
            GUILayout.Label("Состояние склада ещё не пришло");
            if (GUILayout.Button("Спросить", GUILayout.Width(120)))
                Store(StoreOp_State, 0, 0);
            return;
        }
        // Local alias so the rest of the method reads the same storeState object throughout this
        // draw.
        var s = storeState;
        if (!s.exists) {
            GUILayout.Label($"Склада в этом порту нет. Построено {s.built} из {s.max}.");
            GUILayout.Label($"Постройка — {s.price} золота, вместимость {s.firstCap}.");
            // Building needs both the server's permission and enough gold; if either is missing,
            // the button is drawn but can't be clicked.
            GUI.enabled = s.canBuild && s.gold >= s.price;
            if (GUILayout.Button("Построить склад", GUILayout.Width(180)))
                Store(StoreOp_Build, 0, 0);
            GUI.enabled = true;
            if (!s.canBuild)
                GUILayout.Label("    больше складов держать нельзя");
            return;
        }
        GUILayout.Label($"Склад {s.level} уровня: {s.used} из {s.cap}"
            + (s.hold != null ? $"      Трюм: {s.hold.used} из {s.hold.cap}" : ""));
        if (s.upgrade != null) {
            GUI.enabled = s.gold >= s.upgrade.price;
            if (GUILayout.Button($"Расширить до {s.upgrade.cap} — {s.upgrade.price} золота", GUILayout.Width(300)))
                Store(StoreOp_Build, 0, 0);
            GUI.enabled = true;
        }
        GUILayout.Space(6);
        if (s.goods == null || s.goods.Length == 0) {
            GUILayout.Label("Пусто и в трюме, и на складе");
        } else {
            foreach (var g in s.goods) {
                GUILayout.BeginHorizontal();
                GUILayout.Label(g.name, GUILayout.Width(150));
                GUILayout.Label("на складе " + g.stored, GUILayout.Width(110));
                GUILayout.Label("в трюме " + g.held, GUILayout.Width(100));
                // The two put buttons depend on goods in the hold and the two take buttons on
                // goods in storage. "+10" and "−10" send a fixed 10, while the "all" buttons send
                // the full held or stored count.
                GUI.enabled = g.held > 0;
                if (GUILayout.Button("положить всё", GUILayout.Width(110)))
                    Store(StoreOp_Put, g.id, g.held);
                if (GUILayout.Button("+10", GUILayout.Width(44)))
                    Store(StoreOp_Put, g.id, 10);
                GUI.enabled = g.stored > 0;
                if (GUILayout.Button("−10", GUILayout.Width(44)))
                    Store(StoreOp_Take, g.id, 10);
                if (GUILayout.Button("забрать всё", GUILayout.Width(110)))
                    Store(StoreOp_Take, g.id, g.stored);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }
        GUILayout.Space(8);
        if (s.onShip != null) {
            GUILayout.BeginHorizontal();
            GUILayout.Label($"На корабле: {s.onShip.name} — {s.onShip.guns} из {s.onShip.slots}", GUILayout.Width(320));
            GUI.enabled = s.onShip.guns > 0;
            if (GUILayout.Button("Снять орудия", GUILayout.Width(140)))
                Store(StoreOp_PutGuns, s.onShip.type, 0);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
        if (s.guns != null) {
            foreach (var gun in s.guns) {
                GUILayout.BeginHorizontal();
                GUILayout.Label(gun.name + " — " + gun.stored + " шт.", GUILayout.Width(320));
                if (GUILayout.Button("Поставить на корабль", GUILayout.Width(180)))
                    Store(StoreOp_TakeGuns, gun.type, 0);
                GUILayout.EndHorizontal();
            }
        }
    }

    /// <summary>
    /// Maps a wind angle in radians to one of eight names spaced π/4 apart. Adding π/2 rotates the
    /// origin, the double modulo wraps negative angles into [0, 2π), and the final % 8 folds a
    /// rounded 8 back to 0. Example: dir = 0 gives (π/2)/(π/4) = 2, so index 2; dir = 1.4π gives
    /// 1.9π/0.25π = 7.6, which rounds to 8, so index 0.
    /// </summary>
    static string WindLabel(float dir) {
        float step = Mathf.PI * 0.25f;
        int i = Mathf.RoundToInt(((dir + Mathf.PI * 0.5f) % (Mathf.PI * 2) + Mathf.PI * 2) % (Mathf.PI * 2) / step) % 8;
        return WindNames[i];
    }

    /// <summary>
    /// Being async void, Unity does not wait for the close to finish; any exception is only logged,
    /// and ws is cleared in every case.
    /// </summary>
    async void OnApplicationQuit() {
        if (ws == null) return;
        try { await ws.Close(WebSocketCloseCode.Normal); }
        catch (System.Exception x) { Debug.Log("Сокет закрыт при выходе: " + x.Message); }
        finally { ws = null; }
    }

    void ApplyFrameRate() {
        // With vSync at 1, rendering follows the display refresh and the targetFrameRate of -1
        // leaves the platform default. Perf.Uncapped records which mode is active so
        // ToggleUncapped can switch back.
        QualitySettings.vSyncCount = 1;
        Application.targetFrameRate = -1;
        Perf.Uncapped = false;
    }

    /// <summary>
    /// Switches between the two modes: if already uncapped, it restores vSync through
    /// ApplyFrameRate; otherwise it turns vSync off, which on desktop platforms with a target of -1
    /// lets frames render as fast as possible.
    /// </summary>
    void ToggleUncapped() {
        if (Perf.Uncapped) { ApplyFrameRate(); return; }
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = -1;
        Perf.Uncapped = true;
    }

    // Выходить не мгновенно: одноразовый пропуск не должен остаться в сети.
    void LogOut() {
        // The token is copied before the stored key is deleted, so the coroutine can still send it
        // to the server.
        string t = sessionToken;
        PlayerPrefs.DeleteKey(PrefToken);
        // Saving right away means the token is gone from the device even if the revoke request
        // later fails.
        PlayerPrefs.Save();
        closedByUser = true;
        // The server call and the socket close both take several frames, so they run in a
        // coroutine rather than blocking this call.
        StartCoroutine(LogOutRoutine(t));
    }

    System.Collections.IEnumerator LogOutRoutine(string token) {
        // With no token there is nothing to revoke, so only the socket close and the scene reload
        // happen.
        if (!string.IsNullOrEmpty(token)) {
            using var req = new UnityWebRequest("https://" + host + "/api/logout", "POST");
            // The JSON body is built by hand; Esc is applied to the token before it is placed
            // inside the quotes.
            req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes("{\"token\":\"" + Esc(token) + "\"}"));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            // A timeout of 5 seconds keeps an unreachable server from holding up the logout for
            // long.
            req.timeout = 5;
            yield return req.SendWebRequest();
            // A failed request only logs a warning; logout still goes on to close the socket and
            // reload.
            if (req.result != UnityWebRequest.Result.Success)
                Debug.LogWarning("Пропуск на сервере не погашен: " + req.error + ". На устройстве он стёрт, истечёт сам через неделю.");
        }
        if (ws != null) {
            // ws is cleared as soon as the close starts, so other code no longer sees a live
            // socket, while the returned task is polled once per frame until it completes,
            // including when it faults.
            var closing = ws.Close(WebSocketCloseCode.Normal);
            ws = null;
            while (!closing.IsCompleted) yield return null;
        }
        // Reloading the active scene by its build index rebuilds every scene object.
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
    }
}
