extern alias server;
using System.Linq;
using System.Text.RegularExpressions;
using server::SeaServer;
using UnityEngine.StandIn;
using Xunit;

/// Окна капитана (C, B, P, L, O) — ответы стенда сервера.
public class WindowTests : IClassFixture<ServerFixture>
{
    readonly ServerFixture srv;
    public WindowTests(ServerFixture s) { srv = s; }

    const string Found = "press b; type 1 {0}; type 2 {1}; click Основать; ";

    /// Свой капитан входит и выполняет команды ("; " — пауза); ответ — последний screen в конце.
    string Run(string login, string commands)
    {
        return Last(Play.Sea(srv, login, Cmd(commands)));
    }

    /// Дальше в той же сцене.
    static string Then(string commands) => Last(Engine.Run(Cmd(commands)));

    static string Cmd(string commands) => commands.Replace("; ", "\nwait 1\n") + "\nwait 1\nscreen";
    static string Last(string s) => s.Substring(s.LastIndexOf("label: Enter — чат"));

    /// Ждёт, пока окно не покажет pattern (оно меняется от того, что шлёт сервер).
    static string Shown(string pattern)
    {
        string o = "";
        Play.Until(o, _ => Regex.IsMatch(o = Engine.Run("wait 0.1\nscreen"), pattern), 10);
        return Last(o);
    }

    [Fact]
    public void CaptainBookSpendsPointAndRenames()
    {
        string s = Run("book", "press c; click +1; type 1 Новый Нед; click за 300 зол.");
        Assert.Contains("label: Канонир\nlabel: 1/5", s);
        Assert.Contains("label: Новый Нед\nlabel: № ", s);
        Assert.Contains("label: Свободных очков: 1", s);
        // Потопление доводит опыт до нужного: уровень 2, первое достижение платит, очко прибавилось.
        lock (srv.Game.Gate) srv.Game.Sink(srv.Game.Bots[0], srv.Game.PlayerOf("book"));
        s = Play.Until("", "Уровень 2!") + Then("wait 0.1");
        Assert.Contains("label: Уровень 2/30", s);
        Assert.Contains("LOG: Достижение: Первая победа (+50 опыта, +100 золота)", s);
        Assert.Contains("label: Свободных очков: 2", s);
        // Второе потопление — только опыт: достижение уже оплачено.
        lock (srv.Game.Gate) srv.Game.Sink(srv.Game.Bots[0], srv.Game.PlayerOf("book"));
        Assert.DoesNotContain("Достижение", Play.Until("", "Опыт \\+50") + Then("wait 0.1"));
    }

    [Fact]
    public void BrotherhoodFoundedFilledJoinedLeft()
    {
        Assert.Contains("label: Казна: 100      Своё золото: 100", Run("brother", string.Format(Found, "Братья", "БР") + "type 1 100; click Внести"));
        // Вольный бот-капитан просится в новое братство: принятая заявка — новый член.
        string s = Then("click Состав; click Принять");
        Assert.Contains("label: Состав: 2 из 20\nlabel: Кэп brother\nlabel: Глава", s);
        Assert.Contains("label: Седой Маркус\nlabel: Матрос", s);
        Assert.DoesNotContain("label: Заявки:", s);
        Assert.Contains("label: Состав: 2 из 20", Then("click Исключить; type 1 Седой Маркус; click Пригласить"));
        Assert.Contains("label: Основать своё братство — 800 золота (у вас 100)", Then("click Главное; click Покинуть братство"));
    }

    [Fact]
    public void PeopleRatingFriendAndLetter()
    {
        Play.Sea(srv, "penpal", "wait 0.1");
        var pen = srv.Game.PlayerOf("penpal");
        Assert.Contains("label: [ВОЛК] Морские волки", Run("people", "press e; wait 1.5; press m; click +10; press p; click Братства"));
        Assert.Contains("label: Кэп people\nlabel: 10\n", Then("click Торговля"));
        string s = Then("click Потопления; click В друзья; click Написать; type 1 Здравствуй; click Отправить");
        Assert.Contains("label: Друзья:\nlabel: Седой Маркус\n", s);
        Assert.Contains("button: Свернуть\nlabel:     Здравствуй\n", s);
        // Письмо другого капитана по номеру из книги капитана: «(1)», пока переписку не открыли.
        int me = int.Parse(Then("press p; press c").Split("label: № ")[1].Split('\n')[0]);
        lock (srv.Game.Gate) srv.Game.OnPacket(pen, pen.Conn, new PacketWriter(37).U8(4).U32((uint)me).Str8("Жду ответа").Done());
        Assert.Contains("label: Кэп penpal  (1)\n", Then("press c; press p"));
        Assert.Contains("label: Кэп penpal\nlabel: Жду ответа\nbutton: Свернуть", Then("click Открыть"));
    }

    [Fact]
    public void DiplomacyWarOnRival()
    {
        string s = Run("diplomat", string.Format(Found, "Дипломаты", "ДИП") + "press b; press l; click Война");
        Assert.Contains("label: [ВОЛК] Морские волки\nlabel: война\nbutton: Предложить мир", s);
    }

    [Fact]
    public void SiegeDeclaredIsListed()
    {
        string s = Run("besieger", string.Format(Found, "Осадники", "ОС") + "type 1 200; click Внести; press b; press o; click Объявить осаду");
        Assert.Contains("label: Идут сейчас:\nlabel:     Солнечный — [ОС] Осадники, штурм, осталось", s);
        Assert.Contains("label: Объявление — 200 золота из казны (в ней 0).", s);
        // Шлюпки идут не дальше радиуса высадки: издалека — отказ сервера.
        Then("click Высадить десант");
        Assert.Equal("До Солнечный далеко: шлюпки идут не дальше 520", Play.Get<string>("portError"));
        var sun = srv.Game.World.Ports.First(x => x.Name == "Солнечный");
        var me = srv.Game.PlayerOf("besieger");
        lock (srv.Game.Gate) { me.X = sun.DockX; me.Y = sun.DockY; srv.Game.LandSeconds = 6; }
        Assert.Matches("button \\(disabled\\): Шлюпки [3-5] с", Then("click Высадить десант"));
        // Часов у окна нет: обратный счёт приходит с сервера, окно не переоткрывается.
        Assert.Matches("button \\(disabled\\): Шлюпки [0-2] с", Shown("Шлюпки [0-2] с"));
        Shown("button: Высадить десант");
        // Вторая высадка кладёт гарнизон: порт взят, победителю — награда на выбор.
        s = Then("click Высадить десант");
        Assert.Contains("label:     Солнечный — [ОС] Осадники, взят, осталось 9 мин", s);
        Assert.Contains("label:         победа! выбрать награду — 9 мин\nbutton: 400 зол. в казну\nbutton: 5 жетонов себе", s);
        Assert.Contains("label: Объявление — 200 золота из казны (в ней 400).", Then("click 400 зол. в казну"));
        // Торг во взятом порту платит пошлину в его казну, обоз переносит её в казну братства.
        lock (srv.Game.Gate) me.Gold = 1000;
        Play.Until(Engine.Run("press e"), _ => Play.Get<int>("dockedAt") >= 0);
        s = Then("press m; click +10; press o; press o");
        Assert.Contains("button: Забрать 15", s);
        s = Then("click Забрать 15");
        Assert.Contains("label: Объявление — 200 золота из казны (в ней 415).", s);
        Assert.Contains("button (disabled): Обоз 29 мин", s);
    }

    [Fact]
    public void FoundingWithTooLittleGoldShowsServerText()
    {
        string s = Run("pauper", "press e; wait 1.5; press m; press b; press c; type 1 Бедняки; type 2 БЕД; type 3 Бедный Кэп; click за 300 зол.; click Основать");
        Assert.Contains("label: Не хватает золота: нужно 800, есть 700", s);
    }
}
