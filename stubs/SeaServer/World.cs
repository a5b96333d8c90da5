// Part of the stand-in for the game's server: islands and ports read from the game's own src/Resources/world.json.
using System.Text.Json;

namespace SeaServer;

/// <summary>Порт мира в юнитах сервера.</summary>
public class Port
{
    public int Id, Nation;
    public string Name, NationName;
    public float X, Y, DockX, DockY, FortX, FortY;
    public bool Shipyard;
}

public class World
{
    // Поля как в WorldBuilder.WorldData клиента.
    class WBlob { public float x, z, r, xUnits, yUnits, rUnits; }
    class WIsland
    {
        public int portId;
        public string portName;
        public float cx, cz, radius, cxUnits, cyUnits, radiusUnits, bayAngle, bayHalfWidth;
        public float dockX, dockZ, townX, townZ, fortX, fortZ;
        public WBlob[] blobs;
    }
    class WPort { public int id; public string name, nation; public float x, z, xUnits, yUnits; public bool shipyard; }
    class WFile { public float worldSize, worldSizeUnits, scale, bayLength; public WPort[] ports; public WIsland[] islands; }

    static readonly string[][] NationWords =
    {
        new[] { "neutral", "нейтрал" }, new[] { "spain", "испан" }, new[] { "england", "англ" }, new[] { "france", "франц" },
        new[] { "holland", "голланд" }, new[] { "pirate", "пират" }, new[] { "portugal", "португал" }, new[] { "trade", "торгов" },
    };
    public static readonly string[] NationNames = { "Нейтралы", "Испания", "Англия", "Франция", "Голландия", "Пираты", "Португалия", "Торговый союз" };

    public float Size;
    public List<Port> Ports = new List<Port>();

    public static string FindFile()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string f = Path.Combine(dir.FullName, "src", "Resources", "world.json");
            if (File.Exists(f)) return f;
        }
        throw new FileNotFoundException("Не нашёл src/Resources/world.json выше " + AppContext.BaseDirectory);
    }

    /// <summary>Читает мир и заполняет сушу (Land из игры) так же, как WorldBuilder.FillLand.</summary>
    public static World Load(string file)
    {
        var w = JsonSerializer.Deserialize<WFile>(File.ReadAllText(file),
            new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true });
        var world = new World { Size = w.worldSizeUnits > 0 ? w.worldSizeUnits : 12000f };
        var land = new List<Land.Island>();
        foreach (var isl in w.islands ?? new WIsland[0])
        {
            var port = (w.ports ?? new WPort[0]).FirstOrDefault(p => p.id == isl.portId);
            land.Add(new Land.Island
            {
                portId = isl.portId, cx = isl.cxUnits, cy = isl.cyUnits, radius = isl.radiusUnits,
                bayAngle = isl.bayAngle, bayHalfWidth = isl.bayHalfWidth,
                portX = port != null ? port.xUnits : 0f, portY = port != null ? port.yUnits : 0f,
                blobs = (isl.blobs ?? new WBlob[0]).Select(b => new Land.Blob { x = b.xUnits, y = b.yUnits, r = b.rUnits }).ToArray(),
            });
        }
        Land.Islands = land.ToArray();
        Land.BayLength = w.bayLength;
        foreach (var p in w.ports ?? new WPort[0])
        {
            var isl = (w.islands ?? new WIsland[0]).FirstOrDefault(i => i.portId == p.id);
            string n = (p.nation ?? "").ToLowerInvariant();
            int nation = Array.FindIndex(NationWords, ws => ws.Any(x => n.StartsWith(x)));
            world.Ports.Add(new Port
            {
                Id = p.id, Name = p.name, NationName = p.nation ?? "", Nation = Math.Max(0, nation),
                X = p.xUnits, Y = p.yUnits, Shipyard = p.shipyard,
                // пристань и форт — из метров в юниты, как FillPorts клиента
                DockX = isl != null ? isl.dockX / 0.7f : p.xUnits, DockY = isl != null ? isl.dockZ / 0.7f : p.yUnits,
                FortX = isl != null ? isl.fortX / 0.7f : p.xUnits, FortY = isl != null ? isl.fortZ / 0.7f : p.yUnits,
            });
        }
        return world;
    }

    public Port PortById(int id) => Ports.FirstOrDefault(p => p.Id == id);
}
