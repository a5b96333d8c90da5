/*
 * Handles the sailing side of the client: town-view camera switching and picking port buildings by
 * raycast, camera zoom and orbit, touch rudder and sail buttons, the settings window, streamed
 * music with distance-scaled sound effects, broadside arc markers, local ship prediction and
 * server packet dispatch. OnPacket reads the first byte as an opcode and passes a cursor starting
 * at 1 to the matching reader. ReadSnapshot sends our own ship's record to Reconcile. Reconcile
 * drops acknowledged input steps, replays the rest through Autopilot and StepShip from the server
 * state, and leaves a small error that BleedError drains each frame. The camera code shares view,
 * zoom and pitchFromView, which ApplyView turns into camera distance and pitch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public partial class SeaClient : MonoBehaviour {
    void EnterTown() {
        // Needs both a camera and a dock (dockedAt is negative at sea). A null TownView result
        // leaves the sea view unchanged.
        if (cameraFollow == null || dockedAt < 0) return;
        var town = WorldBuilder.TownView(dockedAt);
        if (town == null) return;
        cameraFollow.target = town;
        cameraFollow.distance = 186f;
        cameraFollow.pitch = 37f;
        cameraFollow.turn = 0f;
        // Snap runs after distance, pitch and turn are all set, so it works from the town framing
        // and not the ship one.
        cameraFollow.Snap();
        townView = true;
    }

    void LeaveTown() {
        // The town state and the hovered door are cleared before the camera check, so leaving town
        // resets them even without a camera.
        townView = false;
        hoverDoor = "";
        if (cameraFollow == null) return;
        cameraFollow.target = myShip;
        cameraFollow.turn = 0f;
        // The flag makes ApplyView restore the stored pitch of the current view. ApplyView then
        // clears it.
        pitchFromView = true;
        ApplyView();
        cameraFollow.Snap();
    }

    /// <summary>
    /// Здания порта — такие же сетки, как острова, на них попадает луч.
    /// </summary>
    void PickBuilding() {
        if (!townView) return;
        var mouse = Mouse.current;
        var touch = Touchscreen.current;
        Vector2 pos;
        bool click;
        // Touch input wins when touch mode is on and a touchscreen exists. Otherwise the mouse is
        // used. With neither, hoverDoor keeps its old value.
        if (Touch && touch != null) {
            pos = touch.primaryTouch.position.ReadValue();
            click = touch.primaryTouch.press.wasPressedThisFrame;
        }
        else if (mouse != null) {
            pos = mouse.position.ReadValue();
            click = mouse.leftButton.wasPressedThisFrame;
        }
        else return;

        var cam = Camera.main;
        if (cam == null) return;
        // Pointing at interface clears the hover, so no building label stays gold under a window.
        if (OverUi(pos)) { hoverDoor = ""; return; }
        // The pier's middle section stands about 440 m from the town view, so the ray reaches farther.
        if (!Physics.Raycast(cam.ScreenPointToRay(pos), out var hit, 1000f)) { hoverDoor = ""; return; }

        // A door matches only if it belongs to the current port and owns the hit transform. The
        // first match sets hoverDoor, which DrawTownLabels uses to colour that label gold.
        foreach (var d in WorldBuilder.Doors) {
            if (d.portId != dockedAt || d.tr != hit.transform) continue;
            hoverDoor = d.name;
            if (click) {
                OpenTab(d.tab);
                // The bell plays at our own position, so PlayAt's distance factor is 1 and only
                // the 0.35 gain and the master volume scale it.
                PlayAt(SeaSound.Bell, myX, myY, 0.35f);
            }
            return;
        }
        hoverDoor = "";
    }

    /// <summary>Запрос таблицы здания у сервера.</summary>
    void AskTab(int tab) {
        // Only tabs 4, 7, 8, 9 and 10 ask the server for state. Any other tab number sends
        // nothing.
        switch (tab) {
            case 4: Store(StoreOp_State, 0, 0); break;
            case 7: Tavern(TavernOp_State, 0); break;
            case 8: Auction(AuctionOp_State, 0, 0, 0); break;
            case 9: Governor(GovOp_State); break;
            case 10: Production(ProdOp_State, 0); break;
        }
    }

    /// <summary>Любое большое окно, кроме миникарты.</summary>
    bool BigWindow => mapOpen || captainOpen || bhOpen || peopleOpen || diploOpen || siegeOpen || dailyOpen || settingsOpen;

    /// <summary>
    /// Подписи на домах — двумерные, их рисует интерфейс, а не мир: так они всегда
    /// одного размера. Только в порту и пока не открыто большое окно.
    /// </summary>
    void DrawTownLabels() {
        if (!townView) return;
        if (BigWindow) return;
        var cam = Camera.main;
        if (cam == null) return;
        foreach (var d in WorldBuilder.Doors) {
            if (d.portId != dockedAt || d.tr == null || string.IsNullOrEmpty(d.name)) continue;
            // The label is anchored 26 units above the door transform. A non-positive z means the
            // point is behind the camera, and such a label would appear mirrored on screen.
            Vector3 sp = cam.WorldToScreenPoint(d.tr.position + Vector3.up * 26f);
            if (sp.z <= 0f) continue;
            Vector2 ui = ToUi(new Vector2(sp.x, sp.y));
            // A 140×20 box centred on the projected point.
            var r = new Rect(ui.x - 70f, ui.y - 10f, 140f, 20f);
            Text(r, d.name, d.name == hoverDoor ? Gold : Dim, 13, TextAnchor.MiddleCenter);
        }
        // The hint needs a hint slot in the HUD layout. It is widened by 20 on each side so the
        // longer keyboard text fits.
        if (hud.hint.Empty) return;
        Text(new Rect(hud.hint.x - 20f, hud.hint.y, hud.hint.w + 40f, 20f),
            Touch ? "Гавань: нажмите по зданию" : "Гавань: нажмите по зданию. E — отшвартоваться",
            Dim, 12, TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// Keyboard and touch rudder add up but stay within full lock. For example, 1 plus 1 gives 1,
    /// and 1 plus −1 gives 0.
    /// </summary>
    float RudderIn => Mathf.Clamp(rudderWanted + touchRudder, -1f, 1f);

    /// <summary>
    /// Руль и паруса на сенсорном экране: без этих кнопок ими правят только с
    /// клавиатуры. Стрелки вместо текста — в углу не хватает места на подписи.
    /// </summary>
    void DrawTouchControls() {
        // Reset on every call, so a held RepeatButton has to add its step again each frame. The
        // controls are hidden while docked, in town, sunk, or when the layout has no rudder slot.
        touchRudder = 0f;
        if (!Touch || dockedAt >= 0 || townView || amSunk || hud.rudderL.Empty) return;
        Rect left = R(hud.rudderL);
        Rect right = R(hud.rudderR);
        Claim(left);
        Claim(right);
        if (GUI.RepeatButton(left, "◀")) touchRudder--;
        if (GUI.RepeatButton(right, "▶")) touchRudder++;
        Rect up = R(hud.sailUp);
        Rect down = R(hud.sailDown);
        Claim(up);
        Claim(down);
        // Sail steps are kept within 0 to 4.
        if (GUI.Button(up, "▲")) sailWanted = Mathf.Min(sailWanted + 1, 4);
        if (GUI.Button(down, "▼")) sailWanted = Mathf.Max(sailWanted - 1, 0);
        // The caption shows the sail index `sail`, read through SailNames.
        Text(new Rect(up.x - 20f, hud.sailLabel.y, up.width + 40f, 18f), SailNames[sail], Dim, 13, TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// В книжной ориентации окно порта не помещается — таблицы видны не целиком.
    /// </summary>
    void DrawPortraitHint() {
        // Shown only on touch screens held in portrait (width below height), with the port window
        // open and the ship docked.
        if (!Touch || uiW >= uiH || !PortOpen || dockedAt < 0) return;
        // Tablets in portrait are skipped. Only the phone class gets the hint.
        if (ScreenFit.Which(uiW, uiH, Screen.dpi, true) != ScreenFit.Kind.Phone) return;
        Text(new Rect(0, hud.topBottom + 4, Vw, 18), "В альбомной ориентации таблицы видны целиком", Dim, 12, TextAnchor.MiddleCenter);
    }

    void ApplyView() {
        if (cameraFollow == null) return;
        // Clamping keeps a stale or out-of-range view index from overrunning ViewDist and
        // ViewPitch.
        int n = Mathf.Clamp(view, 0, ViewDist.Length - 1);
        cameraFollow.distance = ViewDist[n] * zoom;   // отдаление колесом на любом виде
        // Pitch is reset only on request, so zooming keeps a pitch the player set by dragging.
        if (pitchFromView) cameraFollow.pitch = ViewPitch[n];
        pitchFromView = false;
    }

    void Wheel() {
        var mouse = Mouse.current;
        if (mouse == null || cameraFollow == null) return;
        // Пока открыты настройки, колесо камеру не трогает.
        if (!settingsOpen) {
            float sy = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(sy) > 0.01f) {
                // Each wheel notch multiplies zoom by 0.88 going in and 1.14 going out, within
                // 0.35–3.2. Two notches in from 1 give 0.88, then 0.7744.
                zoom = Mathf.Clamp(zoom * (sy > 0 ? 0.88f : 1.14f), 0.35f, 3.2f);
                ApplyView();
            }
        }
        if (mouse.rightButton.isPressed) {
            Vector2 d = mouse.delta.ReadValue();
            // Right-drag turns the camera 0.25° per pixel and moves pitch 0.15° per pixel in the
            // opposite direction to the mouse, within the camera's pitch limits.
            cameraFollow.turn += d.x * 0.25f;
            cameraFollow.pitch = Mathf.Clamp(cameraFollow.pitch - d.y * 0.15f, CameraFollow.MinPitch, CameraFollow.MaxPitch);
        }
        // Двойное нажатие правой кнопки — вернуть вид за кормой.
        if (mouse.rightButton.wasPressedThisFrame) {
            // Two presses within 0.35 s of unscaled time count as a double press, so this also
            // works while time scale is changed.
            if (Time.unscaledTime - lastRight < 0.35f) {
                cameraFollow.turn = 0f;
                pitchFromView = true;
                ApplyView();
            }
            // Updated on every press, so a third quick press pairs with the second.
            lastRight = Time.unscaledTime;
        }
    }

    /// <summary>
    /// Окно настроек — вид камеры, звук, миникарта, замер кадра, выход из учётки и
    /// повтор обучения.
    /// </summary>
    void DrawSettings() {
        if (!settingsOpen) return;
        float ww = 380, wh = 280;
        // Window takes the size by reference, and may change it before returning the rectangle.
        var win = Window(ref ww, ref wh);
        Panel(win);
        GUILayout.BeginArea(new Rect(win.x + 16, win.y + 12, win.width - 32, win.height - 24));
        GUILayout.BeginHorizontal();
        GUILayout.Label("Настройки");
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Закрыть (F1)", GUILayout.Width(110))) settingsOpen = false;
        GUILayout.EndHorizontal();

        GUILayout.Space(8);
        GUILayout.Label("Вид камеры");
        int wasView = view;
        view = GUILayout.Toolbar(view, ViewNames);
        // A new view resets zoom to 1 and restores that view's pitch.
        if (view != wasView) {
            zoom = 1f;
            pitchFromView = true;
            ApplyView();
        }
        GUILayout.Label("Колесо — приближение. Правая кнопка — поворот камеры,");
        GUILayout.Label("двойное нажатие правой возвращает вид за корму.");

        GUILayout.Space(8);
        float wasVol = volume;
        GUILayout.Label("Громкость: " + Mathf.RoundToInt(volume * 100f) + "%");
        volume = GUILayout.HorizontalSlider(volume, 0f, 1f);
        // The bell only sounds when the slider moves more than 0.02 in one frame. It plays at our
        // own position, so it plays at the new volume times 0.6.
        if (Mathf.Abs(volume - wasVol) > 0.02f) PlayAt(SeaSound.Bell, myX, myY, 0.6f);   // услышать новую громкость

        GUILayout.Space(8);
        showMinimap = GUILayout.Toggle(showMinimap, "Показывать миникарту");
        Perf.Shown = GUILayout.Toggle(Perf.Shown, "Замер кадра (F3)");
        // The uncapped option is offered only while the frame meter is shown. A change goes
        // through ToggleUncapped rather than writing the flag directly.
        if (Perf.Shown && GUILayout.Toggle(Perf.Uncapped, "  без ограничения кадров (F4)") != Perf.Uncapped) ToggleUncapped();

        GUILayout.FlexibleSpace();
        // The window closes after logging out so it does not stay open over the login state.
        if (GUILayout.Button("Выйти из учётки", GUILayout.Height(26))) { LogOut(); settingsOpen = false; }
        if (GUILayout.Button("Пройти обучение заново", GUILayout.Height(26))) {
            tutorial.Restart();
            settingsOpen = false;
        }
        GUILayout.Label("Сохраняется на этом устройстве", GUILayout.Height(18));
        GUILayout.EndArea();
        // Пока окно открыто, настройки записываются каждый кадр.
        PlayerPrefs.SetFloat(PrefVolume, volume);
        PlayerPrefs.SetInt(PrefView, view);
        PlayerPrefs.SetInt(PrefMinimap, showMinimap ? 1 : 0);
    }

    /// <summary>
    /// Музыка — потоковый клип с процедурным источником: данные клипа Unity
    /// запрашивает со своего звукового потока.
    /// </summary>
    void StartMusic() {
        musicGen = new MusicGen();
        // A streamed mono clip of 441000 samples at the generator's rate. With streaming on, Unity
        // calls OnMusicRead whenever it needs more samples, and looping replays the stream.
        var clip = AudioClip.Create("sea-music", 441000, 1, MusicGen.Rate, true, OnMusicRead);
        music = gameObject.AddComponent<AudioSource>();
        music.clip = clip;
        music.loop = true;
        music.playOnAwake = false;
        music.spatialBlend = 0f;
        // In Unity 0 is the highest priority and 256 the lowest, so music is among the first
        // voices dropped when too many play.
        music.priority = 200;
        // Starts silent. UpdateMusic then ramps the volume up.
        music.volume = 0f;
        music.Play();
    }

    /// <summary>
    /// Зовётся со звукового потока: буфер заполняет генератор, без него — тишина.
    /// </summary>
    void OnMusicRead(float[] data) {
        // The channel count of 1 matches the mono clip. Without a generator the buffer is zeroed
        // so no stale samples play.
        if (musicGen != null) musicGen.Fill(data, 1);
        else for (int i = 0; i < data.Length; i++) data[i] = 0f;
    }

    /// <summary>
    /// Громкость музыки. В бою музыку приглушают, чтобы были слышны пушки.
    /// </summary>
    void UpdateMusic() {
        if (music == null) return;
        float target = volume * MusicVolume;
        if (inCombat) target *= MusicInFight;
        // The gain moves at most 0.6 per unscaled second. Going from 0 to 1 takes about 1.7 s, and
        // entering combat fades the music rather than cutting it.
        musicGain = Mathf.MoveTowards(musicGain, target, Time.unscaledDeltaTime * 0.6f);
        music.volume = musicGain;
    }

    // Громкость по расстоянию от нашего корабля считаем сами: дальше 2 км не слышно.
    void PlayAt(AudioClip clip, float gx, float gy, float gain) {
        // Skips the sound when there is no sound source, no clip, or the sound is muted.
        if (sfx == null || clip == null || volume <= 0.001f) return;
        float dx = gx - myX, dy = gy - myY;
        float d = Mathf.Sqrt(dx * dx + dy * dy);
        // Linear falloff, then squared. At half of SoundRange k is 0.5, so the one-shot plays at
        // 0.25 × volume × gain. Sounds with k at or below 0.02 are dropped.
        float k = 1f - d / SoundRange;
        if (k <= 0.02f) return;
        sfx.PlayOneShot(clip, k * k * volume * gain);
    }

    /// <summary>
    /// В какой борт смотрит камера: 1 — левый, 2 — правый, 0 — ни в какой.
    /// </summary>
    int WantSide() {
        if (cameraFollow == null) return 0;
        // Wraps the camera turn into [−180, 180). A turn of 270 gives Repeat(450, 360) = 90, minus
        // 180 = −90, which is the left side (1).
        float a = Mathf.Repeat(cameraFollow.turn + 180f, 360f) - 180f;
        // The 35° zones around bow and stern return 0, meaning the camera favours neither side.
        if (a > 35f && a < 145f) return 2;
        if (a < -35f && a > -145f) return 1;
        return 0;
    }

    /// <summary>
    /// Секторы обстрела собираются из кубиков один раз.
    /// </summary>
    void BuildArcs() {
        // Runs once, because a non-empty part list means the cubes already exist.
        if (arcParts.Count > 0) return;
        arcMatPort = IslandMesh.Paint(new Color(0.45f, 0.9f, 0.55f, 1f));
        arcMatStar = IslandMesh.Paint(new Color(0.45f, 0.8f, 0.95f, 1f));
        arcMatDim = IslandMesh.Paint(new Color(0.55f, 0.55f, 0.58f, 1f));
        // ShowArcs indexes parts as (side × ArcRays + ray) × ArcSegs + seg, so ArcParts has to
        // cover 2 × ArcRays × ArcSegs.
        for (int i = 0; i < ArcParts; i++) {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Сектор " + i;
            var col = go.GetComponent<Collider>();
            // Without colliders the marker cubes take no part in physics or raycasts.
            if (col != null) Destroy(col);
            go.transform.parent = transform;
            arcParts.Add(go);
            arcSkins.Add(go.GetComponent<Renderer>());
        }
    }

    void ShowArcs() {
        // All segments are hidden when arcs are off, before login (id 0), while docked, when sunk
        // or in town.
        if (!showArcs || myId == 0 || dockedAt >= 0 || amSunk || townView) {
            foreach (var p in arcParts) if (p != null) p.SetActive(false);
            return;
        }
        BuildArcs();
        // Cannon range sets arc length. The cannon index is clamped into the table.
        float range = Cannons[Mathf.Clamp(myCannon, 0, Cannons.Length - 1)].range;
        int side = WantSide();
        for (int s = 0; s < 2; s++) {
            // s = 0 is the port side (reloadPort, myGunsPort), s = 1 is starboard, each a quarter
            // turn off the heading.
            float facing = myHeading + (s == 1 ? Mathf.PI / 2f : -Mathf.PI / 2f);
            bool ready = s == 1 ? reloadStarboard <= 0 : reloadPort <= 0;
            int guns = s == 1 ? myGunsStarboard : myGunsPort;
            bool hasGuns = myGunsPort + myGunsStarboard > 0;
            // With the camera on neither side both arcs are coloured. Otherwise only the side
            // WantSide returns (1 for s = 0, 2 for s = 1) keeps its colour.
            bool shown = side == 0 || side == s + 1;
            // Борт без пушек, на перезарядке или не тот, куда смотрит камера, — серый.
            Material mat = hasGuns && guns == 0 ? arcMatDim
                : !ready ? arcMatDim
                : shown ? (s == 1 ? arcMatStar : arcMatPort)
                : arcMatDim;
            // The arc starts 4 units outside the hull radius. The remaining distance to full range
            // is split into ArcSegs equal steps.
            float near = Me.radius + 4f;
            float segmentLen = (range - near) / ArcSegs;
            for (int ray = 0; ray < ArcRays; ray++) {
                // Rays 0 to 4 give t = −1, −0.5, 0, 0.5, 1, spreading across ±broadsideArc around
                // the beam. The two edge rays are drawn wider (2.2 against 0.9).
                float t = ray / 4f * 2f - 1f;
                float rayAngle = facing + t * broadsideArc;
                float across = ray == 0 || ray == 4 ? 2.2f : 0.9f;
                bool landAhead = false;
                float cos = Mathf.Cos(rayAngle), sin = Mathf.Sin(rayAngle);
                var rayFacing = GameSpace.Facing(rayAngle);
                for (int seg = 0; seg < ArcSegs; seg++) {
                    int part = (s * ArcRays + ray) * ArcSegs + seg;
                    var go = arcParts[part];
                    if (go == null) continue;
                    // Once one segment of a ray is on land, every later segment of that ray is
                    // hidden too.
                    if (landAhead) { go.SetActive(false); continue; }
                    float d = near + segmentLen * (seg + 0.5f);
                    float px = myX + cos * d, py = myY + sin * d;
                    // Земля срезает сектор — иначе он просвечивает сквозь остров.
                    if (Land.IsLand(px, py, 0f)) { landAhead = true; go.SetActive(false); continue; }
                    Vector3 at = GameSpace.Point(px, py, 0f);
                    // Each cube floats 0.35 above the wave height at its point.
                    at.y = SeaMesh.HeightAt(at.x, at.z) + 0.35f;
                    go.SetActive(true);
                    arcSkins[part].sharedMaterial = mat;   // материал общий на все сегменты
                    go.transform.position = at;
                    go.transform.rotation = rayFacing;
                    // Длинная ось — вдоль луча: сегменты стыкуются в линию.
                    go.transform.localScale = new Vector3(across, 0.2f, segmentLen * 0.7f * 0.82f);
                }
            }
        }
    }

    /// <summary>
    /// Нажатие огня: залп ждёт готового борта четверть секунды. Если оба борта
    /// перезаряжаются или на одном нет пушек — подсказка.
    /// </summary>
    void WantFire() {
        // The fire window is opened before the checks, so it is set even when a message is shown.
        fireUntil = Time.time + 0.25f;
        // Reload values are in milliseconds. 2500 is shown as "2.5".
        if (reloadPort > 0 && reloadStarboard > 0) {
            Say(string.Format("Борта перезаряжаются: {0:0.0} и {1:0.0} с", reloadPort / 1000f, reloadStarboard / 1000f));
            return;
        }
        // The warning is only for a ship that has guns with one side empty. A ship with no guns at
        // all gets no message.
        if (myGunsPort + myGunsStarboard > 0 && (myGunsPort == 0 || myGunsStarboard == 0)) {
            Say(myGunsPort == 0
                ? "На левом борту нет орудий — стреляет только правый"
                : "На правом борту нет орудий — стреляет только левый");
        }
    }

    /// <summary>
    /// Окно после нажатия огня, пока залп ещё может уйти.
    /// </summary>
    bool FireNow => Time.time < fireUntil;

    /// <summary>
    /// Учебные воды — круг радиусом 2 км.
    /// </summary>
    static bool InSafeWaters(float x, float y) {
        float dx = x - SafeCenterX, dy = y - SafeCenterY;
        // 4e6 is 2000², so squared distances are compared without a square root. A point exactly
        // on the circle counts as safe.
        return dx * dx + dy * dy <= 4e6f;
    }

    /// <summary>
    /// Шаги обучения и предупреждение о смене вод.
    /// </summary>
    void UpdateTutorial() {
        // The tutorial context is refilled before every Update, so steps see this frame's sail,
        // speed, rudder, autopilot and dock.
        var ctx = tutorial.ctx;
        ctx.sail = sailWanted;
        ctx.speed = mySpeed;
        ctx.rudder = RudderIn;
        ctx.waypoint = autoOn;
        ctx.dockedAt = dockedAt;
        if (tutorial.Update()) {
            Send(new byte[] { C2S_TutorialDone }, "обучение пройдено");
            Say("Обучение пройдено. Доброй охоты");
        }

        bool safe = InSafeWaters(myX, myY);
        // The message fires only when the zone changes, not every frame spent inside it.
        if (safe != wasSafe) {
            wasSafe = safe;
            zoneWarn = safe ? "Учебные воды — здесь игроки не могут вас атаковать" : "ОПАСНЫЕ ВОДЫ — вас могут потопить и забрать груз";
            zoneWarnAt = Time.time;
            Say(zoneWarn);
        }
    }

    /// <summary>
    /// Автопилот: ход и руль до точки в тех же пределах, что ручные входы.
    /// У точки — гасим ход.
    /// </summary>
    static void Autopilot(float x, float y, float heading, float speed, float tx, float ty, out float throttle, out float rudder) {
        float dx = tx - x, dy = ty - y;
        float dist = Mathf.Sqrt(dx * dx + dy * dy);
        // Inside the arrival radius the ship backs at −0.3 while still moving faster than
        // StopSpeed, then drifts with zero throttle and a centred rudder.
        if (dist < ArriveRadius) {
            throttle = Mathf.Abs(speed) > StopSpeed ? -0.3f : 0f;
            rudder = 0f;
            return;
        }
        // NormAngle gives [0, 2π), and the next line moves it into (−π, π]. A bearing of 350° with
        // a heading of 10° gives 340°, which becomes −20°.
        float off = NormAngle(Mathf.Atan2(dy, dx) - heading);
        if (off > Mathf.PI) off -= Mathf.PI * 2f;   // поворот кратчайшим путём: угол в (−π, π]
        // Gain 2.2 per radian, so full rudder is reached at about 0.45 rad (26°) off course.
        rudder = Mathf.Clamp(off * 2.2f, -1f, 1f);
        float turning = Mathf.Min(1f, Mathf.Abs(off) / 1.2f);
        // Throttle drops by up to 55% for turns of 1.2 rad or more, and scales down inside 160
        // units. With off = 0.6 and dist = 80: (1 − 0.275) × 0.5 = 0.3625. It is clamped at 0, so
        // steering never reverses.
        throttle = Mathf.Clamp((1f - turning * 0.55f) * Mathf.Min(1f, dist / 160f), 0f, 1f);
    }

    void SetWaypoint(float x, float y, string where) {
        autoOn = true;
        // The waypoint is clamped into the world square.
        autoX = Mathf.Clamp(x, 0f, worldSize);
        autoY = Mathf.Clamp(y, 0f, worldSize);
        // Sail settings 0 and 1 are raised to 3. autoSail records the setting the autopilot
        // started with.
        if (sailWanted <= 1) sailWanted = 3;   // без хода корабль не идет
        autoSail = sailWanted;
        Say(string.IsNullOrEmpty(where) ? "Идём в точку. Любое движение руля отменит" : "Курс на " + where + ". Любое движение руля отменит");
    }

    /// <summary>
    /// Один шаг движения корабля: ход с учётом ветра, поворот и суша.
    /// </summary>
    void StepShip(ref float x, ref float y, ref float heading, ref float speed, float throttle, float rudder, float dt) {
        var s = Me;
        // Reverse throttle is limited to −0.3. Wind only scales forward thrust, and only once a
        // wind direction is known.
        float t = Mathf.Clamp(throttle, -0.3f, 1f);
        float wind = windDir.HasValue && t > 0f ? WindMult(heading, windDir.Value) : 1f;
        float target = s.maxSpeed * t * wind;
        if (target > speed) speed = Mathf.Min(target, speed + s.accel * dt);
        else {
            // Braking into reverse while still moving forward slows the ship 1.9× faster than
            // plain deceleration.
            float step = target < 0 && speed > 0 ? s.decel * 1.9f : s.decel;
            speed = Mathf.Max(target, speed - step * dt);
        }

        // Turn rate scales with the fraction of top speed, so a ship at rest cannot turn.
        float eff = Mathf.Min(1f, Mathf.Abs(speed) / s.maxSpeed);
        float turn = s.maxTurnRate * Mathf.Clamp(rudder, -1f, 1f) * eff;
        heading = NormAngle(heading + turn * dt);

        float moveX = Mathf.Cos(heading) * speed * dt;
        float moveY = Mathf.Sin(heading) * speed * dt;
        // Суша останавливает корабль.
        var resolved = Land.MoveWithLand(x, y, moveX, moveY, s.radius);
        // Шаг не дошёл, куда шёл, — упёрлись в берег, теряем ход.
        bool hitX = Mathf.Abs(moveX) > 1e-6f && resolved.x != x + moveX;
        bool hitY = Mathf.Abs(moveY) > 1e-6f && resolved.y != y + moveY;
        // The world clamp comes after the land check and does not count as a hit.
        x = Mathf.Clamp(resolved.x, 0f, worldSize);
        y = Mathf.Clamp(resolved.y, 0f, worldSize);
        // Any blocked axis cuts speed to 55%.
        if (hitX || hitY) speed *= 0.55f;
    }

    /// <summary>
    /// Множитель хода от ветра: попутный — windTail, боковой — windBeam,
    /// встречный — windHead, между ними — по косинусу угла.
    /// </summary>
    static float WindMult(float heading, float wind) {
        float rel = heading - wind;
        while (rel > Mathf.PI) rel -= 2f * Mathf.PI;
        while (rel < -Mathf.PI) rel += 2f * Mathf.PI;
        float c = Mathf.Cos(rel);
        // cos = 1 (tail wind) gives windTail, 0 (beam) gives windBeam, −1 (head) gives windBeam −
        // (windBeam − windHead) = windHead. At 60° off the tail, c = 0.5 lies halfway between beam
        // and tail.
        return c >= 0f ? windBeam + (windTail - windBeam) * c : windBeam + (windBeam - windHead) * c;
    }

    static float NormAngle(float a) {
        // C# % keeps the sign of the dividend, so a negative result is shifted up. −0.5 becomes 2π
        // − 0.5.
        a %= Mathf.PI * 2f;
        return a < 0f ? a + Mathf.PI * 2f : a;
    }

    /// <summary>
    /// Сверка с сервером: от его положения заново проигрываем ещё не подтверждённые
    /// шаги. Малое расхождение гасится плавно (BleedError), большое — сразу.
    /// </summary>
    void Reconcile(float x, float y, float heading, float speed, uint ack) {
        // ack is the server tick from the snapshot. Steps up to it are already in the server
        // position.
        pending.RemoveAll(s => s.seq <= ack);
        float cx = x, cy = y, ch = heading, cs = speed;
        foreach (var step in pending) {
            float t = step.throttle, r = step.rudder;
            // Autopilot steps work out throttle and rudder again from the replayed state, not from
            // what they sent at the time.
            if (step.auto) Autopilot(cx, cy, ch, cs, step.wx, step.wy, out t, out r);
            StepShip(ref cx, ref cy, ref ch, ref cs, t, r, step.dt);
        }

        float dx = cx - myX, dy = cy - myY;
        // An error over 300 units jumps straight to the replayed state. A smaller one keeps the
        // displayed position and stores the gap for BleedError.
        if (dx * dx + dy * dy > 300f * 300f) {
            myX = cx; myY = cy; myHeading = ch; errX = errY = errH = 0f;
        } else {
            // DeltaAngle takes the shortest signed turn, so headings of 359° and 1° differ by 2°,
            // not 358°.
            errX = dx; errY = dy; errH = Mathf.DeltaAngle(myHeading * Mathf.Rad2Deg,
                ch * Mathf.Rad2Deg) * Mathf.Deg2Rad;
        }
        // Speed is always taken from the replay, without smoothing.
        mySpeed = cs;
    }

    void BleedError(float dt) {
        if (errX == 0f && errY == 0f && errH == 0f) return;
        // Each frame removes the fraction 1 − e^(−ErrRate·dt) of the remaining error, so the decay
        // rate does not depend on frame rate. ErrRate·dt = 0.1 removes about 9.5%.
        float f = 1f - Mathf.Exp(-ErrRate * dt);
        float dx = errX * f, dy = errY * f, dh = errH * f;
        myX += dx; myY += dy; myHeading += dh;
        errX -= dx; errY -= dy; errH -= dh;
        // Leftovers under 0.01 units and 1e-5 rad are zeroed, so the early return can skip the
        // work next time.
        if (errX * errX + errY * errY < 0.0001f && Mathf.Abs(errH) < 1e-5f)
            errX = errY = errH = 0f;
    }

    void OnPacket(byte[] data) {
        // Any non-empty packet, even one with an unknown opcode, updates the last-receive time.
        if (data == null || data.Length < 1) return;
        lastRecvAt = Time.unscaledTime;
        byte op = data[0];
        try {
            // The cursor starts after the opcode byte, and each reader advances it by the fields
            // it reads.
            int p = 1;
            if (op == 1) ReadWelcome(data, ref p);
            else if (op == 2) ReadSnapshot(data, ref p);
            else if (op == 3) ReadVolley(data, ref p);
            else if (op == 4) ReadHits(data, ref p);
            else if (op == 5) ReadSink(data, ref p);
            else if (op == 6) ReadChat(data, ref p);
            else if (op == 7) ReadPong(data, ref p);
            else if (op == 8) ReadReload(data, ref p);
            else if (op == 9) ReadServerError(data, ref p);
            else if (op == 39) ReadTables(data, ref p);
            else if (op == 10) ReadNames(data, ref p);
            else if (op == 14) ReadBhState(data, ref p);
            else if (op == 15) ReadBhResult(data, ref p);
            else if (op == 16) ReadCaptain(data, ref p);
            else if (op == 17) ReadAward(data, ref p);
            else if (op == 18) ReadForts(data, ref p);
            else if (op == 20) ReadSiege(data, ref p);
            else if (op == 22) ReadOverview(data, ref p);
            else if (op == 33) ReadWorldMap(data, ref p);
            else if (op == 21) ReadSiegeEvent(data, ref p);
            else if (op == 11) ReadPortState(data, ref p);
            else if (op == 12) ReadPortResult(data, ref p);
            else if (op == 13) ReadDocked(data, ref p);
            else if (op == 19) ReadWind(data, ref p);
            else if (op == 24) ReadOnline(data, ref p);
            else if (op == 25) ReadRating(data, ref p);
            else if (op == 30) ReadGovernor(data, ref p);
            else if (op == 31) ReadDiplomacy(data, ref p);
            else if (op == 26) ReadTavern(data, ref p);
            else if (op == 29) ReadWrecks(data, ref p);
            else if (op == 34) ReadSocial(data, ref p);
            else if (op == 35) ReadProduction(data, ref p);
            else if (op == 36) ReadDaily(data, ref p);
            else if (op == 32) ReadAuction(data, ref p);
            else if (op == 27) ReadStore(data, ref p);
            else if (op == 28) ReadAllies(data, ref p);
            else if (op == 37) ReadPurse(data, ref p);
            else if (probeUnknown) Probe(op, data);
        } catch (Exception e) {
            // A reader failure, such as an index past the end of a short packet, is logged with
            // opcode and length and not rethrown. Fields read before the failure stay assigned.
            Debug.LogError(string.Format("Не разобрал пакет: опкод {0}, длина {1}. {2}", op, data.Length, e.Message));
        }
    }

    void ReadWelcome(byte[] d, ref int p) {
        myId = U32(d, ref p);
        float x = F32(d, ref p), y = F32(d, ref p), heading = Angle(d, ref p);
        // One byte between the heading and the world size is skipped.
        p++;
        worldSize = F32(d, ref p);
        myClass = d[p++]; myCannon = d[p++];
        myMaxHp = U16(d, ref p);
        myGold = (int)U32(d, ref p);
        myNick = Str(d, ref p);
        // Position and heading are set only after the nick string has been read.
        myX = x; myY = y; myHeading = heading; mySpeed = 0f;
        ShowMyShip();
        Debug.Log(string.Format("Вошли. {0}, {1} №{2}, ", myNick, Me.name, myId) +
            string.Format("положение {0:0}, {1:0}, мир {2:0}", x, y, worldSize));
        if (cameraFollow != null && myShip != null) cameraFollow.target = myShip;
        else Debug.LogWarning("Не назначен myShip или cameraFollow в инспекторе");
        // Captain state is requested right after entering.
        Send(new byte[] { C2S_Captain }, "состояние капитана");
    }

    void ReadSnapshot(byte[] d, ref int p) {
        NoteSnapshot();
        // The first four bytes of each snapshot are skipped.
        p += 4;   // номер слепка не используется
        uint tick = U32(d, ref p);
        int n = U16(d, ref p);
        var seen = new HashSet<uint>();
        for (int i = 0; i < n; i++) {
            uint id = U32(d, ref p);
            float x = F32(d, ref p), y = F32(d, ref p), heading = Angle(d, ref p);
            // The cast to short restores negative speeds while going astern.
            short speed = (short)U16(d, ref p);
            int hp = U16(d, ref p), maxHp = U16(d, ref p);
            int cls = d[p++], flags = d[p++];

            if (id == myId) {
                myHp = hp; myMaxHp = maxHp; myClass = cls;
                // Живой и без флага потопления — значит, не потоплен.
                if (hp > 0 && (flags & FlagSinking) == 0) amSunk = false;
                inCombat = (flags & FlagInCombat) != 0;
                // The snapshot tick serves as the acknowledgement for pending input steps.
                Reconcile(x, y, heading, speed, tick);
            }
            else {
                seen.Add(id);
                // Models for other ships are created the first time their id appears.
                if (!ships.TryGetValue(id, out var view)) view = MakeShip(id, cls);
                if (view.cls != cls) {   // сменился класс корабля — пересоздаём модель
                    Destroy(view.tr.gameObject);
                    if (view.label != null) Destroy(view.label.gameObject);   // подпись — отдельный объект
                    view = MakeShip(id, cls);
                }
                // On first sighting both ends of the interpolation are the same point, dated 0.1 s
                // back, so the ship appears in place without sliding.
                if (!view.seenOnce) {
                    view.seenOnce = true;
                    view.fromX = x; view.fromY = y; view.fromH = heading;
                    view.fromAt = Time.time - 0.1f;
                }
                else {
                    // The previous target becomes the new start, so other ships move between the
                    // last two snapshots timed on the local clock.
                    view.fromX = view.toX; view.fromY = view.toY; view.fromH = view.toH;
                    view.fromAt = view.toAt;
                }
                view.toX = x; view.toY = y; view.toH = heading;
                view.toAt = Time.time;                                 // часы свои, не серверные
                DressShip(id, view, flags);
            }
        }
        // Кто исчез из обзора — убрать с поля.
        var gone = new List<uint>();
        // Any ship missing from this snapshot is removed. Our own id is never in ships, so it is
        // never removed here.
        foreach (var kv in ships) if (!seen.Contains(kv.Key)) gone.Add(kv.Key);
        foreach (var id in gone) {
            if (ships.TryGetValue(id, out var view)) {
                if (view.tr != null) Destroy(view.tr.gameObject);
                if (view.label != null) Destroy(view.label.gameObject);
            }
            ships.Remove(id);
        }
    }
}
