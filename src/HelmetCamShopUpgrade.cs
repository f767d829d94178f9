/*
 * Registers a helmet-camera upgrade pickup with REPOLib, controls how often it shows up in the
 * shop, and applies its levels when it is used. On the first run start, a Harmony prefix clones a
 * vanilla upgrade prefab into an individual variant and a team variant, and gives each a generated
 * box mesh with textures. The unlock-mode config decides which variant is enabled and which item
 * the REPOLib upgrade is tied to. A postfix on the shop's item gathering then adds the active item
 * to the upgrade pool or removes it, based on a configured percentage. HelmetCamUpgradeTrigger
 * sits on each cloned prefab and, when the item is consumed, adds levels to the local player or to
 * every listed player. Registration never reruns, so SyncShopItemAvailability must be called after
 * the mode changes.
 */
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine.Events;
using System;

namespace TruckHelmetCams;

/// <summary>
/// The class-level HarmonyPatch attribute lets Harmony find the methods below that carry their own
/// target and prefix or postfix attributes.
/// </summary>
[HarmonyPatch]
internal static class HelmetCamShopUpgrade
{
    /// <summary>
    /// Key under which the upgrade is registered with REPOLib through Upgrades.RegisterUpgrade.
    /// </summary>
    public const string UpgradeId = "HelmetCam";
    /// <summary>
    /// Set before the try block, so RunStartStats runs the registration body at most once per
    /// process, and a failed attempt is not retried.
    /// </summary>
    private static bool _registered;
    private static Texture2D _boxTexture;          // cached embedded texture (individual)
    private static Texture2D _teamBoxTexture;      // cached embedded texture (team)

    /// <summary>
    /// Stays null if no variant item was built for the mode at registration; GetPlayerLevel then
    /// returns 0 and the trigger does nothing.
    /// </summary>
    public static PlayerUpgrade Upgrade { get; private set; }

    /// <summary>
    /// Both variants are built and registered whatever the mode; each stays null if its cloned
    /// prefab lacked ItemAttributes or an item.
    /// </summary>
    public static Item IndividualUpgradeItem { get; private set; }
    public static Item TeamUpgradeItem { get; private set; }

    /// <summary>Item for the currently-active unlock mode (individual or team share).</summary>
    public static Item UpgradeItem =>
        Plugin.UnlockModeConfig.Value == UnlockMode.TeamShare
            ? TeamUpgradeItem
            : IndividualUpgradeItem;

    // ---------- Register the shop item via REPOLib ----------
    // Runs once, on the first run start: clones a vanilla upgrade prefab into an
    // individual and a team variant and registers both.
    [HarmonyPatch(typeof(StatsManager), "RunStartStats")]
    [HarmonyPrefix]
    private static void RegisterUpgradePrefix()
    {
        if (_registered) return;
        _registered = true;

        try
        {
            // Clone a vanilla PlayerUpgrade prefab (item is registered via REPOLib)
            var sourcePrefab = Resources.Load<GameObject>("Items/Item Upgrade Map Player Count")
                            ?? Resources.Load<GameObject>("Items/Item Upgrade Player Health");
            // Both prefab paths are tried in order; if neither loads, nothing is registered and
            // the guard flag is already set.
            if (sourcePrefab == null)
            {
                Plugin.Log.LogError("[ShopUpgrade] Could not find vanilla upgrade prefab in Resources/Items/.");
                return;
            }

            // Clones parented under this inactive object stay inactive in the hierarchy until
            // spawned, and DontDestroyOnLoad keeps them alive across scene loads.
            var holder = new GameObject("TruckHelmetCams_PrefabHolder");
            holder.SetActive(false); // never auto-spawned; only spawned programmatically
            UnityEngine.Object.DontDestroyOnLoad(holder);

            // Individual variant is disabled in team mode, and vice versa. Free mode
            // disables both.
            bool teamMode = Plugin.UnlockModeConfig.Value == UnlockMode.TeamShare;
            bool freeMode = Plugin.UnlockModeConfig.Value == UnlockMode.Free;
            // Truth table: Individual mode enables only the individual variant, TeamShare enables
            // only the team variant, and Free disables both.
            IndividualUpgradeItem = RegisterVariant(sourcePrefab, holder.transform,
                isTeam: false, disabledInShop: teamMode || freeMode);
            TeamUpgradeItem = RegisterVariant(sourcePrefab, holder.transform,
                isTeam: true, disabledInShop: !teamMode || freeMode);

            // Upgrade tracking + logging
            var upgradeItem = teamMode ? TeamUpgradeItem : IndividualUpgradeItem;
            // In Free mode teamMode is false, so the upgrade is still registered against the
            // individual item even though that item is hidden from the shop.
            if (upgradeItem != null)
            {
                Upgrade = Upgrades.RegisterUpgrade(UpgradeId, upgradeItem, (player, level) =>
                {
                    Plugin.Log.LogInfo($"[ShopUpgrade] Loaded HelmetCam level={level} for {player?.playerName}");
                }, (player, level) =>
                {
                    Plugin.Log.LogInfo($"[ShopUpgrade] Upgraded HelmetCam level={level} for {player?.playerName}");
                });
            }

            Plugin.Log.LogInfo("[ShopUpgrade] Registered 'Helmet Cam' (teal) + 'Team Helmet Cams' (purple) with REPOLib.");
        }
        catch (Exception ex)
        {
            // Any exception while cloning or registering is logged and swallowed, so the run
            // starts without the item.
            Plugin.Log.LogError($"[ShopUpgrade] Failed to register shop upgrade: {ex}");
        }
    }

    /// <summary>Clone the vanilla upgrade prefab into a distinct, registered item variant.</summary>
    private static Item RegisterVariant(GameObject vanillaPrefab, Transform holder,
        bool isTeam, bool disabledInShop)
    {
        // Independent prefab + Item asset per variant (cloning one shared asset made
        // both variants display "Can't be brought now!").
        var prefab = UnityEngine.Object.Instantiate(vanillaPrefab, holder);
        var itemAttributes = prefab.GetComponent<ItemAttributes>();
        // On this early return the cloned prefab stays under the holder but is never registered.
        if (itemAttributes == null || itemAttributes.item == null) return null;

        // The Item asset is cloned so the edits below don't change the vanilla item the source
        // prefab points to.
        var item = UnityEngine.Object.Instantiate(itemAttributes.item);
        item.name = isTeam ? "Item Upgrade Team Helmet Cams" : "Item Upgrade Helmet Cam";
        item.itemName = isTeam ? "Team Helmet Cams" : "Helmet Cam";
        // Sets the field named itemNameLocalized to null through reflection, whatever its
        // visibility; if no such field exists, the null-conditional skips the call.
        typeof(Item).GetField("itemNameLocalized",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
            ?.SetValue(item, null);

        item.description = isTeam
            ? "Unlocks live helmet cameras for the entire team on the Truck CRT monitor."
            : "Mounts a live helmet camera streamed to the Truck CRT monitor.";
        item.itemType = SemiFunc.itemType.item_upgrade;
        item.itemVolume = SemiFunc.itemVolume.upgrade;
        // The individual variant's shop stock comes from config; the team variant appears at most
        // once per shop.
        item.maxAmountInShop = isTeam ? 1 : Plugin.MaxInShop.Value;
        item.maxAmount = isTeam ? 5 : 20;
        item.maxPurchase = true;
        item.maxPurchaseAmount = isTeam ? 5 : 20;
        // This flag is what the shop postfix checks and what SyncShopItemAvailability rewrites
        // later.
        item.disabled = disabledInShop;
        if (item.value != null)
        {
            // The value asset is cloned as well, so the price range set here doesn't change the
            // vanilla item's prices.
            var value = UnityEngine.Object.Instantiate(item.value);
            value.valueMin = isTeam ? Plugin.TeamUpgradePriceMin.Value
                                     : Plugin.UpgradePriceMin.Value;
            value.valueMax = isTeam ? Plugin.TeamUpgradePriceMax.Value
                                     : Plugin.UpgradePriceMax.Value;
            item.value = value;
        }

        prefab.name = item.name;
        // The prefab now points at the cloned Item, and that is what gets registered below.
        itemAttributes.item = item;

        // Strip vanilla stock upgrade behaviours; our variant-aware trigger applies
        // the right reward.
        foreach (var mb in prefab.GetComponents<MonoBehaviour>())
        {
            if (mb == null) continue;
            var n = mb.GetType().Name;
            // A type name such as ItemUpgradeMapPlayerCount starts with the prefix and differs
            // from it, so it is destroyed; the base ItemUpgrade is kept because the trigger hooks
            // its upgradeEvent.
            if (n.StartsWith("ItemUpgrade", StringComparison.Ordinal) && n != "ItemUpgrade")
                UnityEngine.Object.DestroyImmediate(mb);
        }

        // The team flag set here is a serialized public field, so spawned copies of the prefab
        // keep it.
        var trigger = prefab.AddComponent<HelmetCamUpgradeTrigger>();
        trigger.isTeamUpgrade = isTeam;
        var itemUpgrade = prefab.GetComponent<ItemUpgrade>();
        if (itemUpgrade != null)
        {
            itemUpgrade.isPlayerUpgrade = true;
            // A fresh UnityEvent drops any listeners the vanilla event carried, leaving the
            // trigger's handler as the only one; the trigger's Awake adds it again on each
            // instance.
            itemUpgrade.upgradeEvent = new UnityEngine.Events.UnityEvent();
            itemUpgrade.upgradeEvent.AddListener(trigger.OnUpgradeConsumed);
        }

        // Artwork is applied before registration, so the registered prefab carries the new mesh
        // and materials.
        ApplyCustomBoxArtwork(prefab, isTeam);
        Items.RegisterItem(itemAttributes);
        return item;
    }

    // Replace the pickup's mesh with a low-poly box: the embedded artwork on the
    // faces across the long axis, procedural cardboard on the others.
    private static void ApplyCustomBoxArtwork(GameObject prefab, bool isTeamMode)
    {
        // This expects a child named "Mesh"; without it, its renderer, its filter or a mesh, the
        // vanilla look stays as it is.
        var meshTransform = prefab.transform.Find("Mesh");
        if (meshTransform == null) return;
        var renderer = meshTransform.GetComponent<MeshRenderer>();
        var meshFilter = meshTransform.GetComponent<MeshFilter>();
        if (renderer == null || meshFilter == null || meshFilter.sharedMesh == null) return;

        // Bounds are read before the mesh is replaced, so the generated box keeps the vanilla
        // model's size and placement.
        var bounds = meshFilter.sharedMesh.bounds;
        var tex = LoadEmbeddedUpgradeTexture(isTeamMode);
        // With no texture the method stops before the mesh swap, so the vanilla mesh and materials
        // stay.
        if (tex == null) return;

        meshFilter.sharedMesh = BuildUpgradeBoxMesh(bounds);
        // Falls back to Unlit/Texture when the Standard shader can't be found.
        var shader = Shader.Find("Standard") ?? Shader.Find("Unlit/Texture");
        var frontMat = new Material(shader) { name = "HelmetCamUpgrade_Front" };
        frontMat.mainTexture = tex;
        if (frontMat.HasProperty("_Color")) frontMat.SetColor("_Color", Color.white);
        if (frontMat.HasProperty("_Glossiness")) frontMat.SetFloat("_Glossiness", 0.14f);
        if (frontMat.HasProperty("_Metallic")) frontMat.SetFloat("_Metallic", 0.04f);

        // Remaining faces: procedural cardboard (cyan, or violet for the team variant).
        var sideTex = CreateCardboardTexture(isTeamMode);
        var sideMat = new Material(shader) { name = "HelmetCamUpgrade_Side" };
        sideMat.mainTexture = sideTex;
        if (sideMat.HasProperty("_Color")) sideMat.SetColor("_Color", Color.white);
        if (sideMat.HasProperty("_Glossiness")) sideMat.SetFloat("_Glossiness", 0.14f);
        if (sideMat.HasProperty("_Metallic")) sideMat.SetFloat("_Metallic", 0.04f);

        // Material order matches the submesh indices: 0 is the artwork faces and 1 is the
        // cardboard faces.
        renderer.sharedMaterials = new Material[] { frontMat, sideMat };
    }

    private static Mesh BuildUpgradeBoxMesh(Bounds b)
    {
        var min = b.min; var max = b.max;
        // If x is the longest dimension, the z faces carry the artwork; otherwise the x faces.
        bool xLongest = (max.x - min.x) >= (max.z - min.z);
        // Six faces of four vertices make 24 vertices; the artwork list takes two faces of six
        // indices (12), and the side list takes up to four faces (24).
        var buffers = new MeshBuffers
        {
            verts = new List<Vector3>(24),
            uvs = new List<Vector2>(24),
            norms = new List<Vector3>(24)
        };
        var front = new List<int>(12);
        var side = new List<int>(24);

        // front (+z)
        Quad(new Vector3(max.x, min.y, max.z), new Vector3(min.x, min.y, max.z),
             new Vector3(min.x, max.y, max.z), new Vector3(max.x, max.y, max.z),
             Vector3.forward, xLongest ? front : side, ref buffers);
        // back (-z)
        Quad(new Vector3(min.x, min.y, min.z), new Vector3(max.x, min.y, min.z),
             new Vector3(max.x, max.y, min.z), new Vector3(min.x, max.y, min.z),
             Vector3.back, xLongest ? front : side, ref buffers);
        // right (+x)
        Quad(new Vector3(max.x, min.y, min.z), new Vector3(max.x, min.y, max.z),
             new Vector3(max.x, max.y, max.z), new Vector3(max.x, max.y, min.z),
             Vector3.right, xLongest ? side : front, ref buffers);
        // left (-x)
        Quad(new Vector3(min.x, min.y, max.z), new Vector3(min.x, min.y, min.z),
             new Vector3(min.x, max.y, min.z), new Vector3(min.x, max.y, max.z),
             Vector3.left, xLongest ? side : front, ref buffers);
        // top (+y)
        Quad(new Vector3(min.x, max.y, min.z), new Vector3(max.x, max.y, min.z),
             new Vector3(max.x, max.y, max.z), new Vector3(min.x, max.y, max.z),
             Vector3.up, side, ref buffers);
        // bottom (-y)
        Quad(new Vector3(min.x, min.y, max.z), new Vector3(max.x, min.y, max.z),
             new Vector3(max.x, min.y, min.z), new Vector3(min.x, min.y, min.z),
             Vector3.down, side, ref buffers);

        // Vertices are set before triangles because SetTriangles checks indices against the vertex
        // count.
        var mesh = new Mesh { name = "HelmetCamUpgradeBox" };
        mesh.SetVertices(buffers.verts);
        mesh.SetUVs(0, buffers.uvs);
        mesh.SetNormals(buffers.norms);
        // Two submeshes, one per material assigned in ApplyCustomBoxArtwork.
        mesh.subMeshCount = 2;
        mesh.SetTriangles(front, 0);
        mesh.SetTriangles(side, 1);
        // The recalculated bounds match the source bounds, since the box corners are exactly its
        // min and max.
        mesh.RecalculateBounds();
        return mesh;
    }

    // Procedural 64x64 cardboard: Perlin-noise tint between a base and a shade
    // colour with a darker border; cyan for the individual variant, violet for team.
    private static Texture2D CreateCardboardTexture(bool isTeamMode)
    {
        // Mipmaps are enabled, so Apply below also generates them.
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true);
        tex.filterMode = FilterMode.Point;
        tex.wrapMode = TextureWrapMode.Repeat;
        Color baseC = isTeamMode
            ? new Color(0.40f, 0.16f, 0.56f, 1f)   // violet
            : new Color(0.06f, 0.44f, 0.50f, 1f);  // cyan
        Color shadeC = isTeamMode
            ? new Color(0.20f, 0.07f, 0.30f, 1f)
            : new Color(0.03f, 0.22f, 0.27f, 1f);
        var pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // Worked example: an interior pixel with n=0.5 gives a lerp factor of
                // (0.15×0.9)=0.135, which is mostly the base colour; n at or below 0.35 clamps to
                // 0, giving pure base.
                float n = Mathf.PerlinNoise(x * 0.14f + 7.1f, y * 0.14f + 3.4f);
                // Forms a 3-pixel frame (indices 0–2 and 61–63 on each axis); the added 0.55 moves
                // that same n=0.5 pixel to 0.685, close to the shade colour.
                float border = (x < 3 || x >= 61 || y < 3 || y >= 61) ? 0.55f : 0f;
                pixels[y * 64 + x] = Color.Lerp(baseC, shadeC, Mathf.Clamp01((n - 0.35f) * 0.9f + border));
            }
        tex.SetPixels(pixels);
        // Apply uploads the pixel array to the GPU; without it the texture stays blank.
        tex.Apply();
        return tex;
    }

    // Embedded upgrade-box artwork, cached per variant.
    private static Texture2D LoadEmbeddedUpgradeTexture(bool isTeamMode)
    {
        // Only successful decodes are cached, so after a miss each later call scans the resources
        // again.
        if (isTeamMode && _teamBoxTexture != null) return _teamBoxTexture;
        if (!isTeamMode && _boxTexture != null) return _boxTexture;

        string wantedFile = isTeamMode ? "team_helmet_cam_upgrade.png" : "helmet_cam_upgrade.jpg";
        var asm = Assembly.GetExecutingAssembly();
        foreach (var name in asm.GetManifestResourceNames())
        {
            // Matched by suffix, ignoring case, because manifest resource names carry a namespace
            // or folder prefix before the file name.
            if (!name.EndsWith(wantedFile, StringComparison.OrdinalIgnoreCase)) continue;

            using var stream = asm.GetManifestResourceStream(name);
            // A null stream ends the search at once and returns null, with no fallback to the
            // individual art.
            if (stream == null) return null;
            using var ms = new System.IO.MemoryStream();
            stream.CopyTo(ms);
            // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image's dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            // If decoding fails, the loop moves on to any further resource whose name ends the
            // same way.
            if (tex.LoadImage(ms.ToArray()))
            {
                if (isTeamMode) _teamBoxTexture = tex;
                else _boxTexture = tex;
                return tex;
            }
        }

        // Team embedded PNG missing? Fall back to individual tile so the prefab still has art.
        return isTeamMode ? LoadEmbeddedUpgradeTexture(false) : null;
    }

    // ---------- Shop spawn chance ----------
    [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
    [HarmonyPostfix]
    private static void ShopSpawnChancePostfix(ShopManager __instance)
    {
        // If the pool is missing, the shop list is left unchanged.
        if (__instance == null || __instance.potentialItemUpgrades == null) return;

        var active = UpgradeItem;
        // A disabled item, for example in Free mode, is neither added nor removed.
        if (active == null || active.disabled) return;

        // Worked example: a config value of 150 clamps to 100 and the item is guaranteed; a value
        // of -5 clamps to 0 and the item is always removed.
        int chance = Mathf.Clamp(Plugin.ShopSpawnChance.Value, 0, 100);
        if (chance >= 100)
        {
            // The Contains check keeps the item from appearing in the pool twice.
            if (!__instance.potentialItemUpgrades.Contains(active))
                __instance.potentialItemUpgrades.Insert(0, active);
            Plugin.Log.LogInfo($"[ShopUpgrade] Shop roll: GUARANTEED '{active.itemName}' (100%).");
            return;
        }

        // Range(0f, 100f) returns a float; with chance 30, rolls below 30 keep the item and rolls
        // from 30 up remove it, giving about a 30% chance.
        if (chance <= 0 || UnityEngine.Random.Range(0f, 100f) >= chance)
        {
            // Removes every copy; the count is 0 if the stock pool never held the item.
            int removed = __instance.potentialItemUpgrades.RemoveAll(i => i == active);
            Plugin.Log.LogInfo($"[ShopUpgrade] Shop roll: skipped '{active.itemName}' (chance={chance}%, removed={removed}).");
            return;
        }

        Plugin.Log.LogInfo($"[ShopUpgrade] Shop roll: INCLUDED '{active.itemName}' (chance={chance}%).");
    }

    // ---------- Live prefab registration toggle ----------
    // The items register once (first run start), so switching the unlock mode
    // afterwards must update their shop availability explicitly.
    public static void SyncShopItemAvailability()
    {
        // Same truth table as at registration; this changes only the shop flags, not which item
        // Upgrade was registered with.
        bool teamMode = Plugin.UnlockModeConfig.Value == UnlockMode.TeamShare;
        bool freeMode = Plugin.UnlockModeConfig.Value == UnlockMode.Free;
        if (IndividualUpgradeItem != null)
            IndividualUpgradeItem.disabled = teamMode || freeMode;   // hidden in team + free
        if (TeamUpgradeItem != null)
            TeamUpgradeItem.disabled = !teamMode || freeMode;        // hidden in individual + free
    }

    // ---------- Accessors ----------
    public static int GetPlayerLevel(PlayerAvatar player)
    {
        // A missing player, an unregistered upgrade, or any exception from GetLevel all read as
        // level 0.
        if (player == null || Upgrade == null) return 0;
        try
        {
            return Upgrade.GetLevel(player);
        }
        catch
        {
            return 0;
        }
    }

    public static GameObject SpawnUpgradeBox(Vector3 pos, Quaternion rot, bool? forceTeam = null)
    {
        // When forceTeam is given, it picks a variant regardless of mode, even one disabled in the
        // shop; null uses the active mode's item.
        var item = forceTeam.HasValue
            ? (forceTeam.Value ? TeamUpgradeItem : IndividualUpgradeItem)
            : UpgradeItem;
        if (item == null) return null;
        try
        {
            return Items.SpawnItem(item, pos, rot);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[ShopUpgrade] SpawnItem failed: {ex.Message}");
            // A spawn failure is logged as a warning and returns null, the same as having no item.
            return null;
        }
    }

    // Quad emitter: four vertices with 0..1 UVs and a shared normal, two triangles.
    private static void Quad(Vector3 bl, Vector3 br, Vector3 tr, Vector3 tl, Vector3 n,
        List<int> tris, ref MeshBuffers buffers)
    {
        // o is this quad's first index in the shared buffers; e.g. the third quad gets o=8 and
        // adds triangles (8,10,9) and (8,11,10).
        int o = buffers.verts.Count;
        buffers.verts.Add(bl); buffers.verts.Add(br); buffers.verts.Add(tr); buffers.verts.Add(tl);
        buffers.uvs.Add(new Vector2(0f, 0f)); buffers.uvs.Add(new Vector2(1f, 0f));
        buffers.uvs.Add(new Vector2(1f, 1f)); buffers.uvs.Add(new Vector2(0f, 1f));
        buffers.norms.Add(n); buffers.norms.Add(n); buffers.norms.Add(n); buffers.norms.Add(n);
        // Both triangles share the bl–tr diagonal, so the four vertices cover the face.
        tris.Add(o); tris.Add(o + 2); tris.Add(o + 1);
        tris.Add(o); tris.Add(o + 3); tris.Add(o + 2);
    }

    /// <summary>
    /// Passed by ref so each Quad call works on the same struct; the lists inside are shared either
    /// way.
    /// </summary>
    private struct MeshBuffers
    {
        public List<Vector3> verts;
        public List<Vector2> uvs;
        public List<Vector3> norms;
    }
}

// ============================================================
//  HelmetCamUpgrade - Custom Upgrade Trigger
// ============================================================

#region Upgrade Trigger

internal class HelmetCamUpgradeTrigger : MonoBehaviour
{
    public bool isTeamUpgrade;
    private ItemToggle _toggle;

    private void Awake()
    {
        // ItemToggle supplies the Photon ID of the player who activated the item.
        _toggle = GetComponent<ItemToggle>();
        // Vanilla stock upgrades are stripped; keep a minimal vanilla hook.
        var vanillaUpgrade = GetComponent<ItemUpgrade>();
        if (vanillaUpgrade != null)
        {
            vanillaUpgrade.isPlayerUpgrade = true;
            vanillaUpgrade.upgradeEvent ??= new UnityEvent();
            // Removing before adding keeps exactly one subscription, even when RegisterVariant
            // already added this handler.
            vanillaUpgrade.upgradeEvent.RemoveListener(OnUpgradeConsumed);
            vanillaUpgrade.upgradeEvent.AddListener(OnUpgradeConsumed);
        }
    }

    public void OnUpgradeConsumed()
    {
        // Looks up ItemToggle again if Awake didn't cache one; without it the handler does
        // nothing.
        if (_toggle == null) _toggle = GetComponent<ItemToggle>();
        if (_toggle == null) return;

        // The consumer is found by the toggling player's Photon ID; in single-player an unresolved
        // ID falls back to the local avatar.
        var player = SemiFunc.PlayerAvatarGetFromPhotonID(_toggle.playerTogglePhotonID);
        if (player == null && !SemiFunc.IsMultiplayer())
            player = PlayerAvatar.instance;
        // Only the client whose avatar is local and consumed the item applies levels; every other
        // client returns here.
        if (player == null || !player.isLocal) return;

        if (HelmetCamShopUpgrade.Upgrade == null) return;

        // A team item with a missing or empty player list falls through to the local-only grant
        // below.
        if (isTeamUpgrade && GameDirector.instance != null && GameDirector.instance.PlayerList != null && GameDirector.instance.PlayerList.Count > 0)
        {
            // Grant to all connected players
            int count = 0;
            foreach (var p in GameDirector.instance.PlayerList)
            {
                if (p == null) continue;
                // Each non-null entry gains one level; e.g. four entries with one null grant three
                // levels, and the log reports 3.
                HelmetCamShopUpgrade.Upgrade.AddLevel(p, 1);
                count++;
            }
            Plugin.Log.LogInfo($"[ShopUpgrade] {player.playerName} consumed Team Helmet Cams! Granted +1 Helmet Cam level to all {count} players.");
        }
        else
        {
            // Grant to local player only
            HelmetCamShopUpgrade.Upgrade.AddLevel(player, 1);
            // The level is read back after AddLevel, so the log shows the new total.
            Plugin.Log.LogInfo($"[ShopUpgrade] {player.playerName} consumed Helmet Cam Upgrade! Level=" +
                $"{HelmetCamShopUpgrade.Upgrade.GetLevel(player)}");
        }
    }
}

#endregion
