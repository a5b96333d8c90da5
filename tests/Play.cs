using System.IO;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// Запуск сцены хозяина в стенде движка и команды к ней.
public static class Play
{
    /// Клиент последнего запуска, чтобы смотреть его состояние.
    public static SeaClient Client => Program.Client;

    /// Новый запуск с чистыми настройками: сцена по args (game, fleet, ship), сервер host.
    public static string Game(string commands, string host = null, params string[] args)
    {
        Engine.PrefsFolder = Directory.CreateTempSubdirectory("sea-prefs").FullName;
        return Again(commands, host, args);
    }

    /// Следующий запуск с теми же PlayerPrefs, что остались от прошлого.
    public static string Again(string commands, string host = null, params string[] args)
    {
        Engine.Reset();
        Program.Setup(host == null ? args : [.. args, "--host=" + host]);
        Engine.LoadScene();
        return Engine.Run(commands);
    }
}
