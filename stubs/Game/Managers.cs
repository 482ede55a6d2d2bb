// Stand-in for the game's own classes in Assembly-CSharp (SemiFunc, RunManager, StatsManager,
// Item, ItemVolume, ShopManager, PunManager, carts): the members the plug-in reaches, directly or
// by name, each doing what its callers expect. Harmony patches the NoInlining methods.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool RunIsShop()
        => RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent == RunManager.instance.levelShop;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
}

public class Level : ScriptableObject
{
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public Level levelShop;

    private void Awake() => instance = this;
}

public enum itemVolume { small, medium, large, large_wide, large_high, large_plus, power_crystal, rubber_duck, health_pack, upgrade }

public enum itemType { gun, melee, grenade, mine, drone, orb, cart, tracker, tool, power_crystal, healthPack, item_upgrade, player_upgrade }

public enum itemSecretShopType { none, shop_attic }

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class Item : ScriptableObject
{
    public string itemName = "";
    public GameObject prefab;
    public itemVolume itemVolume = itemVolume.medium;
    public itemType itemType = itemType.tool;
    public itemSecretShopType itemSecretShopType = itemSecretShopType.none;
    public int maxAmountInShop = 1;
    public Value value;
    public Quaternion spawnRotationOffset = Quaternion.identity;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    private void Awake() => instance = this;
}

public class ItemVolume : MonoBehaviour
{
    public itemVolume itemVolume;
}

public class PhysGrabObject : MonoBehaviour
{
}

public class PhysGrabCart : MonoBehaviour
{
    public bool isSmallCart;
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    public List<Item> potentialItems = new List<Item>();
    public List<Item> potentialItemConsumables = new List<Item>();
    public List<Item> potentialItemUpgrades = new List<Item>();
    public List<Item> potentialItemHealthPacks = new List<Item>();
    public Dictionary<itemSecretShopType, List<Item>> potentialSecretItems = new Dictionary<itemSecretShopType, List<Item>>();

    public int itemSpawnTargetAmount = 2;
    public int itemConsumablesAmount = 1;
    public int itemUpgradesAmount = 1;
    public int itemHealthPacksAmount = 1;

    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    public Transform itemRotateHelper;
    public Transform extractionPoint;

    private void Awake()
    {
        instance = this;
        itemRotateHelper = new GameObject("Item Rotate Helper").transform;
        itemRotateHelper.SetParent(transform, false);
    }

    public void ShopInitialize()
    {
        GetAllItemVolumesInScene();
        GetAllItemsFromStatsManager();
        PunManager.instance.ShopPopulateItemVolumes();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemVolumesInScene()
    {
        itemVolumes = FindObjectsOfType<ItemVolume>().ToList();
    }

    /// <summary>Fills the pools by item type, one entry per copy the shop may hold; secret-shop
    /// items go to their own pools.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        potentialItemConsumables.Clear();
        potentialItemUpgrades.Clear();
        potentialItemHealthPacks.Clear();
        potentialSecretItems.Clear();
        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            List<Item> pool;
            if (item.itemSecretShopType != itemSecretShopType.none)
            {
                if (!potentialSecretItems.TryGetValue(item.itemSecretShopType, out pool))
                    potentialSecretItems[item.itemSecretShopType] = pool = new List<Item>();
            }
            else if (item.itemType == itemType.item_upgrade || item.itemType == itemType.player_upgrade) pool = potentialItemUpgrades;
            else if (item.itemType == itemType.healthPack) pool = potentialItemHealthPacks;
            else if (item.itemType == itemType.power_crystal) pool = potentialItemConsumables;
            else pool = potentialItems;
            for (int i = 0; i < System.Math.Max(1, item.maxAmountInShop); i++) pool.Add(item);
        }
    }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    private void Awake() => instance = this;

    /// <summary>Walks the shop's volumes; each kind spawns from its own pool within its budget.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopPopulateItemVolumes()
    {
        var shop = ShopManager.instance;
        int items = 0, consumables = 0, upgrades = 0, health = 0;
        foreach (var volume in shop.itemVolumes.ToArray())
        {
            if (volume == null) continue;
            switch (volume.itemVolume)
            {
                case itemVolume.health_pack:
                    if (health < shop.itemHealthPacksAmount) SpawnShopItem(volume, shop.potentialItemHealthPacks, ref health, false);
                    break;
                case itemVolume.upgrade:
                    if (upgrades < shop.itemUpgradesAmount) SpawnShopItem(volume, shop.potentialItemUpgrades, ref upgrades, false);
                    break;
                case itemVolume.power_crystal:
                    if (consumables < shop.itemConsumablesAmount) SpawnShopItem(volume, shop.potentialItemConsumables, ref consumables, false);
                    break;
                default:
                    if (items < shop.itemSpawnTargetAmount) SpawnShopItem(volume, shop.potentialItems, ref items, false);
                    break;
            }
        }
    }

    /// <summary>Spawns the last item in the list that fits the volume onto it, removes it from the
    /// list and counts it; false when none fits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnShopItem(ItemVolume itemVolume, List<Item> itemList, ref int spawnCount, bool isSecret)
    {
        for (int i = itemList.Count - 1; i >= 0; i--)
        {
            var item = itemList[i];
            if (item == null || item.prefab == null || !Fits(item.itemVolume, itemVolume.itemVolume)) continue;
            var t = itemVolume.transform;
            var go = Instantiate(item.prefab, t.position, t.rotation * item.spawnRotationOffset);
            go.SetActive(true);
            itemList.RemoveAt(i);
            spawnCount++;
            return true;
        }
        return false;
    }

    /// <summary>Same kind, or a smaller size on a larger shelf (small, medium, large, then the
    /// large-class shelves); other kinds take only their own.</summary>
    private static bool Fits(itemVolume item, itemVolume volume)
    {
        if (item == volume) return true;
        int Size(itemVolume v) => v <= itemVolume.large ? (int)v + 1 : v <= itemVolume.large_plus ? 4 : 0;
        return Size(item) > 0 && Size(volume) > 0 && Size(item) < Size(volume);
    }
}
