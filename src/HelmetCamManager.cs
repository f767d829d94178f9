/*
 * Builds a wall-mounted CRT monitor at a truck anchor and shows players' head-camera views on it.
 * It also keeps a small camera prop attached to the head of each player who has a helmet cam. The
 * static entry points only forward to the single live instance set in Awake. SpawnMonitorIfNeeded
 * tears down any previous build, then creates the chassis, buttons, screen quads, labels, an
 * off-screen camera with a point light, and a render texture. Update syncs the head props, handles
 * hotkeys, throttles rendering to a frames-per-second budget and picks the screen state. It then
 * renders one player through RenderHelmetView, or up to four through RenderQuadView, which calls
 * it once per quarter. DestroyMonitorInternal frees everything the spawn created, including the
 * camera that outlives scene loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;

namespace TruckHelmetCams
{
    // =====================================================================
    // HELMET CAM
    // ---------------------------------------------------------------------
    // Wall-mounted 3D CRT chassis loaded from an embedded OBJ, with an
    // in-world viewport camera and quad mode. Helmet GoPro prop sits on
    // each player's head mount.
    // =====================================================================
    internal class HelmetCamManager : MonoBehaviour
    {
        /// <summary>
        /// The instance most recently awakened. Every static entry point returns without effect
        /// while it is null, and OnDestroy clears it only if it still points at the object being
        /// destroyed.
        /// </summary>
        private static HelmetCamManager _instance;

        /// <summary>
        /// Root of the loaded chassis model, parented to the anchor. The buttons, screen quads and
        /// labels are its children, so destroying it removes them all. Update treats a null root as
        /// "no monitor built".
        /// </summary>
        private GameObject _monitorRoot;
        /// <summary>
        /// Truck transform the monitor hangs from. The placement offsets and the snap results are
        /// all expressed in this transform's local space.
        /// </summary>
        private Transform _anchorTransform;
        /// <summary>
        /// Box collider on the chassis root. SnapMonitorToCrosshair switches it off for the
        /// duration of its raycast.
        /// </summary>
        private Collider _interactCollider;
        private MeshRenderer _screenRenderer;
        private Material _screenMaterial;
        private Material _offlineMaterial;
        /// <summary>
        /// Material and noise texture shown in place of the live feed during a channel-switch
        /// static burst.
        /// </summary>
        private Material _staticMaterial;
        private Texture2D _staticTexture;
        /// <summary>
        /// Materials made with new Material for the buttons. Destroying a GameObject does not
        /// destroy such materials, so they are kept here and destroyed explicitly.
        /// </summary>
        private readonly List<Material> _runtimeMaterials = new List<Material>();
        private TMPro.TextMeshPro _labelText;
        private TMPro.TextMeshPro _recText;
        private TMPro.TextMeshPro _centerStatusText;

        /// <summary>
        /// Off-screen camera that is rendered by hand into _renderTexture. It sits outside the
        /// monitor hierarchy, so it must be destroyed on its own.
        /// </summary>
        private Camera _helmetCam;
        /// <summary>
        /// Point light on the camera object. It is switched on only while a frame is being
        /// rendered.
        /// </summary>
        private Light _lowLight;
        private RenderTexture _renderTexture;
        /// <summary>
        /// Single camera prop spawned by the preview hotkey. It is reused on each later press
        /// rather than spawning another copy.
        /// </summary>
        private GameObject _previewCamProp;

        // Tracks per-player head-cam prop GameObjects keyed by PlayerAvatar instance ID.
        private readonly Dictionary<int, GameObject> _headCamProps = new Dictionary<int, GameObject>();

        /// <summary>
        /// Position in GameDirector's player list, not a player identifier. The list can shrink, so
        /// the index is range-checked before use.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// Seconds since the last rendered frame, compared against the refresh interval.
        /// </summary>
        private float _renderTimer;
        /// <summary>
        /// Seconds since the last automatic channel advance. CyclePlayer resets it, so a manual
        /// switch restarts the countdown.
        /// </summary>
        private float _cycleTimer;
        /// <summary>
        /// Ever-growing clock that drives the REC blink.
        /// </summary>
        private float _blinkTimer;
        /// <summary>
        /// Seconds accumulated toward the next one-second prop resync.
        /// </summary>
        private float _propSyncTimer;
        /// <summary>
        /// Remaining seconds of static burst. While it is above zero, Update shows noise and skips
        /// rendering.
        /// </summary>
        private float _staticTimer;
        /// <summary>
        /// Remaining seconds that _toastMessage takes priority over every other status line on the
        /// screen.
        /// </summary>
        private float _toastTimer;
        private string _toastMessage = "";

        /// <summary>
        /// Slash-separated child path handed to Transform.Find from the avatar visuals. Its last
        /// segment, code_head_top, is also the name SyncHeadCamProps checks to choose the prop
        /// offset.
        /// </summary>
        private const string HeadTopRigPath = "[RIG]/code_lean/code_tilt/ANIM BOT/_____________________________________/ANIM BODY BOT/_____________________________________/ANIM BODY TOP/code_body_top_up/code_body_top_side/_____________________________________/ANIM HEAD BOT/code_head_bot_up/code_head_bot_side/_____________________________________/ANIM HEAD TOP/code_head_top";

        private void Awake()
        {
            // A later instance replaces an earlier one here, so the static methods always act on
            // the newest component.
            _instance = this;
        }

        private void OnDestroy()
        {
            // Tears down everything the monitor created before the static reference is dropped,
            // because the camera object would otherwise survive scene loads.
            CleanupMonitor();
            if (_instance == this) _instance = null;
        }

        public static bool IsAllowedTruckScene()
        {
            // Returns true outside the lobby and the arena. If either query throws, the scene is
            // treated as allowed and the monitor may still spawn.
            try { return !SemiFunc.RunIsLobby() && !SemiFunc.RunIsArena(); }
            catch { return true; }
        }

        public static void OnLevelReady()
        {
            // Does nothing until the component exists. Otherwise it rebuilds the monitor from
            // scratch for the new level.
            if (_instance == null) return;
            _instance.SpawnMonitorIfNeeded();
        }

        public static void CleanupMonitor()
        {
            if (_instance == null) return;
            _instance.DestroyMonitorInternal();
        }

        public static void ApplyPlacement()
        {
            // Requires a built monitor with an anchor. Because the root was parented with
            // worldPositionStays false, these values are local to the anchor. For example, OffsetY
            // 1.2 puts the root 1.2 local units up the anchor's Y axis.
            if (_instance == null || _instance._monitorRoot == null || _instance._anchorTransform == null) return;
            Transform t = _instance._monitorRoot.transform;
            t.localPosition = new Vector3(Plugin.OffsetX.Value, Plugin.OffsetY.Value, Plugin.OffsetZ.Value);
            // Roll is always zero. Only pitch and yaw come from configuration.
            t.localRotation = Quaternion.Euler(Plugin.PitchX.Value, Plugin.RotY.Value, 0f);
            t.localScale = Vector3.one * Plugin.MonitorScale.Value;
        }

        public static void RebuildRenderTexture()
        {
            // Only meaningful once the camera exists, since the new texture is assigned as its
            // target.
            if (_instance == null || _instance._helmetCam == null) return;
            _instance.CreateOrReplaceRenderTexture();
        }

        private void DestroyMonitorInternal()
        {
            // The camera's target is cleared before the texture is released, so the camera never
            // holds a released texture. The light lives on the same GameObject and goes with it.
            if (_helmetCam != null)
            {
                _helmetCam.targetTexture = null;
                UnityEngine.Object.Destroy(_helmetCam.gameObject);
                _helmetCam = null;
                _lowLight = null;
            }

            if (_renderTexture != null)
            {
                // Release frees the GPU buffers. Destroy then removes the texture object itself.
                _renderTexture.Release();
                UnityEngine.Object.Destroy(_renderTexture);
                _renderTexture = null;
            }

            if (_screenMaterial != null) { UnityEngine.Object.Destroy(_screenMaterial); _screenMaterial = null; }
            if (_offlineMaterial != null) { UnityEngine.Object.Destroy(_offlineMaterial); _offlineMaterial = null; }
            if (_staticMaterial != null) { UnityEngine.Object.Destroy(_staticMaterial); _staticMaterial = null; }
            if (_staticTexture != null) { UnityEngine.Object.Destroy(_staticTexture); _staticTexture = null; }

            // Button materials are not owned by any GameObject, so they are destroyed one by one
            // and the list is emptied for the next spawn.
            foreach (Material m in _runtimeMaterials)
            {
                if (m != null) UnityEngine.Object.Destroy(m);
            }
            _runtimeMaterials.Clear();

            // Destroying the root takes the buttons, both screen quads, the labels and the box
            // collider with it.
            if (_monitorRoot != null)
            {
                UnityEngine.Object.Destroy(_monitorRoot);
                _monitorRoot = null;
            }

            if (_previewCamProp != null) { UnityEngine.Object.Destroy(_previewCamProp); _previewCamProp = null; }
            // Head props are removed on every rebuild too. SyncHeadCamProps recreates them on the
            // next Update for players who still qualify.
            foreach (KeyValuePair<int, GameObject> kvp in _headCamProps)
            {
                if (kvp.Value != null) UnityEngine.Object.Destroy(kvp.Value);
            }
            _headCamProps.Clear();

            // Only references are cleared here, because the objects behind them were children of
            // the destroyed root.
            _anchorTransform = null;
            _interactCollider = null;
            _screenRenderer = null;
            _screenMaterial = null;
            _labelText = null;
            _recText = null;
            _centerStatusText = null;
        }

        private void SpawnMonitorIfNeeded()
        {
            // Clearing first makes repeated calls safe, since they never stack a second monitor.
            // It also means a disabled mod or a disallowed scene ends with no monitor at all.
            DestroyMonitorInternal();

            if (!Plugin.Enabled.Value) return;
            if (!IsAllowedTruckScene()) return;

            // Anchor preference runs in order: safety spawn point, then healer, then screen text,
            // using the first whose instance exists.
            Transform anchor = null;
            if (TruckSafetySpawnPoint.instance != null) anchor = TruckSafetySpawnPoint.instance.transform;
            else if (TruckHealer.instance != null) anchor = TruckHealer.instance.transform;
            else if (TruckScreenText.instance != null) anchor = TruckScreenText.instance.transform;

            if (anchor == null)
            {
                Plugin.Log.LogWarning("Could not find truck anchor for HelmetCam CRT monitor.");
                return;
            }

            _anchorTransform = anchor;
            // If loading fails, the method returns with no root. Update then stops after syncing
            // props, and ApplyPlacement stays a no-op.
            _monitorRoot = ObjModelLoader.LoadEmbeddedMonitor("TruckHelmetCamCRT");
            if (_monitorRoot == null)
            {
                Plugin.Log.LogError("Failed to load embedded truck_crt_monitor.obj.");
                return;
            }
            // Local values are kept rather than world ones. ApplyPlacement then sets the real
            // offset, rotation and scale.
            _monitorRoot.transform.SetParent(anchor, false);

            ApplyPlacement();

            // Box in root-local space around the chassis body. The ray in SnapMonitorToCrosshair
            // must not stop on it, which is why that method disables it.
            BoxCollider col = _monitorRoot.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0.32f, 0.05f);
            col.size = new Vector3(0.68f, 0.64f, 0.52f);
            _interactCollider = col;

            // Button A (yellow/gold): NEXT (+1)
            CreatePressableButton("CRT_NextCamButton", new Vector3(-0.160f, 0.215f, 0.172f), new Vector3(0.095f, 0.044f, 0.024f), new Color(0.92f, 0.70f, 0.08f, 1.0f), () => OnMonitorAction(1));

            // Button B (matte black/gray): PREV (-1)
            CreatePressableButton("CRT_PrevCamButton", new Vector3(-0.030f, 0.215f, 0.172f), new Vector3(0.045f, 0.040f, 0.024f), new Color(0.32f, 0.36f, 0.39f, 1.0f), () => OnMonitorAction(-1));

            // Dark backing quad placed just behind the screen (z 0.1285 against 0.1300) and
            // slightly larger. It frames the picture and remains visible when the screen renderer
            // is switched off.
            GameObject offline = GameObject.CreatePrimitive(PrimitiveType.Quad);
            offline.name = "HelmetCamOfflineGlass";
            // The primitive's own collider is removed so raycasts and interaction land on the
            // chassis box collider instead.
            UnityEngine.Object.Destroy(offline.GetComponent<Collider>());
            offline.transform.SetParent(_monitorRoot.transform, false);
            offline.transform.localPosition = new Vector3(0f, 0.41f, 0.1285f);
            // The quad is turned 180° about Y so its visible face points along the root's +Z, the
            // same way as the live screen and the labels.
            offline.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            offline.transform.localScale = new Vector3(0.495f, 0.275f, 1f);
            // Falls back to Standard if the unlit shader is not found. The colour is set only if
            // the chosen shader exposes _Color.
            _offlineMaterial = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Standard"));
            if (_offlineMaterial.HasProperty("_Color")) _offlineMaterial.SetColor("_Color", new Color(0.030f, 0.045f, 0.060f, 1.0f));
            offline.GetComponent<MeshRenderer>().sharedMaterial = _offlineMaterial;

            // Live picture quad whose material shows the render texture, or the static material
            // during a burst.
            GameObject screen = GameObject.CreatePrimitive(PrimitiveType.Quad);
            screen.name = "HelmetCamScreen";
            UnityEngine.Object.Destroy(screen.GetComponent<Collider>());
            screen.transform.SetParent(_monitorRoot.transform, false);
            screen.transform.localPosition = new Vector3(0f, 0.41f, 0.1300f);
            screen.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            screen.transform.localScale = new Vector3(0.49f, 0.27f, 1f);
            _screenRenderer = screen.GetComponent<MeshRenderer>();

            // One unlit texture shader is shared by the live and static materials, so both show
            // their textures without scene lighting.
            Shader unlitTexture = Shader.Find("Unlit/Texture") ?? Shader.Find("Standard");
            _screenMaterial = new Material(unlitTexture);
            if (_screenMaterial.HasProperty("_Color")) _screenMaterial.SetColor("_Color", Color.white);
            _screenRenderer.sharedMaterial = _screenMaterial;

            // The noise is generated once per spawn. Update scrolls it by changing the texture
            // offset instead of regenerating it.
            _staticTexture = CreateStaticNoiseTexture();
            _staticMaterial = new Material(unlitTexture) { mainTexture = _staticTexture };
            if (_staticMaterial.HasProperty("_Color")) _staticMaterial.SetColor("_Color", Color.white);

            // The labels are flipped 180° like the screen, so root +X appears on the viewer's
            // left. The camera label therefore sits top-left and grows rightward from its pivot,
            // while the REC label sits top-right and grows leftward.
            _labelText = CreateScreenLabel("CamLabel", new Vector3(0.23f, 0.52f, 0.135f), new Vector2(0f, 1f), TMPro.TextAlignmentOptions.TopLeft, Color.white);
            _recText = CreateScreenLabel("RecLabel", new Vector3(-0.23f, 0.52f, 0.135f), new Vector2(1f, 1f), TMPro.TextAlignmentOptions.TopRight, new Color(1f, 0.22f, 0.18f));
            // The REC text starts hidden. Update turns it on only in the visible half of each
            // blink.
            _recText.text = "● REC";
            _recText.enabled = false;

            // Centred status text for toasts and offline messages. Its wrapped 0.46 by 0.25 box
            // fits inside the 0.49 by 0.27 screen.
            _centerStatusText = CreateScreenLabel("CenterStatus", new Vector3(0f, 0.410f, 0.136f), new Vector2(0.5f, 0.5f), TMPro.TextAlignmentOptions.Center, new Color(0.98f, 0.80f, 0.18f));
            _centerStatusText.fontSize = 0.42f;
            _centerStatusText.enableWordWrapping = true;
            _centerStatusText.rectTransform.sizeDelta = new Vector2(0.46f, 0.25f);
            _centerStatusText.enabled = false;

            // The camera object is not parented to the monitor. DontDestroyOnLoad keeps it across
            // scene loads, which is why teardown destroys it explicitly.
            GameObject camObj = new GameObject("TruckHelmetCam_Camera");
            UnityEngine.Object.DontDestroyOnLoad(camObj);
            _helmetCam = camObj.AddComponent<Camera>();
            // The camera is kept disabled so the engine never draws it on its own. Frames come
            // only from the Render call in RenderHelmetView.
            _helmetCam.enabled = false;

            // The point light moves with the camera. Its intensity and range here are the values
            // used when quality scaling is off.
            _lowLight = camObj.AddComponent<Light>();
            _lowLight.type = LightType.Point;
            _lowLight.color = new Color(0.85f, 0.95f, 1.00f, 1.0f);
            _lowLight.range = 7.5f;
            _lowLight.intensity = 0.65f;
            _lowLight.enabled = false;

            // This must come after the camera and screen material exist. The method returns early
            // without a camera, and only assigns the screen texture if the material is present.
            CreateOrReplaceRenderTexture();

            // A new monitor starts on the first player with fresh render and cycle timers.
            _currentIndex = 0;
            _renderTimer = 0f;
            _cycleTimer = 0f;
            Plugin.Log.LogInfo($"Spawned TruckHelmetCam CRT monitor anchored to '{anchor.name}'.");
        }

        /// <summary>
        /// Adds a coloured cube child to the chassis. Unlike the screen quads, its primitive
        /// collider is left in place. The press callback is handed to the CrtButton component, and
        /// the material is tracked for teardown.
        /// </summary>
        private void CreatePressableButton(string btnName, Vector3 localPos, Vector3 size, Color color, Action onPressed)
        {
            GameObject btn = GameObject.CreatePrimitive(PrimitiveType.Cube);
            btn.name = btnName;
            btn.transform.SetParent(_monitorRoot.transform, false);
            btn.transform.localPosition = localPos;
            btn.transform.localScale = size;

            MeshRenderer rend = btn.GetComponent<MeshRenderer>();
            Material mat = new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default"));
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.25f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.3f);
            rend.sharedMaterial = mat;
            // Tracking the material is what lets DestroyMonitorInternal free it later.
            _runtimeMaterials.Add(mat);

            CrtButton comp = btn.AddComponent<CrtButton>();
            comp.OnPressed = onPressed;
        }

        /// <summary>
        /// Steps the channel by delta (+1 or -1) using the player count at the moment of the press.
        /// With no players it does nothing.
        /// </summary>
        private void OnMonitorAction(int delta)
        {
            List<PlayerAvatar> players = GameDirector.instance?.PlayerList;
            if (players == null || players.Count == 0) return;
            CyclePlayer(delta, players.Count);
        }

        /// <summary>
        /// Borrows a font so the labels match the game. It tries the truck screen text first, then
        /// any world-space text, then any UI text. A null result leaves TextMeshPro's default font
        /// in place.
        /// </summary>
        private static TMPro.TMP_FontAsset FindGameFont()
        {
            if (TruckScreenText.instance != null)
            {
                TMPro.TMP_Text screenText = TruckScreenText.instance.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (screenText != null && screenText.font != null) return screenText.font;
            }

            // FindObjectOfType searches the loaded scene. Each label creation repeats this lookup.
            TMPro.TextMeshPro any = UnityEngine.Object.FindObjectOfType<TMPro.TextMeshPro>();
            if (any != null && any.font != null) return any.font;

            TMPro.TextMeshProUGUI anyUi = UnityEngine.Object.FindObjectOfType<TMPro.TextMeshProUGUI>();
            if (anyUi != null && anyUi.font != null) return anyUi.font;

            return null;
        }

        /// <summary>
        /// Creates a world-space text object on the chassis face. The pivot decides which corner
        /// the text grows from.
        /// </summary>
        private TMPro.TextMeshPro CreateScreenLabel(string objName, Vector3 localPos, Vector2 pivot, TMPro.TextAlignmentOptions align, Color color)
        {
            GameObject labelObj = new GameObject(objName);
            labelObj.transform.SetParent(_monitorRoot.transform, false);
            labelObj.transform.localPosition = localPos;
            // Flipped like the screen so the text reads correctly from the front.
            labelObj.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            TMPro.TextMeshPro tmp = labelObj.AddComponent<TMPro.TextMeshPro>();
            TMPro.TMP_FontAsset gameFont = FindGameFont();
            if (gameFont != null) tmp.font = gameFont;

            tmp.alignment = align;
            tmp.fontSize = 0.30f;
            tmp.fontStyle = TMPro.FontStyles.Bold;
            tmp.color = color;
            tmp.enableWordWrapping = false;
            tmp.rectTransform.pivot = pivot;
            // Wrapping is off, so a long name runs past the 0.36-wide box instead of breaking onto
            // a second line.
            tmp.rectTransform.sizeDelta = new Vector2(0.36f, 0.08f);
            return tmp;
        }

        /// <summary>
        /// Swaps in a texture at the configured size. The old one is detached from the camera
        /// before it is released.
        /// </summary>
        private void CreateOrReplaceRenderTexture()
        {
            if (_helmetCam == null) return;

            if (_renderTexture != null)
            {
                _helmetCam.targetTexture = null;
                _renderTexture.Release();
                UnityEngine.Object.Destroy(_renderTexture);
            }

            // Sizes are clamped to 128–640 by 72–360. For example, 1920 by 1080 becomes 640 by
            // 360, and 100 by 50 becomes 128 by 72. The texture gets a 16-bit depth buffer.
            int width = Mathf.Clamp(Plugin.ResolutionWidth.Value, 128, 640);
            int height = Mathf.Clamp(Plugin.ResolutionHeight.Value, 72, 360);
            _renderTexture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32)
            {
                filterMode = Plugin.PixelatedScreen.Value ? FilterMode.Point : FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            // The texture is created explicitly so it is ready before the camera is pointed at it.
            _renderTexture.Create();
            _helmetCam.targetTexture = _renderTexture;
            // Points the live screen at the new texture. Without this step the screen would keep
            // sampling the destroyed one.
            if (_screenMaterial != null) _screenMaterial.mainTexture = _renderTexture;
        }

        /// <summary>
        /// Per-frame order: sync props, handle hotkeys, count down the toast, apply the distance
        /// cut-off and channel keys, show static if a burst is running, auto-cycle, blink,
        /// throttle, set the status texts, then render.
        /// </summary>
        private void Update()
        {
            // With the mod disabled, nothing runs, including the prop sync.
            if (!Plugin.Enabled.Value) return;

            // Player-list accesses go through GameDirector, and an empty list stops the frame
            // before any monitor work.
            List<PlayerAvatar> players = GameDirector.instance?.PlayerList;
            if (players == null || players.Count == 0) return;

            // Keep per-player GoPro prop in sync regardless of monitor build state
            // (so cameras are visible even if monitor is somehow missing).
            SyncHeadCamProps(players);

            // Props are synced before this check, so they still appear when no monitor was built.
            if (_monitorRoot == null || _helmetCam == null) return;

            // Prefers the game's camera and falls back to Camera.main. Its position drives
            // distance, hotkey placement and the local player's view.
            Camera mainCam = GameDirector.instance?.MainCamera ?? Camera.main;
            if (mainCam == null) return;

            // F8 SNAP-TO-CROSSHAIR: raycast from the player's camera to surface,
            // move monitor root to hit point, rotate to face the player.
            if (Plugin.EnablePlacementHotkeys.Value
                && Plugin.SnapToCrosshairKey.Value != KeyCode.None
                && Input.GetKeyDown(Plugin.SnapToCrosshairKey.Value)
                && _anchorTransform != null)
            {
                // Reached only when placement hotkeys are enabled, a key is bound and an anchor
                // exists.
                SnapMonitorToCrosshair(mainCam);
            }

            // DEV: F6 = add $10K to round currency (DEBUG row).
            if (Plugin.EnableDevTestHotkeys.Value
                && Plugin.DevAddMoneyKey.Value != KeyCode.None
                && Input.GetKeyDown(Plugin.DevAddMoneyKey.Value))
            {
                try
                {
                    // Currency is handled in thousands, so +10 reads as +$10K. For example, a
                    // balance of 50 becomes 60 and the toast reads "NOW $60K".
                    int cur = SemiFunc.StatGetRunCurrency();
                    SemiFunc.StatSetRunCurrency(cur + 10);
                    _toastMessage = "DEV: +$10K (NOW $" + (cur + 10) + "K)";
                    _toastTimer = 2.5f;
                    Plugin.Log.LogInfo("[DEV F6] Added +$10K -> $" + (cur + 10) + "K");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[DEV F6] Failed: " + ex.Message);
                }
            }

            // DEV: F7 = SHIFT+F7 team card, F7 alone = single-player card (ignores Team Mode).
            if (Plugin.EnableDevTestHotkeys.Value
                && Plugin.DevSpawnUpgradeKey.Value != KeyCode.None
                && Input.GetKeyDown(Plugin.DevSpawnUpgradeKey.Value))
            {
                // Either Shift key selects the team variant of the box.
                bool spawnTeam = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                // The box spawns 1.1 units ahead of the camera and is turned to face back toward
                // it.
                Vector3 pos = mainCam.transform.position + mainCam.transform.forward * 1.1f;
                Quaternion rot = Quaternion.LookRotation(-mainCam.transform.forward, Vector3.up);
                GameObject box = HelmetCamShopUpgrade.SpawnUpgradeBox(pos, rot, spawnTeam);
                // The toast reports success or failure based on whether a box object came back.
                _toastMessage = box != null
                    ? (spawnTeam ? "DEV: SPAWNED\nTEAM HELMET CAMS" : "DEV: SPAWNED\nHELMET CAM")
                    : "DEV: SPAWN FAILED\n(CHECK LOG)";
                _toastTimer = 2.5f;
                Plugin.Log.LogInfo($"[DEV F7] SpawnUpgradeBox(team={spawnTeam}) -> {(box != null ? box.name : "null")}");
            }

            // DEV: F9 = Spawn standalone GoPro prop 0.65m in front of camera (for visual/scene iteration).
            if (Plugin.EnableDevTestHotkeys.Value
                && Plugin.DevSpawnPreviewCamKey.Value != KeyCode.None
                && Input.GetKeyDown(Plugin.DevSpawnPreviewCamKey.Value))
            {
                // The prop is loaded only once. Later presses just move the same object.
                if (_previewCamProp == null)
                    _previewCamProp = ObjModelLoader.LoadEmbeddedHeadCam("HelmetCamDevPreview");
                if (_previewCamProp != null)
                {
                    // Placed 0.65 units in front of the camera and turned toward it.
                    Vector3 pos = mainCam.transform.position + mainCam.transform.forward * 0.65f;
                    Quaternion rot = Quaternion.LookRotation(-mainCam.transform.forward, Vector3.up);
                    _previewCamProp.transform.SetPositionAndRotation(pos, rot);
                    _previewCamProp.SetActive(true);
                    Plugin.Log.LogInfo($"[DEV F9] Spawned 3D head cam preview at {pos}");
                }
            }

            // Periodically re-sync head-cam props in case players joined/left mid-round.
            _propSyncTimer += Time.deltaTime;
            // The timer resets to zero rather than subtracting one second, so each interval also
            // absorbs that frame's overshoot.
            if (_propSyncTimer >= 1.0f)
            {
                _propSyncTimer = 0f;
                SyncHeadCamProps(players);
            }

            // Counts down toward zero or below. The status block treats anything above zero as an
            // active toast.
            if (_toastTimer > 0f) _toastTimer -= Time.deltaTime;

            // Beyond the configured distance the frame ends here. There is no rendering, no key
            // handling and no burst countdown, and the screen keeps its last image.
            float distance = Vector3.Distance(mainCam.transform.position, _monitorRoot.transform.position);
            if (distance > Plugin.MaxRenderDistance.Value) return;

            // The channel keys only work within 6.5 units of the monitor.
            if (distance <= 6.5f)
            {
                // The else-if means only one of the two keys acts in a given frame.
                if (Input.GetKeyDown(Plugin.NextCamKey.Value)) CyclePlayer(1, players.Count);
                else if (Input.GetKeyDown(Plugin.PrevCamKey.Value)) CyclePlayer(-1, players.Count);
            }

            // A burst of 0.25 seconds lasts about 15 frames at 60 fps. Each frame shows the static
            // material with a new random offset and returns before any render.
            if (_staticTimer > 0f)
            {
                _staticTimer -= Time.deltaTime;
                if (_screenRenderer != null && _staticMaterial != null)
                {
                    _screenRenderer.enabled = true;
                    _screenRenderer.sharedMaterial = _staticMaterial;
                    _staticMaterial.mainTextureOffset = new Vector2(UnityEngine.Random.value, UnityEngine.Random.value);
                }
                return;
            }

            // The live material is restored on the first frame after a burst ends.
            if (_screenRenderer != null && _screenMaterial != null && _screenRenderer.sharedMaterial != _screenMaterial)
            {
                _screenRenderer.sharedMaterial = _screenMaterial;
            }

            // Auto-cycling needs a period above 0.5 seconds and more than one player. With a
            // 10-second period it advances once every 10 seconds.
            if (Plugin.AutoCycleSeconds.Value > 0.5f && players.Count > 1)
            {
                _cycleTimer += Time.deltaTime;
                if (_cycleTimer >= Plugin.AutoCycleSeconds.Value)
                {
                    _cycleTimer = 0f;
                    CyclePlayer(1, players.Count);
                    // As for a key press, a static burst comes before the new channel's first live frame.
                    if (_staticTimer > 0f) return;
                }
            }

            // The REC text is visible while floor(t × 2) is even, giving half a second on and half
            // a second off. At t = 0.3 it is shown; at t = 0.7 it is hidden.
            _blinkTimer += Time.deltaTime;
            if (_recText != null)
            {
                bool showScreen = _screenRenderer != null && _screenRenderer.enabled;
                _recText.enabled = showScreen && Plugin.ShowPlayerLabel.Value && (Mathf.FloorToInt(_blinkTimer * 2f) % 2 == 0);
            }

            // Defaults to level 1 when the index is out of range or the entry is null.
            int targetLevel = 1;
            if (_currentIndex >= 0 && _currentIndex < players.Count && players[_currentIndex] != null)
            {
                targetLevel = UnlockState.GetEffectiveCamLevel(players[_currentIndex], players);
            }

            // Level 0 = 5 fps; Lv1 = lowest bump, Lv5 = max refresh (only if upgrade active).
            int fpsThisFrame = Plugin.ScaleQualityWithLevel.Value && Plugin.UnlockModeConfig.Value != UnlockMode.Free
                ? (5 + (targetLevel * 5))
                : Mathf.Clamp(Plugin.RefreshFps.Value, 5, 60);
            // With quality scaling, fps = 5 + 5 × level, so level 3 gives 20 fps and a 0.05-second
            // interval. The clamp holds every case within 5–60 fps.
            float refreshInterval = 1f / Mathf.Clamp(fpsThisFrame, 5, 60);
            _renderTimer += Time.deltaTime;
            if (_renderTimer < refreshInterval) return;
            // Reset to zero, so the next frame waits a full interval.
            _renderTimer = 0f;

            // Wraps a stale index back to the first player after the list shrinks.
            if (_currentIndex < 0 || _currentIndex >= players.Count) _currentIndex = 0;
            PlayerAvatar target = players[_currentIndex];
            if (target == null) return;

            // Whether the TV is unlocked is judged for the whole list. Single view also needs the
            // selected player to own a cam.
            bool tvUnlocked = UnlockState.IsTvUnlocked(players);
            bool selectedHasCam = tvUnlocked && UnlockState.HasHelmetCam(target, players);
            // Quad view shows every player with a cam, so it needs only an unlocked TV.
            bool showLiveScreen = Plugin.QuadViewMode.Value ? tvUnlocked : selectedHasCam;

            // Disabling the live quad leaves the dark backing quad showing as a blank screen.
            if (_screenRenderer != null) _screenRenderer.enabled = showLiveScreen;

            // Priority runs from an active toast, to the locked TV message, to the selected player
            // having no cam. With none of these, the status text is hidden.
            if (_centerStatusText != null)
            {
                if (_toastTimer > 0f)
                {
                    _centerStatusText.enabled = true;
                    _centerStatusText.text = _toastMessage;
                }
                else if (!tvUnlocked)
                {
                    _centerStatusText.enabled = true;
                    // Which offline message appears depends on the unlock mode setting.
                    _centerStatusText.text = Plugin.UnlockModeConfig.Value == UnlockMode.AllMembersUnlocked ? "TV OFFLINE\nALL MEMBERS NEED HELMET CAM UPGRADE" : "TV OFFLINE\nBUY HELMET CAM UPGRADE IN SHOP";
                }
                else if (!showLiveScreen)
                {
                    _centerStatusText.enabled = true;
                    // Unnamed players fall back to a one-based label, so index 0 becomes "PLAYER
                    // 1".
                    string pname = string.IsNullOrEmpty(target.playerName) ? $"PLAYER {_currentIndex + 1}" : target.playerName;
                    _centerStatusText.text = pname + "\nNO HELMET CAM";
                }
                else
                {
                    _centerStatusText.enabled = false;
                }
            }

            if (_labelText != null)
            {
                // The label appears only with a live picture and the label option on.
                _labelText.enabled = Plugin.ShowPlayerLabel.Value && showLiveScreen;
                if (_labelText.enabled)
                {
                    string pname = string.IsNullOrEmpty(target.playerName) ? $"PLAYER {_currentIndex + 1}" : target.playerName;
                    // The level tag shows only with quality scaling. Level 3 gives " [L3]", and
                    // level 5 or above gives " [MAX]".
                    string lvl = Plugin.ScaleQualityWithLevel.Value && Plugin.UnlockModeConfig.Value != UnlockMode.Free
                        ? (targetLevel >= 5 ? " [MAX]" : $" [L{targetLevel}]")
                        : "";
                    // For example "CAM 2/4 Name [L3]", using a one-based index over the list size.
                    // Quad view overwrites this text.
                    _labelText.text = $"CAM {_currentIndex + 1}/{players.Count} {pname}{lvl}";
                }
            }

            // Without a live picture, the REC text is forced off even if the blink phase turned it
            // on.
            if (_recText != null && !showLiveScreen)
            {
                _recText.enabled = false;
            }

            if (showLiveScreen)
            {
                // Quad view renders its own player set, so the selected target is not drawn on its
                // own.
                if (Plugin.QuadViewMode.Value)
                {
                    RenderQuadView(players, mainCam);
                    return;
                }

                // Single view uses the full texture, with the clear behaviour taken from the main
                // camera.
                RenderHelmetView(target, mainCam, new Rect(0f, 0f, 1f, 1f), true);
            }
        }

        /// <summary>
        /// Makes a 64 by 64 grey noise tile with values from 0.08 to 0.72 and blue scaled by 1.05.
        /// Repeat wrapping lets Update shift the offset anywhere without edges showing, and point
        /// filtering keeps the grains sharp.
        /// </summary>
        private static Texture2D CreateStaticNoiseTexture()
        {
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat,
            };
            Color[] pixels = new Color[64 * 64];
            for (int i = 0; i < pixels.Length; i++)
            {
                float v = UnityEngine.Random.Range(0.08f, 0.72f);
                pixels[i] = new Color(v, v, v * 1.05f, 1f);
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Takes up to four players who own a cam, in list order. With none, nothing is drawn and
        /// the texture keeps its previous content.
        /// </summary>
        private void RenderQuadView(List<PlayerAvatar> players, Camera mainCam)
        {
            List<PlayerAvatar> camPlayers = new List<PlayerAvatar>(4);
            foreach (PlayerAvatar player in players)
            {
                if (player != null && UnlockState.HasHelmetCam(player, players))
                {
                    camPlayers.Add(player);
                    if (camPlayers.Count == 4) break;
                }
            }

            if (camPlayers.Count == 0) return;

            // Replaces the single-view label text set earlier in Update, showing how many of the
            // four quarters are in use.
            if (_labelText != null && _labelText.enabled)
                _labelText.text = $"QUAD VIEW ({camPlayers.Count}/4)";

            // A camera clears only its own viewport, so the whole texture is cleared first; else a
            // quarter with no player, and the empty parts of depth-only quarters, keep old frames.
            RenderTexture previousActive = RenderTexture.active;
            // RenderTexture.active is switched only for the clear and restored straight after, so
            // other rendering keeps its target.
            RenderTexture.active = _renderTexture;
            GL.Clear(true, true, mainCam.backgroundColor);
            RenderTexture.active = previousActive;

            // Viewport origin is bottom-left, so the order is top-left, top-right, bottom-left,
            // bottom-right. Players fill them in that order.
            Rect[] rects =
            {
                new Rect(0f, 0.5f, 0.5f, 0.5f),
                new Rect(0.5f, 0.5f, 0.5f, 0.5f),
                new Rect(0f, 0f, 0.5f, 0.5f),
                new Rect(0.5f, 0f, 0.5f, 0.5f),
            };

            // Only the first quarter passes true for clearTarget. The rest keep what is already on
            // the texture.
            for (int i = 0; i < camPlayers.Count; i++)
                RenderHelmetView(camPlayers[i], mainCam, rects[i], i == 0);
        }

        // ============================================================
        // HEAD-CAM PROP (3D GoPro mounted on every player's head)
        // ============================================================
        private void SyncHeadCamProps(List<PlayerAvatar> players)
        {
            // Collects the instance IDs of players still in the list, so props for anyone missing
            // can be removed afterwards.
            HashSet<int> alive = new HashSet<int>();

            foreach (PlayerAvatar player in players)
            {
                if (player == null) continue;
                // Props are keyed by the avatar's Unity instance ID.
                int id = player.GetInstanceID();
                alive.Add(id);

                // A prop is wanted only when the prop option is on and the player owns a cam.
                // Unwanted props are hidden rather than destroyed, so they can be shown again.
                bool wantsProp = Plugin.ShowHeadCamProp.Value && UnlockState.HasHelmetCam(player, players);
                if (!wantsProp)
                {
                    // Hide if previously spawned but no longer wanted (e.g. unpurchased).
                    if (_headCamProps.TryGetValue(id, out GameObject existing) && existing != null)
                        existing.SetActive(false);
                    continue;
                }

                // Anchor on visual skeleton top-head transform, falling back to the top-head attach point.
                // The full rig path is tried first; the top-head attach point is used if the path
                // is not found.
                Transform mount = player.playerAvatarVisuals?.transform.Find(HeadTopRigPath);
                // Falls back to the top-head attach point when the rig path does not resolve.
                if (mount == null)
                {
                    mount = player.playerAvatarVisuals?.attachPointTopHeadMiddle;
                }

                // With no mount, the player is skipped and nothing is created. The next sync tries
                // again.
                if (mount == null) continue;

                // Get existing prop or spawn a new one.
                GameObject propRoot;
                if (_headCamProps.TryGetValue(id, out propRoot) && propRoot != null)
                {
                    // A prop whose mount has changed is moved under the new mount, keeping its
                    // local offsets.
                    if (propRoot.transform.parent != mount) propRoot.transform.SetParent(mount, false);
                    if (!propRoot.activeSelf) propRoot.SetActive(true);
                }
                else
                {
                    // Each prop gets a name that includes its key. A failed load is skipped and
                    // retried on later syncs.
                    propRoot = ObjModelLoader.LoadEmbeddedHeadCam($"HelmetCamProp_{id}");
                    if (propRoot == null) continue;

                    // The rig head bone and the attach point sit at different heights, so they get
                    // offsets of 0.22 and 0.01 respectively.
                    bool isHeadTop = mount.name == "code_head_top";
                    propRoot.transform.SetParent(mount, false);
                    propRoot.transform.localPosition = isHeadTop
                        ? new Vector3(0f, 0.22f, 0.02f)
                        : new Vector3(0f, 0.01f, 0.02f);
                    propRoot.transform.localRotation = Quaternion.identity;

                    // Scale inversely to the mount chain's world scale so the prop keeps
                    // its intended size; the clamp avoids runaway values.
                    Vector3 ls = mount.lossyScale;
                    // Each axis gets 0.85 divided by the mount's world scale clamped to 0.25–4. A
                    // scale of 2 gives 0.425, a scale of 10 clamps to 4 and gives 0.2125, and a
                    // scale of 0.1 clamps to 0.25 and gives 3.4.
                    const float baseScale = 0.85f;
                    float counterX = baseScale / Mathf.Clamp(Mathf.Abs(ls.x), 0.25f, 4f);
                    float counterY = baseScale / Mathf.Clamp(Mathf.Abs(ls.y), 0.25f, 4f);
                    float counterZ = baseScale / Mathf.Clamp(Mathf.Abs(ls.z), 0.25f, 4f);
                    propRoot.transform.localScale = new Vector3(counterX, counterY, counterZ);

                    // The local player's prop goes on the PlayerVisualsLocal layer and only
                    // casts shadows; other players' props take the mount's layer.
                    bool isLocalPlayer = player == PlayerAvatar.instance || player.isLocal;
                    // ShadowsOnly means the local player's prop mesh itself is not drawn, only its
                    // shadow.
                    if (isLocalPlayer)
                    {
                        int localLayerIdx = LayerMask.NameToLayer("PlayerVisualsLocal");
                        foreach (Renderer r in propRoot.GetComponentsInChildren<Renderer>(true))
                        {
                            // NameToLayer returns -1 when the layer does not exist. In that case
                            // the renderer keeps its current layer.
                            if (localLayerIdx >= 0) r.gameObject.layer = localLayerIdx;
                            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
                        }
                    }
                    else
                    {
                        int mountLayer = mount.gameObject.layer;
                        foreach (Renderer r in propRoot.GetComponentsInChildren<Renderer>(true))
                        {
                            r.gameObject.layer = mountLayer;
                            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                        }
                    }

                    // The prop is recorded so later syncs reuse it instead of loading another
                    // copy.
                    _headCamProps[id] = propRoot;
                    Plugin.Log.LogInfo($"[HeadCamProp] Attached GoPro to '{player.playerName}' (isLocal={isLocalPlayer}, mount={mount.name}, lossyScale={ls}).");
                }
            }

            // Cleanup props for players who left the lobby.
            List<int> toRemove = null;
            // Props for IDs absent from this pass are destroyed. Their keys are gathered first
            // because a dictionary cannot be changed while it is being enumerated.
            foreach (KeyValuePair<int, GameObject> kvp in _headCamProps)
            {
                if (!alive.Contains(kvp.Key))
                {
                    if (kvp.Value != null) UnityEngine.Object.Destroy(kvp.Value);
                    if (toRemove == null) toRemove = new List<int>();
                    toRemove.Add(kvp.Key);
                }
            }
            if (toRemove != null)
            {
                foreach (int id in toRemove) _headCamProps.Remove(id);
            }
        }

        // ============================================================
        // F8 SNAP-TO-CROSSHAIR
        // ============================================================
        private void SnapMonitorToCrosshair(Camera mainCam)
        {
            // Moves the monitor onto whatever surface the crosshair points at, then turns it to
            // face the player and writes the result to configuration.
            if (_anchorTransform == null || _monitorRoot == null) return;

            // Temporarily disable our own collider so the ray doesn't self-hit.
            bool prevColliderState = _interactCollider != null && _interactCollider.enabled;
            // The previous enabled state is restored in the finally block even if the raycast or
            // config save throws.
            if (_interactCollider != null) _interactCollider.enabled = false;

            try
            {
                // Cast from center of camera along forward. Range plenty for truck interior.
                // RaycastAll returns hits in no set order, so they are sorted nearest first below.
                RaycastHit[] hits = Physics.RaycastAll(mainCam.transform.position, mainCam.transform.forward, 8f, Physics.AllLayers, QueryTriggerInteraction.Ignore);

                // Nearest hit first, so the first surface that passes the filters wins.
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

                foreach (RaycastHit hit in hits)
                {
                    // Skip our own monitor (children).
                    if (hit.collider == null) continue;
                    // Hits on the monitor's own parts and on the local player's body are skipped.
                    if (hit.collider.transform.IsChildOf(_monitorRoot.transform)) continue;
                    if (PlayerAvatar.instance != null && hit.collider.transform.IsChildOf(PlayerAvatar.instance.transform)) continue;

                    // Convert hit point into anchor-local space.
                    Vector3 localHit = _anchorTransform.InverseTransformPoint(hit.point);

                    // Auto-yaw: face player. Compute flat direction from hit to camera and project to anchor yaw.
                    Vector3 toPlayerWorld = mainCam.transform.position - hit.point;
                    // Flattening to the horizontal plane makes the turn a pure yaw with no tilt
                    // toward the camera height.
                    toPlayerWorld.y = 0f;
                    float anchorYawWorld = _anchorTransform.eulerAngles.y;
                    float targetYaw;
                    // When the camera is almost directly above the hit, the direction is too short
                    // to use, so yaw falls back to 0.
                    if (toPlayerWorld.sqrMagnitude > 0.001f)
                    {
                        Quaternion lookQ = Quaternion.LookRotation(toPlayerWorld.normalized, Vector3.up);
                        targetYaw = lookQ.eulerAngles.y;
                    }
                    else
                    {
                        targetYaw = 0f;
                    }
                    // Gives the signed shortest difference in the range -180 to 180. An anchor yaw
                    // of 350 and a target of 20 give 30.
                    float desiredRotY = Mathf.DeltaAngle(anchorYawWorld, targetYaw);

                    // Persist values to config.
                    Plugin.OffsetX.Value = (float)Math.Round(localHit.x, 4);
                    Plugin.OffsetY.Value = (float)Math.Round(localHit.y, 4);
                    Plugin.OffsetZ.Value = (float)Math.Round(localHit.z, 4);
                    Plugin.RotY.Value    = (float)Math.Round(desiredRotY, 1);
                    Plugin.PitchX.Value  = 0f;
                    Plugin.Instance.Config.Save();

                    // Applies the freshly saved values to the live monitor immediately.
                    ApplyPlacement();
                    Plugin.Log.LogInfo($"[F8 SNAP] Anchor='{_anchorTransform.name}' LocalPos=({Plugin.OffsetX.Value}, {Plugin.OffsetY.Value}, {Plugin.OffsetZ.Value}) RotY={Plugin.RotY.Value}");
                    return;
                }

                Plugin.Log.LogWarning("[F8 SNAP] No surface hit within 8m.");
            }
            finally
            {
                // Restores the collider's previous state, whether or not a hit was found.
                if (_interactCollider != null) _interactCollider.enabled = prevColliderState;
            }
        }

        /// <summary>
        /// Wraps the index in both directions. With a count of 4, index 0 and delta -1 give (0 - 1
        /// + 4) % 4 = 3, and index 3 with delta +1 gives 0. Adding the count keeps the left side
        /// non-negative, since C#'s % keeps the sign.
        /// </summary>
        private void CyclePlayer(int delta, int count)
        {
            if (count <= 0) return;
            _currentIndex = (_currentIndex + delta + count) % count;
            _cycleTimer = 0f;
            // The 0.25-second burst applies to manual and automatic switches alike.
            if (Plugin.StaticBurstOnSwitch.Value) _staticTimer = 0.25f;
        }

        /// <summary>
        /// Reflected once, with either public or non-public visibility. An absent field leaves
        /// null, so TryGetClientCamera then reports no camera.
        /// </summary>
        private static readonly FieldInfo ClientCamValidField = typeof(PlayerAvatar).GetField("clientCameraStateValid", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        private static readonly FieldInfo ClientCamPosField = typeof(PlayerAvatar).GetField("clientCameraPosition", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        private static readonly FieldInfo ClientCamRotField = typeof(PlayerAvatar).GetField("clientCameraRotation", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// Reads a player's replicated camera pose. It succeeds only when the valid flag is a true
        /// bool and both values have the expected types.
        /// </summary>
        private static bool TryGetClientCamera(PlayerAvatar target, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;

            object validObj = ClientCamValidField?.GetValue(target);
            // The pattern match rejects both a null result and a non-bool value.
            if (!(validObj is bool valid) || !valid) return false;

            object posObj = ClientCamPosField?.GetValue(target);
            object rotObj = ClientCamRotField?.GetValue(target);
            if (posObj is Vector3 p && rotObj is Quaternion r)
            {
                pos = p;
                rot = r;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Points the helmet camera at one player's viewpoint and draws a single frame into the
        /// given viewport rectangle of the shared texture.
        /// </summary>
        private void RenderHelmetView(PlayerAvatar target, Camera mainCam, Rect viewportRect, bool clearTarget)
        {
            if (_helmetCam == null || _renderTexture == null) return;

            // The level is judged against the current player list, with an empty list used when
            // none is available.
            int effLevel = UnlockState.GetEffectiveCamLevel(target, GameDirector.instance?.PlayerList ?? new List<PlayerAvatar>());

            bool scaleQuality = Plugin.ScaleQualityWithLevel.Value && Plugin.UnlockModeConfig.Value != UnlockMode.Free;
            // Field of view is 69 + 5 × level, so level 1 gives 74 and level 5 gives 94.
            float fieldOfView = scaleQuality
                ? 69f + (effLevel * 5f)
                : Plugin.FieldOfView.Value;

            // Far plane distances by level are 30, 45, 60 and 80. Level 0 and levels above 4 get
            // 110.
            float farPlane = scaleQuality
                ? (effLevel switch { 1 => 30f, 2 => 45f, 3 => 60f, 4 => 80f, _ => 110f })
                : Plugin.FarClipPlane.Value;

            // Only the first viewport clears fully; later quad viewports clear depth only.
            _helmetCam.cullingMask = mainCam.cullingMask;
            // The first viewport clears as the main camera does; later quad viewports clear depth
            // only, on the texture RenderQuadView cleared, so quadrants drawn earlier are kept.
            _helmetCam.clearFlags = clearTarget ? mainCam.clearFlags : CameraClearFlags.Depth;
            _helmetCam.backgroundColor = mainCam.backgroundColor;
            _helmetCam.fieldOfView = fieldOfView;
            _helmetCam.nearClipPlane = 0.1f;
            _helmetCam.farClipPlane = farPlane;
            // The viewport rectangle decides which part of the texture this render fills. The full
            // rectangle covers it all.
            _helmetCam.rect = viewportRect;
            _helmetCam.targetTexture = _renderTexture;

            if (_lowLight != null)
            {
                // Light intensity follows the same level mapping, with level 0 falling into the
                // 1.75 default. Range is 5 + 2.5 × level, so level 2 gives 10.
                _lowLight.intensity = scaleQuality
                    ? (effLevel switch { 1 => 0.35f, 2 => 0.65f, 3 => 1.0f, 4 => 1.35f, _ => 1.75f })
                    : 0.65f;
                _lowLight.range = scaleQuality ? 5f + (effLevel * 2.5f) : 7.5f;
            }

            // Use the death head pose when the player is dead/disabled.
            bool showDeathCam = target.deadSet || target.isDisabled;
            Quaternion rot;
            Vector3 pos;

            // A dead or disabled player's view comes from their death head, pushed 0.08 units
            // along its forward axis.
            if (showDeathCam && target.playerDeathHead != null)
            {
                // Death head-cam: use death head transform.
                Transform deathHead = target.playerDeathHead.transform;
                rot = deathHead.rotation;
                pos = deathHead.position + rot * Vector3.forward * 0.08f;
            }
            else if (target == PlayerAvatar.instance)
            {
                // The local player is filmed from the main camera itself.
                rot = mainCam.transform.rotation;
                // 12cm GoPro-mount nudge.
                pos = mainCam.transform.position + rot * Vector3.forward * 0.12f;
            }
            else if (TryGetClientCamera(target, out Vector3 cPos, out Quaternion cRot))
            {
                // Remote players use their replicated camera pose when it is valid.
                rot = cRot;
                pos = cPos + rot * Vector3.forward * 0.12f;
            }
            else if (target.playerAvatarVisuals != null && target.playerAvatarVisuals.attachPointTopHeadMiddle != null)
            {
                // Next fallback: head attach point, preferring the head-up rotation where it
                // exists.
                Transform headMiddle = target.playerAvatarVisuals.attachPointTopHeadMiddle;
                rot = target.playerAvatarVisuals.headUpTransform != null
                    ? target.playerAvatarVisuals.headUpTransform.rotation : headMiddle.rotation;
                pos = headMiddle.position + rot * Vector3.forward * 0.12f;
            }
            else
            {
                // Last resort: the avatar root, raised 1.3 units, facing the body's direction.
                rot = target.transform.rotation;
                pos = target.transform.position + Vector3.up * 1.3f;
            }

            _helmetCam.transform.SetPositionAndRotation(pos, rot);

            // Hide the player's own meshParent while rendering (not during death-cam).
            GameObject originalMesh = !showDeathCam && target.playerAvatarVisuals != null ? target.playerAvatarVisuals.meshParent : null;
            // Records whether the mesh was active so the finally block only re-enables what this
            // method switched off.
            bool meshWasActive = originalMesh != null && originalMesh.activeSelf;

            // Holds only renderers this method disabled, so ones already off stay off.
            List<Renderer> suppressedRenderers = null;
            try
            {
                if (originalMesh != null && meshWasActive)
                {
                    // Hides the player's own body so it does not block the camera placed inside
                    // the head.
                    originalMesh.SetActive(false);
                }

                // Disable every enabled renderer under the death head so the death-cam
                // doesn't see its own head.
                if (showDeathCam && target.playerDeathHead != null)
                {
                    // Collects enabled renderers under the death head so the death-cam does not
                    // film its own head.
                    suppressedRenderers = new List<Renderer>();
                    foreach (Renderer r in target.playerDeathHead.GetComponentsInChildren<Renderer>(false))
                    {
                        if (!r.enabled) continue;
                        r.enabled = false;
                        suppressedRenderers.Add(r);
                    }
                }

                // Low-light point light on the helmet camera, only during the render.
                if (_lowLight != null && Plugin.LowLightBoost.Value)
                {
                    // The light turns on only when the low-light boost option is set.
                    _lowLight.enabled = true;
                }

                // Render draws synchronously into the target texture within the current viewport
                // rectangle.
                _helmetCam.Render();
            }
            finally
            {
                // Always switches the light off and restores the mesh and the suppressed
                // renderers, even if Render throws.
                if (_lowLight != null)
                {
                    _lowLight.enabled = false;
                }

                if (originalMesh != null && meshWasActive)
                {
                    originalMesh.SetActive(true);
                }
                if (suppressedRenderers != null)
                {
                    foreach (Renderer r in suppressedRenderers)
                    {
                        if (r != null) r.enabled = true;
                    }
                }
            }
        }
    }
}
