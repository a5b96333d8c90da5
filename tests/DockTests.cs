/*
 * Drives one captain through a refused docking, an accepted one, the harbour view and undocking,
 * and checks the screen, the client's fields and the server's player record side by side. With the
 * ship still moving, E is refused: the speed out of 14 shows on the button, in the server warning
 * and then in a label. Two down presses and a three-second wait let it dock at Приморск. A click
 * on the middle pier section opens tab 3, and each port's tab-3 door must lie within a pier's
 * length of its dock point.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// Docking (too fast, then slow), the town view and its building labels, undocking.
public class DockTests : IClassFixture<ServerFixture>
{
    readonly ServerFixture srv;
    public DockTests(ServerFixture s) { srv = s; }

    [Fact]
    public void DockTownViewAndUndock()
    {
        string s = Play.Until(Play.Sea(srv, "dora", "press up\npress up\nwait 2.5\nscreen\npress e"), "WARN: Сервер");
        Assert.Matches(@"button: Сбросьте ход: \d+ из 14", s);
        Assert.Matches(@"WARN: Сервер: Сбросьте ход: \d+ из 14", s);
        Assert.Matches(@"label: Сбросьте ход: \d+ из 14", Engine.Run("wait 0.1\nscreen"));   // отказ в море — в вестнике
        s = Play.Until(Engine.Run("press down\npress down\nwait 3\nclick Пришвартоваться: Приморск"), "LOG: Пришвартовались") + Engine.Run("wait 0.3\nscreen");
        Assert.Contains("LOG: Пришвартовались: Приморск", s);
        Assert.Contains("label: Гавань: нажмите по зданию. E — отшвартоваться", s);
        Assert.Contains("label: Рынок", s);
        Assert.Contains("label: Верфь", s);
        Assert.Equal(srv.Game.PlayerOf("dora").DockedAt, Play.Get<int>("dockedAt"));
        Assert.Equal(8, Play.Get<SeaClient.PortStateMsg>("portState").goods.Length);
        // Средняя секция пирса — дверь «Корабль»: щелчок открывает закладку корабля.
        var pier = Engine.Run("objects").Split('\n').Where(l => l.StartsWith("PierSection @ ")).ToArray();
        // Substring(14) drops the "PierSection @ " prefix and leaves the x,y pair that the mouse
        // command takes. With five sections, Length / 2 picks index 2.
        string[] at = pier[pier.Length / 2].Substring(14).Split(',');
        Engine.Run($"mouse {at[0]} {at[1]}\nwait 0.3");
        Assert.Equal(3, Play.Get<int>("portTab"));
        // Пирс доходит до пристани: его середина ближе к ней, чем длина пирса.
        foreach (var port in WorldBuilder.Ports)
        {
            var door = WorldBuilder.Doors.Single(d => d.portId == port.id && d.tab == 3);
            Vector3 off = door.tr.position - GameSpace.Point(port.dockX, port.dockY, door.tr.position.y);
            Assert.True(off.magnitude < Harbour.PierMax * Harbour.PierStep * door.tr.localScale.x, port.name + ": " + off.magnitude);
        }
        Engine.Run("press m");
        s = Play.Until(Engine.Run("press e"), "LOG: Отшвартовались") + Engine.Run("wait 0.3\nscreen");
        Assert.Contains("LOG: Отшвартовались", s);
        Assert.Contains("button: Пришвартоваться: Приморск", s);
        Assert.Equal(-1, srv.Game.PlayerOf("dora").DockedAt);
    }
}
