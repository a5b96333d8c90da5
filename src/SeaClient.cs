/*
 * Logs the player in over HTTPS, keeps a WebSocket session to the game server alive, and moves and
 * draws the player's own ship between physics steps. Start reads the saved settings, then either
 * posts the login form through Auth or calls Connect straight away with a saved token. Connect
 * wires the socket handlers: auth and version close codes return to the login screen, and any
 * other close goes to ScheduleReconnect, whose due time KeepAlive acts on every frame. FixedUpdate
 * sends the input, steps the ship locally, records the step as pending and shifts the two stored
 * positions that ShowMyShip blends each frame. Every outgoing packet passes through Send, which
 * logs failures through the once-a-second Complain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using NativeWebSocket;
using Object = UnityEngine.Object;

// Клиент игры «Море»: вход, связь с сервером и своё судно — его вид и руль.

/// <summary>Клиент игры.</summary>
public partial class SeaClient : MonoBehaviour
{
    [Header("Отображение")]
    public GameObject shipPrefab;
    /// <summary>
    /// ShowMyShip sets this transform's position and rotation every frame, and StripOldControl
    /// removes any ShipControl and Rigidbody from it so that nothing else moves it.
    /// </summary>
    public Transform myShip;

    [Header("Камера")]
    public CameraFollow cameraFollow;

    [Header("Стрельба")]
    public bool mirrorGunSide;

    [Header("Разбор протокола")]
    public bool probeUnknown;

    /// <summary>
    /// Index into Ships; Me clamps it, so a value past either end picks the first or last entry.
    /// </summary>
    int myClass;

    // Первый байт исходящего пакета — вид команды.
    const byte C2S_Input = 1, C2S_Dock = 5, C2S_Undock = 6, C2S_Trade = 7;
    const byte C2S_Chat = 2, C2S_Ping = 3, C2S_Respawn = 4;
    const byte C2S_Repair = 8, C2S_Captain = 13;
    const byte C2S_BuyCannon = 10;
    const byte C2S_Brotherhood = 11;
    const byte C2S_CapitalRepair = 19;
    const byte C2S_SwitchShip = 21;
    const byte C2S_Siege = 16;
    const byte C2S_Rating = 17;
    const byte C2S_Social = 37;
    const byte C2S_Tavern = 18;
    const byte C2S_Store = 24;
    const byte C2S_Governor = 31;
    const byte C2S_Diplomacy = 32;
    const byte C2S_Craft = 26;
    const byte C2S_Bank = 28;
    const byte C2S_OrderShip = 33;
    const byte C2S_ClaimShip = 34;
    const byte C2S_CastGun = 38;
    const byte C2S_Auction = 35;
    const byte C2S_CastAmmo = 39;
    const byte C2S_Production = 40;
    const byte C2S_Daily = 41;
    const byte C2S_BuyAmmo = 29, C2S_SetAmmo = 30;
    const byte C2S_TutorialDone = 12;
    const byte C2S_SpendSkill = 14;
    const byte C2S_ScrapWreck = 20;
    const byte C2S_MoveCrew = 25;
    const byte C2S_Rename = 27;
    const byte C2S_WorldMap = 36;
    const byte C2S_Paint = 43;
    const int BhOp_State = 0;
    const int BhOp_Create = 1;
    const int BhOp_Invite = 2;
    const int BhOp_Accept = 3;
    const int BhOp_Decline = 4;
    const int BhOp_Leave = 5;
    const int BhOp_Kick = 6;
    const int BhOp_SetRank = 7;
    const int BhOp_Deposit = 8;
    const int BhOp_Withdraw = 9;
    const int BhOp_Approve = 11;
    const int BhOp_Reject = 12;
    const int ProdOp_State = 0;
    const int ProdOp_Licence = 1;
    const int ProdOp_Build = 2;
    const int ProdOp_Upgrade = 3;
    const int ProdOp_Demolish = 4;
    const int DiploOp_State = 0;
    const int DiploOp_DeclareWar = 1;
    const int DiploOp_OfferPeace = 2;
    const int DiploOp_AcceptPeace = 3;
    const int DiploOp_OfferAlly = 4;
    const int DiploOp_AcceptAlly = 5;
    const int DiploOp_BreakAlly = 6;
    const int GovOp_State = 0;
    const int GovOp_Enlist = 1;
    const int GovOp_Resign = 2;
    const int GovOp_Take = 3;
    const int GovOp_Deliver = 4;
    const int GovOp_EnlistBh = 5;
    const int GovOp_ResignBh = 6;
    const int GovOp_SetFlag = 7;
    const int GovOp_Pirate = 8;
    const int SocialOp_State = 0;
    const int SocialOp_FriendAdd = 1;
    const int SocialOp_FriendAccept = 2;
    const int SocialOp_FriendRemove = 3;
    const int SocialOp_MailSend = 4;
    const int SocialOp_MailRead = 5;
    const int SocialOp_MailDelete = 6;
    const int SiegeOp_State = 0;
    const int SiegeOp_Declare = 1;
    const int SiegeOp_Join = 2;
    const int SiegeOp_Claim = 3;
    const int SiegeOp_Cancel = 4;
    const int SiegeOp_Fortify = 5;
    const int SiegeOp_Collect = 6;
    const int SiegeOp_SetTax = 7;
    const int SiegeOp_Land = 8;
    const int AuctionOp_State = 0;
    const int AuctionOp_ListGoods = 1;
    const int AuctionOp_ListShip = 2;
    const int AuctionOp_Buy = 3;
    const int AuctionOp_Cancel = 4;
    const int AuctionOp_OrderGoods = 5;
    const int AuctionOp_OrderGun = 6;
    const int AuctionOp_OrderShip = 7;
    const int AuctionOp_Fill = 8;
    const int TavernOp_State = 0;
    const int TavernOp_Hire = 1;
    const int TavernOp_Take = 2;
    const int TavernOp_Abandon = 3;
    const int TavernOp_Deliver = 4;
    const int StoreOp_State = 0;
    const int StoreOp_Build = 1;
    const int StoreOp_Put = 2;
    const int StoreOp_Take = 3;
    const int StoreOp_PutGuns = 4;
    const int StoreOp_TakeGuns = 5;

    const float DockRange = 520f;
    const float DockMaxSpeed = 14f;

    /// <summary>
    /// Null until Connect runs; KeepAlive sets it to null before reconnecting, so UpdateBody,
    /// FixedUpdate and Send all check it first.
    /// </summary>
    WebSocket ws;
    float? windDir;

    const string PrefLogin = "sea.login", PrefHost = "sea.host";
    const string PrefToken = "sea.token", PrefPassOld = "sea.pass";
    const float StaleSeconds = 6f;       // за это не было ни байта — считаю связь мёртвой
    const float StaleAfterFocus = 2.5f;  // после возврата в окно прощаю меньше
    // Протокол меняется — старая копия игры получает отказ и просит обновиться,
    // а не ломается.
    public const int ProtocolVersion = 1;
    /// <summary>
    /// Close codes checked in OnClose. Both send the player to the login screen and set
    /// closedByUser, so no retry follows; only CloseAuth also deletes the saved token. The
    /// WebSocket standard reserves 4000–4999 for application codes.
    /// </summary>
    const int CloseOldVersion = 4002, CloseAuth = 4001;
    /// <summary>
    /// Reset on connect, on open and on regaining focus; KeepAlive compares it with staleLimit to
    /// spot a silent socket.
    /// </summary>
    float lastRecvAt;
    /// <summary>
    /// Zero while connected. ScheduleReconnect raises it once per scheduled attempt and uses it as
    /// the backoff exponent; OnOpen sets it back to zero.
    /// </summary>
    int reconnectAttempt;
    /// <summary>
    /// While true, ScheduleReconnect, KeepAlive and OnApplicationFocus do nothing. Only Connect
    /// clears it.
    /// </summary>
    bool closedByUser;
    // Своё судно рисую между двумя последними шагами физики.
    float prevX, prevY, prevH, curX, curY, curH;
    /// <summary>
    /// False until the first KeepStep, which then copies the current pose into prev as well, so the
    /// first frame does not blend from the origin.
    /// </summary>
    bool haveStep;
    GameObject myHull;            // корпус моего судна
    bool oldControlStripped;
    /// <summary>
    /// Starts with a value that DressMyShip compares against ShownPaint, so the first dressing
    /// repaints unless the shown paint is the same string.
    /// </summary>
    string dressedPaint = "-";     // какой окраской одет корпус
    int myGunsPort, myGunsStarboard;
    bool townView;             // вид на город
    Rect portWindow;
    float touchRudder;         // руль с экранного рычажка
    const string PrefVolume = "sea.volume", PrefView = "sea.view", PrefMinimap = "sea.minimap";
    bool settingsOpen;
    AudioSource sfx;
    AudioSource music;
    MusicGen musicGen;             // фоновый композитор
    float musicGain;
    bool inCombat;
    const float MusicVolume = 0.34f;
    const float MusicInFight = 0.34f;
    // Дальше — не слышно
    const float SoundRange = 2000f;
    // Ширина бортового сектора, рад.
    const float BroadsideArc = 0.6981317f;
    Material arcMatPort, arcMatStar, arcMatDim;
    const int ArcRays = 5;
    const int ArcSegs = 8;
    const int ArcParts = 80;

    const float SafeCenterX = 6000f;
    const float SafeCenterY = 6000f;
    const float SafeRadius = 2000f;

    bool autoOn;
    float autoX, autoY;
    int autoSail;
    const float ArriveRadius = 34f;
    const float StopSpeed = 2.5f;
    const float WindTail = 1.18f;
    const float WindHead = 0.58f;
    const float WindBeam = 1f;

    float errX, errY, errH;
    const float ErrRate = 2f;
    const float DelayMargin = 1.25f;
    const float DelayMin = 0.08f;
    const float DelayMax = 0.4f;

    /// <summary>
    /// Single-bit values (1, 2, 4, 8), so several can be combined in one int and tested with a
    /// bitwise AND.
    /// </summary>
    const int FlagInCombat = 1;
    const int FlagSinking = 2;
    const int FlagSelf = 4;
    const int FlagAlly = 8;
    public const int TablesVersion = 2;

    int lastHitDmg;
    int lastSalvoSide;
    const int StrikeWater = 0;
    const int StrikeShip = 1;
    const int StrikeLand = 2;
    const int StrikeFort = 3;
    const float FortStrikeRadius = 90f;
    Texture puffSmoke, puffFoam;
    bool puffTexTried;
    GameObject ballTemplate;
    Transform ballRoot;
    Material[] ammoMats;
    const int BallPoolCap = 512;

    PortStateMsg portState;
    Vector2 marketScroll;
    int tradeWaiting;
    StoreMsg storeState;
    DailyMsg dailyState;
    bool dailyOpen;
    bool dailySaid;
    Vector2 dailyScroll;
    ProductionMsg prodState;
    DiplomacyMsg diploState;
    bool diploOpen;
    Vector2 diploScroll;
    GovernorMsg govState;
    RatingMsg ratingState;
    SocialMsg socialState;
    SiegeMsg siegeState;
    bool siegeOpen;
    Vector2 siegeScroll;
    AuctionMsg auctionState;
    int auctionTab;
    TavernMsg tavernState;

    GUIStyle topStyle;
    bool resetBusy;
    bool captainOpen;
    int captainTab;
    Vector2 captainScroll;
    bool mapOpen;
    Vector2 mapListScroll;
    bool peopleOpen;
    int peopleTab;
    Vector2 peopleScroll;
    int bhTab;
    Texture2D dot;
    static GUIStyle textStyle;
    static GUIStyle replyMine, replyTheirs;
    Texture2D round;
    const int TabPaint = 12;
    const float GoodsCols = 374f;
    const float GoodsBtns = 194f;
    const float GoodsGaps = 40f;
    const float GoodsNeeds = 608f;
    bool pirateAsked;

    /// <summary>
    /// Example: myClass 7 with five entries in Ships reads Ships[4], and myClass -1 reads Ships[0].
    /// </summary>
    ShipDef Me
    {
        get { return Ships[Mathf.Clamp(myClass, 0, Ships.Length - 1)]; }
    }

    /// <summary>
    /// Order matters: the hull is stripped and audio set up before the saved settings are applied,
    /// and the login attempt comes last.
    /// </summary>
    void Start()
    {
        StripOldControl();
        sfx = gameObject.AddComponent<AudioSource>();
        sfx.playOnAwake = false;
        // A spatialBlend of 0 plays the sound in 2D, so its volume does not depend on where the
        // listener is.
        sfx.spatialBlend = 0f;
        StartMusic();
        ApplyFrameRate();
        volume = PlayerPrefs.GetFloat(PrefVolume, volume);
        view = PlayerPrefs.GetInt(PrefView, 1);
        showMinimap = PlayerPrefs.GetInt(PrefMinimap, 1) != 0;
        ApplyView();
        formLogin = PlayerPrefs.GetString(PrefLogin, "");
        if (PlayerPrefs.HasKey(PrefHost)) host = PlayerPrefs.GetString(PrefHost);
        if (PlayerPrefs.HasKey(PrefPassOld))   // был сохранённый пароль — больше не храню
        {
            PlayerPrefs.DeleteKey(PrefPassOld);
            PlayerPrefs.Save();
        }
        // Read before the -nologin check, but it is used only if no login happens.
        string token = PlayerPrefs.GetString(PrefToken, "");

        // -nologin: сам не вхожу.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-nologin") >= 0) return;

        // A filled login form goes through Auth. Otherwise a saved token skips the form and
        // connects straight on the Playing screen. With neither, the login screen stays.
        if (formLogin.Length > 0 && formPass.Length > 0) Enter(false);
        else if (token.Length > 0) { screen = Screen_.Playing; Connect(token); }
    }

    /// <summary>
    /// The web request must wait across frames, so Auth runs as a coroutine while the Connecting
    /// screen shows.
    /// </summary>
    void Enter(bool signup)
    {
        authError = "";
        screen = Screen_.Connecting;
        StartCoroutine(Auth(signup));
    }

    /// <summary>Вход или регистрация по https.</summary>
    IEnumerator Auth(bool signup)
    {
        // The JSON is built by hand. Every user string passes through Esc before it goes between
        // quotes, e.g. {"login":"a","password":"b"}, with nick and email added on signup.
        var sb = new StringBuilder();
        sb.Append("{\"login\":\"").Append(Esc(formLogin)).Append("\",\"password\":\"").Append(Esc(formPass)).Append('"');
        if (signup) sb.Append(",\"nick\":\"").Append(Esc(formNick)).Append("\",\"email\":\"")
                       .Append(Esc(formMail)).Append('"');
        sb.Append('}');

        string url = "https://" + host + (signup ? "/api/register" : "/api/login");
        // The using declaration disposes the request when the coroutine ends, including on each
        // yield break.
        using var req = new UnityWebRequest(url, "POST");
        req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(sb.ToString()));
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Content-Type", "application/json");
        yield return req.SendWebRequest();

        // Only a failure with an empty body counts as no connection. An error status that carries
        // a body falls through, so the server's error text can be read below.
        if (req.result != UnityWebRequest.Result.Success && string.IsNullOrEmpty(req.downloadHandler.text))
        {
            authError = "Нет связи с сервером: " + req.error;
            screen = signup ? Screen_.Register : Screen_.Login;
            Debug.LogError(authError);
            yield break;
        }
        AuthMsg resp = null;
        // Не JSON (страница ошибки прокси) читается как ответ без пропуска.
        try { resp = JsonUtility.FromJson<AuthMsg>(req.downloadHandler.text); }
        catch (System.ArgumentException) { }

        // Success needs ok set to true and a non-empty token; anything else shows the server's
        // error or a fallback message.
        if (resp == null || !resp.ok || string.IsNullOrEmpty(resp.token))
        {
            authError = (resp != null && !string.IsNullOrEmpty(resp.error))
                      ? resp.error : "Сервер не дал пропуск";
            screen = signup ? Screen_.Register : Screen_.Login;
            Debug.LogError("Вход не удался: " + req.downloadHandler.text);
            yield break;
        }
        if (!string.IsNullOrEmpty(resp.nick)) myNick = resp.nick;

        // The host is always saved. The login and token are kept only when remember is set;
        // otherwise the login is blanked and the token deleted.
        PlayerPrefs.SetString(PrefHost, host);
        PlayerPrefs.SetString(PrefLogin, remember ? formLogin : "");
        if (remember) PlayerPrefs.SetString(PrefToken, resp.token);
        else PlayerPrefs.DeleteKey(PrefToken);
        PlayerPrefs.Save();

        formPass = "";                      // букв в памяти процесса больше нет
        screen = Screen_.Playing;
        Connect(resp.token);
    }

    /// <summary>
    /// True from the first ScheduleReconnect until OnOpen zeroes the counter.
    /// </summary>
    public bool Reconnecting { get { return reconnectAttempt > 0; } }
    /// <summary>
    /// Stores the token so KeepAlive can reconnect with it later, and passes the token and
    /// ProtocolVersion in the query string so the server can refuse an old client with a close
    /// code.
    /// </summary>
    async void Connect(string token)
    {
        sessionToken = token;
        closedByUser = false;
        string url = "wss://" + host + "/ws?t=" + token + "&v=" + ProtocolVersion;
        Debug.Log("Подключаюсь к: " + host);
        // Restarts the stale timer so the silence check counts from this attempt, not from the
        // last byte of the previous socket.
        lastRecvAt = Time.unscaledTime;
        staleLimit = StaleSeconds;
        ws = new WebSocket(url);
        // On open, reconnectAt = -1 cancels any pending retry and the stale limit goes back to the
        // full StaleSeconds.
        ws.OnOpen += () => { Debug.Log("=== СОЕДИНЕНИЕ ОТКРЫТО ==="); if (reconnectAttempt > 0) Say("Связь восстановлена"); reconnectAttempt = 0; reconnectAt = -1; lastRecvAt = Time.unscaledTime; staleLimit = StaleSeconds; };
        ws.OnError += e => Debug.LogError("Ошибка связи: " + e);
        ws.OnClose += code => {
            Debug.Log("Соединение закрыто, код: " + code);
            // Токен не принят — забываю его и прошу войти снова.
            if ((int) code == CloseAuth)
            {
                PlayerPrefs.DeleteKey(PrefToken);
                PlayerPrefs.Save();
                authError = "Сеанс истёк — войдите снова.";
                screen = Screen_.Login;
                closedByUser = true;
                return;
            }
            // Сервер не принимает эту версию протокола.
            if ((int) code == CloseOldVersion)
            {
                authError = "Игра устарела: сервер работает по другой версии. Обновите клиент.";
                screen = Screen_.Login;
                closedByUser = true;
                return;
            }
            // Every other close code, normal ones included, asks for a retry; ScheduleReconnect's
            // own guards decide whether one is scheduled.
            ScheduleReconnect();
        };
        ws.OnMessage += OnPacket;

        await ws.Connect();
    }

    /// <summary>
    /// Связь оборвалась — тихо стучусь назад с тем же токеном, пароль не
    /// спрашиваю. Паузы между попытками растут, но не дольше 10 секунд.
    /// </summary>
    void ScheduleReconnect(bool immediate = false)
    {
        // Does nothing after a deliberate close or when not playing.
        if (closedByUser || screen != Screen_.Playing) return;
        // When a retry is already pending, a normal call does not push it back or raise the
        // counter; an immediate call replaces it.
        if (reconnectAttempt > 0 && !immediate && reconnectAt > 0) return;
        // The wait uses the count before the increment: attempts 0, 1, 2, 3 wait 1, 2, 4 and 8 s,
        // and attempt 4 onward waits 10 s. An immediate call waits 0.2 s.
        float wait = immediate ? 0.2f : Mathf.Min(10f, Mathf.Pow(2f, reconnectAttempt));
        reconnectAttempt++;
        reconnectAt = Time.unscaledTime + wait;
        Say($"Связь потеряна, переподключаюсь… (попытка {reconnectAttempt})");
    }

    /// <summary>
    /// Слежу, не оборвалась ли связь молча: сокет открыт, а сообщений нет.
    /// Пора переподключаться — переподключаюсь.
    /// </summary>
    void KeepAlive()
    {
        // Called every frame from UpdateBody, on every screen, but it acts only while playing.
        if (closedByUser || screen != Screen_.Playing) return;
        // A due retry closes the old socket, ignoring any error, drops the reference and connects
        // again with the stored token.
        if (reconnectAt > 0 && Time.unscaledTime >= reconnectAt)
        {
            reconnectAt = -1f;
            try { ws?.Close(); } catch { }
            ws = null;
            Connect(sessionToken);
            return;
        }
        // Ни байта дольше staleLimit — считаю связь мёртвой.
        if (ws == null || reconnectAt > 0) return;
        // Example: last byte at 10.0 s with the 6 s limit; at 16.1 s an immediate retry is
        // scheduled and runs 0.2 s later.
        if (Time.unscaledTime - lastRecvAt > staleLimit)
            ScheduleReconnect(true);
    }

    /// <summary>
    /// Вернулся в окно — сокет мог уснуть. Даю связи короткий срок и шлю пинг;
    /// сокет не открыт — переподключаюсь сразу.
    /// </summary>
    void OnApplicationFocus(bool has)
    {
        // Acts only when focus is gained, not when it is lost.
        if (!has || closedByUser || screen != Screen_.Playing) return;
        lastRecvAt = Time.unscaledTime;
        // The shorter 2.5 s limit holds until OnOpen or Connect sets it back to StaleSeconds.
        staleLimit = StaleAfterFocus;
        // An open socket gets a ping to prove it is alive; any other state retries after 0.2 s.
        if (ws != null && ws.State == WebSocketState.Open) MaybePing(true);
        else ScheduleReconnect(true);
    }
    float myX, myY, myHeading, mySpeed;
    int myHp, myMaxHp, myCannon;
    int myGold, myTokens;
    int myLevel;
    int myXpCur, myXpNeed;
    float myXpRatio;
    int myCrew, myCrewMax, myGuns, myGunSlots;
    uint inputSeq;
    float rudderWanted;
    bool wantDockToggle;
    Screen_ screen = Screen_.Login;
    uint myId;
    CaptainMsg captain;

    BhStateMsg bhState;
    bool bhOpen;
    Vector2 bhScroll;
    uint pingStamp;
    int reloadPort, reloadStarboard;
    bool chatOpen, chatFocus;
    bool amSunk;

    int onlinePlayers, onlineBots;
    int sameCount;
    int uiW, uiH;               // размер экрана в текущем кадре OnGUI
    /// <summary>
    /// F3 and F4 are read before the timed span, so only UpdateBody is measured.
    /// </summary>
    void Update()
    {
        Perf.FrameDone(Time.unscaledDeltaTime);
        if (Keyboard.current != null && Keyboard.current.f3Key.wasPressedThisFrame)
            Perf.Shown = !Perf.Shown;
        // F4 — снять или вернуть ограничение кадров.
        if (Keyboard.current != null && Keyboard.current.f4Key.wasPressedThisFrame)
            ToggleUncapped();
        double t0 = Perf.StartSpan();
        UpdateBody();
        Perf.EndUpdate(t0);
    }
    void UpdateBody()
    {
        // Reconnect handling, music and message dispatch run before the Playing check, so close
        // events are also handled off the game screen.
        KeepAlive();
        UpdateMusic();
        // NativeWebSocket queues incoming events; the handlers run here, on the main thread.
        // Errors thrown by them are swallowed so the frame continues.
        if (ws != null) { try { ws.DispatchMessageQueue(); } catch { } }
        if (screen != Screen_.Playing) return;

        StepVolleys();
        StepPuffs();
        ShowMyShip();
        MoveShips();
        ShowArcs();

        var k = Keyboard.current;
        if (k == null) return;

        // While chat is open the keys type text, so the rudder is held at zero and no game key is
        // read.
        if (chatOpen)
        {
            rudderWanted = 0;
            if (k.escapeKey.wasPressedThisFrame) { chatText = ""; CloseChat(); }
            return;
        }

        // sailWanted stays in 0..4, one step per key press.
        if (k.upArrowKey.wasPressedThisFrame)   sailWanted = Mathf.Min(sailWanted + 1, 4);
        if (k.downArrowKey.wasPressedThisFrame) sailWanted = Mathf.Max(sailWanted - 1, 0);
        if (k.spaceKey.wasPressedThisFrame)     WantFire();
        if (k.eKey.wasPressedThisFrame)         wantDockToggle = true;
        if (k.mKey.wasPressedThisFrame)         { if (PortOpen) portTab = -1; else OpenTab(0); }
        if (k.bKey.wasPressedThisFrame)         Toggle(KeyCode.B);
        if (k.oKey.wasPressedThisFrame)         Toggle(KeyCode.O);
        if (k.kKey.wasPressedThisFrame)         Toggle(KeyCode.K);
        if (k.nKey.wasPressedThisFrame)         Toggle(KeyCode.N);
        if (k.lKey.wasPressedThisFrame)
        {
            diploOpen = !diploOpen;
            if (diploOpen) Diplomacy(DiploOp_State, 0);
        }
        Wheel();
        PickBuilding();
        if (k.f1Key.wasPressedThisFrame)        Toggle(KeyCode.F1);
        if (k.cKey.wasPressedThisFrame)        Toggle(KeyCode.C);
        if (k.pKey.wasPressedThisFrame)        Toggle(KeyCode.P);

        // Руль — сырым значением с клавиатуры.
        rudderWanted = 0;
        if (k.leftArrowKey.isPressed || k.aKey.isPressed) rudderWanted -= 1;
        if (k.rightArrowKey.isPressed || k.dKey.isPressed) rudderWanted += 1;
    }
    void FixedUpdate()
    {
        // Nothing is sent or stepped before a socket exists and myId is non-zero.
        if (ws == null || myId == 0) return;
        MaybePing(false);
        FindNearestPort();
        UpdateTutorial();

        // Пришвартованный стоит на месте, пока не отойдёт.
        if (wantDockToggle)
        {
            // The flag is cleared before sending, so one key press sends one packet even if Send
            // drops it.
            wantDockToggle = false;
            if (dockedAt >= 0) Send(new byte[] { C2S_Undock }, "отшвартоваться");
            else Send(new byte[] { C2S_Dock }, "швартовка");
        }
        // While docked, speed is forced to zero and no input is sent, but KeepStep still runs so
        // drawing does not blend toward an old pose.
        if (dockedAt >= 0)
        {
            mySpeed = 0;
            KeepStep();
            return;
        }
        // The sail index picks the throttle from SailLevels.
        sail = sailWanted;
        float th = SailLevels[sail];
        float rd = RudderIn;
        float dtLocal = Time.fixedDeltaTime;

        // Автопилот снимается, как только тронул руль или паруса.
        if (autoOn) { if (rd != 0 || sailWanted != autoSail) autoOn = false; }
        // The autopilot overwrites both throttle and rudder with values aimed at the target point.
        if (autoOn) Autopilot(myX, myY, myHeading, mySpeed, autoX, autoY, out th, out rd);

        // SendInput puts inputSeq + 1 in the packet, and the increment below makes the pending
        // entry carry that same number.
        SendInput(th, rd, dtLocal, FireNow);
        BleedError(dtLocal);
        StepShip(ref myX, ref myY, ref myHeading, ref mySpeed, th, rd, dtLocal);
        BlockOnHulls();
        inputSeq++;
        pending.Add(new PendingStep { seq = inputSeq, dt = dtLocal, throttle = th, rudder = rd,
                                      auto = autoOn, wx = autoX, wy = autoY });
        // Caps the list at 240 entries by dropping the oldest.
        if (pending.Count > 240) pending.RemoveAt(0);       // чистая страховка
        KeepStep();
    }
    /// <summary>
    /// Shifts cur into prev, then stores the pose just stepped, so ShowMyShip always blends between
    /// the last two steps.
    /// </summary>
    void KeepStep()
    {
        if (!haveStep) { prevX = myX; prevY = myY; prevH = myHeading; haveStep = true; }
        else { prevX = curX; prevY = curY; prevH = curH; }
        curX = myX; curY = myY; curH = myHeading;
    }

    // ---------------------------------------------------------------------
    // Мой корабль
    // ---------------------------------------------------------------------
    void ShowMyShip()
    {
        if (myShip == null) return;
        FitMyHull();
        DressMyShip();
        // Fraction of the fixed step since the last FixedUpdate. Example: fixedDeltaTime 0.02 and
        // Time.time 0.005 past fixedTime give k = 0.25, a quarter of the way from prev to cur.
        float k = 1f;
        if (haveStep && Time.fixedDeltaTime > 0)
            k = Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime);
        float wx = Mathf.Lerp(prevX, curX, k);
        float wy = Mathf.Lerp(prevY, curY, k);
        // LerpAngle takes the short way round, so 350° to 10° passes through 0°, not 180°.
        float h = Mathf.LerpAngle(prevH * Mathf.Rad2Deg, curH * Mathf.Rad2Deg, k) * Mathf.Deg2Rad;
        Quaternion rock;
        myShip.position = Afloat(GameSpace.Point(wx, wy, 0f), GameSpace.Facing(h), Me.radius, out rock);
        myShip.rotation = rock;
    }

    /// <summary>На воде не замирает, а качается с зыбью. Высота волны взята в
    /// четырёх местах — под носом, под кормой и под обоими бортами: судно
    /// сидит на средней отметке и лежит по уклону, не круче 12°.</summary>
    static Vector3 Afloat(Vector3 at, Quaternion facing, float radius, out Quaternion rock)
    {
        // The radius is floored at 4 so a tiny hull still samples the wave at spread-out points.
        float r = Mathf.Max(4f, radius);
        Vector3 fwd = facing * Vector3.forward;
        Vector3 side = facing * Vector3.right;
        Vector3 bow = at + fwd * r, stern = at - fwd * r;
        // The side points sit half a radius out, so port and starboard are r apart and bow and
        // stern 2r apart.
        Vector3 port = at - side * r * 0.5f, starboard = at + side * r * 0.5f;

        float eh = SeaMesh.HeightAt(bow.x, bow.z);
        float es = SeaMesh.HeightAt(stern.x, stern.z);
        float ep = SeaMesh.HeightAt(port.x, port.z);
        float et = SeaMesh.HeightAt(starboard.x, starboard.z);
        // Example: bow 1 higher than stern with r = 10 gives atan2(1, 20), about 2.9°. Roll uses
        // r, the distance between the side points.
        float pitch = Mathf.Atan2(eh - es, r * 2f) * Mathf.Rad2Deg;
        float roll = Mathf.Atan2(et - ep, r) * Mathf.Rad2Deg;
        pitch = Mathf.Clamp(pitch, -12f, 12f);
        roll = Mathf.Clamp(roll, -12f, 12f);
        rock = facing * Quaternion.Euler(-pitch, 0f, -roll);

        // The hull sits at the mean of the four wave heights.
        at.y = (eh + es + ep + et) * 0.25f;
        return at;
    }

    /// <summary>Снимаю со своего судна старое управление и физику — двигаю его
    /// сам.</summary>
    void StripOldControl()
    {
        // Runs once; the flag stops repeats from later FitMyHull calls.
        if (myShip == null || oldControlStripped) return;
        oldControlStripped = true;

        var old = myShip.GetComponent<ShipControl>();
        if (old != null)
        {
            old.enabled = false;
            Object.Destroy(old);
            Debug.Log("Снял старое управление со своего судна");
        }
        var rb = myShip.GetComponent<Rigidbody>();
        if (rb != null) Object.Destroy(rb);
    }

    /// <summary>Своё судно рисую моделью своего класса.</summary>
    void FitMyHull()
    {
        // Called again here because myShip may have been null when Start ran.
        StripOldControl();
        // The model is rebuilt only when the class changes.
        if (myHullCls == myClass) return;

        myHullCls = myClass;
        if (myHull != null) Destroy(myHull);
        var model = ModelFor(myClass);
        // With no model, the old hull is already gone and myHullCls updated, so nothing is retried
        // until the class changes again.
        if (model == null) return;

        myHull = Instantiate(model, myShip);
        myHull.name = "Корпус";
        myHull.transform.localPosition = Vector3.zero;
        myHull.transform.localRotation = Quaternion.identity;

        // Hides the placeholder renderer on myShip so only the class model shows.
        var frame = myShip.GetComponent<Renderer>();
        if (frame != null) frame.enabled = false;

        // -1 never matches a nation, so the DressMyShip below repaints the new hull.
        dressedNation = -1;          // перекрасить новый корпус
        DressMyShip();
    }

    /// <summary>В закладке окраски показываю черновик, иначе — свою окраску.</summary>
    string ShownPaint
    {
        get { return portTab == TabPaint ? paintDraft : myPaint; }
    }

    void DressMyShip()
    {
        if (myHull == null) return;
        int nation = 0; NameInfo nm;
        // With no name entry for myId, nation 0 is used.
        if (shipNames.TryGetValue(myId, out nm) && nm != null) nation = nm.nation;
        string paint = ShownPaint;
        // Repaints only when the nation or the shown paint has changed.
        if (dressedNation == nation && dressedPaint == paint) return;
        dressedNation = nation;
        dressedPaint = paint;

        var look = new ShipView { renderers = myHull.GetComponentsInChildren<Renderer>() };
        look.hasFlag = HasFlag(look.renderers);
        PaintShip(look, NationColor(nation), nation, paint);
    }

    /// <summary>Ход в общем ритме: номер хода, длина шага, автопилот или паруса
    /// с рулём, и залп.</summary>
    void SendInput(float throttle, float rudder, float dt, bool fire)
    {
        // Layout: [0] opcode, [1..4] sequence in BitConverter's machine byte order, [5] autopilot
        // flag, [6] step length in 4 ms units (0.02 s gives 5). Autopilot: [7..10] and [11..14]
        // target floats, [15] fire. Manual: [7] throttle, [8] rudder, [9] fire, [10] side; unused
        // bytes stay zero.
        byte[] p = new byte[16];
        p[0] = C2S_Input;
        BitConverter.GetBytes(inputSeq + 1u).CopyTo(p, 1);     // ход, который уходит сейчас
        p[5] = (byte)(autoOn ? 1 : 0);
        p[6] = (byte)Mathf.Round(dt * 1000.0f / 4f);
        if (autoOn)
        {
            // На автопилоте рулит сервер — шлю ему точку, а не руль.
            BitConverter.GetBytes(autoX).CopyTo(p, 7);
            BitConverter.GetBytes(autoY).CopyTo(p, 11);
            p[15] = (byte)(fire ? 1 : 0);
        }
        else
        {
            // Percent as a signed byte: throttle 0.5 gives 50, and rudder -1 gives -100, sent as
            // byte 156.
            p[7] = (byte)(sbyte)Mathf.Round(throttle * 100);
            p[8] = (byte)(sbyte)Mathf.Round(rudder * 100);
            p[9] = (byte)(fire ? 1 : 0);
            p[10] = (byte)WantSide();   // каким бортом стрелять
        }
        Send(p, "управление");
    }

    /// <summary>
    /// Все исходящие — через одно место: если пакет не ушёл, скажу где и почему.
    /// </summary>
    async void Send(byte[] packet, string what)
    {
        // A packet sent while the socket is missing or not open is dropped, not queued.
        if (ws == null || ws.State != WebSocketState.Open)
        {
            Complain($"Пакет «{what}» не ушёл: соединение {(ws == null ? "не создано" : ws.State.ToString())}");
            return;
        }
        try { await ws.Send(packet); }
        catch (Exception e) { Complain($"Пакет «{what}» не ушёл: {e.Message}"); }
    }

    /// <summary>Скажу раз в секунду — иначе первый же разрыв засыплет лог.</summary>
    void Complain(string text)
    {
        // A message within one second of the last logged one is dropped, not delayed.
        if (Time.unscaledTime - lastComplaint < 1f) return;
        lastComplaint = Time.unscaledTime;
        Debug.LogWarning(text);
    }
}
