using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// Sailing, the world map and autopilot, other ships, the camera.
public class SailTests : IClassFixture<ServerFixture>
{
    readonly ServerFixture srv;
    public SailTests(ServerFixture s) { srv = s; }

    [Fact]
    public void SailsRudderLandAndZone()
    {
        string s = Play.Sea(srv, "sam", "press up\npress up\npress up\nwait 1.5\nhold a 1\nwait 1\nscreen");
        var p = srv.Game.PlayerOf("sam");
        Assert.Contains("label: Полный", s);
        Assert.Contains("label: 100 / 100", s);
        Assert.Matches(@"label: ветер\nlabel: \S+  [+−]\d+%", s);
        float speed = float.Parse(s.Split("label: ход\nlabel: ")[^1].Split('\n')[0], System.Globalization.CultureInfo.InvariantCulture);
        Assert.True(speed > 20f, "ход " + speed);
        // The server stepped the same inputs: the prediction agrees with it.
        Assert.True(Math.Abs(Play.Get<float>("myX") - p.X) < 8f && Math.Abs(Play.Get<float>("myY") - p.Y) < 8f);
        Assert.True(Math.Abs(Mathf.DeltaAngle(Play.Get<float>("myHeading") * Mathf.Rad2Deg, srv.Game.StartHeading * Mathf.Rad2Deg)) > 10f);
        s = Engine.Run("wait 12");
        Assert.Contains("ОПАСНЫЕ ВОДЫ — вас могут потопить и забрать груз", s);
        Assert.True(Math.Abs(p.Speed) < 5f, "на берегу ход " + p.Speed);   // the coast stopped it under full sail
        // In open sea with the bow a hair off an axis, a step below float precision is no coast.
        object[] at = { 6000f, 6000f, Mathf.PI / 2 + 0.01f, 0f, 1f, 0f, 0.02f };
        var step = typeof(SeaClient).GetMethod("StepShip", BindingFlags.NonPublic | BindingFlags.Instance);
        for (int i = 0; i < 150; i++) step.Invoke(Play.Client, at);
        Assert.True((float)at[3] > 10f, "ход " + at[3]);
    }

    [Fact]
    public void WorldMapAndAutopilot()
    {
        string s = Play.Sea(srv, "wendy", "press k\nwait 0.5\nscreen\nclick Идти #2\nwait 1");
        Assert.Contains("label: Карта мира", s);
        foreach (var port in WorldBuilder.Ports) Assert.Contains("label: " + port.name, s);
        Assert.Matches(@"label: \d+ ед\.", s);
        Assert.True(Play.Get<bool>("autoOn"));
        Engine.Run("hold a 0.3");
        Assert.False(Play.Get<bool>("autoOn"));   // the rudder cancels it
        var dock = WorldBuilder.Ports[0];
        Engine.Run("click Идти\nwait 14");
        var p = srv.Game.PlayerOf("wendy");
        Assert.True(Math.Abs(p.X - dock.dockX) + Math.Abs(p.Y - dock.dockY) < 80f, $"{p.X},{p.Y}");
        Assert.True(Math.Abs(p.Speed) < 5f);
    }

    [Fact]
    public void OtherShipsShownCaptionedAndRemoved()
    {
        Play.Sea(srv, "otto", "wait 0.5");
        var ships = Play.Get<IDictionary>("ships");
        Assert.True(ships.Contains(900u) && ships.Contains(901u));
        Assert.Equal("Санта-Мария\nТорговец", View(ships[900u], "text") is TextMesh t ? t.text : null);
        float[] at = Enumerable.Range(0, 6).Select(_ => { Engine.Run("wait 0.02"); return (float)View(ships[901u], "atX"); }).ToArray();
        Assert.True(at.Distinct().Count() > 2);   // the circler glides between snapshots, which come at most twice in this time
        var caption = (Transform)View(ships[901u], "label");
        lock (srv.Game.Gate) srv.Game.Bots.Find(b => b.Id == 901).Cls = 1;
        Engine.Run("wait 0.5");
        Assert.True(caption == null);   // a new class's model takes a new caption, and the old one goes with the old model
        lock (srv.Game.Gate) srv.Game.Bots.RemoveAll(b => b.Id == 901);
        Engine.Run("wait 0.5");
        Assert.False(ships.Contains(901u));
    }

    [Fact]
    public void CameraFollowsZoomsAndTurns()
    {
        Play.Sea(srv, "cora", "wait 0.5");
        var cam = Play.Client.cameraFollow;
        Assert.Same(Play.Client.myShip, cam.target);
        float d = cam.distance;
        Engine.Run("wheel 3\nwait 0.2\ndrag 200 0\nwait 0.2");
        Assert.True(cam.distance < d);
        Assert.True(cam.turn > 20f, "turn " + cam.turn);
        Assert.True((cam.transform.position - Play.Client.myShip.position).magnitude < d * 1.5f);
    }

    static object View(object v, string field) => v.GetType().GetField(field).GetValue(v);
}
