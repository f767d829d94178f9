// The start: one short console program that does the mod loader's and the game's part for one short
// run of the plugin, on the stand-ins in stubs/, and prints what the truck's monitor shows.
using System;
using BepInEx;
using REPOLib.Modules;
using TMPro;
using TruckHelmetCams;
using UnityEngine;

// The loader: a GameObject with the plugin component, which runs Plugin.Awake.
GameAssets.Register();
var loader = new GameObject("BepInEx_Manager");
// AddComponent on an active GameObject runs Awake at once, so Plugin.Awake runs here, before
// GameDirector, StatsManager, the truck and the players exist. The BaseUnityPlugin constructor has
// already written the .cfg file under BepInEx/config in the current directory.
Plugin plugin = loader.AddComponent<Plugin>();
Console.WriteLine($"Settings: {plugin.Config.ConfigFilePath}");

// The game: its managers, the truck, the main camera and two players.
var game = new GameObject("Game");
// Each AddComponent runs that manager's Awake immediately, which sets its static instance.
// StatsManager.instance must exist before Items.RegisterItem or GetAllItemsFromStatsManager read
// it.
GameDirector director = game.AddComponent<GameDirector>();
StatsManager stats = game.AddComponent<StatsManager>();
ShopManager shop = game.AddComponent<ShopManager>();
RunManager run = game.AddComponent<RunManager>();
new GameObject("Truck Safety Spawn Point").AddComponent<TruckSafetySpawnPoint>();

var mainCamera = new GameObject("Main Camera").AddComponent<Camera>();
director.MainCamera = mainCamera;
Camera.onPostRender += cam => Console.WriteLine($"  [render] rect={cam.rect.x},{cam.rect.y},{cam.rect.width}x{cam.rect.height} at {cam.transform.position} fov={cam.fieldOfView}");

// Builds the chain body, Visuals, Head Top and Mesh. SetParent with false keeps local values, so
// for Local at (-1.9, -1.6, 0.4) the head top lands at world (-1.9, 0, 0.4). The steamID, here
// 76561001, keys each player's upgrade levels.
PlayerAvatar AddPlayer(string name, int viewId, bool local, Vector3 position)
{
    var body = new GameObject("Player " + name);
    body.transform.position = position;
    PlayerAvatar player = body.AddComponent<PlayerAvatar>();
    player.playerName = name;
    player.steamID = "7656" + viewId;
    player.photonViewID = viewId;
    player.isLocal = local;
    var visuals = new GameObject("Visuals");
    visuals.transform.SetParent(body.transform, false);
    player.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
    var head = new GameObject("Head Top");
    head.transform.SetParent(visuals.transform, false);
    head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
    player.playerAvatarVisuals.attachPointTopHeadMiddle = head.transform;
    var mesh = new GameObject("Mesh");
    mesh.transform.SetParent(visuals.transform, false);
    player.playerAvatarVisuals.meshParent = mesh;
    // Without this entry, SemiFunc.PlayerAvatarGetFromPhotonID cannot find the player by
    // photonViewID.
    director.PlayerList.Add(player);
    return player;
}

PlayerAvatar local = AddPlayer("Local", 1001, true, new Vector3(-1.9f, -1.6f, 0.4f));
PlayerAvatar.instance = local;
AddPlayer("Teammate", 1002, false, new Vector3(4f, 0f, 6f));

void Show(string step)
{
    // Find returns only active, non-asset objects with this exact name, so null means no monitor
    // is live.
    GameObject monitor = GameObject.Find("TruckHelmetCamCRT");
    Console.WriteLine($"== {step}");
    if (monitor == null)
    {
        Console.WriteLine("   monitor: none");
        return;
    }
    TextMeshPro status = monitor.transform.Find("CenterStatus").GetComponent<TextMeshPro>();
    TextMeshPro label = monitor.transform.Find("CamLabel").GetComponent<TextMeshPro>();
    MeshRenderer screen = monitor.transform.Find("HelmetCamScreen").GetComponent<MeshRenderer>();
    Console.WriteLine($"   monitor at {monitor.transform.position}, status: {(status.enabled ? status.text.Replace("\n", " / ") : "-")}, " +
        $"label: {(label.enabled ? label.text : "-")}, live screen: {(screen.enabled ? "on" : "off")}");
}

void Frames(int count, params KeyCode[] pressed)
{
    // Only the first frame gets the keys, and Frame.Step clears them after each frame, so one call
    // counts as one press. Five frames advance 0.5 s of deltaTime.
    for (int i = 0; i < count; i++) Frame.Step(0.1f, i == 0 ? pressed : Array.Empty<KeyCode>());
}

// One short run.
stats.RunStartStats();
Show("run start");
shop.GetAllItemsFromStatsManager();
Console.WriteLine($"== shop visit: {shop.potentialItemUpgrades.Count} upgrade(s) offered {string.Join(", ", shop.potentialItemUpgrades.ConvertAll(i => i.itemName))}");
SemiFunc.OnLevelGenDone();
// The player stands in front of the monitor, looking at it.
mainCamera.transform.SetPositionAndRotation(new Vector3(-1.95f, -0.17f, 0.6f), Quaternion.identity);
Frames(5);
Show("level generated");

// The key is the Item asset's name, as RegisterItem stores it; the lookup throws
// KeyNotFoundException if no such item was registered.
Item helmetCam = stats.itemDictionary["Item Upgrade Helmet Cam"];
GameObject box = Items.SpawnItem(helmetCam, mainCamera.transform.position + Vector3.forward, Quaternion.identity);
box.GetComponent<ItemToggle>().playerTogglePhotonID = local.photonViewID;
// The clone got a fresh UnityEvent, so only listeners added to the spawned copy itself, such as in
// its Awake, run here.
box.GetComponent<ItemUpgrade>().upgradeEvent.Invoke();
Frames(5);
Show("local player consumed a Helmet Cam box");

// The ConfigFile indexer returns the entry bound under this section and key, and throws if none
// was bound. BoxedValue is cast back to KeyCode.
Frames(5, (KeyCode)plugin.Config["Hotkeys", "NextCamKey"].BoxedValue);
Show("next camera key pressed");

run.LeaveToMainMenu();
Show("left to the main menu");
