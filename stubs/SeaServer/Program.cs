// Part of the stand-in for the game's server: starts it on a loopback port and prints where it listens.
namespace SeaServer;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = 5443;
        int i = Array.IndexOf(args, "--port");
        if (i >= 0 && i + 1 < args.Length) port = int.Parse(args[i + 1]);
        var s = Server.Start(port);
        Console.WriteLine("Сервер слушает " + s.Host + "  (https и wss, самоподписанный сертификат). Ctrl+C — стоп.");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.Wait();
        s.Stop();
    }
}
