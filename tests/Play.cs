using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// Запуск сцены хозяина в стенде движка и команды к ней.
public static class Play
{
    /// Цикл кадров идёт на потоке теста, а это поток пула: без запаса сервер в процессе и сокет игры
    /// ждут свободного потока до секунды (пул добавляет их медленно).
    static Play() => System.Threading.ThreadPool.SetMinThreads(16, 16);

    /// Клиент последнего запуска, чтобы смотреть его состояние.
    public static SeaClient Client => Program.Client;

    /// Новый запуск с чистыми настройками: сцена по args (game, fleet, ship), сервер host.
    public static string Game(string commands, string host = null, params string[] args)
    {
        Quit();
        Engine.PrefsFolder = Directory.CreateTempSubdirectory("sea-prefs").FullName;
        return Start(commands, host, args);
    }

    /// Следующий запуск с теми же PlayerPrefs, что остались от прошлого.
    public static string Again(string commands, string host = null, params string[] args)
    {
        Quit();
        return Start(commands, host, args);
    }

    static string Start(string commands, string host, string[] args)
    {
        Engine.Reset();
        Program.Setup(host == null ? args : [.. args, "--host=" + host]);
        Engine.LoadScene();
        return Engine.Run(commands);
    }

    /// Прошлый запуск закрывается, как закрылась бы игра: его связь не висит до конца тестов.
    static void Quit()
    {
        if (Client != null) Engine.Run("quit");
    }

    /// Капитан, заведённый на сервере, входит с формы; дальше команды — когда сервер принял его в море.
    public static string Sea(ServerFixture srv, string login, string commands, params string[] args)
    {
        srv.Captain(login);
        string s = Game($"wait 0.3\ntype 2 {login}\ntype 3 secret1\nwait 0.1\nclick Войти", srv.Host, args);
        s = Until(s, _ => Get<uint>("myId") != 0, 10);
        return s + Engine.Run("wait 0.3\n" + commands);
    }

    /// Ждёт ответа сервера: до seconds секунд, пока вывод s (с тем, что выведено за ожидание) не подойдёт под done.
    public static string Until(string s, System.Func<string, bool> done, double seconds = 5)
    {
        for (int i = 0; i < seconds * 10 && !done(s); i++) s += Engine.Run("wait 0.1");
        return s;
    }

    /// То же, пока в выводе не появится pattern.
    public static string Until(string s, string pattern) => Until(s, o => Regex.IsMatch(o, pattern));

    /// Поле SeaClient последнего запуска: для проверок того, чего не видно на экране.
    public static T Get<T>(string field) =>
        (T)typeof(SeaClient).GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(Client);
}
