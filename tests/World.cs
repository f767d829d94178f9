/*
 * Builds a fresh scene for every test and tears it down again. The constructor destroys leftover
 * root objects, resets the SemiFunc flags and the static upgrade flag, and points the config at a
 * unique temp folder. It also sends console output into Log and hooks onPostRender so every camera
 * draw lands in Renders. Level, StandBeforeMonitor and AimAt place the main camera, Frames steps
 * time, Consume grants upgrades, and the text properties read monitor children by name. Dispose
 * undoes the hook, the scene, the folder and the console redirection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using REPOLib.Modules;
using TMPro;
using TruckHelmetCams;
using UnityEngine;
using Xunit;

// The stand-in world and the plugin's settings are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TruckHelmetCams.Tests
{
    /// <summary>
    /// Does the loader's and the game's part as the start does: loads the plugin, builds the game's
    /// managers, the truck anchor, a main camera and two players, and starts the run.
    /// </summary>
    internal sealed class World : IDisposable
    {
        public readonly Plugin Plugin;
        public readonly GameDirector Director;
        public readonly StatsManager Stats;
        public readonly ShopManager Shop;
        public readonly RunManager Run;
        public readonly Camera MainCamera;
        public readonly PlayerAvatar Local;
        public readonly PlayerAvatar Teammate;
        /// <summary>
        /// One entry per onPostRender call, appended by OnRender. Tests clear it to count the draws
        /// over a span.
        /// </summary>
        public readonly List<(Rect rect, Vector3 pos, Quaternion rot, float fov, float far, CameraClearFlags clear)> Renders = new();
        /// <summary>
        /// Console output goes to _log from the constructor onward; _console keeps the earlier
        /// writer so Dispose can restore it.
        /// </summary>
        private readonly StringWriter _log = new();
        private readonly TextWriter _console = Console.Out;

        public World(Type anchor = null, bool runStart = true)
        {
            DestroyScene();
            // Sets HelmetCamShopUpgrade's private static _registered back to false, since statics
            // outlive each test.
            typeof(HelmetCamShopUpgrade).GetField("_registered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            SemiFunc.InLobby = SemiFunc.InArena = SemiFunc.Multiplayer = false;
            SemiFunc.RunCurrency = 0;
            // A fixed seed keeps random rolls the same from run to run.
            UnityEngine.Random.InitState(1);
            // A new GUID folder per World keeps one test's config file out of the next; Dispose
            // deletes it.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "truckcams-tests", Guid.NewGuid().ToString("N"));
            Console.SetOut(_log);
            Camera.onPostRender += OnRender;

            GameAssets.Register();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            var game = new GameObject("Game");
            Director = game.AddComponent<GameDirector>();
            Stats = game.AddComponent<StatsManager>();
            Shop = game.AddComponent<ShopManager>();
            Run = game.AddComponent<RunManager>();
            // The parameterless constructor passes TruckSafetySpawnPoint; null builds no anchor at
            // all.
            if (anchor != null) new GameObject("Truck anchor").AddComponent(anchor);
            MainCamera = new GameObject("Main Camera").AddComponent<Camera>();
            Director.MainCamera = MainCamera;
            // Player positions feed the worked numbers in the tests; the teammate at (4, 0, 6)
            // gives the helmet-view poses.
            Local = AddPlayer("Local", new Vector3(-1.9f, -1.6f, 0.4f));
            Local.isLocal = true;
            PlayerAvatar.instance = Local;
            Teammate = AddPlayer("Teammate", new Vector3(4f, 0f, 6f));
            // With runStart false, the test calls RunStartStats itself when it needs to.
            if (runStart) Stats.RunStartStats();
        }

        public World() : this(typeof(TruckSafetySpawnPoint)) { }

        public string Log => _log.ToString();
        public GameObject Monitor => GameObject.Find("TruckHelmetCamCRT");
        public string Status => Text("CenterStatus");
        public string Label => Text("CamLabel");
        /// <summary>
        /// These properties throw when no monitor exists, because Monitor is then null.
        /// </summary>
        public bool Live => Monitor.transform.Find("HelmetCamScreen").GetComponent<MeshRenderer>().enabled;
        public Material ScreenMaterial => Monitor.transform.Find("HelmetCamScreen").GetComponent<MeshRenderer>().sharedMaterial;
        public string ConfigText => File.ReadAllText(Plugin.Config.ConfigFilePath);

        public PlayerAvatar AddPlayer(string name, Vector3 position)
        {
            var body = new GameObject("Player " + name);
            body.transform.position = position;
            PlayerAvatar player = body.AddComponent<PlayerAvatar>();
            player.playerName = name;
            // IDs go 1001, 1002, 1003 in PlayerList order; Consume passes this ID as the box's
            // toggling player.
            player.photonViewID = 1001 + Director.PlayerList.Count;
            player.steamID = "steam" + player.photonViewID;
            var visuals = new GameObject("Visuals");
            visuals.transform.SetParent(body.transform, false);
            player.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
            var head = new GameObject("Head Top");
            head.transform.SetParent(visuals.transform, false);
            // The head attach point sits 1.6 m above the body, which is the height seen in the
            // helmet-view poses.
            head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.playerAvatarVisuals.attachPointTopHeadMiddle = head.transform;
            var mesh = new GameObject("Mesh");
            mesh.transform.SetParent(visuals.transform, false);
            player.playerAvatarVisuals.meshParent = mesh;
            Director.PlayerList.Add(player);
            return player;
        }

        /// <summary>Generates the level and stands the local player 1.1 m in front of the screen.</summary>
        public void Level()
        {
            SemiFunc.OnLevelGenDone();
            StandBeforeMonitor(1.1f);
        }

        public void StandBeforeMonitor(float distance)
        {
            Transform screen = Monitor.transform.Find("HelmetCamScreen");
            Vector3 front = Monitor.transform.forward;
            // Places the camera the given distance out along the monitor's forward axis, looking
            // back at it.
            MainCamera.transform.SetPositionAndRotation(screen.position + front * distance, Quaternion.LookRotation(-front));
        }

        public void AimAt(string child)
        {
            Vector3 target = Monitor.transform.Find(child).position;
            // Turns the camera toward the named child without moving it.
            MainCamera.transform.rotation = Quaternion.LookRotation(target - MainCamera.transform.position);
        }

        public void Frames(int count, params KeyCode[] pressed)
        {
            // Each frame is 0.1 s, and the keys are held only on the first frame.
            for (int i = 0; i < count; i++) Frame.Step(0.1f, i == 0 ? pressed : Array.Empty<KeyCode>());
        }

        /// <summary>Spawns a box as the shop does and lets the given player consume it.</summary>
        public void Consume(PlayerAvatar by, bool team = false)
        {
            Item item = Stats.itemDictionary[team ? "Item Upgrade Team Helmet Cams" : "Item Upgrade Helmet Cam"];
            GameObject box = Items.SpawnItem(item, Vector3.zero, Quaternion.identity);
            // A null player becomes photon ID -1, meaning no consumer.
            box.GetComponent<ItemToggle>().playerTogglePhotonID = by == null ? -1 : by.photonViewID;
            // Runs the box's upgrade event directly, as consuming it would.
            box.GetComponent<ItemUpgrade>().upgradeEvent.Invoke();
        }

        public void Dispose()
        {
            Camera.onPostRender -= OnRender;
            DestroyScene();
            Directory.Delete(Paths.ConfigPath, true);
            Console.SetOut(_console);
        }

        private static void DestroyScene()
        {
            // Only root objects are destroyed, and their children go with them; the null check
            // skips objects already destroyed during this loop.
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>())
            {
                if (go != null && go.transform.parent == null) UnityEngine.Object.DestroyImmediate(go);
            }
        }

        private string Text(string child)
        {
            TextMeshPro text = Monitor.transform.Find(child).GetComponent<TextMeshPro>();
            // Disabled text reads as null, which is how tests see a hidden status or label.
            return text.enabled ? text.text : null;
        }

        /// <summary>
        /// Records the rect, pose, field of view, far clip and clear flags as they stand during the
        /// draw.
        /// </summary>
        private void OnRender(Camera cam) =>
            Renders.Add((cam.rect, cam.transform.position, cam.transform.rotation, cam.fieldOfView, cam.farClipPlane, cam.clearFlags));
    }
}
