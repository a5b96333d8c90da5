/*
 * Draws the Unity IMGUI panels of the sea client: siege ports and running sieges, the brotherhood
 * window with its outside, main and crew views, the chat line, the sunk dialog, the captain card,
 * the top bar, the status bar and the dock button, plus small drawing helpers. Each draw method
 * reads state fields of the partial class (the siege message, bhState, hud layout, ship stats) and
 * turns a click into a call carrying an op constant and a JSON string built by concatenation, or
 * sets a flag such as wantDockToggle. Typed text lives in class fields so it survives between
 * redraws. GUI.enabled and GUI.color are changed just before a control and set back after it, so
 * later controls are not greyed or tinted. Toggle flips a window flag and asks for that window's
 * data only when the window opens.
 */
using System;
using UnityEngine;

public partial class SeaClient : MonoBehaviour
{
    /// <summary>
    /// Builds one row per port. A port marked mine gets fortify and collect buttons plus a second
    /// row for the tax. Any other port gets a declare button and, below it, either the reason text
    /// or the garrison line.
    /// </summary>
    private void DrawSiegePorts(SeaClient.SiegeMsg s)
    {
        if (s.ports == null) return;
        // Declaring needs a nonzero myBh and a rank of at least minRank; with minRank 1 and myRank
        // 0, every declare button is greyed.
        bool canDeclare = s.myBh != 0 && s.myRank >= s.minRank;
        foreach (var p in s.ports)
        {
            GUILayout.BeginHorizontal();
            // Saves the color so only the name label is tinted: green for own ports, warning color
            // for ports under siege.
            var prev = GUI.color;
            if (p.mine) GUI.color = Good; else if (p.underSiege) GUI.color = Warn;
            GUILayout.Label(p.name, GUILayout.Width(140));
            GUI.color = prev;
            GUILayout.Label(p.owner, GUILayout.Width(150));
            GUILayout.Label("укр. " + p.level, GUILayout.Width(64));
            if (p.mine)
            {
                // Fortify is clickable only while a next level exists and the message-wide
                // treasury covers fortifyCost; nextLevel 0 shows the greyed "предел" label instead
                // of a price.
                GUI.enabled = p.nextLevel > 0 && s.treasury >= p.fortifyCost;
                if (GUILayout.Button(p.nextLevel > 0 ? "Укрепить " + p.fortifyCost : "предел", GUILayout.Width(130))) Siege(SiegeOp_Fortify, "{\"portId\":" + p.id + "}");
                GUI.enabled = true;
                // Collect checks the port's own treasury, not the message's. While collectInMs is
                // above zero the button shows the time left and stays greyed.
                GUI.enabled = p.collectInMs <= 0 && p.treasury > 0;
                if (GUILayout.Button(p.collectInMs > 0 ? "Обоз " + Left((int)p.collectInMs) : "Забрать " + p.treasury, GUILayout.Width(140))) Siege(SiegeOp_Collect, "{\"portId\":" + p.id + "}");
                GUI.enabled = true;
            }
            else
            {
                // A non-empty why blocks the declare button even when canDeclare holds, and the
                // same text is shown on the line under the row.
                GUI.enabled = canDeclare && string.IsNullOrEmpty(p.why);
                if (GUILayout.Button("Объявить осаду", GUILayout.Width(150))) Siege(SiegeOp_Declare, "{\"portId\":" + p.id + "}");
                GUI.enabled = true;
            }
            GUILayout.EndHorizontal();
            if (p.mine)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Space(24);
                GUILayout.Label("пошлина " + p.taxPercent + "% (до " + p.taxMax + "%)", GUILayout.Width(200));
                // One taxPercent buffer backs the tax field of every own port, so text typed in
                // one row shows in all of them; input is capped at 3 characters.
                taxPercent = GUILayout.TextField(taxPercent, 3, GUILayout.Width(50));
                if (GUILayout.Button("Назначить", GUILayout.Width(110))) Siege(SiegeOp_SetTax, "{\"portId\":" + p.id + ",\"percent\":" + Amount(taxPercent) + "}");
                GUILayout.EndHorizontal();
            }
            else if (!string.IsNullOrEmpty(p.why))
                GUILayout.Label("    " + p.why);
            else if (p.garrison != null && p.garrison.Length > 0)
                GUILayout.Label("    гарнизон: " + string.Join(", ", p.garrison) + " (" + p.garrisonHp + " прочности)");
        }
    }

    /// <summary>
    /// Does nothing when there are no sieges. Otherwise, for each siege, prints two status lines,
    /// then a row with either a join button or a landing button, then the spoils choice when one is
    /// open.
    /// </summary>
    private void DrawActiveSieges(SeaClient.SiegeMsg s)
    {
        if (s.sieges == null || s.sieges.Length == 0) return;
        GUILayout.Label("Идут сейчас:");
        foreach (var c in s.sieges)
        {
            GUILayout.Label("    " + c.portName + " — [" + c.tag + "] " + c.name + ", " + c.phaseName + ", осталось " + Left((int)c.msLeft));
            GUILayout.Label("        гарнизон " + c.garrisonLeft + " из " + c.garrisonTotal
                            + ", форт " + c.fortHp + " из " + c.fortMaxHp + ", пехота " + c.garrisonMen + " из " + c.garrisonMenMax);
            GUILayout.BeginHorizontal();
            GUILayout.Label("        высадка " + c.landingPct + "%, " + "в десант уйдёт " + c.myParty + " чел.", GUILayout.Width(320));
            // mySide 0 shows the join button; any other value shows the landing button.
            if (c.mySide == 0)
            {
                if (GUILayout.Button("Вступить", GUILayout.Width(120))) Siege(SiegeOp_Join, "{\"portId\":" + c.portId + "}");
            }
            else
            {
                // Landing stays greyed until landReadyInMs reaches zero. Its payload is an empty
                // object and carries no port id.
                GUI.enabled = c.landReadyInMs <= 0;
                if (GUILayout.Button(c.landReadyInMs > 0 ? "Шлюпки " + Left((int)c.landReadyInMs) : "Высадить десант", GUILayout.Width(150))) Siege(SiegeOp_Land, "{}");
                GUI.enabled = true;
            }
            GUILayout.EndHorizontal();
            // Выбор награды — только для победившей, пока плашка висит.
            if (c.claimMsLeft > 0 && c.mine && s.spoils != null)
            {
                GUILayout.Label("        победа! выбрать награду — " + Left((int)c.claimMsLeft));
                GUILayout.BeginHorizontal();
                GUILayout.Space(24);
                // A spoil is sent by its index in s.spoils, not by its text, so the button order
                // is what identifies the choice.
                for (int i = 0; i < s.spoils.Length; i++)
                    if (GUILayout.Button(s.spoils[i], GUILayout.Width(150))) Siege(SiegeOp_Claim, "{\"spoil\":" + i + "}");
                GUILayout.EndHorizontal();
            }
        }
        GUILayout.Space(8);
    }

    // Братство. Сервер проверяет всякое действие сам — здесь только сверка
    // длины строк и чисел до отправки и вкладки «Родина / Состав».
    private void DrawBrotherhood()
    {
        // The window is drawn only while bhOpen is set; the close button and the Toggle method
        // both clear or flip that flag.
        if (!bhOpen) return;
        // Asks for 560×430; Window shrinks both values to fit the viewport and writes them back.
        float w = 560f, h = 430f;
        var win = Window(ref w, ref h);
        Panel(win);
        GUILayout.BeginArea(new Rect(win.x + 12, win.y + 10, win.width - 24, win.height - 20));
        GUILayout.BeginHorizontal();
        GUILayout.Label(bhState != null && bhState.inBrotherhood
            ? "[" + bhState.tag + "] " + bhState.name : "Братство");
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Закрыть (B)", GUILayout.Width(110))) bhOpen = false;
        GUILayout.EndHorizontal();
        // Until the state arrives only the title and close button are shown; EndArea must run
        // before the early return to balance BeginArea.
        if (bhState == null)
        {
            GUILayout.Label("Состояние ещё не пришло");
            GUILayout.EndArea();
            return;
        }
        if (bhState.inBrotherhood)
        {
            // Switching tabs resets the scroll so the new tab opens at the top.
            int before = bhTab;
            bhTab = GUILayout.Toolbar(bhTab, BhTabs);
            if (bhTab != before) bhScroll = Vector2.zero;
        }
        bhScroll = GUILayout.BeginScrollView(bhScroll);
        // Players outside a brotherhood always get the outside view whatever bhTab holds; inside,
        // tab 0 is the main view and any other tab is the crew list.
        if (!bhState.inBrotherhood) DrawBhOutside();
        else if (bhTab == 0) DrawBhMain();
        else DrawBhCrew();
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }

    private void DrawBhOutside()
    {
        // The invite block is shown only when the invite carries a non-empty name.
        if (bhState.invite != null && !string.IsNullOrEmpty(bhState.invite.name))
        {
            GUILayout.Label("Приглашение в «" + bhState.invite.name + "» от " + bhState.invite.from);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Принять", GUILayout.Width(120))) Bh(BhOp_Accept, "{}");
            if (GUILayout.Button("Отказаться", GUILayout.Width(120))) Bh(BhOp_Decline, "{}");
            GUILayout.EndHorizontal();
            GUILayout.Space(10);
        }
        GUILayout.Label("Основать своё братство — " + bhState.cost + " золота "
            + "(у вас " + bhState.gold + ")");
        GUILayout.BeginHorizontal();
        GUILayout.Label("Название", GUILayout.Width(80));
        // The field limits of 24 and 5 only cap the upper lengths from the hint; the lower bounds
        // of 3 and 2 are not checked before sending.
        bhName = GUILayout.TextField(bhName, 24, GUILayout.Width(220));
        GUILayout.Label("Тег", GUILayout.Width(34));
        bhTag = GUILayout.TextField(bhTag, 5, GUILayout.Width(70));
        GUILayout.EndHorizontal();
        GUILayout.Label("Название 3–24 знака, тег 2–5 — буквы и цифры");
        // Founding is greyed while gold is below cost.
        GUI.enabled = bhState.gold >= bhState.cost;
        if (GUILayout.Button("Основать", GUILayout.Width(160)))
            Bh(BhOp_Create, "{\"name\":\"" + Esc(bhName) + "\",\"tag\":\"" + Esc(bhTag) + "\"}");
        GUI.enabled = true;
    }

    private void DrawBhMain()
    {
        // Rank 1 and above counts as officer here. Any member can deposit, but only officers can
        // withdraw.
        bool officer = bhState.myRank >= 1;
        GUILayout.Label("Основатель: " + bhState.founder
            + (bhState.nationName != null ? "   ·   " + bhState.nationName : ""));
        if (!string.IsNullOrEmpty(bhState.description))
            GUILayout.Label(bhState.description);
        GUILayout.Space(6);
        GUILayout.Label("Казна: " + bhState.treasury + "      Своё золото: " + bhState.gold);
        GUILayout.BeginHorizontal();
        GUILayout.Label("Сумма", GUILayout.Width(50));
        bhAmount = GUILayout.TextField(bhAmount, 9, GUILayout.Width(90));
        // Both buttons share the bhAmount field and send it through Num, so bad input goes out as
        // 0.
        if (GUILayout.Button("Внести", GUILayout.Width(90))) Bh(BhOp_Deposit, "{\"amount\":" + Num(bhAmount) + "}");
        GUI.enabled = officer;
        if (GUILayout.Button("Снять", GUILayout.Width(90))) Bh(BhOp_Withdraw, "{\"amount\":" + Num(bhAmount) + "}");
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        if (bhState.ports != null && bhState.ports.Length > 0)
        {
            GUILayout.Space(6);
            GUILayout.Label("Порты братства:");
            foreach (var p in bhState.ports)
                GUILayout.Label("    " + p.name + " — укрепления " + p.level + ", банк " + p.treasury);
        }
        GUILayout.Space(10);
        // Leaving is sent straight away, with no confirmation step.
        if (GUILayout.Button("Покинуть братство", GUILayout.Width(180))) Bh(BhOp_Leave, "{}");
    }

    private void DrawBhCrew()
    {
        bool officer = bhState.myRank >= 1;
        // Shows 0 members when the list is null.
        GUILayout.Label("Состав: " + (bhState.members != null ? bhState.members.Length : 0)
            + " из " + bhState.maxMembers);
        if (bhState.members != null) foreach (var m in bhState.members)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(m.nick, GUILayout.Width(180));
            GUILayout.Label(m.rankName, GUILayout.Width(110));
            // Кнопка неверного уровня горит серым — сервер и так отказал бы.
            GUI.enabled = bhState.myRank >= 2 && m.rank < 2;
            // The button only moves a member between ranks 0 and 1: rank 1 or higher sends 0,
            // anything lower sends 1. It is enabled only for a player of rank 2 or more acting on
            // a member below 2, so a rank 2 player cannot change another rank 2 player.
            if (GUILayout.Button(m.rank >= 1 ? "Разжаловать" : "В помощники",
                GUILayout.Width(120))) Bh(BhOp_SetRank, "{\"id\":" + m.id + ",\"rank\":" + (m.rank >= 1 ? 0 : 1) + "}");
            // Kicking needs officer rank and a target of strictly lower rank, so rank 1 can kick
            // rank 0 but not another rank 1.
            GUI.enabled = officer && m.rank < bhState.myRank;
            if (GUILayout.Button("Исключить", GUILayout.Width(100))) Bh(BhOp_Kick, "{\"id\":" + m.id + "}");
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
        // Inviting and handling applications are shown only to officers; other members see a
        // dimmed note instead.
        if (officer)
        {
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Позвать", GUILayout.Width(60));
            bhInviteNick = GUILayout.TextField(bhInviteNick, 32, GUILayout.Width(200));
            if (GUILayout.Button("Пригласить", GUILayout.Width(120)))
                Bh(BhOp_Invite, "{\"nick\":\"" + Esc(bhInviteNick) + "\"}");
            GUILayout.EndHorizontal();
            if (bhState.applications != null && bhState.applications.Length > 0)
            {
                GUILayout.Label("Заявки:");
                foreach (var a in bhState.applications)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(a.nick, GUILayout.Width(200));
                    // Applications are answered by captainId, not by the member id used in the
                    // rows above.
                    if (GUILayout.Button("Принять", GUILayout.Width(100))) Bh(BhOp_Approve, "{\"captainId\":" + a.captainId + "}");
                    if (GUILayout.Button("Отклонить", GUILayout.Width(100))) Bh(BhOp_Reject, "{\"captainId\":" + a.captainId + "}");
                    GUILayout.EndHorizontal();
                }
            }
        }
        else
        {
            var prev = GUI.color; GUI.color = Dim;
            GUILayout.Space(8);
            GUILayout.Label("Звать и принимать может помощник и выше");
            GUI.color = prev;
        }
    }

    /// <summary>
    /// Turns typed text into a positive whole number string, treating null as empty and trimming
    /// spaces. For example, " 250 " gives "250", while "-5", "0", "12a" and values beyond int range
    /// all give "0".
    /// </summary>
    private static string Num(string s)
    {
        int v;
        return int.TryParse((s ?? "").Trim(), out v) && v > 0 ? v.ToString() : "0";
    }
    /// <summary>
    /// Has three states: a closed touch button, a closed PC hint waiting for Enter, and the open
    /// input with its panel.
    /// </summary>
    private void DrawChat()
    {
        var r = R(hud.chat);
        // На касании чат открывается кнопкой, на ПК — по Enter.
        if (hud.state.touch && !chatOpen)
        {
            Claim(r);
            if (GUI.Button(r, "Чат")) { chatOpen = true; chatFocus = true; }
            return;
        }
        var e = Event.current;
        // Enter is read from the current IMGUI event, so both the main and keypad keys count.
        bool enter = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
        if (!chatOpen)
        {
            // Opens only when no control holds keyboard focus, so Enter pressed in another text
            // field does not open chat; e.Use stops the key from reaching other controls.
            if (enter && GUIUtility.keyboardControl == 0) { chatOpen = true; chatFocus = true; e.Use(); return; }
            Text(new Rect(r.x + 4, r.y + 6, r.width, 18), "Enter — чат", Dim, 11);
            return;
        }
        // Enter in the open chat sends whatever text is there, clears the buffer and closes the
        // chat before the field is drawn again.
        if (enter) { SendChat(chatText); chatText = ""; CloseChat(); e.Use(); return; }
        Panel(r);
        // The name must be set right before the TextField so FocusControl("chat") can find it.
        // Both branches below create that field next.
        GUI.SetNextControlName("chat");
        if (hud.state.touch)
        {
            // На касании — поле и две кнопки: отправить и закрыть.
            float h = r.height - 8f;
            // Two square buttons of side h sit at the right, so the field gives up 2h plus gaps;
            // for a height of 40, h is 32 and the field is r.width − 80 wide.
            chatText = GUI.TextField(new Rect(r.x + 4, r.y + 4, r.width - 2f * h - 16, h), chatText, 200);
            if (GUI.Button(new Rect(r.xMax - 2 * h - 8, r.y + 4, h, h), "›")) { SendChat(chatText); chatText = ""; CloseChat(); return; }
            if (GUI.Button(new Rect(r.xMax - h - 4, r.y + 4, h, h), "×")) { CloseChat(); return; }
        }
        else chatText = GUI.TextField(new Rect(r.x + 4, r.y + 4, r.width - 8, 20), chatText, 200);

        // chatFocus is a one-shot request set when chat opens. It is applied after the field
        // exists and then cleared, so focus is not forced on every redraw.
        if (chatFocus)
        {
            GUI.FocusControl("chat");
            chatFocus = false;
        }
    }
    private void DrawSunk()
    {
        if (!amSunk) return;
        // A fixed 320×110 box centered on the viewport; the button calls Respawn.
        var r = new Rect(Vw / 2 - 160, Vh / 2 - 60, 320, 110);
        Panel(r);
        Text(new Rect(r.x, r.y + 14, r.width, 26), "Корабль потоплен", Warn, 18, TextAnchor.UpperCenter);
        Text(new Rect(r.x, r.y + 44, r.width, 20), "шлюп выдаётся даром", Dim, 12, TextAnchor.UpperCenter);
        if (GUI.Button(new Rect(r.x + 60, r.y + 70, 200, 28), "Выйти в море")) Respawn();
    }

    /// <summary>
    /// Draws a rectangle by tinting the Dot texture with the given color, then restores the
    /// previous GUI color.
    /// </summary>
    private void Fill(Rect r, Color c) { var o = GUI.color; GUI.color = c; GUI.DrawTexture(r, Dot()); GUI.color = o; }
    private Rect Window(ref float w, ref float h)
    {
        // Keeps a 12-pixel margin on each side and centers the window; with Vw 500 and w 560, w
        // becomes 476 and x becomes 12.
        w = Mathf.Min(w, Vw - 24f); h = Mathf.Min(h, Vh - 24f);
        return new Rect((Vw - w) / 2, (Vh - h) / 2, w, h);
    }
    private void Panel(Rect r) { Fill(r, Ink); Claim(r); }
    // Полоса — тёмный трек и заливка по доле.
    private void Bar(Rect r, float ratio, Color fill)
    {
        // The track is always full width; the fill width is the clamped ratio, so 1.3 fills fully
        // and −0.2 draws nothing.
        Fill(r, new Color(0f, 0f, 0f, 0.5f));
        Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(ratio), r.height), fill);
    }
    private void Text(Rect r, string s, Color c, int size = 0, TextAnchor anchor = TextAnchor.UpperLeft)
    {
        // One style is created lazily and shared by every call, so each property is set again on
        // every call, or values from the previous text would carry over.
        if (textStyle == null) textStyle = new GUIStyle(GUI.skin.label);
        var st = textStyle;
        st.font = GUI.skin.label.font;
        st.alignment = anchor;
        // A size of 0 falls back to the skin's label size.
        st.fontSize = size > 0 ? size : GUI.skin.label.fontSize;
        st.normal.textColor = c;
        // Без отступов — текст встаёт ровно в прямоугольник
        st.padding = NoPadding;
        st.wordWrap = false;
        st.clipping = TextClipping.Overflow;
        GUI.Label(r, s, st);
    }

    private void DrawCaptainCard()
    {
        var r = R(hud.card);
        Panel(r);
        // Falls back to "капитан" while no nick is known.
        Text(new Rect(r.x + 10, r.y + 6, r.width - 20, 20), string.IsNullOrEmpty(myNick) ? "капитан" : myNick, Color.white, 14);
        Text(new Rect(r.x + 10, r.y + 28, r.width - 20, 18), "золото", Dim, 11);
        // The label and the value share one rectangle, one aligned left and one right. Tokens are
        // appended only when there are more than zero.
        Text(new Rect(r.x + 10, r.y + 28, r.width - 20, 18), myGold + (myTokens > 0 ? "   ✦ " + myTokens : ""), Gold, 12, TextAnchor.UpperRight);
        Bar(new Rect(r.x + 10, r.y + 52, r.width - 20, 8), myXpRatio, Gold);
        Text(new Rect(r.x + 10, r.y + 60, r.width - 20, 16), "ур. " + myLevel, Dim, 11);
        // The XP numbers are hidden when myXpNeed is 0.
        Text(new Rect(r.x + 10, r.y + 60, r.width - 20, 16), myXpNeed > 0 ? myXpCur + " / " + myXpNeed : "", Dim, 11, TextAnchor.UpperRight);
    }
    private void DrawTopRight()
    {
        string net = onlinePlayers + " в море";
        // The ping is appended only when it is zero or more; a negative value leaves it out.
        if (pingMs >= 0) net += "   " + pingMs + " мс";
        Panel(R(hud.bar));
        string hint = "";
        for (int i = 0; i < TopButtons.Length; i++)
        {
            var tb = TopButtons[i];
            var b = HudLayout.BarButton(hud, i);
            // In the narrow layout each button shows only the first character of its full label.
            string lbl = hud.barLetters ? tb.full.Substring(0, 1) : tb.full;
            if (GUI.Button(R(b), lbl, topStyle)) Toggle(tb.key);
            // The hint comes from the button under the mouse; if rectangles overlap, the last one
            // checked wins.
            if (R(b).Contains(Event.current.mousePosition)) hint = tb.hint;
        }
        // The online and ping text goes inside the bar when the layout allows it, otherwise on its
        // own line at hud.net.y.
        if (hud.netInBar) Text(R(HudLayout.NetInBar(hud)), net, Dim, 12, TextAnchor.MiddleRight);
        else Text(new Rect(hud.bar.x, hud.net.y, hud.bar.w - 3, 16), net, Dim, 12, TextAnchor.UpperRight);
        // The hint is drawn only when the layout has a hover area.
        if (hint.Length > 0 && !hud.hover.Empty)
            Text(new Rect(hud.bar.x, hud.hover.y, hud.bar.w - 3, 18), hint, Dim, 12, TextAnchor.UpperRight);
    }
    // Клавиша кнопки верхней панели: открыть или закрыть окно, при открытии — запросить данные
    private void Toggle(KeyCode key)
    {
        // Each key flips its window flag and sends a data request only when the window becomes
        // open; closing sends nothing.
        if (key == KeyCode.K) { mapOpen = !mapOpen; if (mapOpen) Send(new byte[] { C2S_WorldMap }, "карта мира"); }
        else if (key == KeyCode.C) { captainOpen = !captainOpen; if (captainOpen) Send(new byte[] { C2S_Captain }, "состояние капитана"); }
        else if (key == KeyCode.B) { bhOpen = !bhOpen; if (bhOpen) Bh(BhOp_State, "{}"); }
        else if (key == KeyCode.P)
        {
            peopleOpen = !peopleOpen;
            if (peopleOpen) { Send(new byte[] { C2S_Rating }, "рейтинг"); Social(SocialOp_State, 0, ""); }
        }
        else if (key == KeyCode.L) { diploOpen = !diploOpen; if (diploOpen) Diplomacy(DiploOp_State, 0); }
        else if (key == KeyCode.O) { siegeOpen = !siegeOpen; if (siegeOpen) Siege(SiegeOp_State, "{}"); }
        else if (key == KeyCode.N) { dailyOpen = !dailyOpen; if (dailyOpen) Daily(0); }
        else if (key == KeyCode.F1)
        {
            // Settings only flips its flag and requests no data.
            settingsOpen = !settingsOpen;
        }
    }

    // Плотная строка состояния без плашек: подписи, цифры, шкала корпуса.
    private void DrawStatusBar()
    {
        var r = R(hud.status);
        Panel(r);
        bool t = hud.state.touch;
        // Поле «паруса» на касании в строке не показываем.
        float[] fld = t ? HudLayout.StatusTouch : HudLayout.StatusPc;
        float rowH = HudLayout.StatusRowH(t);
        // Clamped to at least 1 so the modulo in the loop never divides by zero.
        int perRow = Mathf.Max(1, hud.statusPerRow);

        // Поля, не влезающие в строку, переносятся на следующую
        float x = r.x + 10, y = r.y;
        int placed = 0;
        // Walks the six field ids, skipping id 3 on touch, and indexes widths by placement count
        // rather than field id, so each width array is in placement order. With perRow 3, the PC
        // layout puts 0–2 on the first row and 3–5 on the second; touch puts 0–2, then 4 and 5.
        for (int f = 0; f < 6; f++)
        {
            if (t && f == 3) continue;
            if (placed > 0 && placed % perRow == 0) { x = r.x + 10; y += rowH; }
            DrawStatusField(f, x, y, fld[placed], t);
            x += fld[placed]; placed++;
        }
        DrawDockButton();
    }

    // Поля строки: 0 корпус · 1 экипаж · 2 ход · 3 паруса · 4 ветер · 5 трюм
    private void DrawStatusField(int field, float x, float y, float w, bool compact)
    {
        // На телефоне строки плотнее
        float lblY = y + (compact ? 3f : 5f);
        float valY = y + (compact ? 16f : 20f);
        var lbl = new Rect(x, lblY, w, 16);
        var val = new Rect(x, valY, w, 18);
        switch (field)
        {
            case 0:
                // A zero max gives a ratio of 0 instead of dividing by zero. Below 0.34 the hull
                // turns to the warning color; for example, 30/100 gives 0.3 and shows as a
                // warning.
                float ratio = myMaxHp > 0 ? (float)myHp / myMaxHp : 0f;
                Text(lbl, "корпус", Dim, 11);
                Text(val, myHp + " / " + myMaxHp, ratio < 0.34f ? Warn : Color.white, 13);
                Bar(new Rect(x, y + (compact ? 33f : 38f), w - 18f, compact ? 3f : 4f), ratio, ratio < 0.34f ? Warn : Good);
                break;
            case 1:
                Text(lbl, "экипаж", Dim, 11);
                // Shows a dash when max crew is 0, and uses the warning color whenever crew is
                // below max.
                Text(val, myCrewMax > 0 ? myCrew + " / " + myCrewMax : "—", myCrewMax > 0 && myCrew < myCrewMax ? Warn : Color.white, 13);
                break;
            case 2:
                Text(lbl, "ход", Dim, 11);
                Text(val, mySpeed.ToString("0.0"), Color.white, 13);
                break;
            case 3:
                Text(lbl, "паруса", Dim, 11);
                Text(val, SailNames[sail], Color.white, 13);
                break;
            case 4:
                Text(lbl, "ветер", Dim, 11);
                if (!windDir.HasValue) Text(val, "—", Dim, 13);
                else
                {
                    // The wind effect comes from the heading and wind direction, shown as a signed
                    // percent: a multiplier of 1.15 shows +15%, and 0.8 shows −20% in the warning
                    // color.
                    float mult = WindMult(myHeading, windDir.Value);
                    int pct = Mathf.RoundToInt((mult - 1f) * 100f);
                    Text(val, WindLabel(windDir.Value) + "  " + (pct >= 0 ? "+" : "−") + Mathf.Abs(pct) + "%",
                        pct >= 0 ? Good : Warn, 13);
                }
                break;
            default:
                Text(lbl, "трюм", Dim, 11);
                // Shows a dash until portState is known.
                Text(val, portState != null ? portState.cargoUsed + " / " + portState.cargoCap : "—", Color.white, 13);
                break;
        }
    }

    // Одна кнопка: отшвартоваться или пришвартоваться к ближнему порту.
    private void DrawDockButton()
    {
        // The button is skipped when the layout gives it no area.
        if (hud.dock.Empty) return;
        var r = R(hud.dock);
        // Being docked takes priority over a nearby port. The click only sets wantDockToggle, so
        // docking itself happens elsewhere.
        if (dockedAt >= 0)
        {
            if (GUI.Button(r, "Отшвартоваться от " + dockedName)) wantDockToggle = true;
        }
        else if (nearPort >= 0 && nearPortDist < dockRadius)
        {
            // На ходу причал отказал бы — кнопка просит сбросить ход.
            bool slow = Mathf.Abs(mySpeed) <= DockMaxSpeed;
            // Both labels set the same flag. The slow-down label shows the absolute speed rounded
            // to whole units against DockMaxSpeed; for example, a speed of −7.6 shows as 8.
            if (GUI.Button(r, slow
                ? "Пришвартоваться: " + nearPortName
                : "Сбросьте ход: " + Mathf.Abs(mySpeed).ToString("0") + " из " + DockMaxSpeed.ToString())) wantDockToggle = true;
        }
    }
}
