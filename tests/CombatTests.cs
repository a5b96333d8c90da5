using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// Volleys, hits, sinking with a prize, wrecks, own sinking and respawn.
public class CombatTests : IClassFixture<ServerFixture>
{
    readonly ServerFixture srv;
    public CombatTests(ServerFixture s) { srv = s; }

    [Fact]
    public void StarboardVolleySinksTheTarget()
    {
        // A right drag turns the camera to starboard, where the target lies still.
        string s = Play.Sea(srv, "hugo", "drag 360 0\nwait 0.3\npress space\nwait 0.2\nobjects\nwait 1.5\nscreen");
        Assert.Contains("Ядро", s);                                            // balls in flight
        Assert.Equal(1, Play.Get<int>("lastSalvoSide"));
        Assert.Matches(@"label: Потопили Санта-Мария: приз \d+ золота", s);
        Assert.Contains("label: Опыт +100", s);                               // the sinking and the first victory
        Assert.True(Play.Get<Tutorial>("tutorial").ctx.firedStarboard && Play.Get<Tutorial>("tutorial").ctx.sank);
        var wrecks = Play.Get<System.Collections.IDictionary>("wreckViews");
        Assert.NotEmpty(wrecks);
        // Обломки кренятся по склону волны под собой, как бы ни были повёрнуты.
        foreach (Transform w in wrecks.Values)
        {
            SeaMesh.SlopeAt(w.position.x, w.position.z, out float gx, out float gz);
            Vector3 up = w.rotation * Vector3.up;
            double lean = System.Math.Abs(System.Math.Atan2(up.x * gz - up.z * gx, up.x * gx + up.z * gz)) * 180 / System.Math.PI;
            Assert.True(gx * gx + gz * gz > 1e-4f && lean < 15, $"{w.name}: {lean:F0}°");
        }
        Assert.True(Play.Get<int>("reloadStarboard") > 0);
        Assert.Equal(srv.Game.PlayerOf("hugo").Gold, Play.Get<int>("myGold"));
    }

    [Fact]
    public void SunkThenRespawned()
    {
        Play.Sea(srv, "ivan", "wait 0.5");
        var p = srv.Game.PlayerOf("ivan");
        lock (srv.Game.Gate) srv.Game.Sink(p, srv.Game.Bots[1]);
        string s = Play.Until("", "LOG: Наш корабль потоплен") + Engine.Run("wait 0.2\nscreen\nclick Выйти в море\nwait 0.5\nscreen");
        string[] shots = s.Split("label: Кэп ivan");
        Assert.Contains("label: Корабль потоплен", shots[1]);
        Assert.Contains("label: Наш корабль потоплен", shots[1]);
        Assert.DoesNotContain("label: Корабль потоплен", shots[2]);
        Assert.Contains("label: 100 / 100", shots[2]);
        Assert.False(p.Sunk);
    }
}
