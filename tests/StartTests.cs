/*
 * Runs the client scenes without the server fixture: the login form, the fleet grid and a lone
 * ship under sail.
 */
using System;
using System.Linq;
using Xunit;

/// Игра собирается и стартует, сцены fleet и ship.
public class StartTests
{
    [Fact]
    public void GameStartsWithWorldAndLoginForm()
    {
        string s = Play.Game("wait 0.3\ntype 2 ab\ntype 3 secret1\nscreen\ntype 2 abc\ntype 3 secre\nscreen\ntype 3 secret\nscreen");
        Assert.Equal(3, WorldBuilder.Ports.Length);
        Assert.Equal(3, Land.Islands.Length);
        Assert.Contains("field 2: abc", s);
        var enter = s.Split('\n').Where(l => l.EndsWith(": Войти")).ToArray();
        // Traced: login "ab" with a seven-letter password, then "abc" with a five-letter one, keep
        // the button disabled; "abc" with six letters enables it.
        Assert.Equal(new[] { "button (disabled): Войти", "button (disabled): Войти", "button: Войти" }, enter);
    }

    [Fact]
    public void FleetStandsInGridAndSails()
    {
        string[] s = Play.Game("wait 0\nobjects\nwait 1\nobjects", null, "fleet").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Two object dumps of 30 ships each, one at start and one a second later.
        Assert.Equal(60, s.Length);
        // Сетка: шесть в ряд, пять рядов одной высоты на экране.
        var rows = s.Take(30).GroupBy(l => l.Split(',')[1]).ToArray();
        Assert.Equal(5, rows.Length);
        Assert.All(rows, r => Assert.Equal(6, r.Count()));
        // Pairs each ship's line across the dumps; at least 25 of 30 must have changed.
        Assert.True(s.Take(30).Zip(s.Skip(30)).Count(p => p.First != p.Second) >= 25);
    }

    [Fact]
    public void LoneShipGathersWayUnderSail()
    {
        string s = Play.Game("wait 0.2\npress up\npress up\npress up\nwait 2\nscreen", null, "ship");
        Assert.Contains("label: Паруса: Полный", s);
        string speed = s.Split('\n').First(l => l.StartsWith("label: Ход:"));
        // The third space-separated token of "label: Ход: …" is the speed.
        Assert.True(float.Parse(speed.Split(' ')[2], System.Globalization.CultureInfo.InvariantCulture) > 2f, speed);
    }
}
