// Stand-in for the game's own classes (plain, only what the plugin and its start call).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

#pragma warning disable CS0169, CS0414, CS0649

public static class SemiFunc
{
    public static bool InLobby, InArena, Multiplayer;
    public static int RunCurrency;

    public enum itemType { item_upgrade = 3 }
    public enum itemVolume { upgrade = 5 }

    public static bool RunIsLobby() => InLobby;
    public static bool RunIsArena() => InArena;
    public static bool IsMultiplayer() => Multiplayer;
    public static int StatGetRunCurrency() => RunCurrency;
    public static void StatSetRunCurrency(int value) => RunCurrency = value;

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID) =>
        GameDirector.instance == null ? null : GameDirector.instance.PlayerList.Find(p => p != null && p.photonViewID == photonID);

    /// <summary>
    /// Empty in this stub, so calling it changes nothing unless a Harmony patch is attached;
    /// NoInlining keeps each call going through the method, so such a patch still runs. The same
    /// holds for the other NoInlining methods here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnLevelGenDone() { }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new();
    public Camera MainCamera;
    private void Awake() { instance = this; }
}

public class RunManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveToMainMenu() { }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new();
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunStartStats() { }
}

public class ShopManager : MonoBehaviour
{
    public List<Item> potentialItemUpgrades = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        potentialItemUpgrades.Clear();
        foreach (Item item in StatsManager.instance.itemDictionary.Values)
        {
            if (item.itemType == SemiFunc.itemType.item_upgrade && !item.disabled) potentialItemUpgrades.Add(item);
        }
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName;
    public string steamID;
    public int photonViewID;
    public bool isLocal, deadSet, isDisabled;
    public PlayerDeathHead playerDeathHead;
    public PlayerAvatarVisuals playerAvatarVisuals;
    private bool clientCameraStateValid;
    private Vector3 clientCameraPosition;
    private Quaternion clientCameraRotation;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform attachPointTopHeadMiddle, headUpTransform;
    public GameObject meshParent;
}

public class PlayerDeathHead : MonoBehaviour { }

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
    private void Awake() { instance = this; }
}

public class TruckHealer : MonoBehaviour
{
    public static TruckHealer instance;
    private void Awake() { instance = this; }
}

public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;
    private void Awake() { instance = this; }
}

public class Item : ScriptableObject
{
    public string itemName;
    [SerializeField] private string itemNameLocalized;
    public string description;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public int maxAmountInShop, maxAmount, maxPurchaseAmount;
    public bool maxPurchase, disabled;
    public Value value;
}

public class Value : ScriptableObject
{
    public float valueMin, valueMax;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
}

public class ItemUpgrade : MonoBehaviour
{
    public bool isPlayerUpgrade;
    public UnityEvent upgradeEvent = new();
}

public class ItemUpgradeMapPlayerCount : MonoBehaviour { }

public class ItemToggle : MonoBehaviour
{
    public int playerTogglePhotonID;
}

public static class GameAssets
{
    public static void Register()
    {
        var go = new GameObject("Item Upgrade Map Player Count");
        // Unity's Resources class has no Register method; this stub builds the upgrade's object in
        // code rather than loading it from a Resources folder.
        Resources.Register("Items/Item Upgrade Map Player Count", go);
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = "Item Upgrade Map Player Count";
        item.itemName = "Map Player Count Upgrade";
        item.itemType = SemiFunc.itemType.item_upgrade;
        item.itemVolume = SemiFunc.itemVolume.upgrade;
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.valueMin = 2000f;
        item.value.valueMax = 3000f;
        go.AddComponent<ItemAttributes>().item = item;
        go.AddComponent<ItemUpgrade>();
        go.AddComponent<ItemUpgradeMapPlayerCount>();
        go.AddComponent<ItemToggle>();

        var mesh = new GameObject("Mesh");
        mesh.transform.SetParent(go.transform, false);
        mesh.transform.localScale = Vector3.one * 0.4f;
        var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        mesh.AddComponent<MeshFilter>().sharedMesh = cube.GetComponent<MeshFilter>().sharedMesh;
        Object.DestroyImmediate(cube);
        mesh.AddComponent<MeshRenderer>();
    }
}
