/*
 * Drives the truck monitor through World in 0.1 s frames and checks what it shows: the CamLabel
 * text, the screen material and the camera draws recorded in Renders. Each test builds a World and
 * generates the level with Level or OnLevelGenDone. It then grants Helmet Cam levels, either by
 * consuming a box or by calling AddLevel directly, and steps frames with keys held on the first
 * frame of each call. A draw count over a span shows how often the feed rendered, and the last
 * entry gives its pose, field of view and far clip. Settings are changed through Plugin's static
 * config values between frame steps.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace TruckHelmetCams.Tests
{
    /// <summary>The monitor's placement, channel switching, buttons and helmet view poses.</summary>
    public class MonitorTests
    {
        /// <summary>
        /// A third player makes three channels, and they follow PlayerList order: Local, Teammate,
        /// Third. Every player gets level 1 so all three show. LeftBracket from channel 1 wraps
        /// back to 3, and RightBracket from 3 wraps forward to 1.
        /// </summary>
        [Fact]
        public void Channels_WrapAroundBothWays()
        {
            using var w = new World();
            w.AddPlayer("Third", new Vector3(0f, 0f, 3f));
            w.Level();
            foreach (PlayerAvatar p in w.Director.PlayerList) HelmetCamShopUpgrade.Upgrade.AddLevel(p, 1);
            // Frames presses the key only on the first of its five frames, so each call is exactly
            // one channel step.
            w.Frames(5, KeyCode.LeftBracket);
            Assert.StartsWith("CAM 3/3 ", w.Label);
            w.Frames(5, KeyCode.RightBracket);
            Assert.StartsWith("CAM 1/3 ", w.Label);
        }

        /// <summary>
        /// AutoCycleSeconds is 1 and frames are 0.1 s, so nine frames stay on channel 1 and the
        /// tenth reaches one second.
        /// </summary>
        [Fact]
        public void AutoCycle_SwitchesChannelsEveryInterval()
        {
            using var w = new World();
            Plugin.AutoCycleSeconds.Value = 1f;
            w.Level();
            // Local gets its level from a box and the teammate gets one directly, so both are
            // channels.
            w.Consume(w.Local);
            HelmetCamShopUpgrade.Upgrade.AddLevel(w.Teammate, 1);
            w.Frames(9);
            Assert.Equal("CAM 1/2 Local [L1]", w.Label);
            int draws = w.Renders.Count;
            // The tenth frame switches channel and records no draw, like the static shown on a
            // manual switch; five frames later the teammate's channel is showing.
            w.Frames(1);
            Assert.Equal(draws, w.Renders.Count);
            w.Frames(5);
            Assert.Equal("CAM 2/2 Teammate [L1]", w.Label);
        }

        [Fact]
        public void FeedSettings_LowLightOnlyDuringADrawThenUnscaledValuesThenNoLabel()
        {
            using var w = new World();
            w.Level();
            w.Consume(w.Local);
            // The low-light Light lives on the feed camera's object, found by its name.
            Light lowLight = GameObject.Find("TruckHelmetCam_Camera").GetComponent<Light>();
            var litDuringDraw = new List<bool>();
            // onPostRender runs while a camera draws, so each entry records the light's state at
            // draw time.
            Camera.CameraCallback check = _ => litDuringDraw.Add(lowLight.enabled);
            Camera.onPostRender += check;
            w.Frames(1);
            Plugin.LowLightBoost.Value = false;
            w.Frames(1);
            Camera.onPostRender -= check;
            // The first draw sees the light on and the draw after LowLightBoost is turned off sees
            // it off. Between draws the light is off either way.
            Assert.Equal((true, false, false), (litDuringDraw[0], litDuringDraw[1], lowLight.enabled));

            // Unscaled, the feed takes FieldOfView, FarClipPlane and RefreshFps (5 fps: every other 0.1 s frame).
            Plugin.ScaleQualityWithLevel.Value = false;
            Plugin.FieldOfView.Value = 60f;
            Plugin.FarClipPlane.Value = 20f;
            Plugin.RefreshFps.Value = 5;
            // Clearing Renders makes the count cover only these ten frames.
            w.Renders.Clear();
            w.Frames(10);
            // With ScaleQualityWithLevel off, the label also loses its [L1] level tag.
            Assert.Equal((5, 60f, 20f, "CAM 1/2 Local"), (w.Renders.Count, w.Renders[^1].fov, w.Renders[^1].far, w.Label));

            Plugin.ShowPlayerLabel.Value = false;
            // RecLabel is a text child of the monitor. The loop ORs its enabled flag over ten
            // frames, so a blink on any single frame would fail the test.
            TMPro.TextMeshPro rec = w.Monitor.transform.Find("RecLabel").GetComponent<TMPro.TextMeshPro>();
            bool recShown = false;
            for (int i = 0; i < 10; i++)
            {
                w.Frames(1);
                recShown |= rec.enabled;
            }
            // Label returns null because CamLabel is disabled once ShowPlayerLabel is off.
            Assert.Equal((false, null), (recShown, w.Label));
        }

        [Fact]
        public void Distance_KeysWorkWithin6_5mAndNothingRunsPastMaxRenderDistance()
        {
            using var w = new World();
            Plugin.MaxRenderDistance.Value = 8f;
            w.Level();
            w.Consume(w.Local);
            HelmetCamShopUpgrade.Upgrade.AddLevel(w.Teammate, 1);
            // The range is measured to the monitor root, 0.13 m behind and 0.41 m below the screen:
            // 6.2 m from the screen is 6.34 m from the root, 7 m is 7.14 m, 8 m is 8.14 m.
            w.StandBeforeMonitor(6.2f);
            // At 6.34 m from the root the key still switches to the teammate.
            w.Frames(5, KeyCode.RightBracket);
            Assert.Equal("CAM 2/2 Teammate [L1]", w.Label);

            w.StandBeforeMonitor(7f);
            w.Renders.Clear();
            // At 7.14 m the key is ignored: RightBracket would have wrapped to channel 1, but the
            // label stays on 2/2. The feed still draws on all five frames because 7.14 is under
            // the 8 m MaxRenderDistance.
            w.Frames(5, KeyCode.RightBracket);
            Assert.Equal("CAM 2/2 Teammate [L1]", w.Label);
            Assert.Equal(5, w.Renders.Count);

            w.StandBeforeMonitor(8f);
            w.Renders.Clear();
            // At 8.14 m, past the 8 m limit, no draw happens at all.
            w.Frames(5, KeyCode.RightBracket);
            Assert.Empty(w.Renders);
            // Back at 1.1 m, drawing resumes on every frame and the channel chosen earlier is
            // kept.
            w.StandBeforeMonitor(1.1f);
            w.Frames(5);
            Assert.Equal("CAM 2/2 Teammate [L1]", w.Label);
            Assert.Equal(5, w.Renders.Count);
        }

        [Fact]
        public void Switch_ShowsStaticForAQuarterSecondOnlyWhenStaticBurstIsOn()
        {
            using var w = new World();
            Plugin.StaticBurstOnSwitch.Value = false;
            w.Level();
            w.Consume(w.Local);
            HelmetCamShopUpgrade.Upgrade.AddLevel(w.Teammate, 1);
            // Two frames first, so the live screen material exists before it is captured.
            w.Frames(2);
            Material live = w.ScreenMaterial;
            w.Renders.Clear();
            // With the burst off, the switch and its draw both happen on the same frame.
            w.Frames(1, KeyCode.RightBracket);
            Assert.Equal("CAM 2/2 Teammate [L1]", w.Label);
            Assert.Single(w.Renders);

            Plugin.StaticBurstOnSwitch.Value = true;
            w.Renders.Clear();
            // 0.25 s of static covers three 0.1 s frames.
            w.Frames(3, KeyCode.RightBracket);
            Assert.Empty(w.Renders);
            // During static the screen carries a different material, whose main texture is a
            // Texture2D rather than the feed.
            Assert.NotSame(live, w.ScreenMaterial);
            Assert.IsType<Texture2D>(w.ScreenMaterial.mainTexture);
            // While static shows, the label still names the channel from before the switch.
            Assert.Equal("CAM 2/2 Teammate [L1]", w.Label);
            w.Frames(1);
            Assert.Single(w.Renders);
            Assert.Same(live, w.ScreenMaterial);
            // Once static ends, the channel wrapped from 2 back to 1 appears, together with the
            // original live material.
            Assert.Equal("CAM 1/2 Local [L1]", w.Label);
        }

        [Fact]
        public void Anchor_FallsBackToTheHealerThenTheScreenTextAndWarnsWithNone()
        {
            // World(null) creates no anchor object, so generating the level logs a warning and
            // builds no monitor.
            using var w = new World(null);
            SemiFunc.OnLevelGenDone();
            Assert.Null(w.Monitor);
            Assert.Contains("[Warning:", w.Log);
            Assert.Contains("Could not find truck anchor", w.Log);

            // Anchors are added from lowest to highest priority. Each new OnLevelGenDone parents
            // the monitor to the best anchor present at that moment: TruckSafetySpawnPoint, then
            // TruckHealer, then TruckScreenText.
            var screenText = new GameObject("Screen").AddComponent<TruckScreenText>();
            SemiFunc.OnLevelGenDone();
            Assert.Equal(screenText.transform, w.Monitor.transform.parent);
            var healer = new GameObject("Healer").AddComponent<TruckHealer>();
            SemiFunc.OnLevelGenDone();
            Assert.Equal(healer.transform, w.Monitor.transform.parent);
            var spawn = new GameObject("Spawn").AddComponent<TruckSafetySpawnPoint>();
            SemiFunc.OnLevelGenDone();
            Assert.Equal(spawn.transform, w.Monitor.transform.parent);
        }

        [Theory]
        [InlineData("EnableMod off")]
        [InlineData("lobby")]
        [InlineData("arena")]
        public void Level_BuildsNoMonitor(string when)
        {
            using var w = new World();
            // Each case fails exactly one condition: the Enabled setting, being in the lobby, or
            // being in the arena. Neither the monitor nor its feed camera object is built in any
            // of them.
            Plugin.Enabled.Value = when != "EnableMod off";
            SemiFunc.InLobby = when == "lobby";
            SemiFunc.InArena = when == "arena";
            SemiFunc.OnLevelGenDone();
            Assert.Null(w.Monitor);
            Assert.Null(GameObject.Find("TruckHelmetCam_Camera"));
        }

        [Fact]
        public void CrtButtons_SwitchChannelsOnlyWhenClickedWithinReach()
        {
            using var w = new World();
            w.AddPlayer("Third", new Vector3(0f, 0f, 3f));
            w.Level();
            foreach (PlayerAvatar p in w.Director.PlayerList) HelmetCamShopUpgrade.Upgrade.AddLevel(p, 1);
            w.StandBeforeMonitor(1f);
            // Clicking the screen itself does not change channel.
            w.AimAt("HelmetCamScreen");
            w.Frames(5, KeyCode.Mouse0);
            Assert.Equal("CAM 1/3 Local [L1]", w.Label);
            // At 3 m the next button is out of reach and the click is ignored.
            w.StandBeforeMonitor(3f);
            w.AimAt("CRT_NextCamButton");
            w.Frames(5, KeyCode.Mouse0);
            Assert.Equal("CAM 1/3 Local [L1]", w.Label);

            // Within 1 m, the next and previous buttons each step the channel once.
            w.StandBeforeMonitor(1f);
            w.AimAt("CRT_NextCamButton");
            w.Frames(5, KeyCode.Mouse0);
            Assert.Equal("CAM 2/3 Teammate [L1]", w.Label);
            w.AimAt("CRT_PrevCamButton");
            w.Frames(5, KeyCode.Mouse0);
            Assert.Equal("CAM 1/3 Local [L1]", w.Label);
        }

        [Fact]
        public void HelmetView_FollowsTheLocalCameraAndADeadPlayersDeathHead()
        {
            using var w = new World();
            w.Level();
            w.Consume(w.Local);
            w.Frames(2);
            Transform cam = w.MainCamera.transform;
            // For the local player, the feed sits 0.12 m in front of the main camera and takes its
            // rotation.
            AssertPose(w, cam.position + cam.forward * 0.12f, cam.rotation);

            // A dead player with a death head moves the feed onto the head.
            var head = new GameObject("Death Head");
            head.transform.SetPositionAndRotation(new Vector3(2f, 0.5f, 3f), Quaternion.Euler(0f, 90f, 0f));
            w.Local.playerDeathHead = head.AddComponent<PlayerDeathHead>();
            w.Local.deadSet = true;
            MeshRenderer skull = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshRenderer>();
            MeshRenderer off = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshRenderer>();
            skull.transform.SetParent(head.transform, false);
            off.transform.SetParent(head.transform, false);
            off.enabled = false;
            // The flags start opposite to the values expected, so the assertions only pass if the
            // callback actually ran during a draw.
            bool shownDuringDraw = true, meshShownDuringDraw = false;
            Camera.CameraCallback check = _ => (shownDuringDraw, meshShownDuringDraw) = (skull.enabled || off.enabled, w.Local.playerAvatarVisuals.meshParent.activeSelf);
            Camera.onPostRender += check;
            w.Frames(1);
            Camera.onPostRender -= check;
            // The head is at (2, 0.5, 3) with yaw 90, so it faces +x; 0.08 m forward gives x =
            // 2.08.
            AssertPose(w, new Vector3(2.08f, 0.5f, 3f), Quaternion.Euler(0f, 90f, 0f));
            // During the draw the head's renderers are hidden while the avatar mesh stays active.
            // Afterwards each renderer gets its own earlier state back, so the one that was
            // already off stays off.
            Assert.False(shownDuringDraw);
            Assert.True(meshShownDuringDraw);
            Assert.True(skull.enabled);
            Assert.False(off.enabled);
        }

        [Fact]
        public void HelmetView_UsesTheHeadAttachPointThenTheAvatarRoot()
        {
            using var w = new World();
            w.Level();
            HelmetCamShopUpgrade.Upgrade.AddLevel(w.Teammate, 1);
            PlayerAvatarVisuals visuals = w.Teammate.playerAvatarVisuals;
            visuals.attachPointTopHeadMiddle.rotation = Quaternion.Euler(0f, -90f, 0f);
            w.Frames(5, KeyCode.RightBracket);
            // The attach point is 1.6 m above the teammate at (4, 0, 6), and yaw -90 faces -x.
            // 0.12 m forward gives (3.88, 1.6, 6).
            AssertPose(w, new Vector3(3.88f, 1.6f, 6f), Quaternion.Euler(0f, -90f, 0f));

            // headUpTransform sits at the origin. It supplies only the rotation, while the
            // position is still taken from the attach point: yaw 90 moves x to 4 + 0.12 = 4.12.
            visuals.headUpTransform = new GameObject("Head Up").transform;
            visuals.headUpTransform.rotation = Quaternion.Euler(0f, 90f, 0f);
            w.Frames(1);
            AssertPose(w, new Vector3(4.12f, 1.6f, 6f), Quaternion.Euler(0f, 90f, 0f));

            // Without visuals the pose is the avatar root raised 1.3 m, with the root's rotation
            // and no forward offset.
            w.Teammate.playerAvatarVisuals = null;
            w.Teammate.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            w.Frames(1);
            AssertPose(w, new Vector3(4f, 1.3f, 6f), Quaternion.Euler(0f, 180f, 0f));
        }

        /// <summary>
        /// Checks the last draw's pose to within 1e-4. Rotations are compared by their forward and
        /// up vectors, so q and -q, which are the same rotation, both pass.
        /// </summary>
        private static void AssertPose(World w, Vector3 pos, Quaternion rot)
        {
            var r = w.Renders[^1];
            Assert.True(Vector3.Distance(pos, r.pos) < 1e-4f, $"position {r.pos}, expected {pos}");
            Assert.True(Vector3.Distance(rot * Vector3.forward, r.rot * Vector3.forward) < 1e-4f
                && Vector3.Distance(rot * Vector3.up, r.rot * Vector3.up) < 1e-4f, "rotation differs");
        }
    }
}
