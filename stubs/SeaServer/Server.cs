// Part of the stand-in for the game's server: Kestrel on loopback, https API and the wss endpoint, self-signed certificate.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace SeaServer;

/// <summary>Одно соединение: пакеты уходят по очереди из своей задачи.</summary>
public class Conn
{
    readonly WebSocket ws;
    readonly HttpContext ctx;
    readonly Channel<byte[]> box = Channel.CreateUnbounded<byte[]>();
    int closeCode;
    string closeWhy;
    public string Token;

    public Conn(WebSocket ws, HttpContext ctx) { this.ws = ws; this.ctx = ctx; }
    public void Send(byte[] packet) => box.Writer.TryWrite(packet);
    /// <summary>Закрыть с кодом (4001 — пропуск не принят) после уже поставленных пакетов.</summary>
    public void Close(int code, string why) { if (closeCode == 0) { closeCode = code; closeWhy = why; } box.Writer.TryComplete(); }
    /// <summary>Оборвать связь без прощания.</summary>
    public void Drop() { box.Writer.TryComplete(); ws.Abort(); ctx.Abort(); }

    public async Task Pump()
    {
        try
        {
            await foreach (var b in box.Reader.ReadAllAsync())
                await ws.SendAsync(b, WebSocketMessageType.Binary, true, CancellationToken.None);
            if (closeCode != 0 && ws.State == WebSocketState.Open)
                await ws.CloseOutputAsync((WebSocketCloseStatus)closeCode, closeWhy, CancellationToken.None);
        }
        catch { }
    }
}

public class Server
{
    public Game Game { get; private set; }
    /// <summary>"127.0.0.1:PORT" — то, что игра ставит в поле «Сервер».</summary>
    public string Host { get; private set; }
    WebApplication app;

    /// <summary>Поднимает сервер на 127.0.0.1; port 0 — свободный порт.</summary>
    public static Server Start(int port)
    {
        var s = new Server { Game = new Game(World.Load(World.FindFile())) };
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        var cert = MakeCertificate();
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(cert)));
        s.app = b.Build();
        s.app.UseWebSockets();
        s.Routes();
        s.app.StartAsync().GetAwaiter().GetResult();
        var addr = s.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        s.Host = "127.0.0.1:" + new Uri(addr).Port;
        s.Game.Start();
        return s;
    }

    public void Stop()
    {
        Game.Stop();
        app.StopAsync().GetAwaiter().GetResult();
        app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public static X509Certificate2 MakeCertificate()
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost"); san.AddIpAddress(IPAddress.Loopback); san.AddIpAddress(IPAddress.IPv6Loopback);
        req.CertificateExtensions.Add(san.Build());
        using var c = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(c.Export(X509ContentType.Pfx), null);
    }

    void Routes()
    {
        app.MapPost("/api/register", (Func<HttpContext, Task<IResult>>)(async c => Json(Game.Register(await Body(c)))));
        app.MapPost("/api/login", (Func<HttpContext, Task<IResult>>)(async c => Json(Game.Login(await Body(c)))));
        app.MapPost("/api/logout", (Func<HttpContext, Task<IResult>>)(async c => Json(Game.Logout(await Body(c)))));
        app.MapPost("/api/reset/request", (Func<HttpContext, Task<IResult>>)(async c => Json(Game.ResetRequest(await Body(c)))));
        app.MapPost("/api/reset/confirm", (Func<HttpContext, Task<IResult>>)(async c => Json(Game.ResetConfirm(await Body(c)))));
        app.Map("/ws", Socket);
    }

    static IResult Json(object o) => Results.Text(PacketWriter.ToJson(o), "application/json; charset=utf-8");

    static async Task<Dictionary<string, string>> Body(HttpContext c)
    {
        var d = new Dictionary<string, string>();
        try
        {
            using var doc = await JsonDocument.ParseAsync(c.Request.Body);
            foreach (var p in doc.RootElement.EnumerateObject()) d[p.Name] = p.Value.ToString();
        }
        catch (JsonException) { }
        return d;
    }

    async Task Socket(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        int.TryParse(ctx.Request.Query["v"], out int v);
        var conn = new Conn(ws, ctx);
        var pump = conn.Pump();
        Player p = null;
        if (v != Game.Version) conn.Close(4002, "Другая версия протокола");
        else if ((p = Game.Join(ctx.Request.Query["t"], conn)) == null) conn.Close(4001, "Пропуск не принят");
        var buf = new byte[64 * 1024];
        var msg = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseSent)
            {
                var r = await ws.ReceiveAsync(buf, app.Lifetime.ApplicationStopping);   // Ctrl+C обрывает приём сразу
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                if (p != null) Game.OnPacket(p, conn, msg.ToArray());
                msg.SetLength(0);
            }
        }
        catch (Exception) { }
        if (p != null) Game.Leave(p, conn);
        conn.Close(0, null);
        await pump;
        if (ws.State == WebSocketState.CloseReceived)
            try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); } catch { }
    }
}
