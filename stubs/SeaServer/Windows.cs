// Part of the stand-in for the game's server: the captain's windows (issue 4 fills this in).
namespace SeaServer;

public partial class Game
{
    /// <summary>Запрос окна капитана; false — такого запроса здесь нет.</summary>
    private partial bool OnWindowPacket(Player p, byte op, PacketReader r)
    {
        return false;
    }
}
