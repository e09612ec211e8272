/*
 * The host's part that the example and the tests share: builds the scene the game would load (the
 * network, the save file, the crew, the HUD, the terminal and its store, the items, the levels and
 * their enemies, the round objects and the level loader's moons), spawns enemies, and lets crew
 * members join. Disposing of the world destroys every object
 * made since it was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Fills the scene with fixed content: the constructor makes four player slots, the HUD, a six-item
/// store, the terminal keywords, three levels with weighted enemy lists and four priced moons, then
/// marks the slot of localClientId as the local, controlled player, so that id must be below four.
/// SpawnEnemy searches every level's inside, outside and daytime lists for its name and reuses that
/// EnemyType, so "Centipede" gets the one instance Basalt and Cinder share, while a name not in any
/// list gets a fresh type that can die. Join and Leave only flip a slot's isPlayerControlled and
/// pass the id to the network manager. Dispose destroys whatever became live after the before
/// snapshot.
/// </summary>
public class World : IDisposable
{
    public NetworkManager Net;
    public StartOfRound Round;
    public TimeOfDay Time;
    public Terminal Terminal;
    public HUDManager Hud;
    public RoundManager Rounds;
    public BreakerBox Breaker;
    public PlayerControllerB Local;
    /// <summary>What was live before the world was built (the loaded plug-in): kept at Dispose.</summary>
    readonly List<GameObject> before = UnityEngine.Object.Live.ToList();

    static T Make<T>(string name) where T : Component, new() => new GameObject(name).AddComponent<T>();

    static EnemyType Type(string name, bool canDie = true)
    {
        var t = ScriptableObject.CreateInstance<EnemyType>();
        t.enemyName = name; t.canDie = canDie;
        return t;
    }

    static SpawnableEnemyWithRarity Spawn(EnemyType t, int rarity) => new SpawnableEnemyWithRarity { enemyType = t, rarity = rarity };

    static Item MakeItem(string name, int price) => MakeItem<GrabbableObject>(name, price);
    static Item MakeItem<T>(string name, int price) where T : GrabbableObject, new()
    {
        var prefab = new GameObject(name, false);
        prefab.AddComponent<T>();
        prefab.AddComponent<NetworkObject>();
        var item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name; item.name = name; item.creditsWorth = price; item.spawnPrefab = prefab;
        return item;
    }

    static TerminalNode Node(string text)
    {
        var n = ScriptableObject.CreateInstance<TerminalNode>();
        n.displayText = text; n.clearPreviousText = true;
        return n;
    }

    static AudioClip Clip(string name) => new AudioClip { name = name };

    /// <summary>
    /// Builds the scene as the host (client id 0) or as the client with that id, with the given
    /// save file. The round objects start on the next frame.
    /// </summary>
    public World(string saveFile, ulong localClientId = 0)
    {
        Net = NetworkManager.Start(localClientId);
        Make<GameNetworkManager>("GameNetworkManager").currentSaveFileName = saveFile;

        var players = new PlayerControllerB[4];
        for (int i = 0; i < players.Length; i++)
        {
            var p = players[i] = Make<PlayerControllerB>("Player" + i);
            p.playerClientId = (ulong)i; p.actualClientId = (ulong)i; p.OwnerClientId = (ulong)i;
            p.gameplayCamera = p.gameObject.AddComponent<Camera>();
        }
        Local = players[localClientId];
        Local.isPlayerControlled = true;
        Local.playerUsername = localClientId == 0 ? "Host" : "Player #" + localClientId;
        GameNetworkManager.Instance.localPlayerController = Local;

        Hud = Make<HUDManager>("HUD");
        Hud.UIAudio = Hud.gameObject.AddComponent<AudioSource>();
        Hud.globalNotificationSFX = Clip("notification"); Hud.displayCollectedScrapSFXSmall = Clip("scrap small");
        Hud.scanSFX = Clip("scan"); Hud.levelIncreaseSFX = Clip("level up");

        var store = new[] { MakeItem("Walkie-talkie", 12), MakeItem("Flashlight", 15), MakeItem("Pro-flashlight", 25),
            MakeItem<Shovel>("Shovel", 30), MakeItem("Boombox", 60), MakeItem("Clipboard", 0) };
        foreach (var i in store.Where(i => i.itemName.ToLower().Contains("flashlight")))
            i.spawnPrefab.GetComponent<GrabbableObject>().insertedBattery = new Battery();
        Terminal = Make<Terminal>("Terminal");
        Terminal.buyableItemsList = store;
        Terminal.enterTerminalSFX = Clip("terminal enter"); Terminal.leaveTerminalSFX = Clip("terminal leave");
        Terminal.keyboardClips = new[] { Clip("key") };
        foreach (var word in new[] { "moons", "store", "bestiary", "storage", "other", "scan", "help", "confirm", "deny",
                                     "info", "route", "buy", "transmit", "company", "weather", "sigurd", "switch", "ping" })
            Terminal.keywords[word] = Node(word);
        Terminal.keywords["view"] = Node("view monitor");

        var items = ScriptableObject.CreateInstance<AllItemsList>();
        items.itemsList.AddRange(store);
        items.itemsList.AddRange(new[] { MakeItem("Stop sign", 0), MakeItem<KnifeItem>("Kitchen knife", 0),
            MakeItem("Shotgun", 0), MakeItem("Ammo", 0) });

        var centipede = Type("Centipede"); var puffer = Type("Puffer", false); var bracken = Type("Flowerman");
        var dog = Type("MouthDog"); var manticoil = Type("Manticoil"); var modded = Type("Gremlin");
        var company = ScriptableObject.CreateInstance<SelectableLevel>();
        company.sceneName = "CompanyBuilding";
        var basalt = ScriptableObject.CreateInstance<SelectableLevel>();
        basalt.sceneName = "Basalt";
        basalt.Enemies.AddRange(new[] { Spawn(centipede, 30), Spawn(puffer, 20), Spawn(bracken, 10) });
        basalt.OutsideEnemies.Add(Spawn(dog, 10));
        basalt.DaytimeEnemies.Add(Spawn(manticoil, 40));
        var cinder = ScriptableObject.CreateInstance<SelectableLevel>();
        cinder.sceneName = "Cinder";
        cinder.Enemies.AddRange(new[] { Spawn(centipede, 25), Spawn(modded, 15) });

        Round = Make<StartOfRound>("StartOfRound");
        Round.levels = new[] { company, basalt, cinder };
        Round.currentLevel = basalt;
        Round.allPlayerScripts = players;
        Round.allItemsList = items;
        Round.playerSpawnPositions = new[] { Make<Transform>("Spawn") };
        Round.elevatorTransform = Make<Transform>("Elevator");
        Round.mapScreen = Make<ManualCameraRenderer>("MapScreen");
        Round.mapScreen.cam = Round.mapScreen.gameObject.AddComponent<Camera>();
        Time = Make<TimeOfDay>("TimeOfDay");
        Rounds = Make<RoundManager>("RoundManager");
        Rounds.currentLevel = basalt;
        Breaker = Make<BreakerBox>("BreakerBox");

        PatchedContent.ExtendedLevels.Clear();
        foreach (var (moon, price) in new[] { ("Aurora", 0), ("Basalt", 300), ("Cinder", 700), ("Dune", 1200) })
            PatchedContent.ExtendedLevels.Add(new ExtendedLevel { NumberlessPlanetName = moon, RoutePrice = price });
    }

    /// <summary>An enemy of that kind at a point: its collider on the enemy layer, with an agent.</summary>
    public T SpawnEnemy<T>(string name, Vector3 position) where T : EnemyAI, new()
    {
        var e = Make<T>(name);
        e.gameObject.layer = 19;
        e.transform.position = position;
        e.enemyType = Round.levels.SelectMany(l => l.Enemies.Concat(l.OutsideEnemies).Concat(l.DaytimeEnemies))
            .Select(s => s.enemyType).FirstOrDefault(t => t.enemyName == name) ?? Type(name);
        e.agent = e.gameObject.AddComponent<NavMeshAgent>();
        e.agent.speed = 5f;
        e.gameObject.AddComponent<Collider>();
        e.gameObject.AddComponent<EnemyAICollisionDetect>().mainScript = e;
        return e;
    }

    /// <summary>A crew member connects and takes the player slot of that id.</summary>
    public void Join(ulong id, string name)
    {
        var p = Round.allPlayerScripts[id];
        p.playerUsername = name; p.isPlayerControlled = true;
        Net.Connect(id);
    }

    public void Leave(ulong id)
    {
        Round.allPlayerScripts[id].isPlayerControlled = false;
        Net.Disconnect(id);
    }

    public void Dispose()
    {
        foreach (var go in UnityEngine.Object.Live.Except(before).ToList()) UnityEngine.Object.Destroy(go);
    }
}
