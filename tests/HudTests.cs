/*
 * Checks the HUD from a logged-in sea session: the minimap against the world map, the salvo box
 * and the daily reward. The minimap test compares where the own-ship marker sits in each map, as a
 * fraction of that map's sea rectangle. The salvo test reads labels only. The reward test compares
 * the token count on the captain card before and after claiming.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine.StandIn;
using Xunit;

/// Миникарта, залп, вестник, награда за вход.
public class HudTests : IClassFixture<ServerFixture>
{
    readonly ServerFixture srv;
    public HudTests(ServerFixture s) { srv = s; }

    string Sea(string login, string commands) => Play.Sea(srv, login, commands);

    /// <summary>
    /// Takes the second space-separated token of a texture line, a comma-separated
    /// x,y,width,height, so b[2] is the width and b[k + 2] is the size along axis k.
    /// </summary>
    static float[] Box(string line) => line.Split(' ')[1].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();

    [Fact]
    public void MinimapMarksOwnShipWhereWorldMapDoes()
    {
        var tex = Sea("hudmini", "press k\nwait 0.3\nscreen").Split('\n').Where(l => l.StartsWith("texture: ")).ToArray();
        // Сперва миникарта, потом карта мира: море каждой и белая метка своего корабля (7 и 10 точек).
        var seas = tex.Where(l => l.EndsWith("rgba(0.06,0.13,0.2,0.95)")).Select(Box).ToArray();
        // Filtering on width 7 or 10 keeps only the two ship markers out of every white texture on
        // screen.
        var ships = tex.Where(l => l.EndsWith("rgba(1,1,1,1)")).Select(Box).Where(b => b[2] == 7 || b[2] == 10).ToArray();
        Assert.Equal(2, seas.Length);
        Assert.Equal(new float[] { 7, 10 }, ships.Select(b => b[2]));
        for (int k = 0; k < 2; k++)
        {
            // Each value is the marker centre minus the sea origin, over the sea size. For
            // example, a 7-wide marker at x 120 on a minimap sea at x 0 that is 250 wide gives
            // (120 + 3.5 − 0) / 250 = 0.494. The world-map fraction must match it within 0.01.
            float mini = (ships[0][k] + 3.5f - seas[0][k]) / seas[0][k + 2], big = (ships[1][k] + 5f - seas[1][k]) / seas[1][k + 2];
            Assert.InRange(mini - big, -0.01f, 0.01f);
        }
        Assert.Equal(250f, seas[0][2]);
    }

    [Fact]
    public void SalvoBoxShowsReloadThenReady()
    {
        // Вспышка борта — текстура между строками; сверяю только надписи.
        string[] s = string.Join("\n", Sea("hudsalvo", "drag 360 0\nwait 0.3\npress space\nwait 0.5\nscreen\nwait 5\nscreen").Split('\n').Where(l => !l.StartsWith("texture: "))).Split("label: Залп");
        // Камера смотрит вправо: стреляет правый борт и перезаряжается, левый готов; потом готовы оба.
        Assert.Matches(@"label: левый\nlabel: 4 пуш.\nlabel: готов\nlabel: правый\nlabel: 4 пуш.\nlabel: \d[.,]\d с", s[1]);
        Assert.Contains("label: левый\nlabel: 4 пуш.\nlabel: готов\nlabel: правый\nlabel: 4 пуш.\nlabel: готов", s[2]);
    }

    [Fact]
    public void DailyRewardClaimedOnce()
    {
        string s = Play.Until(Sea("huddaily", "screen\npress n"), _ => Play.Get<SeaClient.DailyMsg>("dailyState") != null);
        s = Play.Until(s + Engine.Run("wait 0.1\nclick Забрать награду"), _ => !Play.Get<SeaClient.DailyMsg>("dailyState").can) + Engine.Run("wait 0.2\nscreen");
        // Жетоны — на карточке капитана после «✦».
        int Tokens(string screen) => screen.Split('\n').Where(l => l.StartsWith("label: ") && l.Contains("✦")).Select(l => int.Parse(l.Split('✦')[1])).FirstOrDefault();
        string[] part = s.Split("label: Кэп huddaily");
        // The text is split on the captain-card label, so part[1] holds the card before the claim
        // and part[2] the card after it.
        Assert.True(Tokens(part[2]) > Tokens(part[1]), s);
        Assert.Contains("button (disabled): Получена — приходите завтра", part[2]);
    }
}
