extern alias server;
using System;
using System.Collections.Generic;
using server::SeaServer;

/// <summary>The stand-in server in-process on a free loopback port, one per test class.</summary>
public class ServerFixture : IDisposable
{
    public readonly Server Server = Server.Start(0);
    public string Host => Server.Host;
    public Game Game => Server.Game;

    /// <summary>A captain registered straight on the server (for jobs that start past the login form).</summary>
    public void Captain(string login, string password = "secret1", string nick = null)
    {
        Game.Register(new Dictionary<string, string> { ["login"] = login, ["password"] = password,
            ["nick"] = nick ?? "Кэп " + login, ["email"] = login + "@sea" });
    }

    public void Dispose() => Server.Stop();
}
