// Part of the stand-in for the game's server: reading and writing packets in the client's wire format (little-endian).
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace SeaServer;

/// <summary>Reads a client packet after its opcode byte.</summary>
public class PacketReader
{
    readonly byte[] d;
    public int Pos = 1;
    public PacketReader(byte[] data) { d = data; }
    public int Left => d.Length - Pos;
    public byte U8() => d[Pos++];
    public sbyte S8() => (sbyte)d[Pos++];
    public int U16() { int v = BitConverter.ToUInt16(d, Pos); Pos += 2; return v; }
    public short S16() { short v = BitConverter.ToInt16(d, Pos); Pos += 2; return v; }
    public uint U32() { uint v = BitConverter.ToUInt32(d, Pos); Pos += 4; return v; }
    public int I32() { int v = BitConverter.ToInt32(d, Pos); Pos += 4; return v; }
    public float F32() { float v = BitConverter.ToSingle(d, Pos); Pos += 4; return v; }
    /// <summary>Строка с длиной в один байт.</summary>
    public string Str8() { int n = Math.Min(d[Pos++], Left); string s = Encoding.UTF8.GetString(d, Pos, n); Pos += n; return s; }
    /// <summary>Строка с длиной в два байта (JSON тела братства и осад).</summary>
    public string Str16() { int n = Math.Min(U16(), Left); string s = Encoding.UTF8.GetString(d, Pos, n); Pos += n; return s; }
}

/// <summary>Builds a server packet: <c>new PacketWriter(op).U32(..).Json(obj).Done()</c>.</summary>
public class PacketWriter
{
    static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        IncludeFields = true,
    };
    readonly MemoryStream m = new MemoryStream();
    public PacketWriter(byte op) { m.WriteByte(op); }
    public PacketWriter U8(int v) { m.WriteByte((byte)v); return this; }
    public PacketWriter U16(int v) { m.Write(BitConverter.GetBytes((ushort)v)); return this; }
    public PacketWriter U32(uint v) { m.Write(BitConverter.GetBytes(v)); return this; }
    public PacketWriter F32(float v) { m.Write(BitConverter.GetBytes(v)); return this; }
    /// <summary>Угол в радианах: 65535 — полный оборот.</summary>
    public PacketWriter Angle(float rad)
    {
        double t = rad / (2 * Math.PI) % 1.0;
        if (t < 0) t += 1.0;
        return U16((int)Math.Round(t * 65535.0));
    }
    public PacketWriter Str8(string s)
    {
        byte[] b = Encoding.UTF8.GetBytes(s ?? "");
        int n = Math.Min(b.Length, 255);
        while (n < b.Length && n > 0 && (b[n] & 0xC0) == 0x80) n--;   // не резать букву пополам
        m.WriteByte((byte)n); m.Write(b, 0, n); return this;
    }
    public PacketWriter Str16(string s)
    {
        byte[] b = Encoding.UTF8.GetBytes(s ?? "");
        U16(b.Length); m.Write(b); return this;
    }
    /// <summary>Объект как JSON с длиной в два байта; имена полей — как в классах *Msg клиента.</summary>
    public PacketWriter Json(object o) => Str16(ToJson(o));
    public static string ToJson(object o) => JsonSerializer.Serialize(o, JsonOpts);
    public byte[] Done() => m.ToArray();
}
