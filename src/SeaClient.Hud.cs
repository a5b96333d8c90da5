/*
 * Draws four parts of the HUD with immediate-mode GUI: the minimap, the salvo panel, the news
 * lines and the daily-reward window. They share the partial class's state: the hud layout slots,
 * the ship and name dictionaries, the message log, and timers such as lastHitAt and lastSalvoAt.
 * Every world point on the minimap goes through Mark, which builds its round texture once and maps
 * world coordinates onto the map rectangle. Each Draw method returns early when its hud slot is
 * empty or its window is closed. Each GUI.color or GUI.enabled change is reset before the method
 * goes on.
 */
using UnityEngine;

public partial class SeaClient : MonoBehaviour
{
    // Белая точка в один пиксель: Fill красит её через GUI.color.
    Texture2D Dot()
    {
        // The texture is built only on the first call and kept in the dot field, so every later
        // Fill reuses the same texture.
        if (dot != null) return dot;
        dot = new Texture2D(1, 1);
        dot.SetPixel(0, 0, Color.white);
        // SetPixel changes only the CPU copy; Apply uploads it so the texture actually draws
        // white.
        dot.Apply();
        return dot;
    }

    // Круглая метка точки мира (x, y) на карте map; отображение то же, что у подписей портов.
    void Mark(Rect map, float x, float y, float size, Color c)
    {
        // The round texture is built once, on first use, and shared by every mark after that.
        if (round == null)
        {
            const int n = 32;
            round = new Texture2D(n, n);
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    // The half-pixel offset measures from pixel centres to the circle centre; with
                    // n = 32, pixel i = 0 gives dx = -15.5 and pixel i = 16 gives dx = 0.5.
                    float dx = i + 0.5f - n / 2f, dy = j + 0.5f - n / 2f;
                    // Край сглажен на один пиксель.
                    round.SetPixel(i, j, new Color(1f, 1f, 1f, Mathf.Clamp01(n / 2f - Mathf.Sqrt(dx * dx + dy * dy))));
                }
            // Alpha is 16 minus the distance, clamped to 0..1. A pixel at distance 15.5 gets 0.5,
            // and pixels at distance 16 or more are fully transparent.
            round.Apply();
        }
        // The mapping is linear over worldSize in both axes, so x = worldSize / 2 lands at the
        // horizontal centre of the map. World y grows downward on screen.
        float sx = map.x + x / worldSize * map.width, sy = map.y + y / worldSize * map.height;
        // The tint is saved and restored so it does not leak into whatever is drawn next.
        var o = GUI.color; GUI.color = c;
        GUI.DrawTexture(new Rect(sx - size / 2f, sy - size / 2f, size, size), round);
        GUI.color = o;
    }

    // Миникарта: весь мир, как на большой карте, только мельче.
    void DrawMinimap()
    {
        if (hud.minimap.Empty) return;
        var m = R(hud.minimap);
        Claim(m);
        Fill(m, new Color(0.06f, 0.13f, 0.2f, 0.95f));
        var landColor = new Color(0.25f, 0.34f, 0.18f);
        foreach (var island in Land.Islands)
            foreach (var blob in island.blobs)
                Mark(m, blob.x, blob.y, Mathf.Max(2f, blob.r / worldSize * m.width * 2f), landColor);
        foreach (var wreck in wrecks) Mark(m, wreck.Value.x, wreck.Value.y, 3f, new Color(0.7f, 0.66f, 0.55f));
        foreach (var p in WorldBuilder.Ports) Mark(m, p.x, p.y, 5f, Gold);
        foreach (var ally in allies) Mark(m, ally.x, ally.y, 5f, Good);
        foreach (var kv in ships)
        {
            // Skips our own ship, which is drawn separately below, ships whose transform is gone,
            // and ships not yet seen once.
            if (kv.Key == myId || kv.Value.tr == null || !kv.Value.seenOnce) continue;
            NameInfo n;
            shipNames.TryGetValue(kv.Key, out n);
            // When no name entry exists, TryGetValue leaves n null and nation 0 is used for the
            // colour.
            Mark(m, kv.Value.atX, kv.Value.atY, 5f, NationColor(n != null ? n.nation : 0));
        }
        if (autoOn) Mark(m, autoX, autoY, 6f, Gold);
        // Our own mark is drawn after all the others so it stays on top.
        Mark(m, myX, myY, 7f, Color.white);
        // Нос: точка впереди по курсу, как на большой карте.
        Mark(m, myX + Mathf.Cos(myHeading) * 1100f, myY + Mathf.Sin(myHeading) * 1100f, 3f, Color.white);
    }

    // Залп: готовность бортов, пушки, орудие, вспышки своего залпа и попадания. На касании — кнопка огня.
    void DrawSalvo()
    {
        if (hud.salvo.Empty) return;
        var r = R(hud.salvo);
        Panel(r);
        // The fire button covers the whole panel, so a touch anywhere on it fires. It is drawn
        // first, and the text goes over it.
        if (hud.state.touch && GUI.Button(r, "Огонь")) WantFire();
        // Попадание по нам: короткая красная вспышка всей плашки.
        float hitAgo = Time.time - lastHitAt;
        // The alpha fades linearly from 0.4 to 0 over 0.6 s; at hitAgo = 0.3 it is 0.2.
        if (hitAgo < 0.6f) Fill(r, new Color(Warn.r, Warn.g, Warn.b, 0.4f * (1f - hitAgo / 0.6f)));
        Text(new Rect(r.x + 8, r.y + 5, r.width - 16, 18), "Залп", Gold, 13);
        // The index is clamped so an out-of-range cannon number still picks a name instead of
        // throwing.
        Text(new Rect(r.x + 8, r.y + 5, r.width - 16, 18), CannonNames[Mathf.Clamp(myCannon, 0, CannonNames.Length - 1)], Dim, 12, TextAnchor.UpperRight);
        // 46 pixels are reserved for the header and the hit line at the bottom, and the rest is
        // split into two side rows; a panel 146 pixels high gives rows of 50.
        float rowH = (r.height - 46f) / 2f;
        float salvoAgo = Time.time - lastSalvoAt;
        // Пушки по бортам приходят с состоянием порта; до первой стоянки — по классу корабля.
        bool known = myGunsPort + myGunsStarboard > 0;
        for (int s = 0; s < 2; s++)
        {
            var row = new Rect(r.x + 4, r.y + 24 + s * rowH, r.width - 8, rowH - 2);
            // Борт последнего залпа вспыхивает: отрицательный — левый, положительный — правый.
            bool fired = lastSalvoSide == 0 || (lastSalvoSide < 0) == (s == 0);
            if (fired && salvoAgo < 0.8f) Fill(row, new Color(Gold.r, Gold.g, Gold.b, 0.35f * (1f - salvoAgo / 0.8f)));
            // Before the per-side counts are known, both rows show the ship class's guns-per-side
            // figure.
            int guns = !known ? Me.gunsPerSide : s == 0 ? myGunsPort : myGunsStarboard;
            int left = s == 0 ? reloadPort : reloadStarboard;
            Text(new Rect(row.x + 4, row.y + 2, row.width - 8, 16), s == 0 ? "левый" : "правый", Dim, 11);
            Text(new Rect(row.x + 4, row.y + 2, row.width - 8, 16), guns + " пуш.", Dim, 11, TextAnchor.UpperRight);
            // Перезарядка приходит в миллисекундах.
            Text(new Rect(row.x + 4, row.y + 17, row.width - 8, 20), guns == 0 ? "нет пушек" : left > 0 ? (left / 1000f).ToString("0.0") + " с" : "готов",
                guns == 0 ? Dim : left > 0 ? Warn : Good, 15);
        }
        // The damage line stays for 3 s, well after the 0.6 s red flash is gone.
        if (hitAgo < 3f) Text(new Rect(r.x + 8, r.yMax - 20, r.width - 16, 16), "попадание −" + lastHitDmg, Warn, 12);
    }

    // Вестник: последние строки Say, новая — внизу.
    void DrawNews()
    {
        // Отказ сервера, пока окно порта закрыто, — последней строкой, цветом тревоги.
        bool refusal = PortErrorShown && !(dockedAt >= 0 && PortOpen);
        // Nothing is drawn without a slot, with neither log lines nor a refusal, or while a zone
        // banner is shown and configured to hide the news.
        if (hud.news.Empty || (log.Count == 0 && !refusal) || (hud.zoneHidesNews && ZoneBannerShown)) return;
        newsLines.Clear();
        // A refusal takes one of the newsMax places. With 10 log lines, newsMax 5 and a refusal, i
        // runs from 6, giving 4 log lines plus the refusal.
        for (int i = Mathf.Max(0, log.Count - hud.newsMax + (refusal ? 1 : 0)); i < log.Count; i++) newsLines.Add(log[i]);
        if (refusal) newsLines.Add(portError);
        var r = R(hud.news);
        // Lines stack upward from the bottom of the slot at 18 pixels each, so the block grows
        // upward as lines are added.
        float y = r.yMax - 3f - newsLines.Count * 18f;
        Fill(new Rect(r.x, y - 3f, r.width, r.yMax - y + 3f), new Color(Ink.r, Ink.g, Ink.b, 0.5f));
        for (int i = 0; i < newsLines.Count; i++, y += 18f)
            Text(new Rect(r.x + 8, y, r.width - 16, 18), newsLines[i], i < newsLines.Count - 1 ? Dim : refusal ? Warn : Color.white, 12);
    }

    // Награда за вход (N): серия, сегодняшняя награда, вся цепочка и жетоны.
    void DrawDaily()
    {
        if (!dailyOpen) return;
        float w = 460f, h = 400f;
        var win = Window(ref w, ref h);
        Panel(win);
        GUILayout.BeginArea(new Rect(win.x + 12, win.y + 10, win.width - 24, win.height - 20));
        GUILayout.BeginHorizontal();
        GUILayout.Label("Награда за вход");
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Закрыть (N)", GUILayout.Width(110))) dailyOpen = false;
        GUILayout.EndHorizontal();
        // EndArea has to be called before this early return too; a BeginArea without its matching
        // EndArea unbalances the layout.
        if (dailyState == null)
        {
            GUILayout.Label("Состояние ещё не пришло");
            GUILayout.EndArea();
            return;
        }
        var d = dailyState;
        GUILayout.Label("Дней подряд: " + d.streak + "      Жетонов: " + d.tokens);
        if (d.reward != null) GUILayout.Label("Сегодня, день " + d.reward.day + ": " + d.reward.title + " × " + d.reward.amount);
        dailyScroll = GUILayout.BeginScrollView(dailyScroll);
        if (d.cycle != null) foreach (var c in d.cycle)
        {
            GUILayout.BeginHorizontal();
            var prev = GUI.color;
            // Сегодняшняя — золотом, пройденные — тусклые.
            GUI.color = c.day == d.day ? Gold : c.day < d.day ? Dim : Color.white;
            GUILayout.Label("день " + c.day, GUILayout.Width(70));
            GUILayout.Label(c.title, GUILayout.Width(240));
            GUILayout.Label("× " + c.amount, GUILayout.Width(70));
            GUI.color = prev;
            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView();
        // The claim button is greyed out once today's reward is taken. GUI.enabled is reset right
        // after so the controls drawn later stay usable.
        GUI.enabled = d.can;
        if (GUILayout.Button(d.can ? "Забрать награду" : "Получена — приходите завтра", GUILayout.Height(30))) Daily(1);
        GUI.enabled = true;
        GUILayout.EndArea();
    }
}
