/*
 * Drives each harbour window of the client against the fixture server. A fresh captain logs in,
 * docks, opens the port window with M and clicks through one building, and the test reads the last
 * port window drawn. Each test uses its own login, so purchases and builds do not carry over. In
 * Docked, each "; " becomes a 0.8-second wait, so the server's answer is on screen before the next
 * click.
 */
using System.Linq;
using UnityEngine.StandIn;
using Xunit;

/// Окно порта — по закладке на заведение, у причала стенда сервера.
public class PortTests : IClassFixture<ServerFixture>
{
    readonly ServerFixture srv;
    public PortTests(ServerFixture s) { srv = s; }

    /// Свой капитан входит, швартуется у ближнего причала, жмёт M и выполняет команды ("; " — пауза); в конце — screen.
    string Docked(string login, string commands) =>
        Dock(login) + Engine.Run("wait 0.3\npress m\nwait 0.3\n" + commands.Replace("; ", "\nwait 0.8\n") + "\nwait 0.8\nscreen\nquit");

    /// Вход и швартовка (E): ждёт, пока сервер не поставит к причалу.
    string Dock(string login)
    {
        // dockedAt stays -1 at sea, so any value of 0 or more means the server has put the ship at
        // a pier.
        return Play.Until(Play.Sea(srv, login, "press e"), _ => Play.Get<int>("dockedAt") >= 0);
    }

    /// Окно порта: от строки с именем порта.
    static string Window(string s) => s.Substring(s.LastIndexOf("label: Приморск   золото"));

    /// Окно порта на предпоследнем и на последнем screen.
    static (string, string) TwoWindows(string s) => (Window(s.Substring(0, s.LastIndexOf("label: Приморск   золото"))), Window(s));

    [Fact]
    public void MarketBuysIntoHold()
    {
        string s = Window(Docked("market", "click +10"));
        // Captains start with 1000 gold, as the refusal test shows, so ten units cost 300 here.
        Assert.Contains("label: Приморск   золото 700", s);
        Assert.Contains("label: Трюм: 10 из 40", s);
    }

    [Fact]
    public void RefusalShowsServerText()
    {
        string s = Window(Docked("poor", "click Оружейная; click Перевооружить 1400"));
        Assert.Contains("label: Не хватает золота: нужно 1400, есть 1000", s);
    }

    [Fact]
    public void MagazineBuysShot()
    {
        string s = Window(Docked("magazine", "click Погреб; click Купить 10"));
        Assert.Contains("label: Заряжено: Ядра   ядер 110 из 200", s);
    }

    [Fact]
    public void ArmoryAddsGun()
    {
        // A store is built and the guns removed first, so a single Добавить leaves a known count:
        // one gun, on the left side.
        string s = Window(Docked("armory", "click Склад; click Построить склад; click Снять орудия; click Оружейная; click Добавить"));
        Assert.Contains("label: Орудий 1 из 8: левый борт 1, правый 0", s);
    }

    [Fact]
    public void ShipMovesCrewAndMendsWreck()
    {
        // Свой корабль, потопленный в море, ждёт разбитым в родном порту; в море выходят на даровом шлюпе.
        Play.Sea(srv, "ship", "");
        // Sinking the player on the server under its Gate lock, then waiting for the client's log
        // line, leaves a wrecked ship in the home port before docking.
        lock (srv.Game.Gate) srv.Game.Sink(srv.Game.PlayerOf("ship"), srv.Game.Bots[1]);
        Play.Until("", "LOG: Наш корабль потоплен");
        Engine.Run("click Выйти в море\nwait 0.3");
        // The extra screen after Передать 10 is the window TwoWindows returns first, showing the
        // wreck before the repair.
        string s = Docked("ship", "click Корабль; click Передать 10; screen; click Рынок; click +10 #6; click Корабль; click Капитальный ремонт");
        var (wrecked, mended) = TwoWindows(s);
        Assert.Contains("label: Экипаж 10 из 20", wrecked);
        Assert.Contains("label: экипаж 10 из 40", wrecked);
        Assert.Contains("label: Корабль разбит. Капитальный ремонт — 200 зол., Доски 0/10", wrecked);
        Assert.Contains("label: Приморск   золото 650", mended);
        Assert.DoesNotContain("Корабль разбит", mended);
    }

    [Fact]
    public void StoreKeepsGoods()
    {
        // положить всё moves the ten bought units from the hold into the store, so the hold reads
        // 0 of 40.
        string s = Window(Docked("store", "click +10; click Склад; click Построить склад; click положить всё"));
        Assert.Contains("label: Склад 1 уровня: 10 из 200      Трюм: 0 из 40", s);
        Assert.Contains("label: на складе 10", s);
    }

    [Fact]
    public void ShipyardSwitchesShip()
    {
        string s = Window(Docked("yard", "click Верфь; click Пересесть"));
        Assert.Contains("label: корпус 100/100", s);
        Assert.DoesNotContain("label: корпус 160/160", s);
    }

    [Fact]
    public void WorkshopCrafts()
    {
        string s = Window(Docked("workshop", "click +10 #2; click Склад; click Построить склад; click положить всё; click Мастерская; click ×1"));
        Assert.Contains("label: Сахар 8/2", s);
    }

    [Fact]
    public void TavernDoorOpensAndContractTaken()
    {
        string o = Dock("tavern") + Engine.Run("wait 0.5\nobjects");
        // Substring(9) drops "Tavern @ " and leaves the x,y pair that the mouse command clicks to
        // open the tavern.
        string[] at = o.Split('\n').First(l => l.StartsWith("Tavern @ ")).Substring(9).Split(',');
        string s = Window(Engine.Run($"mouse {at[0]} {at[1]}\nwait 1\nclick Взять\nwait 0.8\nscreen\nquit"));
        Assert.Contains("label: Контракт: Сахар в Солнечный — 10 шт. сахара, награда 300", s);
    }

    [Fact]
    public void AuctionBuysLot()
    {
        string s = Window(Docked("auction", "click Аукцион; click Купить"));
        Assert.Contains("label: Лотов нет", s);
        Assert.Contains("label: Золото 400, сбор 5%", s);
    }

    [Fact]
    public void ResidenceChangesFlag()
    {
        // The Торговый flag and entering service come before the market opens, so the market shown
        // uses the service prices.
        var (flag, market) = TwoWindows(Docked("residence", "click Резиденция; click Торговый; screen; click Поступить на службу; click Рынок"));
        Assert.Contains("toolbar: Свой | [Торговый] | Нейтральный", flag);
        // На службе рынок считает скидку губернатора: ром 30 → 27, берут 24 → 25.
        Assert.Contains("label: Ром\nlabel: \nlabel: цена 27\nlabel: берут 25", market);
    }

    [Fact]
    public void BuildingsBuyLicence()
    {
        string s = Window(Docked("licence", "click Здания; click Купить лицензию"));
        Assert.Contains("label: Приморск: лицензий 1, построек 0 из 1, провиант 0", s);
    }

    [Fact]
    public void BankTakesDeposit()
    {
        string s = Window(Docked("bank", "click Банк; click Положить"));
        Assert.Contains("label: В банке 1000, при себе 0", s);
    }

    [Fact]
    public void DyeworksShowsDraftPriceAndPaints()
    {
        // The screen right after choosing the colour catches the draft price before paying; paying
        // 208 takes 1000 gold down to 792.
        string s = Docked("dyer", "click Красильня; click Кровавый\nwait 0.3\nscreen; click Покрасить");
        var (draft, paid) = TwoWindows(s);
        Assert.Contains("toolbar: Смоляной | [Кровавый]", draft);
        Assert.Contains("label: Цена 208 зол., у вас 1000", draft);
        Assert.Contains("toolbar: Смоляной | [Кровавый]", paid);
        Assert.Contains("label: Цена 0 зол., у вас 792", paid);
        Assert.Equal("2000000", srv.Game.PlayerOf("dyer").Paint);   // Кровавый — второй цвет, 0 — как построен
    }
}
