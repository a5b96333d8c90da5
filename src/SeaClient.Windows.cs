/*
 * Draws the client's pop-up windows with Unity's immediate-mode GUI: the world map with its port
 * list, diplomacy, sieges, and the people window with ratings and mail. Each Draw method returns
 * at once unless its open flag is set. Each window reads a state object (diploState, siegeState,
 * ratingState, socialState) that stays null until it is filled, and shows a placeholder until
 * then. Buttons do not change that state themselves; they call Diplomacy, Social, Bh, Send or
 * SetWaypoint with an op code. Scroll positions, the current tab and the open dialog are kept in
 * fields so they survive from frame to frame.
 */
using System.Text;
using UnityEngine;

public partial class SeaClient : MonoBehaviour
{
    // == GUI ==================================================================
    void DrawWorldMap()
    {
        if (!mapOpen) return;
        // The map is a square that fits both the height and 52% of the width; for example, Vw 1920
        // and Vh 1080 give min(1000, 998.4) = 998.4.
        float size = Mathf.Min(Vh - 80f, Vw * 0.52f);
        var m = new Rect(30f, 50f, size, size);
        // The backing panel reaches to the right edge of the screen, so the port list drawn beside
        // the map sits on it too, and it extends 34 above the map to hold the title row.
        Panel(new Rect(m.x - 10f, m.y - 34f, Vw - 50f, size + 48f));
        GUI.Label(new Rect(m.x, m.y - 28f, 400f, 22f), "Карта мира");
        if (GUI.Button(new Rect(Vw - 140f, m.y - 30f, 110f, 24f), "Закрыть (K)")) mapOpen = false;
        Fill(m, new Color(0.06f, 0.13f, 0.2f, 0.95f));
        var landColor = new Color(0.25f, 0.34f, 0.18f);
        // The island radius scales as r / worldSize * size * 2 with a floor of 3 pixels, so small
        // islands stay visible; with r 500, worldSize 50000 and size 1000 the mark is 20.
        foreach (var island in Land.Islands)
            foreach (var blob in island.blobs)
                Mark(m, blob.x, blob.y, Mathf.Max(3f, blob.r / worldSize * size * 2f), landColor);
        // The wrecks collection is enumerated as key/value pairs, and only the value's position is
        // plotted.
        foreach (var wreck in wrecks)
            Mark(m, wreck.Value.x, wreck.Value.y, 4f, new Color(0.7f, 0.66f, 0.55f));
        foreach (var ally in allies) Mark(m, ally.x, ally.y, 6f, Good);
        foreach (var p in WorldBuilder.Ports)
        {
            Mark(m, p.x, p.y, 8f, Gold);
            // The label anchor maps world coordinates onto the map rect (coordinate / worldSize *
            // side + origin) and is then nudged right and up so the name sits beside the gold
            // mark.
            float sx = m.x + p.x / worldSize * m.width;
            float sy = m.y + p.y / worldSize * m.height;
            Text(new Rect(sx + 7f, sy - 9f, 150f, 18f), p.name, Color.white, 11, TextAnchor.UpperLeft);
        }
        Mark(m, myX, myY, 10f, Color.white);
        // A second, smaller mark 1100 world units ahead along myHeading (in radians, as Mathf.Cos
        // expects) shows which way the ship points.
        Mark(m, myX + Mathf.Cos(myHeading) * 1100f, myY + Mathf.Sin(myHeading) * 1100f, 5f, Color.white);
        // While the autopilot is on, its target is marked in gold and labelled.
        if (autoOn)
        {
            Mark(m, autoX, autoY, 9f, Gold);
            Text(new Rect(m.x + autoX / worldSize * m.width + 8f, m.y + autoY / worldSize * m.height - 9f, 120f, 18f),
                "курс", Gold, 11, TextAnchor.UpperLeft);
        }
        // The port list takes the strip to the right of the map, with the panel's remaining width.
        DrawPortList(new Rect(m.x + size + 20f, m.y, Vw - size - 80f, size));
    }
    void DrawPortList(Rect area)
    {
        // BeginArea and BeginScrollView are paired with the End calls at the bottom of the method;
        // skipping either would break GUILayout for the rest of the frame.
        GUILayout.BeginArea(area);
        mapListScroll = GUILayout.BeginScrollView(mapListScroll);
        foreach (var p in WorldBuilder.Ports)
        {
            // The distance is measured to the port's dock point rather than its map position and
            // is rounded to whole units.
            float dx = p.dockX - myX, dy = p.dockY - myY;
            int dist = Mathf.RoundToInt(Mathf.Sqrt(dx * dx + dy * dy));
            // Either lookup may fail and leave its variable null; the detailed mapPorts entry is
            // preferred over the overview brief wherever both have a value.
            overview.TryGetValue(p.id, out var brief);
            mapPorts.TryGetValue(p.id, out var mp);
            GUILayout.BeginHorizontal();
            GUILayout.Label(p.name, GUILayout.Width(130));
            // Owner fallback: the detailed entry, then the brief, then a dash when neither is
            // known.
            GUILayout.Label(mp != null ? mp.owner : brief != null ? brief.owner : "—", GUILayout.Width(130));
            GUILayout.Label(dist + " ед.", GUILayout.Width(80));
            // The row counts as the current course when the autopilot target lies within 1 unit of
            // this dock on both axes, which turns the button into a cancel toggle.
            bool heading = autoOn && Mathf.Abs(autoX - p.dockX) < 1f && Mathf.Abs(autoY - p.dockY) < 1f;
            // Travel buttons are greyed out while docked (dockedAt >= 0), and GUI.enabled is
            // restored straight afterwards so the other controls stay live.
            GUI.enabled = dockedAt < 0;
            if (GUILayout.Button(heading ? "идём" : "Идти", GUILayout.Width(70)))
            {
                if (heading) { autoOn = false; Say("Курс отменён"); }
                else SetWaypoint(p.dockX, p.dockY, p.name);
            }
            GUI.enabled = true;
            if (mp != null)
            {
                var prev = GUI.color;
                GUI.color = Good;
                if (mp.store) GUILayout.Label("склад", GUILayout.Width(50));
                if (mp.fleet > 0) GUILayout.Label("флот " + mp.fleet, GUILayout.Width(65));
                GUI.color = prev;
            }
            // A negative share means no fort is shown. The colour bands are above 0.66 white,
            // above 0.25 yellow, and red otherwise; 0.5 shows yellow as "50%".
            float share = FortShare(p.id);
            if (share >= 0f)
            {
                var prev = GUI.color;
                GUI.color = share > 0.66f ? Color.white
                    : share > 0.25f ? new Color(0.95f, 0.85f, 0.35f) : new Color(0.95f, 0.45f, 0.35f);
                GUILayout.Label($"форт {forts[p.id].level} · {Mathf.RoundToInt(share * 100f)}%", GUILayout.Width(110));
                GUI.color = prev;
            }
            GUILayout.EndHorizontal();
            // Detailed entries already hold the good names as strings, while briefs hold ids that
            // Names converts; an empty result hides the row below.
            string surplus = mp != null && mp.surplus != null ? string.Join(", ", mp.surplus)
                : brief != null && brief.surplus != null ? Names(brief.surplus) : "";
            string deficit = mp != null && mp.deficit != null ? string.Join(", ", mp.deficit)
                : brief != null && brief.deficit != null ? Names(brief.deficit) : "";
            if (surplus.Length > 0)
            {
                var prev = GUI.color;
                GUI.color = new Color(0.65f, 0.95f, 0.65f);
                GUILayout.Label("    в избытке: " + surplus);
                GUI.color = prev;
            }
            if (deficit.Length > 0)
            {
                var prev = GUI.color;
                GUI.color = new Color(1f, 0.85f, 0.6f);
                GUILayout.Label("    не хватает: " + deficit);
                GUI.color = prev;
            }
            // The open siege-window line adds the duty, rounded to a whole percent, only when it
            // is above zero.
            if (mp != null && mp.windowOpen)
            {
                var prev = GUI.color;
                GUI.color = Warn;
                GUILayout.Label("    осадное окно ОТКРЫТО"
                    + (mp.taxPercent > 0f ? ", пошлина " + Mathf.RoundToInt(mp.taxPercent) + "%" : ""));
                GUI.color = prev;
            }
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }
    /// <summary>
    /// Joins GoodName of each id with ", "; an empty array yields "". Callers check for null before
    /// calling, because ids.Length would throw on null.
    /// </summary>
    string Names(int[] ids)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < ids.Length; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(GoodName(ids[i]));
        }
        return sb.ToString();
    }
    void DrawDiplomacy()
    {
        if (!diploOpen) return;
        float w = 640f, h = 440f;
        // The window rect comes from Window, and the sizes are passed by reference.
        var r = Window(ref w, ref h);
        Panel(r);
        GUILayout.BeginArea(new Rect(r.x + 12, r.y + 10, r.width - 24, r.height - 20));
        GUILayout.BeginHorizontal();
        GUILayout.Label("Дипломатия"); GUILayout.FlexibleSpace();
        if (GUILayout.Button("Закрыть (L)", GUILayout.Width(110))) diploOpen = false;
        GUILayout.EndHorizontal();
        // This early return still closes the area to keep BeginArea balanced; the scroll view has
        // not been begun yet, so it is not closed.
        if (diploState == null) { GUILayout.Label("Состояние ещё не пришло"); GUILayout.EndArea(); return; }
        var d = diploState;
        diploScroll = GUILayout.BeginScrollView(diploScroll);
        GUILayout.Label("Державы между собой:");
        if (d.nations != null) foreach (var n in d.nations)
        {
            var prev = GUI.color;
            // The same threshold drives both the colour and the wording: value 41 reads as
            // alliance, while 40 reads as peace, and war overrides both.
            if (n.war) GUI.color = Warn; else if (n.value > 40) GUI.color = Good;
            GUILayout.Label("    " + n.a + " " + (n.war ? "⚔ война" : n.value > 40 ? "🍻 союз" : "⚖ мир")
                + $" {n.b}      {n.value}");
            GUI.color = prev;
        }
        if (d.myNations != null && d.myNations.Length != 0)
        {
            GUILayout.Space(6);
            GUILayout.Label("Отношение держав к братству (складывается из дел его людей):");
            foreach (var n in d.myNations) GUILayout.Label($"    {n.nation}: {n.value}");
        }
        GUILayout.Space(8); GUILayout.Label("Братства:");
        if (d.brotherhoods == null || d.brotherhoods.Length == 0)
            GUILayout.Label("    других братств пока нет");
        else foreach (var b in d.brotherhoods)
        {
            GUILayout.BeginHorizontal();
            var prev = GUI.color;
            // Judging by the buttons, stance 1 is war and stance 2 is alliance, with anything else
            // neutral.
            if (b.stance == 1) GUI.color = Warn; else if (b.stance == 2) GUI.color = Good;
            GUILayout.Label($"[{b.tag}] {b.name}", GUILayout.Width(210));
            GUILayout.Label(b.stanceName, GUILayout.Width(110));
            GUI.color = prev;
            // All action buttons in the row are disabled unless the server marked canAct, and
            // GUI.enabled is reset once the row's buttons are done.
            GUI.enabled = d.canAct;
            if (b.stance == 1)
            {
                // At war, the single button either proposes peace or, if they already offered it,
                // accepts.
                if (b.offerFromThem == 0) { if (GUILayout.Button("Предложить мир", GUILayout.Width(150))) Diplomacy(DiploOp_OfferPeace, b.id); }
                else { if (GUILayout.Button("Принять мир", GUILayout.Width(150))) Diplomacy(DiploOp_AcceptPeace, b.id); }
            }
            else if (b.stance == 2) { if (GUILayout.Button("Разорвать союз", GUILayout.Width(150))) Diplomacy(DiploOp_BreakAlly, b.id); }
            else
            {
                // When neutral, a pending alliance offer from them replaces the Alliance/War pair
                // with an accept button.
                if (b.offerFromThem != 0) { if (GUILayout.Button("Принять союз", GUILayout.Width(150))) Diplomacy(DiploOp_AcceptAlly, b.id); }
                else
                {
                    if (GUILayout.Button("Союз", GUILayout.Width(80))) Diplomacy(DiploOp_OfferAlly, b.id);
                    if (GUILayout.Button("Война", GUILayout.Width(80))) Diplomacy(DiploOp_DeclareWar, b.id);
                }
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            // Our own unanswered offer is noted on a separate line under the row.
            if (b.offerFromUs != 0) GUILayout.Label("    предложено, ждём ответа");
        }
        GUILayout.Space(8);
        GUILayout.Label("⚔ война — корабли этой стороны цель;   ⚖ мир;   🍻 союз — друг по другу не стреляют");
        GUILayout.Label("Под флагом в порту воюющей державы не торгуют вовсе.");
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }

    void DrawSieges()
    {
        if (!siegeOpen) return;
        float w = 700f, h = 470f;
        var r = Window(ref w, ref h);
        Panel(r);
        GUILayout.BeginArea(new Rect(r.x + 12, r.y + 10, r.width - 24, r.height - 20));
        GUILayout.BeginHorizontal();
        GUILayout.Label("Осады"); GUILayout.FlexibleSpace();
        if (GUILayout.Button("Закрыть (O)", GUILayout.Width(110))) siegeOpen = false;
        GUILayout.EndHorizontal();
        // Same pattern as diplomacy: a placeholder and a balanced EndArea until siege state
        // arrives.
        if (siegeState == null) { GUILayout.Label("Состояние ещё не пришло"); GUILayout.EndArea(); return; }
        var d = siegeState;
        // The header summarises the declaration cost against the treasury and the upkeep; the two
        // helpers then draw inside one shared scroll view.
        GUILayout.Label($"Объявление — {d.cost} золота из казны (в ней {d.treasury}).   "
            + $"Портов у братства: {d.myPorts}, содержание {d.upkeep}/ч");
        siegeScroll = GUILayout.BeginScrollView(siegeScroll);
        DrawActiveSieges(d);
        DrawSiegePorts(d);
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }
    void DrawPeople()
    {
        if (!peopleOpen) return;
        float w = 700f, h = 470f;
        var r = Window(ref w, ref h);
        Panel(r);
        GUILayout.BeginArea(new Rect(r.x + 12, r.y + 10, r.width - 24, r.height - 20));
        GUILayout.BeginHorizontal();
        GUILayout.Label(socialState != null && socialState.unread > 0
            ? "Люди · непрочитанных " + socialState.unread : "Люди");
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Закрыть (P)", GUILayout.Width(110))) peopleOpen = false;
        GUILayout.EndHorizontal();
        // Tab 5 is mail. The fresh social state is requested only on the frame the user switches
        // to it, not on every frame.
        int prevTab = peopleTab;
        peopleTab = GUILayout.Toolbar(peopleTab, PeopleTabs);
        if (peopleTab != prevTab && peopleTab == 5) Social(SocialOp_State, 0, "");
        peopleScroll = GUILayout.BeginScrollView(peopleScroll);
        // Every tab other than 5 goes to DrawRating, which reads peopleTab again to pick its
        // table.
        if (peopleTab == 5) DrawMail(); else DrawRating();
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }
    void DrawRating()
    {
        if (ratingState == null)
        {
            GUILayout.Label("Таблицы ещё не пришли");
            // The rating request is a single-byte message carrying only the op code.
            if (GUILayout.Button("Спросить", GUILayout.Width(120))) Send(new byte[] { C2S_Rating }, "рейтинг");
            return;
        }
        // Tab 4 is the brotherhood table; if that list is null, nothing is drawn under the tabs.
        if (peopleTab == 4)
        {
            if (ratingState.brotherhoods == null) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label("Братство", GUILayout.Width(220));
            GUILayout.Label("людей", GUILayout.Width(70));
            GUILayout.Label("портов", GUILayout.Width(70));
            GUILayout.Label("осад", GUILayout.Width(60));
            GUILayout.Label("потоплений", GUILayout.Width(100));
            GUILayout.EndHorizontal();
            foreach (var bh in ratingState.brotherhoods)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"[{bh.tag}] {bh.name}", GUILayout.Width(220));
                GUILayout.Label(bh.members.ToString(), GUILayout.Width(70));
                GUILayout.Label(bh.ports.ToString(), GUILayout.Width(70));
                GUILayout.Label(bh.sieges.ToString(), GUILayout.Width(60));
                GUILayout.Label(bh.kills.ToString(), GUILayout.Width(100));
                GUILayout.EndHorizontal();
            }
            return;
        }
        // Tabs 0 to 2 pick kills, level and gold, and any other value falls through to the trade
        // table.
        RatingPlayer[] rows = null;
        string column = "";
        if (ratingState.players != null)
        {
            if (peopleTab == 0) { rows = ratingState.players.kills; column = "потоплений"; }
            else if (peopleTab == 1) { rows = ratingState.players.level; column = "уровень"; }
            else if (peopleTab == 2) { rows = ratingState.players.gold; column = "заработано"; }
            else { rows = ratingState.players.trade; column = "перевезено"; }
        }
        if (rows == null || rows.Length == 0) { GUILayout.Label("Пусто"); return; }
        GUILayout.BeginHorizontal();
        GUILayout.Label("№", GUILayout.Width(34));
        GUILayout.Label("Капитан", GUILayout.Width(190));
        GUILayout.Label(column, GUILayout.Width(110));
        GUILayout.EndHorizontal();
        for (int i = 0; i < rows.Length; i++)
        {
            var p = rows[i];
            GUILayout.BeginHorizontal();
            GUILayout.Label((i + 1).ToString(), GUILayout.Width(34));
            GUILayout.Label(p.nick, GUILayout.Width(190));
            // The value column is chosen with the same tab mapping as the table above, so rows and
            // heading agree.
            GUILayout.Label((peopleTab == 0 ? p.kills : peopleTab == 1 ? p.level : peopleTab == 2 ? p.earned : p.traded).ToString(),
                GUILayout.Width(110));
            // Action buttons are skipped for rows with id 0 and for the player's own nickname.
            if (p.id != 0 && p.nick != myNick)
            {
                if (GUILayout.Button("Написать", GUILayout.Width(100)))
                {
                    // The tab is set directly here, so DrawPeople's change check, which compares
                    // against the toolbar's own result, will not fire; the state request is
                    // therefore sent explicitly.
                    peopleTab = 5;
                    talkWith = p.id;
                    Social(SocialOp_State, 0, "");
                }
                if (GUILayout.Button("В друзья", GUILayout.Width(100))) Social(SocialOp_FriendAdd, p.id, "");
                if (GUILayout.Button("В братство", GUILayout.Width(110)))
                    Bh(BhOp_Invite, "{\"nick\":\"" + Esc(p.nick) + "\"}");
            }
            GUILayout.EndHorizontal();
        }
    }
    void DrawMail()
    {
        if (socialState == null)
        {
            GUILayout.Label("Почта ещё не пришла");
            if (GUILayout.Button("Спросить", GUILayout.Width(120))) Social(SocialOp_State, 0, "");
            return;
        }
        var s = socialState;
        if (s.requests != null && s.requests.Length != 0)
        {
            GUILayout.Label("Зовут в друзья:");
            foreach (var f in s.requests)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(f.nick, GUILayout.Width(200));
                if (GUILayout.Button("Принять", GUILayout.Width(100))) Social(SocialOp_FriendAccept, f.id, "");
                if (GUILayout.Button("Отказать", GUILayout.Width(100))) Social(SocialOp_FriendRemove, f.id, "");
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(6);
        }
        if (s.friends != null && s.friends.Length != 0)
        {
            GUILayout.Label("Друзья:");
            foreach (var f in s.friends)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(f.nick + (f.waiting ? " (ждём ответа)" : ""), GUILayout.Width(200));
                // Choosing a friend only sets the correspondent; no request is sent, and the
                // compose row below appears.
                if (GUILayout.Button("Написать", GUILayout.Width(100))) talkWith = f.id;
                if (GUILayout.Button("Убрать", GUILayout.Width(100))) Social(SocialOp_FriendRemove, f.id, "");
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(6);
        }
        if (s.dialogs != null && s.dialogs.Length != 0)
        {
            GUILayout.Label("Переписка:");
            foreach (var dlg in s.dialogs)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(dlg.nick + (dlg.unread > 0 ? "  (" + dlg.unread + ")" : ""), GUILayout.Width(160));
                GUILayout.Label(dlg.preview, GUILayout.Width(340));
                if (GUILayout.Button(talkWith == dlg.id ? "Свернуть" : "Открыть", GUILayout.Width(100)))
                {
                    // Clicking the open dialog closes it (-1 means none open), and clicking
                    // another dialog switches to it.
                    talkWith = talkWith == dlg.id ? -1 : dlg.id;
                    // Открыл непрочитанное — сервер отмечает письма прочитанными.
                    if (talkWith == dlg.id && dlg.unread > 0) Social(SocialOp_MailRead, dlg.id, "");
                }
                GUILayout.EndHorizontal();
                if (talkWith == dlg.id && dlg.messages != null)
                {
                    foreach (var msg in dlg.messages)
                    {
                        // The reply styles are created lazily inside the GUI pass, since GUI.skin
                        // is only usable there, and are then cached in fields.
                        if (replyMine == null)
                        {
                            replyMine = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperRight };
                            replyMine.normal.textColor = Color.white;
                        }
                        if (replyTheirs == null)
                        {
                            replyTheirs = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft };
                            replyTheirs.normal.textColor = Dim;
                        }
                        // Own messages are right-aligned in white, and the other side's are
                        // left-aligned in Dim.
                        GUILayout.Label("    " + msg.text, msg.mine ? replyMine : replyTheirs);
                    }
                }
            }
        }
        if (s.notices != null && s.notices.Length != 0)
        {
            GUILayout.Space(6);
            GUILayout.Label("Вестник:");
            foreach (var notice in s.notices)
            {
                GUILayout.BeginHorizontal();
                // Unread notices get a bullet in place of the leading spaces.
                GUILayout.Label((notice.read ? "    " : "  • ") + notice.text, GUILayout.Width(520));
                if (GUILayout.Button("Убрать", GUILayout.Width(90))) Social(SocialOp_MailDelete, notice.id, "");
                GUILayout.EndHorizontal();
            }
        }
        // The compose row appears only while a correspondent is chosen; -1 means none.
        if (talkWith >= 0)
        {
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Письмо", GUILayout.Width(60));
            // Input is capped at 200 characters by the TextField limit.
            mailText = GUILayout.TextField(mailText, 200, GUILayout.Width(420));
            if (GUILayout.Button("Отправить", GUILayout.Width(110)))
            {
                // The draft is cleared as soon as it is sent, whatever the server then replies.
                Social(SocialOp_MailSend, talkWith, mailText);
                mailText = "";
            }
            GUILayout.EndHorizontal();
        }
    }
}
