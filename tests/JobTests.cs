/*
 * Runs every job the plugin offers end to end through a World test harness. Each test builds a
 * fresh World in a using block, so plugin state, config and spawned objects are torn down between
 * tests. Most tests first change Plugin's static config entries, then call a game entry point
 * (Level, RunStartStats, GetAllItemsFromStatsManager, LeaveToMainMenu) or advance frames with held
 * keys. They then inspect the monitor, the render records collected through Camera.onPostRender,
 * the config text, or the upgrade levels.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace TruckHelmetCams.Tests
{
    /// <summary>One test for each job the plugin offers, through the plugin as the start joins it.</summary>
    public class JobTests
    {
        [Fact]
        public void Load_BindsEverySettingPatchesAndCreatesTheManager()
        {
            using var w = new World(runStart: false);
            string config = w.ConfigText;
            // The names users' saved settings stand under: the file, MaxRenderDistance's section, the F7 key.
            Assert.Equal("com.velvatec.truckcams.cfg", Path.GetFileName(w.Plugin.Config.ConfigFilePath));
            // Cutting the text just before the MaxRenderDistance line and then taking it from the
            // last '[' leaves the nearest section header above that key, which must be [General].
            string beforeMaxRenderDistance = config[..config.IndexOf("\nMaxRenderDistance = 12\n")];
            Assert.StartsWith("[General]", beforeMaxRenderDistance[beforeMaxRenderDistance.LastIndexOf('[')..]);
            Assert.Contains("\nDevSpawnUpgradeKey = F7\n", config);
            // Every non-public static ConfigEntryBase field of Plugin is found by reflection. Each
            // one must appear in the file as key = serialized value, so a newly added setting is
            // covered without changing this test.
            foreach (FieldInfo f in typeof(Plugin).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)))
            {
                var entry = (ConfigEntryBase)f.GetValue(null);
                Assert.Contains($"\n{entry.Definition.Key} = {entry.GetSerializedValue()}\n", config);
            }
            // These four game methods must each carry a Harmony patch owned by the plugin's GUID.
            foreach (var m in new[] { AccessTools.Method(typeof(SemiFunc), "OnLevelGenDone"), AccessTools.Method(typeof(RunManager), "LeaveToMainMenu"),
                AccessTools.Method(typeof(StatsManager), "RunStartStats"), AccessTools.Method(typeof(ShopManager), "GetAllItemsFromStatsManager") })
                Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(m).Owners);
            Assert.NotNull(GameObject.Find("TruckHelmetCams_Manager").GetComponent<HelmetCamManager>());
        }

        [Fact]
        public void Level_BuildsTheMonitorUnderTheTruckAndLeavingRemovesIt()
        {
            using var w = new World();
            w.Level();
            GameObject monitor = w.Monitor;
            Assert.Equal(TruckSafetySpawnPoint.instance.transform, monitor.transform.parent);
            // Assert.Equal on Vector3 goes through Equals, which compares each component exactly,
            // so the offset must match these float values bit for bit.
            Assert.Equal(new Vector3(-1.9539f, -0.5845f, 1.8132f), monitor.transform.localPosition);
            foreach (string part in new[] { "HelmetCamScreen", "HelmetCamOfflineGlass", "CamLabel", "RecLabel", "CenterStatus" })
                Assert.NotNull(monitor.transform.Find(part));
            Camera cam = GameObject.Find("TruckHelmetCam_Camera").GetComponent<Camera>();
            // With no settings changed, the feed camera renders into a 320x180 texture.
            Assert.Equal((320, 180), (cam.targetTexture.width, cam.targetTexture.height));

            // Leaving to the main menu must destroy both the monitor and the feed camera.
            w.Run.LeaveToMainMenu();
            Assert.Null(w.Monitor);
            Assert.Null(GameObject.Find("TruckHelmetCam_Camera"));
        }

        [Fact]
        public void LiveSettings_MoveTheMonitorAndRebuildTheRenderTexture()
        {
            using var w = new World();
            w.Level();
            // Each setting is checked right after it changes, so every handler must move the monitor itself.
            foreach (var (setting, read) in new (ConfigEntry<float>, Func<Transform, float>)[] {
                (Plugin.OffsetX, t => t.localPosition.x), (Plugin.OffsetY, t => t.localPosition.y), (Plugin.OffsetZ, t => t.localPosition.z),
                (Plugin.RotY, t => t.localRotation.eulerAngles.y), (Plugin.PitchX, t => t.localRotation.eulerAngles.x), (Plugin.MonitorScale, t => t.localScale.z) })
            {
                setting.Value = 1.5f;
                // The rotations are read back through eulerAngles, which wraps into 0..360, so 1.5
                // stays 1.5; precision 3 allows rounding error in the quaternion round trip.
                Assert.Equal(1.5f, read(w.Monitor.transform), 3);
            }

            Plugin.ResolutionWidth.Value = 640;
            Assert.Equal(640, w.ScreenMaterial.mainTexture.width);
            Plugin.ResolutionHeight.Value = 360;
            Assert.Equal(360, w.ScreenMaterial.mainTexture.height);
            Plugin.PixelatedScreen.Value = false;
            Texture texture = w.ScreenMaterial.mainTexture;
            Assert.Equal((640, 360, FilterMode.Bilinear), (texture.width, texture.height, texture.filterMode));
            // Assert.Same ensures the camera was retargeted to the very texture the screen shows
            // after the rebuild, not just to one of equal size.
            Assert.Same(texture, GameObject.Find("TruckHelmetCam_Camera").GetComponent<Camera>().targetTexture);
        }

        [Fact]
        public void RunStart_RegistersBothItemsAndTheUpgrade()
        {
            using var w = new World(runStart: false);
            // MaxInShop is set before RunStartStats so it reaches the single item (3 in shop); the
            // team item keeps 1.
            Plugin.MaxInShop.Value = 3;
            w.Stats.RunStartStats();
            Item single = w.Stats.itemDictionary["Item Upgrade Helmet Cam"];
            Item team = w.Stats.itemDictionary["Item Upgrade Team Helmet Cams"];
            Assert.Equal(("Helmet Cam", 4000f, 6000f, 3, 20, false), (single.itemName, single.value.valueMin, single.value.valueMax, single.maxAmountInShop, single.maxAmount, single.disabled));
            Assert.Equal(("Team Helmet Cams", 8000f, 12000f, 1, 5, true), (team.itemName, team.value.valueMin, team.value.valueMax, team.maxAmountInShop, team.maxAmount, team.disabled));
            // The stock map player-count upgrade must still have valueMin 2000 after both items
            // are registered.
            Assert.Equal(2000f, Resources.Load<GameObject>("Items/Item Upgrade Map Player Count").GetComponent<ItemAttributes>().item.value.valueMin);

            GameObject box = Items.SpawnItem(team, Vector3.zero, Quaternion.identity);
            // The spawned team box must carry no ItemUpgradeMapPlayerCount but a
            // HelmetCamUpgradeTrigger flagged as a team upgrade.
            Assert.Null(box.GetComponent<ItemUpgradeMapPlayerCount>());
            Assert.True(box.GetComponent<HelmetCamUpgradeTrigger>().isTeamUpgrade);
            Transform mesh = box.transform.Find("Mesh");
            // The box mesh has two submeshes, one for each named material: front and side.
            Assert.Equal(2, mesh.GetComponent<MeshFilter>().sharedMesh.subMeshCount);
            Material[] materials = mesh.GetComponent<MeshRenderer>().sharedMaterials;
            Assert.Equal(new[] { "HelmetCamUpgrade_Front", "HelmetCamUpgrade_Side" }, materials.Select(m => m.name));
            // The placeholder artwork is 32 px wide for the team box and 64 px for the single box.
            Assert.Equal(32, materials[0].mainTexture.width);
            Transform singleMesh = Items.SpawnItem(single, Vector3.zero, Quaternion.identity).transform.Find("Mesh");
            Assert.Equal(64, singleMesh.GetComponent<MeshRenderer>().sharedMaterial.mainTexture.width);
        }

        [Fact]
        public void ShopRoll_ZeroChanceRemovesTheActiveItem()
        {
            using var w = new World();
            Plugin.ShopSpawnChance.Value = 0;
            w.Shop.GetAllItemsFromStatsManager();
            // With a 0% roll, the shop's list of potential upgrades ends up empty.
            Assert.Empty(w.Shop.potentialItemUpgrades);
        }

        [Fact]
        public void UnlockModeSwitch_ShowsAndHidesTheItemsLive()
        {
            using var w = new World();
            Plugin.ShopSpawnChance.Value = 100;
            Plugin.UnlockModeConfig.Value = UnlockMode.TeamShare;
            w.Shop.GetAllItemsFromStatsManager();
            // In TeamShare mode, only the team item is offered; Single also fails if more than one
            // item is offered.
            Assert.Equal("Team Helmet Cams", w.Shop.potentialItemUpgrades.Single().itemName);

            Plugin.UnlockModeConfig.Value = UnlockMode.Free;
            w.Shop.GetAllItemsFromStatsManager();
            // Switching to Free mode takes effect on the next shop roll without a restart and
            // offers nothing.
            Assert.Empty(w.Shop.potentialItemUpgrades);
        }

        [Fact]
        public void ConsumingABox_RaisesTheConsumersLevel()
        {
            using var w = new World();
            w.Consume(w.Local);
            w.Consume(w.Local);
            // Two single boxes consumed by the local player give level 2 to that player and leave
            // the teammate at 0.
            Assert.Equal(2, HelmetCamShopUpgrade.GetPlayerLevel(w.Local));
            Assert.Equal(0, HelmetCamShopUpgrade.GetPlayerLevel(w.Teammate));
            w.Consume(w.Local, team: true);
            // A team box adds one level to every player, the consumer included: the local player
            // goes 2 to 3 and the teammate 0 to 1.
            Assert.Equal((3, 1), (HelmetCamShopUpgrade.GetPlayerLevel(w.Local), HelmetCamShopUpgrade.GetPlayerLevel(w.Teammate)));
        }

        [Fact]
        public void Screen_GoesFromOfflineToTheLiveFeed()
        {
            using var w = new World();
            w.Level();
            w.Frames(2);
            Assert.Equal("TV OFFLINE\nBUY HELMET CAM UPGRADE IN SHOP", w.Status);
            Assert.False(w.Live);
            // Without an upgrade the screen shows the offline text and the camera is never drawn.
            Assert.Empty(w.Renders);

            w.Consume(w.Local);
            w.Frames(2);
            Assert.Null(w.Status);
            Assert.True(w.Live);
            // The label reads camera 1 of 2 players, the local player's name, and cam level 1.
            Assert.Equal("CAM 1/2 Local [L1]", w.Label);
            Assert.True(w.Monitor.transform.Find("RecLabel").GetComponent<TMPro.TextMeshPro>().enabled);
            // Level 1 scales the feed: 74° field of view and a 30 m draw distance.
            Assert.Equal((74f, 30f), (w.Renders[^1].fov, w.Renders[^1].far));
        }

        [Fact]
        public void NextCamKey_SwitchesToTheNextPlayer()
        {
            using var w = new World();
            w.Level();
            w.Consume(w.Local);
            HelmetCamShopUpgrade.Upgrade.AddLevel(w.Teammate, 1);
            w.AddPlayer("Third", new Vector3(8f, 0f, 6f));
            // Local and Teammate have levels, Third has none. After the next-cam key the label
            // shows the second of all three players.
            w.Frames(5, KeyCode.RightBracket);
            Assert.Equal("CAM 2/3 Teammate [L1]", w.Label);
        }

        [Fact]
        public void QuadView_DrawsEachPlayerWithACamInItsQuarter()
        {
            using var w = new World();
            Plugin.QuadViewMode.Value = true;
            w.Level();
            HelmetCamShopUpgrade.Upgrade.AddLevel(w.Teammate, 1);
            w.Frames(3);
            // The selected local player has no cam, and the teammate's is shown all the same.
            Assert.Equal("QUAD VIEW (1/4)", w.Label);
            Assert.Null(w.Status);
            w.Consume(w.Local);
            w.Frames(2);
            Assert.Equal("QUAD VIEW (2/4)", w.Label);
            // Viewport rects start at the bottom left, so y 0.5 is the top half: the two cams take
            // the top-left and top-right quarters.
            Assert.Equal(new[] { new Rect(0f, 0.5f, 0.5f, 0.5f), new Rect(0.5f, 0.5f, 0.5f, 0.5f) }, w.Renders.TakeLast(2).Select(r => r.rect));
            // The second quarter clears depth only, so the first one drawn this frame stays.
            Assert.Equal(new[] { CameraClearFlags.Skybox, CameraClearFlags.Depth }, w.Renders.TakeLast(2).Select(r => r.clear));
        }

        [Fact]
        public void HelmetView_UsesARemotePlayersCameraStateAndHidesTheirMesh()
        {
            using var w = new World();
            w.Level();
            HelmetCamShopUpgrade.Upgrade.AddLevel(w.Teammate, 1);
            var pos = new Vector3(5f, 1.5f, 2f);
            Quaternion rot = Quaternion.Euler(0f, 90f, 0f);
            // Reflection sets the teammate's private client camera state, as a remote player's
            // synced camera would be.
            foreach (var (field, value) in new (string, object)[] { ("clientCameraStateValid", true), ("clientCameraPosition", pos), ("clientCameraRotation", rot) })
                typeof(PlayerAvatar).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(w.Teammate, value);
            bool meshShownDuringDraw = true;
            // The check records whether the teammate's mesh is shown at the moment each frame is
            // drawn.
            Camera.CameraCallback check = _ => meshShownDuringDraw = w.Teammate.playerAvatarVisuals.meshParent.activeSelf;
            Camera.onPostRender += check;
            w.Frames(5, KeyCode.RightBracket);
            Camera.onPostRender -= check;
            // Euler(0, 90, 0) turns forward (0, 0, 1) into (1, 0, 0), so (5.12, 1.5, 2) is the
            // synced position moved 0.12 along the view direction.
            Assert.True(Vector3.Distance(new Vector3(5.12f, 1.5f, 2f), w.Renders[^1].pos) < 1e-4f);
            Assert.False(meshShownDuringDraw);
            // After drawing, the teammate's mesh must be shown again.
            Assert.True(w.Teammate.playerAvatarVisuals.meshParent.activeSelf);
        }

        [Fact]
        public void HeadCamProps_FollowUnlocksAndLeavingPlayers()
        {
            using var w = new World();
            w.Frames(1);
            HelmetCamShopUpgrade.Upgrade.AddLevel(w.Teammate, 1);
            w.Frames(1);
            Transform head = w.Teammate.playerAvatarVisuals.attachPointTopHeadMiddle;
            GameObject prop = head.GetChild(0).gameObject;
            // Only players with a level get the prop, parented as the first child of the head
            // attach point; the local player has none.
            Assert.Equal(0, w.Local.playerAvatarVisuals.attachPointTopHeadMiddle.childCount);
            Assert.True(prop.activeSelf);

            Plugin.ShowHeadCamProp.Value = false;
            w.Frames(1);
            // Turning ShowHeadCamProp off deactivates the existing prop rather than removing it,
            // so the same object returns when it is turned back on.
            Assert.False(prop.activeSelf);

            Plugin.ShowHeadCamProp.Value = true;
            w.Frames(1);
            Assert.True(prop.activeSelf);
            w.Director.PlayerList.Remove(w.Teammate);
            w.Frames(1);
            // Once the teammate leaves the player list, the prop must compare equal to null after
            // the next frame.
            Assert.True(prop == null);
        }

        [Fact]
        public void F8Snap_MovesTheMonitorToTheAimedSurfaceAndSavesIt()
        {
            using var w = new World();
            Plugin.EnablePlacementHotkeys.Value = true;
            w.Level();
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.transform.position = new Vector3(3f, 0f, 0f);
            w.MainCamera.transform.SetPositionAndRotation(new Vector3(0f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f));
            w.Frames(1, KeyCode.F8);
            // The unit cube at x = 3 has its near face at x = 2.5. A camera at the origin turned
            // 90° about y looks along +x, so the aim lands at (2.5, 0, 0).
            Assert.True(Vector3.Distance(new Vector3(2.5f, 0f, 0f), w.Monitor.transform.position) < 1e-4f);
            // RotY of -90 turns the monitor back toward the camera that placed it.
            Assert.Equal(-90f, Plugin.RotY.Value);
            // The snap is written to the config file, not only applied to the live transform.
            Assert.Contains("\nOffsetX = 2.5\n", w.ConfigText);
            Assert.Contains("\nRotY = -90\n", w.ConfigText);
        }

        [Fact]
        public void DevHotkeys_AddMoneySpawnBoxesAndThePreviewProp()
        {
            using var w = new World();
            Plugin.EnableDevTestHotkeys.Value = true;
            w.Level();
            w.Frames(2, KeyCode.F6);
            // F6 over two frames leaves RunCurrency at 10, which the status shows as $10K.
            Assert.Equal(10, SemiFunc.RunCurrency);
            Assert.Equal("DEV: +$10K (NOW $10K)", w.Status);
            w.Frames(1, KeyCode.F7);
            // F7 alone spawns the single box, and with LeftShift held spawns the team box.
            w.Frames(1, KeyCode.F7, KeyCode.LeftShift);
            Assert.NotNull(GameObject.Find("Item Upgrade Helmet Cam(Clone)"));
            Assert.NotNull(GameObject.Find("Item Upgrade Team Helmet Cams(Clone)"));
            // F9 spawns the preview prop, found by its object name.
            w.Frames(1, KeyCode.F9);
            Assert.NotNull(GameObject.Find("HelmetCamDevPreview"));
        }
    }
}
