// The host's part of a shop visit: load the plug-in as BepInEx does, let stage 2 install its
// patches in the menu, then open a shop and print which item stands on which shelf.
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

// Scripts a run against the stub game: the plug-in is loaded through the Chainloader, the menu is
// stepped until Harmony lists a patch under the id com.repoforge.core, and a shop scene is then
// built by hand. ShopInitialize fills the pools from StatsManager.itemDictionary and spawns items
// onto the shelves through PunManager. Each shelf's box is then queried for overlaps, and the
// plug-in is destroyed before the patched methods are counted.
Paths.SetRoot("BepInEx");
var plugin = Chainloader.LoadPlugin(typeof(REPOForge.Plugin));

SceneManager.LoadScene("Main Menu");
var started = DateTime.UtcNow;
// Gives up after 5 s of wall-clock time, which is roughly 250 passes at 20 ms each. Nothing after
// the loop checks which of the two exits was taken.
while (!Harmony.HasAnyPatches("com.repoforge.core") && DateTime.UtcNow - started < TimeSpan.FromSeconds(5))
{
    PlayerLoop.Step();
    Thread.Sleep(20);
}

SceneManager.LoadScene("Shop");
// StatsManager must exist before AddItem writes to StatsManager.instance, and PunManager must
// exist before ShopInitialize calls PunManager.instance.
var managers = new GameObject("Managers");
managers.AddComponent<StatsManager>();
managers.AddComponent<PunManager>();
var shop = managers.AddComponent<ShopManager>();

itemVolume[] shelves = { itemVolume.medium, itemVolume.medium, itemVolume.medium, itemVolume.small, itemVolume.large, itemVolume.health_pack, itemVolume.health_pack, itemVolume.upgrade, itemVolume.power_crystal };
// Shelves sit 2 units apart with 0.8-wide boxes (shelf 3 spans x 3.6 to 4.4), so each OverlapBox
// below reaches only its own shelf.
for (int i = 0; i < shelves.Length; i++)
{
    var shelf = new GameObject("Shelf " + (i + 1));
    shelf.transform.position = new Vector3(i * 2f, 1f, 0f);
    shelf.AddComponent<BoxCollider>().size = new Vector3(0.8f, 0.5f, 0.8f);
    shelf.AddComponent<ItemVolume>().itemVolume = shelves[i];
}

AddItem("Item Gun Handgun", itemVolume.medium, itemType.gun, 1);
AddItem("Item Melee Frying Pan", itemVolume.medium, itemType.melee, 2);
AddItem("Item Grenade Stun", itemVolume.small, itemType.grenade, 2);
AddItem("Item Cart Medium", itemVolume.large, itemType.cart, 1);
AddItem("Item Health Pack Small", itemVolume.health_pack, itemType.healthPack, 2);
AddItem("Item Upgrade Player Health", itemVolume.upgrade, itemType.item_upgrade, 1);
AddItem("Item Power Crystal", itemVolume.power_crystal, itemType.power_crystal, 2);
AddItem("Item Lantern Deluxe", itemVolume.medium, itemType.tool, 1);
AddItem("Item MEDVAC MV-50", itemVolume.medium, itemType.drone, 1);

// ShopManager's own budgets are 2 general items and 1 each for health pack, upgrade and crystal,
// so five of the nine shelves get an item; patched methods may change that split.
shop.ShopInitialize();
PlayerLoop.Step();

Console.WriteLine("--- shelves ---");
foreach (var volume in shop.itemVolumes)
{
    var box = volume.GetComponent<BoxCollider>().bounds;
    var items = Physics.OverlapBox(box.center, box.extents, Quaternion.identity)
        .Where(c => c.gameObject != volume.gameObject).Select(c => c.gameObject.name).ToList();
    Console.WriteLine($"{volume.name} [{volume.itemVolume}]: {(items.Count > 0 ? string.Join(", ", items) : "(empty)")}");
}

UnityEngine.Object.Destroy(plugin);
Console.WriteLine($"Plug-in destroyed; methods still patched: {Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0)}");

static void AddItem(string name, itemVolume volume, itemType type, int maxInShop)
{
    var prefab = new GameObject(name);
    prefab.AddComponent<PhysGrabObject>();
    prefab.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
    prefab.AddComponent<Rigidbody>();
    // Left inactive as a template: SpawnShopItem activates each copy, and PlayerLoop.Step skips
    // inactive objects.
    prefab.SetActive(false);
    var item = new Item { name = name, itemName = name, prefab = prefab, itemVolume = volume, itemType = type, maxAmountInShop = maxInShop, value = new Value { valueMin = 1000f, valueMax = 3000f } };
    StatsManager.instance.itemDictionary[name] = item;
}
