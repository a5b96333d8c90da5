/*
 * Draws the client's immediate-mode GUI: each OnGUI pass applies the font, scales the matrix to
 * the UI size, rebuilds the HUD layout and then shows either the login flow or the in-game panels.
 * Panels record the rectangles they cover through Claim into uiAreas, and OverUi checks a screen
 * point against that list after converting it to UI coordinates. The login form can switch to a
 * two-step password reset, which runs ResetRequest and then ResetConfirm as coroutines posting
 * JSON through JsonPost. The captain book shows server-sent CaptainMsg data in three tabs,
 * followed by a rename row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

public partial class SeaClient : MonoBehaviour
{
    /// <summary>
    /// Collects the flags HudLayout needs into a HudState and lets HudLayout.Compute fill hud for
    /// the current canvas size. topStyle is built once from the button skin, which is only
    /// reachable inside OnGUI.
    /// </summary>
    void LayoutHud()
    {
        if (topStyle == null)
            topStyle = new GUIStyle(GUI.skin.button) { fontSize = HudLayout.TopFont,
                padding = new RectOffset(4, 4, 2, 2) };
        // Самая широкая подпись полки. По ней считается ширина КАЖДОЙ полки.
        if (barLabelW < 0f)
            foreach (var s in HudLayout.BarLabels)
                barLabelW = Mathf.Max(barLabelW, topStyle.CalcSize(new GUIContent(s)).x - topStyle.padding.horizontal);
        // docked covers both a port and the town view, and nearPort can only be true when not
        // docked and within dockRadius. mmPerUnit is millimetres per UI pixel: with uiScale 2 and
        // dpi 400 it gives 2/400*25.4 = 0.127. It is 0 off touch or when dpi is not above 1.
        var state = new HudState
        {
            touch = Touch,
            minimap = showMinimap,
            tutorial = tutorial.Running && tutorial.Current != null,
            docked = dockedAt >= 0 || townView,
            nearPort = !(dockedAt >= 0 || townView) && nearPort >= 0 && nearPortDist < dockRadius,
            chatOpen = chatOpen,
            barLabelW = barLabelW,
            mmPerUnit = Touch && Screen.dpi > 1f ? uiScale / Screen.dpi * 25.4f : 0f,
        };
        // hud is filled in UI pixels, so callers pass its rects through R before drawing.
        HudLayout.Compute(hud, Vw, Vh, state);
    }

    // Размер UI-холста в UI-пикселях с учётом масштаба.
    float Vw => uiScale > 0 ? uiW / uiScale : 1;
    /// <summary>
    /// A zero or negative uiScale yields 1 instead of dividing by zero; with uiW 1920 and uiScale
    /// 1.5, Vw is 1280.
    /// </summary>
    float Vh => uiScale > 0 ? uiH / uiScale : 1;

    /// <summary>
    /// Screen points have their origin at the bottom left, GUI points at the top left, so y is
    /// flipped before scaling: height 1080, point (300, 1000), scale 2 gives (150, 40).
    /// </summary>
    Vector2 ToUi(Vector2 screenPoint) => new Vector2(screenPoint.x / uiScale, (Screen.height - screenPoint.y) / uiScale);
    /// <summary>
    /// Rects are in UI coordinates, the same space ToUi produces, so they compare directly in
    /// OverUi.
    /// </summary>
    void Claim(Rect r) => uiAreas.Add(r);
    /// <summary>
    /// Linear scan over the rects claimed since the last Layout event; true at the first rect
    /// containing the point.
    /// </summary>
    bool OverUi(Vector2 screenPoint)
    {
        var p = ToUi(screenPoint);
        for (int i = 0; i < uiAreas.Count; i++) if (uiAreas[i].Contains(p)) return true;
        return false;
    }

    /// <summary>
    /// Wraps the GUI body in a Perf timing span. On Repaint it optionally draws the perf line with
    /// an identity matrix, so the strip sits in raw screen pixels whatever uiScale is. It then
    /// restores the matrix.
    /// </summary>
    void OnGUI()
    {
        double t0 = Perf.StartSpan();
        OnGUIBody();
        Perf.EndGui(t0);
        if (Perf.Shown && Event.current.type == EventType.Repaint)
        {
            var saved = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;
            var line = new Rect(8, 4, Screen.width - 16, 22);
            // A translucent black backing strip; the colour is reset to white before the label so
            // the text is not tinted.
            GUI.color = new Color(0, 0, 0, 0.6f);
            GUI.DrawTexture(line, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(14, 6, Screen.width - 28, 20), Perf.Line);
            GUI.matrix = saved;
        }
    }

    /// <summary>
    /// Order matters: FitUi runs before the scale matrix is built from uiScale, and LayoutHud runs
    /// before any Draw call reads hud.
    /// </summary>
    void OnGUIBody()
    {
        // UiFont — в OnGUI потому, что он трогает GUI.skin, а это можно только отсюда.
        UiFont.ApplyToGui();
        FitUi();
        // From here every rect is in UI pixels, so Vw × Vh covers the whole screen.
        GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1));
        // uiAreas is emptied at the Layout event that opens each GUI frame, so the claimed set is
        // rebuilt every frame.
        if (Event.current.type == EventType.Layout) uiAreas.Clear();
        LayoutHud();
        // Any screen other than Playing shows only the login window.
        if (screen != Screen_.Playing) { DrawLogin(); return; }
        // While myId is still 0, only a centred waiting caption is drawn.
        if (myId == 0) { Text(new Rect(0, Vh / 2 - 12, Vw, 24), "Выходим в море…", Dim, 16, TextAnchor.MiddleCenter); return; }

        // IMGUI paints in call order, so later panels such as settings appear above earlier ones.
        DrawCaptainCard();
        if (showMinimap) DrawMinimap();
        DrawTopRight();
        DrawStatusBar();
        DrawSalvo();
        DrawNews();
        DrawChat();
        DrawSunk();
        DrawMarket();
        DrawBrotherhood();
        DrawSieges();
        DrawPeople();
        DrawDiplomacy();
        DrawDaily();
        DrawWorldMap();
        DrawCaptainBook();
        DrawTownLabels();
        DrawTutorial();
        DrawZoneWarning();
        DrawTouchControls();
        DrawPortraitHint();
        DrawSettings();
    }

    /// <summary>
    /// The window's size is passed by ref into Window, and its content goes into a GUILayout area
    /// inset from the panel edges. The two title lines are drawn at absolute positions, and
    /// Space(48) pushes the layout controls below them.
    /// </summary>
    void DrawLogin()
    {
        float w = 420, h = 330;
        var r = Window(ref w, ref h);
        Panel(r);
        GUILayout.BeginArea(new Rect(r.x + 18, r.y + 14, r.width - 36, r.height - 28));

        Text(new Rect(0, 0, r.width - 36, 24), "Пираты", Gold, 20);
        Text(new Rect(0, 22, r.width - 36, 22), "Кровь и золото", Gold, 16);
        GUILayout.Space(48);
        // Each early return closes the area first, because an unbalanced BeginArea/EndArea breaks
        // the GUI pass.
        if (screen == Screen_.Connecting)
        {
            GUILayout.Label("Спрашиваем сервер…");
            GUILayout.EndArea();
            return;
        }
        if (screen == Screen_.Reset) { DrawReset(); GUILayout.EndArea(); return; }

        bool reg = screen == Screen_.Register;
        GUILayout.BeginHorizontal();
        GUILayout.Label("Сервер", GUILayout.Width(80));
        host = GUILayout.TextField(host ?? "", 64);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.Label("Логин", GUILayout.Width(80));
        formLogin = GUILayout.TextField(formLogin ?? "", 20);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.Label("Пароль", GUILayout.Width(80));
        formPass = GUILayout.PasswordField(formPass ?? "", '*', 64);
        GUILayout.EndHorizontal();
        if (reg)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Имя", GUILayout.Width(80));
            formNick = GUILayout.TextField(formNick ?? "", 16);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Почта", GUILayout.Width(80));
            formMail = GUILayout.TextField(formMail ?? "", 64);
            GUILayout.EndHorizontal();
            GUILayout.Label("Логин — латиница и цифры, от 3 знаков. Пароль от 6.");
        }
        remember = GUILayout.Toggle(remember, "Помнить меня на этом устройстве");
        // Carries the typed login into the reset form, starts it at step 1 and clears the old
        // error.
        if (!reg && GUILayout.Button("Забыли пароль?", GUILayout.Width(150)))
        { screen = Screen_.Reset; resetStep = 1; resetWho = formLogin ?? ""; authError = ""; }

        GUILayout.Space(8);
        if (!string.IsNullOrEmpty(authError))
        {
            var prev = GUI.color; GUI.color = Warn;
            GUILayout.Label(authError);
            GUI.color = prev;
        }
        GUILayout.FlexibleSpace();

        // Enter отправляет форму.
        var ev = Event.current;
        // Enter is read straight from the raw KeyDown event, independent of which field has focus.
        bool enter = ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter);
        // Login must be at least 3 characters after trimming and the password at least 6
        // untrimmed. Registration also needs a name of at least 3 and a mail containing "@"; for
        // example, login "ab" keeps the button disabled.
        bool canSend = (formLogin ?? "").Trim().Length >= 3 && (formPass ?? "").Length >= 6
                       && (!reg || ((formNick ?? "").Trim().Length >= 3 && (formMail ?? "").Contains("@")));
        GUILayout.BeginHorizontal();
        // Only the submit button is disabled; enabled is restored so the mode switch stays
        // clickable.
        GUI.enabled = canSend;
        bool go = GUILayout.Button(reg ? "Создать капитана" : "Войти", GUILayout.Height(30));
        GUI.enabled = true;
        // Switching between login and register clears authError so an old message does not linger.
        if (GUILayout.Button(reg ? "У меня есть аккаунт" : "Создать капитана", GUILayout.Height(30), GUILayout.Width(170)))
        { screen = reg ? Screen_.Login : Screen_.Register; authError = ""; }
        GUILayout.EndHorizontal();
        if ((go || (enter && canSend)) && canSend)
        {
            // Consuming the Enter event stops other controls in this pass from also reacting to
            // it.
            if (enter) ev.Use();
            Enter(reg);
        }

        GUILayout.EndArea();
    }

    // Сброс пароля. Два шага: запросить код и поставить новый. Код либо на почту, либо
    // выдаётся администратором — ему пишут логин или имя.
    void DrawReset()
    {
        // resetStep 1 asks who the captain is; any other value shows the code and new-password
        // fields.
        GUILayout.Label(resetStep == 1 ? "Сброс пароля" : "Новый пароль");
        GUILayout.Space(4);

        if (resetStep == 1)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Кто вы", GUILayout.Width(80));
            resetWho = GUILayout.TextField(resetWho ?? "", 64);
            GUILayout.EndHorizontal();
            GUILayout.Label("Логин, почта или имя капитана.");
        }
        else
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Код", GUILayout.Width(80));
            resetCode = GUILayout.TextField(resetCode ?? "", 16);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Пароль", GUILayout.Width(80));
            resetNewPass = GUILayout.PasswordField(resetNewPass ?? "", '*', 64);
            GUILayout.EndHorizontal();
        }

        if (!string.IsNullOrEmpty(resetNote)) GUILayout.Label(resetNote);
        if (!string.IsNullOrEmpty(authError))
        {
            var prev = GUI.color; GUI.color = Warn;
            GUILayout.Label(authError);
            GUI.color = prev;
        }
        GUILayout.FlexibleSpace();

        GUILayout.BeginHorizontal();
        // resetBusy blocks a second request while a coroutine is in flight. Step 1 needs at least
        // 3 trimmed characters; step 2 needs a code of at least 4 and a password of at least 6.
        GUI.enabled = !resetBusy && (resetStep == 1
            ? (resetWho ?? "").Trim().Length >= 3
            : (resetCode ?? "").Trim().Length >= 4 && (resetNewPass ?? "").Length >= 6);
        // The coroutine is chosen by the step at the moment of the click.
        if (GUILayout.Button(resetStep == 1 ? "Запросить код" : "Сменить пароль", GUILayout.Height(30)))
            StartCoroutine(resetStep == 1 ? ResetRequest() : ResetConfirm());
        GUI.enabled = true;
        // Going back clears the messages but leaves resetStep as it is; the forgot-password button
        // sets it to 1 again.
        if (GUILayout.Button("Назад ко входу", GUILayout.Height(30), GUILayout.Width(170)))
        { screen = Screen_.Login; authError = resetNote = ""; }
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Sends the trimmed identifier to the request endpoint. resetBusy is cleared once the request
    /// ends, whatever the outcome.
    /// </summary>
    IEnumerator ResetRequest()
    {
        resetBusy = true; authError = "";
        using var req = JsonPost("/api/reset/request", "{\"login\":\"" + Esc(resetWho.Trim()) + "\"}");
        yield return req.SendWebRequest();
        resetBusy = false;
        // The body is parsed only on a successful transport. Otherwise r stays null and the
        // message falls back to req.error; a server reply with ok false shows its own error when
        // it has one.
        var r = req.result == UnityWebRequest.Result.Success ? JsonUtility.FromJson<ResetReply>(req.downloadHandler.text) : null;
        if (r == null || !r.ok)
        {
            authError = r != null && !string.IsNullOrEmpty(r.error) ? r.error : "Нет связи с сервером: " + req.error;
            yield break;
        }
        // A via value of "mail" selects the mail note, and every other value selects the
        // administrator note; either way, the form then moves to step 2.
        resetNote = r.via == "mail"
            ? "Если такой капитан есть, код придёт на его почту."
            : "Код выдаёт администратор игры: напишите ему свой логин или имя капитана. Код действует полчаса.";
        resetStep = 2;
    }

    /// <summary>
    /// Posts the trimmed code and the untrimmed new password. A failure leaves the form on step 2
    /// with the error shown.
    /// </summary>
    IEnumerator ResetConfirm()
    {
        resetBusy = true; authError = "";
        using var req = JsonPost("/api/reset/confirm",
            "{\"code\":\"" + Esc(resetCode.Trim()) + "\",\"password\":\"" + Esc(resetNewPass) + "\"}");
        yield return req.SendWebRequest();
        resetBusy = false;
        var r = req.result == UnityWebRequest.Result.Success ? JsonUtility.FromJson<ResetReply>(req.downloadHandler.text) : null;
        if (r == null || !r.ok)
        {
            authError = r != null && !string.IsNullOrEmpty(r.error) ? r.error : "Нет связи с сервером: " + req.error;
            yield break;
        }
        // Сразу на вход: капитан только что знает новый пароль.
        formPass = resetNewPass;
        // The reset form is wiped and left at step 1, so a later reset starts fresh.
        resetCode = resetNewPass = resetNote = "";
        resetStep = 1;
        screen = Screen_.Login;
        // The success message travels through authError, so the login form shows it in the Warn
        // colour.
        authError = "Пароль сменён — можно входить.";
    }

    /// <summary>
    /// Builds, but does not send, a POST of a UTF-8 JSON body to https plus host plus path, with a
    /// 10-second timeout. Callers dispose it through using.
    /// </summary>
    UnityWebRequest JsonPost(string path, string json)
    {
        var q = new UnityWebRequest("https://" + host + path, "POST");
        q.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
        q.downloadHandler = new DownloadHandlerBuffer();
        q.SetRequestHeader("Content-Type", "application/json");
        q.timeout = 10;
        return q;
    }

    /// <summary>
    /// Draws nothing unless the tutorial is running and has a current step.
    /// </summary>
    void DrawTutorial()
    {
        if (!tutorial.Running) return;
        var step = tutorial.Current;
        if (step == null) return;
        var p = R(hud.tutorial);
        float bw = p.width;
        Panel(p);
        Text(new Rect(p.x + 12, p.y + 8, 78, 20), $"{tutorial.Number} / {tutorial.Total}", Gold, 13);
        // Text widths stop 200 pixels short of the panel edge so they do not run under the skip
        // button placed 100 from the right.
        Text(new Rect(p.x + 90, p.y + 6, bw - 200, 24), step.text, Color.white, 15);
        Text(new Rect(p.x + 90, p.y + 30, bw - 200, 40), step.hint, Dim, 12);
        // The done message is sent only when Finish returns true.
        if (GUI.Button(new Rect(p.x + bw - 100, p.y + 24, 88, 26), "Пропустить"))
            if (tutorial.Finish()) Send(new byte[] { C2S_TutorialDone }, "обучение пройдено");
    }

    // Баннер порт↔море. Касание не перехватывает и в uiAreas не кладётся: это лишь подпись зоны.
    bool ZoneBannerShown => Time.time - zoneWarnAt <= 4.5f && !string.IsNullOrEmpty(zoneWarn) && !hud.zone.Empty;

    /// <summary>
    /// Shown for 4.5 seconds after zoneWarnAt, only with text and a non-empty zone rect. The colour
    /// is Good when wasSafe is true, Warn otherwise.
    /// </summary>
    void DrawZoneWarning()
    {
        if (!ZoneBannerShown) return;
        var r = R(hud.zone);
        Panel(r);
        Text(r, zoneWarn, wasSafe ? Good : Warn, 15, TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// Until captain arrives, only the header and a waiting line are shown. The area is closed
    /// before returning.
    /// </summary>
    void DrawCaptainBook()
    {
        if (!captainOpen) return;
        float w = 720, h = 520;
        var r = Window(ref w, ref h);   // окно под экран
        Panel(r);
        GUILayout.BeginArea(new Rect(r.x + 12, r.y + 10, r.width - 24, r.height - 20));
        GUILayout.BeginHorizontal();
        GUILayout.Label(string.IsNullOrEmpty(myNick) ? "Капитан" : myNick, GUILayout.Width(220));
        // The account number is shown only when it is positive.
        if (captain != null && captain.accountId > 0)
            GUILayout.Label("№ " + captain.accountId, GUILayout.Width(90));
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Закрыть (C)", GUILayout.Width(110))) captainOpen = false;
        GUILayout.EndHorizontal();

        if (captain == null)
        {
            GUILayout.Label("Спрашиваем сервер…");
            GUILayout.EndArea();
            return;
        }
        var c = captain;
        GUILayout.BeginHorizontal();
        GUILayout.Label($"Уровень {c.level}/{c.maxLevel}", GUILayout.Width(120));
        GUILayout.Label($"опыт {c.xpCur}/{c.xpNeed}", GUILayout.Width(140));
        GUILayout.Label($"{c.ship}  {c.hp}/{c.maxHp}", GUILayout.Width(180));
        GUILayout.Label($"побед {c.kills} · потерь {c.deaths}", GUILayout.Width(160));
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.Label("в море " + c.hours + " ч", GUILayout.Width(120));
        GUILayout.Label($"гаваней {c.portsVisited}/{c.portsTotal}", GUILayout.Width(140));
        GUILayout.Label($"товара {c.goodsTraded}", GUILayout.Width(180));
        if (!string.IsNullOrEmpty(c.brotherhood)) GUILayout.Label(c.brotherhood);
        GUILayout.EndHorizontal();

        // GetRectangle reserves layout space for the experience bar so the controls below flow
        // after it.
        Bar(GUILayoutUtility.GetRect(r.width - 40, 10), c.xpRatio, Gold);
        GUILayout.Space(6);

        int prevTab = captainTab;
        captainTab = GUILayout.Toolbar(captainTab, new[] { "Навыки", "Достижения", "Отношения" });
        if (prevTab != captainTab) captainScroll = Vector2.zero; // новая вкладка — наверх
        captainScroll = GUILayout.BeginScrollView(captainScroll);
        // Tab 0 shows skills and tab 1 achievements; any other index falls through to reputation.
        if (captainTab == 0) DrawSkills(c);
        else if (captainTab == 1) DrawAchievements(c);
        else DrawReputation(c);
        GUILayout.EndScrollView();

        DrawRename(c);
        GUILayout.EndArea();
    }

    /// <summary>
    /// Skills are grouped by branch index from 0 up to BranchNames.Length - 1. A branch without
    /// skills gets no header, and a skill whose branch lies outside that range is never listed.
    /// </summary>
    void DrawSkills(CaptainMsg c)
    {
        var prev = GUI.color;
        GUI.color = c.skillPoints > 0 ? Good : Dim;
        GUILayout.Label(c.skillPoints > 0
            ? $"Свободных очков: {c.skillPoints} — вложите их, они не копятся впрок"
            : $"Свободных очков нет. Вложено {c.spent}");
        GUI.color = prev;

        if (c.skills == null || c.skills.Length == 0) { GUILayout.Label("Навыки не пришли."); return; }
        for (int b = 0; b < BranchNames.Length; b++)
        {
            bool any = false;
            foreach (var s in c.skills) if (s.branch == b) { any = true; break; }
            if (!any) continue;
            GUILayout.Space(6);
            var pb = GUI.color; GUI.color = Gold;
            GUILayout.Label(BranchNames[b]);
            GUI.color = pb;
            foreach (var s in c.skills)
            {
                if (s.branch != b) continue;
                GUILayout.BeginHorizontal();
                GUILayout.Label(s.name, GUILayout.Width(150));
                GUILayout.Label($"{s.rank}/{s.maxRank}", GUILayout.Width(50));
                var was = GUI.color; GUI.color = s.bonus > 0 ? Good : Dim;
                GUILayout.Label(s.bonus > 0 ? "+" + s.bonus + "%" : "—", GUILayout.Width(55));
                GUI.color = was;
                GUILayout.Label(s.desc, GUILayout.Width(280));
                bool maxed = s.rank >= s.maxRank;
                // The +1 button is disabled when the skill is at max rank or there are no free
                // points; rank 3 of 3 reads "полный" and cannot be pressed.
                GUI.enabled = !maxed && c.skillPoints > 0;
                if (GUILayout.Button(maxed ? "полный" : "+1", GUILayout.Width(70)))
                    SpendSkill(s.id);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }
    }

    void DrawAchievements(CaptainMsg c)
    {
        if (c.achievements == null || c.achievements.Length == 0) { GUILayout.Label("Достижения не пришли."); return; }
        // got counts earned entries for the "got X of Y" header.
        int got = 0; foreach (var a in c.achievements) if (a.got) got++;
        GUILayout.Label($"Получено {got} из {c.achievements.Length}");
        foreach (var a in c.achievements)
        {
            GUILayout.BeginHorizontal();
            var was = GUI.color; GUI.color = a.got ? Good : Dim;
            GUILayout.Label(a.got ? "✔" : "—", GUILayout.Width(22));
            GUILayout.Label(a.name, GUILayout.Width(200));
            GUI.color = was;
            GUILayout.Label(a.desc, GUILayout.Width(300));
            GUILayout.Label($"+{a.xp} опыта, +{a.gold} зол.", GUILayout.Width(140));
            GUILayout.EndHorizontal();
        }
    }

    void DrawReputation(CaptainMsg c)
    {
        if (c.reputation == null || c.reputation.Length == 0) { GUILayout.Label("Отношения не пришли."); return; }
        GUILayout.Label("Куда пустят торговать, а где встретят залпом");
        foreach (var r in c.reputation)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(r.nation, GUILayout.Width(150));
            var was = GUI.color;
            // Hostile rows are Warn, values of 70 and up are Good, the rest Dim; 69 is Dim.
            GUI.color = r.hostile ? Warn : (r.value >= 70 ? Good : Dim);
            GUILayout.Label(r.value.ToString(), GUILayout.Width(60));
            GUILayout.Label(r.label, GUILayout.Width(180));
            if (r.hostile) GUILayout.Label("в порт не пустят");
            GUI.color = was;
            GUILayout.EndHorizontal();
        }
    }

    void DrawRename(CaptainMsg c)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label("Сменить имя", GUILayout.Width(100));
        renameText = GUILayout.TextField(renameText ?? "", 24, GUILayout.Width(220));
        // Renaming needs at least 3 trimmed characters, a known positive cost and enough gold. The
        // text is sent untrimmed, capped at 24, and the field is cleared right after sending.
        GUI.enabled = renameText != null && renameText.Trim().Length >= 3 && c.renameCost > 0 && myGold >= c.renameCost;
        if (GUILayout.Button(c.renameCost > 0 ? $"за {c.renameCost} зол." : "цена неизвестна", GUILayout.Width(160)))
        { SendText(C2S_Rename, renameText, 24, "смена имени"); renameText = ""; }
        GUI.enabled = true;
        // Shows the shortfall: a cost of 500 with 320 gold reads "не хватает 180".
        if (c.renameCost > 0 && myGold < c.renameCost)
        {
            var prev = GUI.color; GUI.color = Dim;
            GUILayout.Label("не хватает " + (c.renameCost - myGold));
            GUI.color = prev;
        }
        GUILayout.EndHorizontal();
    }
}
