/*
 * Loads as a BepInEx plugin that requires REPOLib, and in Awake binds all of the mod's settings to
 * internal static config entries that other classes in the assembly can read. It then links
 * runtime changes of some settings to the shop and manager, applies this assembly's Harmony
 * patches, and creates a persistent GameObject carrying the HelmetCamManager. The static fields
 * stay null until Awake has run, so code reading them must run after plugin load. OnDestroy undoes
 * the Harmony patching and nothing else.
 */
using BepInEx;
using BepInEx.Configuration;
using REPOLib.Modules;

namespace TruckHelmetCams
{
    /// <summary>
    /// The attribute takes its identity from the constants below, and BepInDependency makes BepInEx
    /// load REPOLib first and refuse to load this plugin when REPOLib is absent.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("REPOLib")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the BepInEx config file and serves as the Harmony instance ID in
        /// Awake, so changing it starts a fresh config file and changes which patches UnpatchSelf
        /// removes.
        /// </summary>
        public const string PluginGuid = "com.velvatec.truckcams";
        public const string PluginName = "TruckCams";
        /// <summary>
        /// Only used in the load message at the end of Awake.
        /// </summary>
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Set from the plugin's own Logger in Awake; static so patches and the manager can log
        /// without holding the plugin object.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Assigned first in Awake to the single loaded plugin object.
        /// </summary>
        internal static Plugin Instance;

        // General
        internal static ConfigEntry<bool> Enabled;

        // Shop
        internal static ConfigEntry<UnlockMode> UnlockModeConfig;
        /// <summary>
        /// Minimum and maximum are separate entries, each clamped to its own range independently of
        /// the other.
        /// </summary>
        internal static ConfigEntry<float> UpgradePriceMin;
        internal static ConfigEntry<float> UpgradePriceMax;
        /// <summary>
        /// The team prices allow a wider range than the individual ones, up to 100000.
        /// </summary>
        internal static ConfigEntry<float> TeamUpgradePriceMin;
        internal static ConfigEntry<float> TeamUpgradePriceMax;
        /// <summary>
        /// Whole percent from 0 to 100.
        /// </summary>
        internal static ConfigEntry<int> ShopSpawnChance;
        internal static ConfigEntry<int> MaxInShop;

        // Display
        internal static ConfigEntry<bool> ShowHeadCamProp;
        /// <summary>
        /// Width and height have separate ranges, so the aspect ratio is not fixed; the defaults
        /// 320x180 give 16:9, and both ranges span a factor of five (128 to 640, 72 to 360).
        /// </summary>
        internal static ConfigEntry<int> ResolutionWidth;
        internal static ConfigEntry<int> ResolutionHeight;
        /// <summary>
        /// Frames per second, bound with a range of 5 to 60 and a default of 15.
        /// </summary>
        internal static ConfigEntry<int> RefreshFps;
        internal static ConfigEntry<float> FieldOfView;
        internal static ConfigEntry<float> FarClipPlane;
        internal static ConfigEntry<bool> PixelatedScreen;
        internal static ConfigEntry<bool> LowLightBoost;
        internal static ConfigEntry<bool> ScaleQualityWithLevel;
        internal static ConfigEntry<bool> QuadViewMode;
        internal static ConfigEntry<bool> StaticBurstOnSwitch;
        /// <summary>
        /// Declared among the display fields but bound in the General section of the config file.
        /// </summary>
        internal static ConfigEntry<float> MaxRenderDistance;
        internal static ConfigEntry<float> AutoCycleSeconds;
        /// <summary>
        /// Both camera switch keys are bound in the Hotkeys section, not Display.
        /// </summary>
        internal static ConfigEntry<UnityEngine.KeyCode> NextCamKey;
        internal static ConfigEntry<UnityEngine.KeyCode> PrevCamKey;

        // Placement
        internal static ConfigEntry<bool> EnablePlacementHotkeys;
        /// <summary>
        /// These key and toggle fields sit under Placement here, but Awake binds them in the
        /// Hotkeys section, and ShowPlayerLabel in Display.
        /// </summary>
        internal static ConfigEntry<UnityEngine.KeyCode> SnapToCrosshairKey;
        internal static ConfigEntry<bool> EnableDevTestHotkeys;
        internal static ConfigEntry<UnityEngine.KeyCode> DevAddMoneyKey;
        internal static ConfigEntry<UnityEngine.KeyCode> DevSpawnUpgradeKey;
        internal static ConfigEntry<UnityEngine.KeyCode> DevSpawnPreviewCamKey;
        internal static ConfigEntry<bool> ShowPlayerLabel;
        /// <summary>
        /// The three offsets, yaw, pitch and scale form the monitor placement; a change to any of
        /// them calls ApplyPlacement through the handlers in Awake.
        /// </summary>
        internal static ConfigEntry<float> OffsetX;
        internal static ConfigEntry<float> OffsetY;
        internal static ConfigEntry<float> OffsetZ;
        internal static ConfigEntry<float> RotY;
        internal static ConfigEntry<float> PitchX;
        internal static ConfigEntry<float> MonitorScale;

        /// <summary>
        /// Created with the plugin GUID in Awake and kept so OnDestroy can remove the patches it
        /// applied.
        /// </summary>
        private HarmonyLib.Harmony _harmony;

        /// <summary>
        /// BepInEx calls Awake once when the plugin component is created. The order matters:
        /// Instance and Log first, then every Bind, then the change handlers that dereference the
        /// bound entries, then patching and the manager, so all entries are assigned before patched
        /// methods or the manager can run.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Bind reads a saved value from the config file or writes the default when the key is
            // missing; entries given only a string description accept any value of their type.
            Enabled = Config.Bind("General", "EnableMod", true,
                "Master switch for TruckHelmetCams.");

            ShowHeadCamProp = Config.Bind("General", "ShowHeadCamProp", true,
                "Mount a 3D strapped GoPro-style helmet camera on top of unlocked players' heads.");

            // AcceptableValueRange makes BepInEx clamp out-of-range values, so a hand-edited 50
            // here is read as 30 and a 2 as 4.
            MaxRenderDistance = Config.Bind("General", "MaxRenderDistance", 12f,
                new BepInEx.Configuration.ConfigDescription("Only render the helmet cam when you are within this distance of the truck monitor.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(4f, 30f)));

            // Shop
            UnlockModeConfig = Config.Bind("Shop", "UnlockMode", UnlockMode.AnyMemberUnlocked,
                "AnyMemberUnlocked = TV activates when any player buys the Helmet Cam shop upgrade; AllMembersUnlocked = requires everyone to buy it; TeamShare = 1 upgrade unlocks all teammates; Free = always unlocked.");
            UpgradePriceMin = Config.Bind("Shop", "UpgradePriceMin", 4000f,
                new BepInEx.Configuration.ConfigDescription("Minimum base price of the Individual Helmet Cam Upgrade in the Shop.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1000f, 50000f)));
            UpgradePriceMax = Config.Bind("Shop", "UpgradePriceMax", 6000f,
                new BepInEx.Configuration.ConfigDescription("Maximum base price of the Individual Helmet Cam Upgrade in the Shop.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1000f, 50000f)));
            TeamUpgradePriceMin = Config.Bind("Shop", "TeamUpgradePriceMin", 8000f,
                new BepInEx.Configuration.ConfigDescription("Minimum base price of the Team Helmet Cams Upgrade (TeamShare mode) in the Shop.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1000f, 100000f)));
            TeamUpgradePriceMax = Config.Bind("Shop", "TeamUpgradePriceMax", 12000f,
                new BepInEx.Configuration.ConfigDescription("Maximum base price of the Team Helmet Cams Upgrade (TeamShare mode) in the Shop.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1000f, 100000f)));
            // An int range: a file value of 150 reads back as 100, and 0 is allowed.
            ShopSpawnChance = Config.Bind("Shop", "ShopSpawnChance", 50,
                new BepInEx.Configuration.ConfigDescription("Percent chance (0-100) for the Helmet Cam Upgrade to appear in the Service Station shop each visit. 100 = guaranteed.",
                    new BepInEx.Configuration.AcceptableValueRange<int>(0, 100)));
            // The lower bound of 1 means the setting cannot go below one upgrade per visit.
            MaxInShop = Config.Bind("Shop", "MaxInShop", 1,
                new BepInEx.Configuration.ConfigDescription("Maximum number of Helmet Cam Upgrades that can appear in a single shop visit.",
                    new BepInEx.Configuration.AcceptableValueRange<int>(1, 4)));

            // Display
            ResolutionWidth = Config.Bind("Display", "ResolutionWidth", 320,
                new BepInEx.Configuration.ConfigDescription("Horizontal resolution of the helmet cam feed.",
                    new BepInEx.Configuration.AcceptableValueRange<int>(128, 640)));
            ResolutionHeight = Config.Bind("Display", "ResolutionHeight", 180,
                new BepInEx.Configuration.ConfigDescription("Vertical resolution of the helmet cam feed.",
                    new BepInEx.Configuration.AcceptableValueRange<int>(72, 360)));
            RefreshFps = Config.Bind("Display", "RefreshFps", 15,
                new BepInEx.Configuration.ConfigDescription("Helmet cam render framerate (lower = better performance).",
                    new BepInEx.Configuration.AcceptableValueRange<int>(5, 60)));
            FieldOfView = Config.Bind("Display", "FieldOfView", 80f,
                new BepInEx.Configuration.ConfigDescription("Wide-angle helmet cam FOV.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(50f, 110f)));
            // Range 15 to 120 with a default of 45.
            FarClipPlane = Config.Bind("Display", "FarClipPlane", 45f,
                new BepInEx.Configuration.ConfigDescription("Helmet cam draw distance.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(15f, 120f)));
            PixelatedScreen = Config.Bind("Display", "PixelatedScreen", true,
                "Use crisp pixelated Point filtering for the retro CRT look.");
            LowLightBoost = Config.Bind("Display", "LowLightBoost", true,
                "Subtle short-range low-light visibility boost on the helmet cam feed (does not affect actual gameplay lighting).");
            ScaleQualityWithLevel = Config.Bind("Display", "ScaleQualityWithLevel", true,
                "Higher Helmet Cam upgrade levels (up to Level 5) improve FPS, draw distance, night-vision brightness, and FOV.");
            QuadViewMode = Config.Bind("Display", "QuadViewMode", false,
                "Split the CRT screen into a 2x2 quad view showing up to 4 unlocked teammates at once.");
            StaticBurstOnSwitch = Config.Bind("Display", "StaticBurstOnSwitch", true,
                "Play a brief 0.25s CRT static glitch burst when switching camera channels.");
            ShowPlayerLabel = Config.Bind("Display", "ShowPlayerLabel", true,
                "Show camera index and player name overlay on the CRT screen.");
            // 0 disables auto-cycling. A value above 0.5 is the interval in seconds, up to 60; the
            // manager does not cycle at 0.5 or below.
            AutoCycleSeconds = Config.Bind("Display", "AutoCycleSeconds", 0f,
                new BepInEx.Configuration.ConfigDescription("Automatically switch to the next teammate every N seconds (0 = manual only).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 60f)));

            // Placement
            OffsetX = Config.Bind("Placement", "OffsetX", -1.9539f,
                new BepInEx.Configuration.ConfigDescription("Monitor X offset relative to TruckSafetySpawnPoint.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(-4f, 4f)));
            // Defaults are fixed offsets from TruckSafetySpawnPoint, as the descriptions state;
            // the F8 snap described below is meant to save new values into these entries.
            OffsetY = Config.Bind("Placement", "OffsetY", -0.5845f,
                new BepInEx.Configuration.ConfigDescription("Monitor Y offset relative to TruckSafetySpawnPoint.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(-3f, 3f)));
            OffsetZ = Config.Bind("Placement", "OffsetZ", 1.8132f,
                new BepInEx.Configuration.ConfigDescription("Monitor Z offset relative to TruckSafetySpawnPoint.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(-5f, 5f)));
            // The default of 180 sits on the upper bound of the range, and -180 is the same yaw
            // from the other end.
            RotY = Config.Bind("Placement", "RotY", 180f,
                new BepInEx.Configuration.ConfigDescription("Monitor yaw rotation relative to TruckSafetySpawnPoint.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(-180f, 180f)));
            PitchX = Config.Bind("Placement", "PitchX", 0f,
                new BepInEx.Configuration.ConfigDescription("Monitor tilt.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(-45f, 45f)));
            // Range 0.4 to 2 with 1 as the default scale.
            MonitorScale = Config.Bind("Placement", "MonitorScale", 1f,
                new BepInEx.Configuration.ConfigDescription("Overall scale of the CRT workstation.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.4f, 2f)));

            // Hotkeys
            NextCamKey = Config.Bind("Hotkeys", "NextCamKey", UnityEngine.KeyCode.RightBracket, "Key to switch to the next teammate's helmet cam when near the monitor.");
            // Defaults are the bracket keys; KeyCode entries accept any Unity key name since no
            // range is given.
            PrevCamKey = Config.Bind("Hotkeys", "PrevCamKey", UnityEngine.KeyCode.LeftBracket, "Key to switch to the previous teammate's helmet cam when near the monitor.");
            EnablePlacementHotkeys = Config.Bind("Hotkeys", "EnablePlacementHotkeys", false,
                "Enable F8 crosshair-snap placement hotkey.");
            SnapToCrosshairKey = Config.Bind("Hotkeys", "SnapToCrosshairKey", UnityEngine.KeyCode.F8,
                "Aim at a surface in the truck and press this key to snap the CRT workstation there and save coordinates.");
            // Off by default, like EnablePlacementHotkeys above.
            EnableDevTestHotkeys = Config.Bind("Hotkeys", "EnableDevTestHotkeys", false,
                "Enable developer test hotkeys (F6 add money, F7/Shift+F7 spawn upgrade box, F9 head cam preview).");
            DevAddMoneyKey = Config.Bind("Hotkeys", "DevAddMoneyKey", UnityEngine.KeyCode.F6,
                "Dev hotkey: add +$10K run currency to test purchasing.");
            DevSpawnUpgradeKey = Config.Bind("Hotkeys", "DevSpawnUpgradeKey", UnityEngine.KeyCode.F7,
                "Dev hotkey: spawn a physical Helmet Cam Upgrade Box (Shift+F7 for Team box).");
            DevSpawnPreviewCamKey = Config.Bind("Hotkeys", "DevSpawnPreviewCamKey", UnityEngine.KeyCode.F9,
                "Dev hotkey: spawn/move a 3D strapped helmet cam preview right in front of you to inspect it.");

            // React to config changes:
            UnlockModeConfig.SettingChanged += (_, _) => HelmetCamShopUpgrade.SyncShopItemAvailability();
            // Before this line an unlock mode change resyncs shop availability; placement fields
            // then call ApplyPlacement, and resolution and filter fields call
            // RebuildRenderTexture. Other settings get no handler here, so a runtime change to
            // them is only seen where other code reads the entry again.
            OffsetX.SettingChanged += (_, _) => HelmetCamManager.ApplyPlacement();
            OffsetY.SettingChanged += (_, _) => HelmetCamManager.ApplyPlacement();
            OffsetZ.SettingChanged += (_, _) => HelmetCamManager.ApplyPlacement();
            RotY.SettingChanged += (_, _) => HelmetCamManager.ApplyPlacement();
            PitchX.SettingChanged += (_, _) => HelmetCamManager.ApplyPlacement();
            MonitorScale.SettingChanged += (_, _) => HelmetCamManager.ApplyPlacement();
            // Width, height and the filter setting all rebuild the render texture.
            ResolutionWidth.SettingChanged += (_, _) => HelmetCamManager.RebuildRenderTexture();
            ResolutionHeight.SettingChanged += (_, _) => HelmetCamManager.RebuildRenderTexture();
            PixelatedScreen.SettingChanged += (_, _) => HelmetCamManager.RebuildRenderTexture();

            // Harmony patches on load:
            _harmony = new HarmonyLib.Harmony(PluginGuid);
            // PatchAll with no argument applies every HarmonyPatch class in this assembly, such as
            // LifecyclePatches, under the GUID used as the Harmony ID.
            _harmony.PatchAll();

            // Manager lifecycle:
            var managerGo = new UnityEngine.GameObject("TruckHelmetCams_Manager");
            // DontDestroyOnLoad keeps this object, and the component added next, alive across
            // scene loads, so one manager lasts the whole session instead of being destroyed with
            // the first scene.
            UnityEngine.Object.DontDestroyOnLoad(managerGo);
            // Adding the component is the last setup step, after all config entries and patches
            // are in place.
            managerGo.AddComponent<HelmetCamManager>();

            // Logged only after every earlier step of Awake has completed without throwing.
            Log.LogInfo($"TruckCams v{PluginVersion} loaded!");
        }

        /// <summary>
        /// Runs when the plugin object is destroyed; the manager object, which lives on its own
        /// persistent GameObject, and the setting handlers are left as they are.
        /// </summary>
        private void OnDestroy()
        {
            // The null-conditional avoids a throw if Awake stopped before creating the Harmony
            // instance, and UnpatchSelf removes only the patches registered under this GUID.
            _harmony?.UnpatchSelf();
        }
    }
}
