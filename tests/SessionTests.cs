/*
 * Drives the client against the shared in-process server through four sessions: a chat line echoed
 * back, settings that survive a restart, recorded sound with audible samples, and an unknown
 * opcode logged and dumped to a file. Each test feeds a script of input commands and checks lines
 * in the returned screen text. Static state changed by a test (the Perf flags, Engine.WavPath) is
 * reset in a finally block, so other tests don't inherit it.
 */
extern alias server;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using server::SeaServer;
using UnityEngine.StandIn;
using Xunit;

/// Chat, settings kept between starts, sound, the unknown-packet probe.
public class SessionTests : IClassFixture<ServerFixture>
{
    readonly ServerFixture srv;
    public SessionTests(ServerFixture s) { srv = s; }

    [Fact]
    public void ChatLineComesBack()
    {
        Play.Until(Play.Sea(srv, "chloe", "press enter\nwait 0.2\ntype 1 Всем привет\nwait 0.1\npress enter"), "LOG: Кэп chloe: Всем привет");
        string s = Engine.Run("wait 0.1\nscreen");
        Assert.Contains("label: Кэп chloe: Всем привет", s);
    }

    [Fact]
    public void SettingsKeptBetweenStarts()
    {
        try
        {
            string s = Play.Sea(srv, "sven", "click Пропустить\npress f1\nwait 0.2\nclick Сверху\nclick Показывать миникарту\nslide 1 0.3\nwait 0.2\n"
                + "press f3\nwait 1.1\nscreen\npress f4\nwait 2.2\nscreen\nclick Пройти обучение заново\nwait 0.2\nscreen\nquit");
            // The F3 and F4 presses leave both static flags on; the finally block below turns them
            // off again.
            Assert.True(Perf.Shown && Perf.Uncapped);
            Assert.Contains("toggle [x]   без ограничения кадров (F4)", s);
            // Only the text after the last tutorial-restart button is searched, so the match must
            // come from the screen taken after that click.
            Assert.Contains("label: 1 / 9", s.Split("button: Пройти обучение заново")[^1]);
            // Метр кадров: без ограничения цикл идёт чаще, чем 60 кадров в секунду с vSync.
            var fps = Regex.Matches(s, @"label: \[(.+?)\] FPS (\d+)").Select(m => (m.Groups[1].Value, int.Parse(m.Groups[2].Value))).ToArray();
            Assert.Equal("с синхр.", fps[0].Item1);
            Assert.Equal("без огранич.", fps[^1].Item1);
            // The first reading is the synced one and the last the uncapped one; with 60 synced,
            // the uncapped reading must exceed 120.
            Assert.True(fps[0].Item2 <= 62 && fps[^1].Item2 > 2 * fps[0].Item2, string.Join(", ", fps));
            // The restarted client must show the camera mode, minimap toggle and 0.3 volume chosen
            // before quit.
            s = Play.Again("wait 1.5\npress f1\nwait 0.2\nscreen", srv.Host);
            Assert.Contains("toolbar: Ближний | Обычный | [Сверху]", s);
            Assert.Contains("toggle [ ] Показывать миникарту", s);
            Assert.Contains("label: Громкость: 30%", s);
            Assert.Contains("slider 1: 0.30", s);
        }
        finally { Perf.Shown = Perf.Uncapped = false; }
    }

    [Fact]
    public void SoundIsNotSilent()
    {
        string file = Path.GetTempFileName();
        try
        {
            Play.Sea(srv, "sonya", "press space\nwait 1", "--wav=" + file);
            byte[] wav = File.ReadAllBytes(file);
            // Skips the 44-byte header, then takes the peak absolute value over whole 16-bit
            // samples; an odd trailing byte is dropped by the integer division.
            int loud = Enumerable.Range(0, (wav.Length - 44) / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(wav, 44 + i * 2)));
            Assert.True(loud > 1000, "peak " + loud);
        }
        finally { File.Delete(file); Engine.WavPath = null; }
    }

    [Fact]
    public void UnknownPacketProbed()
    {
        Play.Sea(srv, "pavel", "wait 5");   // the probe logs an opcode at most once in 5 s from the start
        Play.Client.probeUnknown = true;
        srv.Game.SendAll(new PacketWriter(50).Json(new { note = "проба" }).Done());
        string s = Engine.Run("wait 1");
        Assert.Contains("LOG: Опкод 50: пакетов 1", s);
        // The dump path is the rest of the log line after "Целиком: ".
        string file = s.Split("Целиком: ")[1].Split('\n')[0].Trim();
        try { Assert.Equal("{\"note\":\"проба\"}", File.ReadAllText(file)); }
        finally
        {
            File.Delete(file);
            // The directory is removed only if the dump left it empty.
            if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(file)).Any()) Directory.Delete(Path.GetDirectoryName(file));
        }
    }
}
