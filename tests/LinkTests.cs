/*
 * Runs the client against the shared fixture server over https and wss, and checks login,
 * registration, password reset, remember-me and link recovery end to end. Each test starts a game
 * with Play.Game or Play.Again and drives the form with typed commands. It then checks both the
 * screen text and the server's account, token and connection tables. The fixture is shared, so
 * each test uses its own login, and a test that changes server state such as Version puts it back.
 */
extern alias server;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using server::SeaServer;
using UnityEngine.StandIn;
using Xunit;

/// Accounts over https and the link over wss, against the stand-in server.
public class LinkTests : IClassFixture<ServerFixture>
{
    readonly ServerFixture srv;
    public LinkTests(ServerFixture s) { srv = s; }

    [Fact]
    public void LogIn()
    {
        srv.Captain("anna");
        // The five-character password 12345 leaves Войти disabled. wrongpass reaches the server
        // and is refused. secret1, the password the Sea helper also types, gets in.
        string s = Play.Game("wait 0.3\ntype 2 anna\ntype 3 12345\nwait 0.1\nscreen\ntype 3 wrongpass\nwait 0.1\nclick Войти\nwait 1\nscreen\n"
            + "type 3 secret1\nwait 0.1\nclick Войти\nwait 2\nscreen", srv.Host);
        string[] shots = s.Split("label: Пираты");
        Assert.Contains("button (disabled): Войти", shots[1]);
        Assert.Contains("label: Неверный логин или пароль", shots[2]);
        Assert.Contains("label: Кэп anna", shots.Last());
        Assert.Equal(srv.Game.PlayerOf("anna").Id, Play.Get<uint>("myId"));
        // Страница ошибки вместо JSON (прокси): форма входа с ошибкой, а не вечное соединение.
        using var proxy = ErrorPage();
        s = Play.Game("wait 0.3\ntype 2 anna\ntype 3 secret1\nwait 0.1\nclick Войти\nwait 1\nscreen", "127.0.0.1:" + new System.Uri(proxy.Urls.First()).Port);
        Assert.Contains("label: Сервер не дал пропуск", s);
        Assert.Contains("button: Войти", s);
    }

    static WebApplication ErrorPage()
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        // Port 0 lets the OS pick a free port, which is read back from Urls. The stub HttpClient
        // accepts this certificate because the host is loopback.
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, o => o.UseHttps(Server.MakeCertificate())));
        var app = b.Build();
        app.MapPost("/api/login", () => Results.Content("<html><body>502 Bad Gateway</body></html>", "text/html", null, 502));
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    [Fact]
    public void RegisterChecksNickAndMail()
    {
        // Each screen has one bad field: first the nick Ab with the valid mail a@b, then the valid
        // nick Абордаж with the mail ab. Only the third pair is sent.
        string s = Play.Game("wait 0.3\nclick Создать капитана\nwait 0.1\ntype 2 newbie\ntype 3 secret1\ntype 4 Ab\ntype 5 a@b\nwait 0.1\nscreen\n"
            + "type 4 Абордаж\ntype 5 ab\nwait 0.1\nscreen\ntype 5 a@b\nwait 0.1\nclick Создать капитана\nwait 2\nscreen", srv.Host);
        string[] shots = s.Split("label: Пираты");
        Assert.Contains("button (disabled): Создать капитана", shots[1]);
        Assert.Contains("button (disabled): Создать капитана", shots[2]);
        Assert.Contains("label: Абордаж", s);
        Assert.Equal("Абордаж", srv.Game.PlayerOf("newbie").Nick);
    }

    [Fact]
    public void ResetPasswordBothSteps()
    {
        srv.Captain("rita");
        string s = Play.Game("wait 0.3\ntype 2 rita\nwait 0.1\nclick Забыли пароль?\nwait 0.1\nclick Запросить код\nwait 1\nscreen", srv.Host);
        Assert.Contains("Код выдаёт администратор игры", s);
        // ResetCodes maps code to login, so rita's code is found by value and typed into field 1.
        string code = srv.Game.ResetCodes.First(c => c.Value == "rita").Key;
        s = Engine.Run($"type 1 {code}\ntype 2 newpass1\nwait 0.1\nclick Сменить пароль\nwait 1\nscreen\nclick Войти\nwait 2\nscreen");
        Assert.Contains("label: Пароль сменён — можно входить.", s);
        Assert.Equal("newpass1", srv.Game.Accounts["rita"].Password);
        Assert.NotEqual(0u, Play.Get<uint>("myId"));
    }

    [Fact]
    public void RememberMeThenLogOut()
    {
        srv.Captain("mira");
        Play.Game("wait 0.3\ntype 2 mira\ntype 3 secret1\nwait 0.1\nclick Войти\nwait 1.5", srv.Host);
        // Again keeps the previous run's prefs, so the saved session logs straight in without a
        // password field.
        string s = Play.Again("wait 2\nscreen", srv.Host);
        Assert.DoesNotContain("label: Пароль", s);
        Assert.Equal(srv.Game.PlayerOf("mira").Id, Play.Get<uint>("myId"));
        string saved = srv.Game.PlayerOf("mira").Conn.Token;
        s = Engine.Run("press f1\nwait 0.2\nclick Выйти из учётки\nwait 2\nscreen");
        Assert.Contains("field 2: mira", s);
        // Logging out must also remove the session's token on the server.
        Assert.False(srv.Game.Tokens.ContainsKey(saved));
    }

    [Fact]
    public void LinkCare()
    {
        srv.Captain("lena");
        string s = Play.Game("wait 0.3\ntype 2 lena\ntype 3 secret1\nwait 0.1\nclick Войти\nwait 3\nscreen", srv.Host);
        Assert.Matches(new Regex(@"в море   \d+ мс"), s);
        var p = srv.Game.PlayerOf("lena");
        var first = p.Conn;
        // Dropping the server side under the Gate lock makes the client reconnect; the new
        // connection must carry the same token.
        lock (srv.Game.Gate) first.Drop();
        s = Engine.Run("wait 3");
        Assert.Contains("Связь восстановлена", s);
        Assert.NotSame(first, p.Conn);
        Assert.Equal(first.Token, p.Conn.Token);
        // A login from elsewhere: the older game goes to the login form and stays there, its token revoked.
        object login = srv.Game.Login(new() { ["login"] = "lena", ["password"] = "secret1" });
        string token = (string)login.GetType().GetProperty("token").GetValue(login);
        // A raw socket with a fresh token acts as the other device. The old game's link must then
        // close with code 4001 and not reconnect.
        var other = new NativeWebSocket.WebSocket($"wss://{srv.Host}/ws?t={token}&v={SeaClient.ProtocolVersion}");
        int closed = 0;
        other.OnClose += c => closed = (int)c;
        _ = other.Connect();
        s = Play.Until("", "код: 4001") + Engine.Run("wait 2\nscreen");
        Assert.Contains("label: Сеанс истёк — войдите снова.", s);
        Assert.DoesNotContain("Связь восстановлена", s);
        Assert.False(srv.Game.Tokens.ContainsKey(first.Token));
        Assert.Equal(token, p.Conn.Token);
        // A revoked token closes its live link with the same code.
        srv.Game.Logout(new() { ["token"] = token });
        // closed is set by the socket's close callback, so frames are run until it changes.
        Play.Until("", _ => closed != 0);
        Assert.Equal(4001, closed);
    }

    [Fact]
    public void OtherProtocolVersionAsksForUpdate()
    {
        srv.Captain("olga");
        srv.Game.Version = 2;
        try
        {
            string s = Play.Game("wait 0.3\ntype 2 olga\ntype 3 secret1\nwait 0.1\nclick Войти\nwait 2\nscreen", srv.Host);
            Assert.Contains("label: Игра устарела: сервер работает по другой версии. Обновите клиент.", s);
        }
        finally { srv.Game.Version = 1; }
    }
}
