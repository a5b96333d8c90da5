using System;
using UnityEngine;
using UnityEngine.StandIn;
using Object = UnityEngine.Object;

/// Хозяин: собирает сцену, как её собрал бы Unity, и гоняет цикл стенда по командам со
/// стандартного ввода. Сцены: game (по умолчанию), fleet, ship.
public static class Program
{
    /// Клиент последней собранной игровой сцены (для тестов).
    public static SeaClient Client { get; private set; }

    public static void Main(string[] args)
    {
        Setup(args);
        Engine.LoadScene();
        Engine.Run(Console.In, Console.Out);
    }

    /// Регистрирует сцену по аргументам: имя сцены, --host=ХОСТ:ПОРТ и --wav=ФАЙЛ (куда пишется звук, за звуковое устройство).
    public static void Setup(params string[] args)
    {
        string scene = "game", host = null;
        foreach (var a in args)
        {
            if (a.StartsWith("--host=")) host = a.Substring(7);
            else if (a.StartsWith("--wav=")) Engine.WavPath = a.Substring(6);
            else if (!a.StartsWith("-")) scene = a;
        }
        Engine.SetScene(scene switch
        {
            "fleet" => () => Fleet(),
            "ship" => () => Ship(),
            _ => () => Game(host),
        });
    }

    static GameObject shipPrefab;

    /// Заготовка корабля: коробка с физикой и старым управлением, вне сцены; одна на все загрузки сцен.
    static GameObject ShipPrefab()
    {
        if (shipPrefab != null) return shipPrefab;
        var ship = shipPrefab = Engine.Prefab("Корабль");
        ship.AddComponent<MeshRenderer>();
        ship.AddComponent<BoxCollider>();
        ship.AddComponent<Rigidbody>().mass = 20000f;   // кг: тяга 40 кН даёт 2 м/с²
        ship.AddComponent<ShipControl>();
        return ship;
    }

    static Camera Eye(Vector3 at, Vector3 look)
    {
        var cam = new GameObject("Main Camera").AddComponent<Camera>();
        cam.transform.position = at;
        cam.transform.LookAt(look);
        return cam;
    }

    static void Game(string host)
    {
        var prefab = ShipPrefab();
        var follow = Eye(new Vector3(0, 60, -100), Vector3.zero).gameObject.AddComponent<CameraFollow>();
        new GameObject("World").AddComponent<WorldBuilder>();
        var me = Object.Instantiate(prefab);
        me.name = "Моё судно";
        // Поля выставляются до Awake, как из сцены Unity.
        var go = new GameObject("SeaClient");
        go.SetActive(false);
        var client = go.AddComponent<SeaClient>();
        client.shipPrefab = prefab;
        client.myShip = me.transform;
        client.cameraFollow = follow;
        if (host != null) client.host = host;
        Client = client;
        go.SetActive(true);
    }

    static void Fleet()
    {
        Eye(new Vector3(0, 250, -350), Vector3.zero);
        var go = new GameObject("FleetTest");
        go.SetActive(false);
        go.AddComponent<FleetTest>().shipPrefab = ShipPrefab();
        go.SetActive(true);
    }

    static void Ship()
    {
        Eye(new Vector3(0, 30, -60), Vector3.zero);
        Object.Instantiate(ShipPrefab(), Vector3.zero, Quaternion.identity).name = "Корабль";
    }
}
