/*
 * Draws the port window as a toolbar of tabs and sends the player's actions to the server. OpenTab
 * sets portTab and asks the server for that tab's table. DrawMarket then picks the tab's drawing
 * method by index. The tavern, auction, governor, buildings and paint tabs read their own state
 * objects or fields, and the remaining tabs need portState; that is why those tabs are checked
 * before the portState null test. Buttons are greyed out through GUI.enabled according to the
 * state the server sent, and enabled is set back to true after each group.
 */
using UnityEngine;

// Окно порта: тринадцать закладок заведений города.
public partial class SeaClient : MonoBehaviour
{
    /// <summary>
    /// portTab is -1 while the window is closed; the close button sets it back to -1.
    /// </summary>
    bool PortOpen => portTab >= 0;
    /// <summary>Отказ сервера висит несколько секунд.</summary>
    bool PortErrorShown => portError.Length > 0 && Time.time - portErrorAt < 5f;

    /// <summary>Открыть закладку и спросить у сервера её таблицу.</summary>
    void OpenTab(int tab)
    {
        // Красильня начинает черновик с нынешней окраски.
        if (tab == TabPaint && portTab != TabPaint) paintDraft = myPaint;
        portTab = tab;
        AskTab(tab);
    }

    /// <summary>Введённое целое по правилу Num: пусто, не число или меньше нуля — 0.</summary>
    static int Amount(string s) => int.Parse(Num(s));

    /// <summary>
    /// A null contract and one with an empty title both count as no contract.
    /// </summary>
    static bool Has(Contract c) => c != null && !string.IsNullOrEmpty(c.title);
    static bool Has(GovContract c) => c != null && !string.IsNullOrEmpty(c.title);

    void DrawMarket()
    {
        // The window is drawn only while docked (dockedAt of 0 or more) and with a tab open.
        if (dockedAt < 0 || !PortOpen) return;
        // The clamped index is used both to size the window and to pick the tab drawn below, so an
        // out-of-range portTab cannot index past PortTabW or PortTabH.
        int tab = Mathf.Clamp(portTab, 0, PortTabNames.Length - 1);
        float w = PortTabW[tab], h = PortTabH[tab];
        portWindow = Window(ref w, ref h);
        Panel(portWindow);
        GUILayout.BeginArea(new Rect(portWindow.x + 12, portWindow.y + 10, portWindow.width - 24, portWindow.height - 20));
        GUILayout.BeginHorizontal();
        GUILayout.Label(dockedName + "   золото " + myGold);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Закрыть (M)", GUILayout.Width(110))) portTab = -1;
        GUILayout.EndHorizontal();
        // Toolbar returns the clicked index or the current one. OpenTab runs only on a change, so
        // each tab's table is requested once per switch, not every frame.
        int pick = GUILayout.Toolbar(tab, PortTabNames);
        if (pick != tab) OpenTab(pick);
        if (PortErrorShown)
        {
            var prev = GUI.color;
            GUI.color = Warn;
            GUILayout.Label(portError);
            GUI.color = prev;
        }
        marketScroll = GUILayout.BeginScrollView(marketScroll);
        // These tabs come before the portState null test, so they draw even before the port state
        // arrives. Any index not matched further down falls to the bank tab.
        if (tab == 4) DrawStoreTab();
        else if (tab == 7) DrawTavernTab();
        else if (tab == 8) DrawAuctionTab();
        else if (tab == 9) DrawGovernorTab();
        else if (tab == 10) DrawBuildingsTab();
        else if (tab == TabPaint) DrawPaintTab();
        else if (portState == null) GUILayout.Label("Состояние порта ещё не пришло");
        else if (tab == 0) DrawGoodsTab(portState);
        else if (tab == 1) DrawAmmoTab(portState);
        else if (tab == 2) DrawCannonTab(portState);
        else if (tab == 3) DrawShipTab(portState);
        else if (tab == 5) DrawShipyardTab(portState);
        else if (tab == 6) DrawWorkshopTab();
        else DrawBankTab(portState);
        // Every branch above returns here, so the scroll view and area opened above are always
        // closed.
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }

    void DrawGoodsTab(PortStateMsg s)
    {
        GUILayout.Label("Трюм: " + s.cargoUsed + " из " + s.cargoCap);
        // Подписи занимают GoodsCols, кнопки — GoodsBtns, между ними GoodsGaps.
        float c = GoodsCols / 7f, b = GoodsBtns / 4f;
        foreach (var g in s.goods)
        {
            GUILayout.BeginHorizontal(GUILayout.Width(GoodsNeeds));
            GUILayout.Label(g.name, GUILayout.Width(c * 2));
            GUILayout.Label(g.role, GUILayout.Width(c));
            GUILayout.Label("цена " + g.sell, GUILayout.Width(c));
            GUILayout.Label("берут " + g.buy, GUILayout.Width(c));
            GUILayout.Label("есть " + g.stock, GUILayout.Width(c));
            GUILayout.Label("в трюме " + g.held, GUILayout.Width(c));
            GUILayout.Space(GoodsGaps);
            // Buying needs stock in the port, and selling needs goods in the hold; the count's
            // sign tells buy from sell.
            GUI.enabled = g.stock > 0;
            if (GUILayout.Button("Купить", GUILayout.Width(b))) Trade(g.id, 1);
            if (GUILayout.Button("+10", GUILayout.Width(b))) Trade(g.id, 10);
            GUI.enabled = g.held > 0;
            if (GUILayout.Button("Продать", GUILayout.Width(b))) Trade(g.id, -1);
            // Passing -held sells the whole stack in one request; with 7 in the hold, Trade
            // receives -7.
            if (GUILayout.Button("всё", GUILayout.Width(b))) Trade(g.id, -g.held);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
    }

    void DrawAmmoTab(PortStateMsg s)
    {
        string loaded = "—";
        // The last ammo type matching the loaded type gives the name. The dash stays when the list
        // is null or nothing matches.
        if (s.ammo != null) foreach (var a in s.ammo) if (a.type == s.ammoType) loaded = a.name;
        GUILayout.Label("Заряжено: " + loaded + "   ядер " + s.ammoTotal + " из " + s.ammoCap);
        // The summary line is drawn even when the list is missing.
        if (s.ammo == null) return;
        foreach (var a in s.ammo)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(a.name, GUILayout.Width(110));
            GUILayout.Label(a.price + " зол.", GUILayout.Width(60));
            GUILayout.Label("есть " + a.held, GUILayout.Width(70));
            GUILayout.Label(a.note, GUILayout.Width(150));
            if (GUILayout.Button("Купить 10", GUILayout.Width(80))) BuyAmmo(a.type, 10);
            // Loading is offered only for a type we hold that is not already loaded.
            GUI.enabled = a.held > 0 && a.type != s.ammoType;
            if (GUILayout.Button("Зарядить", GUILayout.Width(80))) SetAmmo(a.type);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
    }

    void DrawCannonTab(PortStateMsg s)
    {
        GUILayout.Label($"Орудий {s.guns} из {s.gunSlots}: левый борт {s.gunsPort}, правый {s.gunsStarboard}");
        if (s.cannons == null) return;
        foreach (var c in s.cannons)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label((c.owned ? "● " : "") + c.name, GUILayout.Width(90));
            GUILayout.Label(c.price + " зол.", GUILayout.Width(60));
            GUILayout.Label("урон " + c.damage, GUILayout.Width(60));
            GUILayout.Label("дальн. " + c.range, GUILayout.Width(80));
            GUILayout.Label("заряд " + c.reload.ToString("0.#") + " с", GUILayout.Width(80));
            GUILayout.Label("влезет " + c.fits, GUILayout.Width(70));
            // canAdd and allowed come from the server, so the client only greys the buttons; the
            // false and true arguments tell adding guns from rearming.
            GUI.enabled = c.canAdd;
            if (GUILayout.Button("Добавить", GUILayout.Width(80))) BuyCannon(c.type, false);
            GUI.enabled = c.allowed && !c.owned;
            if (GUILayout.Button("Перевооружить " + c.rearm, GUILayout.Width(130))) BuyCannon(c.type, true);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
    }

    static string PartsLine(PartRow[] parts)
    {
        var sb = new System.Text.StringBuilder();
        // Each part is written as "name have/need" followed by two spaces, so {name, 3, 5} gives
        // "name 3/5  ". A null array gives an empty string.
        if (parts != null) foreach (var p in parts) sb.Append(p.name).Append(' ').Append(p.have).Append('/').Append(p.need).Append("  ");
        return sb.ToString();
    }

    void DrawShipTab(PortStateMsg s)
    {
        GUILayout.Label($"{Me.name}: корпус {s.hp} из {s.maxHp}");
        // A null repair offer and one with 0 hp both show the hull as intact.
        if (s.repair != null && s.repair.hp > 0)
        {
            // The gold check only greys the button; the cost is still charged by the server.
            GUI.enabled = myGold >= s.repair.cost;
            if (GUILayout.Button($"Починить {s.repair.hp} за {s.repair.cost} зол.", GUILayout.Width(260))) Repair();
            GUI.enabled = true;
        }
        else GUILayout.Label("Корпус цел");
        // Capital repair is offered only for a wrecked ship with an offer; its button has no
        // client-side gold or parts check.
        if (s.wrecked && s.capitalRepair != null)
        {
            GUILayout.Label($"Корабль разбит. Капитальный ремонт — {s.capitalRepair.gold} зол., {PartsLine(s.capitalRepair.parts)}");
            if (GUILayout.Button("Капитальный ремонт", GUILayout.Width(200))) CapitalRepair();
        }
        GUILayout.Space(6);
        GUILayout.Label($"Экипаж {s.crew} из {s.crewMax}");
        if (s.fleet == null) return;
        foreach (var f in s.fleet)
        {
            // Crew can move only to ships lying in this port.
            if (!f.here) continue;
            GUILayout.BeginHorizontal();
            GUILayout.Label(f.name, GUILayout.Width(160));
            GUILayout.Label($"экипаж {f.crew} из {f.crewMax}", GUILayout.Width(140));
            // Giving needs crew on our ship and room on f; taking needs crew on f and room on
            // ours. A positive count moves crew to f and a negative one brings it back.
            GUI.enabled = s.crew > 0 && f.crew < f.crewMax;
            if (GUILayout.Button("Передать 10", GUILayout.Width(110))) MoveCrew(f.id, 10);
            GUI.enabled = f.crew > 0 && s.crew < s.crewMax;
            if (GUILayout.Button("Забрать 10", GUILayout.Width(110))) MoveCrew(f.id, -10);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
    }

    void DrawShipyardTab(PortStateMsg s)
    {
        GUILayout.Label("Постройка:");
        if (s.build != null)
            foreach (var b in s.build)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(b.name, GUILayout.Width(120));
                GUILayout.Label(b.gold + " зол.", GUILayout.Width(80));
                GUILayout.Label(b.minutes + " мин", GUILayout.Width(60));
                GUILayout.Label(PartsLine(b.parts), GUILayout.Width(230));
                GUI.enabled = myGold >= b.gold;
                if (GUILayout.Button("Заказать", GUILayout.Width(90))) PortCmd(C2S_OrderShip, b.cls, "заказ судна");
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        if (s.orders != null && s.orders.Length > 0)
        {
            GUILayout.Space(6);
            GUILayout.Label("Заказы:");
            foreach (var o in s.orders)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(o.name, GUILayout.Width(120));
                GUILayout.Label(o.portName, GUILayout.Width(120));
                GUILayout.Label(o.ready ? "готов" : "ещё " + Left(o.leftMs), GUILayout.Width(90));
                // A finished order can be collected only in the port where it was built.
                GUI.enabled = o.ready && o.here;
                if (GUILayout.Button("Забрать", GUILayout.Width(90))) PortCmd(C2S_ClaimShip, o.id, "получение судна");
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }
        // The full fleet list is preferred; the local list is used when the server did not send
        // one.
        var fleet = s.fleetAll ?? s.fleet;
        if (fleet == null || fleet.Length == 0) return;
        GUILayout.Space(6);
        GUILayout.Label("Флот:");
        foreach (var f in fleet)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(f.name, GUILayout.Width(120));
            GUILayout.Label(f.portName, GUILayout.Width(120));
            GUILayout.Label(f.wrecked ? "разбит" : $"корпус {f.hp}/{f.maxHp}", GUILayout.Width(110));
            // Both actions need the ship in this port. A wreck offers scrapping and a sound ship
            // offers switching to it.
            GUI.enabled = f.here;
            if (f.wrecked) { if (GUILayout.Button("На слом", GUILayout.Width(100))) PortCmd(C2S_ScrapWreck, f.id, "разбор обломков"); }
            else if (GUILayout.Button("Пересесть", GUILayout.Width(100))) PortCmd(C2S_SwitchShip, f.id, "пересадка");
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
    }

    void DrawTavernTab()
    {
        var t = tavernState;
        // A placeholder is shown until the tavern's own reply arrives, independent of portState.
        if (t == null) { GUILayout.Label("Таверна ещё не ответила"); return; }
        GUILayout.Label($"Экипаж {t.crew} из {t.crewMax}, наём — {t.hirePrice} зол. за человека");
        GUILayout.BeginHorizontal();
        GUI.enabled = t.crew < t.crewMax;
        if (GUILayout.Button("Нанять 1", GUILayout.Width(100))) Tavern(TavernOp_Hire, 1);
        if (GUILayout.Button("Нанять 10", GUILayout.Width(100))) Tavern(TavernOp_Hire, 10);
        // Hires exactly the missing crew, so 40 of 60 hires 20.
        if (GUILayout.Button("До полного", GUILayout.Width(110))) Tavern(TavernOp_Hire, t.crewMax - t.crew);
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        GUILayout.Space(6);
        // A running contract hides any new offer; the offer appears only when no contract is held.
        if (Has(t.contract))
        {
            GUILayout.Label($"Контракт: {t.contract.title} — {t.contract.detail}, награда {t.contract.reward}");
            GUILayout.BeginHorizontal();
            GUI.enabled = t.canDeliver;
            if (GUILayout.Button("Сдать", GUILayout.Width(100))) Tavern(TavernOp_Deliver, 0);
            GUI.enabled = true;
            if (GUILayout.Button("Отказаться", GUILayout.Width(110))) Tavern(TavernOp_Abandon, 0);
            GUILayout.EndHorizontal();
        }
        else if (Has(t.offer))
        {
            GUILayout.Label($"Предлагают: {t.offer.title} — {t.offer.detail}, награда {t.offer.reward}");
            if (GUILayout.Button("Взять", GUILayout.Width(100))) Tavern(TavernOp_Take, 0);
        }
        if (t.rumors == null) return;
        GUILayout.Space(6);
        GUILayout.Label("Слухи:");
        foreach (var r in t.rumors) GUILayout.Label("— " + r);
    }

    void DrawAuctionTab()
    {
        var a = auctionState;
        if (a == null) { GUILayout.Label("Аукцион ещё не ответил"); return; }
        GUILayout.Label($"Золото {a.gold}, сбор {a.feePercent}%");
        // auctionTab keeps the sub-tab between frames: 0 is the lot list, 1 listing, 2 ordering.
        auctionTab = GUILayout.Toolbar(auctionTab, AuctionTabs);
        if (auctionTab == 1) { DrawListing(a); return; }
        if (auctionTab == 2) { DrawOrdering(a); return; }
        if (a.lots == null || a.lots.Length == 0) { GUILayout.Label("Лотов нет"); return; }
        foreach (var l in a.lots)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(l.title, GUILayout.Width(160));
            GUILayout.Label(l.detail, GUILayout.Width(180));
            GUILayout.Label(l.price + " зол.", GUILayout.Width(80));
            GUILayout.Label(l.seller, GUILayout.Width(90));
            // kind 3..5 — заказ: товар, судно или пушку ждут, а не продают.
            if (l.mine) { if (GUILayout.Button("Снять", GUILayout.Width(90))) Auction(AuctionOp_Cancel, l.id, 0, 0); }
            else if (l.kind >= 3) { if (GUILayout.Button("Исполнить", GUILayout.Width(90))) Auction(AuctionOp_Fill, l.id, 0, 0); }
            else
            {
                // Only plain lots from other players come here; buying needs at least the asking
                // price in auction gold.
                GUI.enabled = a.gold >= l.price;
                if (GUILayout.Button("Купить", GUILayout.Width(90))) Auction(AuctionOp_Buy, l.id, 0, 0);
                GUI.enabled = true;
            }
            GUILayout.EndHorizontal();
        }
    }

    void DrawGovernorTab()
    {
        var g = govState;
        if (g == null) { GUILayout.Label("Губернатор ещё не принял"); return; }
        if (!g.exists) { GUILayout.Label(string.IsNullOrEmpty(g.why) ? "Резиденции здесь нет" : g.why); return; }
        if (g.flag != null)
        {
            GUILayout.Label("Флаг:");
            // The kind is clamped so Hints[kind] stays in range. A different index from Toolbar
            // means a click and sends the new flag at once.
            int kind = Mathf.Clamp(g.flag.kind, 0, Flags.Kinds - 1);
            int k = GUILayout.Toolbar(kind, Flags.Names);
            if (k != kind) GovernorArg(GovOp_SetFlag, k);
            GUILayout.Label("    " + Flags.Hints[kind]);
            if (g.flag.pirate) GUILayout.Label("Под чёрным флагом");
            else if (!pirateAsked)
            {
                GUI.enabled = g.flag.mayPirate;
                // The first press only sets pirateAsked, and the confirmation row replaces this
                // button on the next frame.
                if (GUILayout.Button("Поднять пиратский флаг", GUILayout.Width(220))) pirateAsked = true;
                GUI.enabled = true;
            }
            else
            {
                // Второй раз спрашиваю: назад пути нет.
                GUILayout.Label($"Назад пути не будет: репутация станет {g.flag.pirateRep}.");
                GUILayout.BeginHorizontal();
                // Confirming sends the request and clears the flag, so the two-step question
                // starts over if shown again.
                if (GUILayout.Button("Да, поднять", GUILayout.Width(120))) { Governor(GovOp_Pirate); pirateAsked = false; }
                if (GUILayout.Button("Отмена", GUILayout.Width(100))) pirateAsked = false;
                GUILayout.EndHorizontal();
            }
        }
        GUILayout.Space(6);
        GUILayout.Label($"{g.nationName}: репутация {g.rep} ({g.repLabel}), для службы нужно {g.need}");
        if (g.serving)
        {
            // sellBonus is a fraction shown as a percentage: 0.15 shows as +15%.
            GUILayout.Label($"На службе: скидка {g.discount}%, к продаже +{Mathf.RoundToInt(g.sellBonus * 100)}%");
            if (GUILayout.Button("Выйти в отставку", GUILayout.Width(180))) Governor(GovOp_Resign);
        }
        else
        {
            if (!string.IsNullOrEmpty(g.servingOther)) GUILayout.Label("Служите: " + g.servingOther);
            GUI.enabled = g.canEnlist;
            if (GUILayout.Button("Поступить на службу", GUILayout.Width(180))) Governor(GovOp_Enlist);
            GUI.enabled = true;
        }
        if (Has(g.contract))
        {
            GUILayout.Label($"Поручение: {g.contract.title} — {g.contract.detail}, награда {g.contract.reward}");
            GUI.enabled = g.contract.done;
            if (GUILayout.Button("Сдать", GUILayout.Width(100))) Governor(GovOp_Deliver);
            GUI.enabled = true;
        }
        else if (Has(g.offer))
        {
            GUILayout.Label($"Предлагают: {g.offer.title} — {g.offer.detail}, награда {g.offer.reward}");
            // An offer can be taken only while in service.
            GUI.enabled = g.serving;
            if (GUILayout.Button("Взять", GUILayout.Width(100))) Governor(GovOp_Take);
            GUI.enabled = true;
        }
        // The brotherhood section is skipped when there is none or it has no name.
        if (g.bh == null || string.IsNullOrEmpty(g.bh.name)) return;
        GUILayout.Space(6);
        GUILayout.Label($"Братство [{g.bh.tag}] {g.bh.name}: " + (g.bh.mine ? "служит " + g.bh.nationName : "не служит"));
        // One button toggles the brotherhood's service depending on whether it already serves
        // here.
        if (GUILayout.Button(g.bh.mine ? "Снять братство со службы" : "Братство на службу", GUILayout.Width(220)))
            Governor(g.bh.mine ? GovOp_ResignBh : GovOp_EnlistBh);
    }

    void DrawBuildingsTab()
    {
        var p = prodState;
        if (p == null) { GUILayout.Label("Управа ещё не ответила"); return; }
        GUILayout.Label($"{p.port}: лицензий {p.licences}, построек {p.slots} из {p.max}, провиант {p.victuals}");
        if (!string.IsNullOrEmpty(p.settled)) GUILayout.Label(p.settled);
        GUILayout.BeginHorizontal();
        GUILayout.Label($"Лицензия — {p.licencePrice} зол., репутация от {p.licenceRep} (у вас {p.rep})", GUILayout.Width(360));
        // The licence needs both enough gold and enough reputation.
        GUI.enabled = p.gold >= p.licencePrice && p.rep >= p.licenceRep;
        if (GUILayout.Button("Купить лицензию", GUILayout.Width(150))) Production(ProdOp_Licence, 0);
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        if (p.buildings != null)
            foreach (var b in p.buildings)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(b.name + " " + b.level + " ур.", GUILayout.Width(150));
                GUILayout.Label(b.here ? "здесь" : b.portName, GUILayout.Width(100));
                GUILayout.Label($"{b.perHour}/ч по {b.goldPerUnit} зол.", GUILayout.Width(120));
                // Upgrading needs the building here, a nonzero upgrade price and enough gold;
                // demolishing only needs the building here.
                GUI.enabled = b.here && b.upgrade > 0 && p.gold >= b.upgrade;
                if (GUILayout.Button("Улучшить " + b.upgrade, GUILayout.Width(120))) Production(ProdOp_Upgrade, b.id);
                GUI.enabled = b.here;
                if (GUILayout.Button("Снести", GUILayout.Width(80))) Production(ProdOp_Demolish, b.id);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        if (p.canBuild == null) return;
        GUILayout.Space(6);
        GUILayout.Label("Можно построить:");
        foreach (var c in p.canBuild)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(c.name, GUILayout.Width(150));
            GUILayout.Label(c.material, GUILayout.Width(120));
            GUILayout.Label(c.cost + " зол.", GUILayout.Width(80));
            // Building needs: not built already, at least one licence, a free slot and the gold.
            // With 3 of 3 slots taken, the button is greyed out.
            GUI.enabled = !c.already && p.licences > 0 && p.slots < p.max && p.gold >= c.cost;
            if (GUILayout.Button("Построить", GUILayout.Width(100))) Production(ProdOp_Build, c.good);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
    }

    void DrawBankTab(PortStateMsg s)
    {
        GUILayout.Label($"В банке {s.bank}, при себе {myGold}");
        GUILayout.BeginHorizontal();
        // At most nine characters, so a string of digits always fits in an int.
        bankAmount = GUILayout.TextField(bankAmount, 9, GUILayout.Width(120));
        // The same amount is sent positive to deposit and negative to withdraw.
        if (GUILayout.Button("Положить", GUILayout.Width(100))) Bank(Amount(bankAmount));
        if (GUILayout.Button("Снять", GUILayout.Width(100))) Bank(-Amount(bankAmount));
        GUILayout.EndHorizontal();
    }

    void DrawPaintTab()
    {
        // The parts array is built anew each frame from the toolbars, and together with the
        // pattern it replaces paintDraft.
        var parts = new int[Paint.Parts];
        // A stored 0 becomes toolbar index -1, which highlights no button and is returned
        // unchanged until clicked, so the +1 gives 0 back.
        for (int i = 0; i < Paint.Parts; i++)
        {
            GUILayout.Label(Paint.PartNames[i] + " — " + Paint.PartHints[i]);
            // 0 — как построен, цвет k — строка k − 1, как в Livery.
            parts[i] = GUILayout.Toolbar(Paint.At(paintDraft, i) - 1, Paint.ColorNames) + 1;
        }
        GUILayout.Label("Рисунок на парусах");
        int pattern = GUILayout.Toolbar(Paint.PatternOf(paintDraft), Paint.PatternNames);
        paintDraft = Paint.Pack(parts, pattern);
        // The price is worked out from the class, the current paint and the draft; at a price of 0
        // the paint button stays greyed out.
        int cost = Paint.Cost(myClass, myPaint, paintDraft);
        GUILayout.Space(6);
        GUILayout.BeginHorizontal();
        GUILayout.Label($"Цена {cost} зол., у вас {myGold}", GUILayout.Width(220));
        GUI.enabled = cost > 0 && myGold >= cost;
        if (GUILayout.Button("Покрасить", GUILayout.Width(110))) SendText(C2S_Paint, paintDraft, Paint.Len, "окраска");
        GUI.enabled = true;
        // Drops the draft back to the current paint without sending anything.
        if (GUILayout.Button("Как было", GUILayout.Width(110))) paintDraft = myPaint;
        GUILayout.EndHorizontal();
    }
}
