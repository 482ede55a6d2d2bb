/*
 * Builds one shared test environment for the in-process tests. The constructor routes all console
 * output into one buffer and lays out a temporary BepInEx tree with a config, an empty library
 * cache and a package manifest, and it writes library.json beside the test binaries. It then loads
 * the core plug-in and a plug-in that declares compat data, and steps the player loop until
 * Harmony patches under "com.repoforge.core" exist or 30 s pass. Finally it records the log of
 * boot and of two scene loads. Tests slice later output with Mark and Since, and change settings,
 * Photon flags or loaded plug-ins through disposable Undo objects that reverse each change.
 */
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace REPOForge.Tests
{
    /// <summary>
    /// Loaded by the Host constructor right after the core plug-in, so its declaration reaches the
    /// core before the second stage.
    /// </summary>
    [BepInPlugin("Zichen.ShopPlus", "ShopPlus", "2.0.0")]
    public class ShopPlusPlugin : BaseUnityPlugin
    {
        // Declared in Awake, before stage 2 declares every loaded plug-in.
        private void Awake() => Forge.Compat.Declare(new CompatManifest { Guid = "Zichen.ShopPlus", Version = "2.0.0", PrefabPaths = { "Items/Item Early Kettle" } });
    }

    /// <summary>
    /// Has no body: only its BepInPlugin GUID matters, and tests load it for a single block through
    /// Host.Loaded.
    /// </summary>
    [BepInPlugin("HeroHanex.NoItemSpawnLimit", "NoItemSpawnLimit", "1.0.0")]
    public class NoItemSpawnLimitPlugin : BaseUnityPlugin
    {
    }

    /// <summary>One boot of the plug-in through the loader stand-in, shared by the in-process tests:
    /// no menu scene and no Photon state, so stage 2 comes from the 12 s timeout.</summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Static so Mark and Since can be static; it receives everything written to Console from
        /// the constructor on, and nothing ever clears it.
        /// </summary>
        private static readonly StringBuilder Output = new StringBuilder();
        public readonly BaseUnityPlugin Plugin;
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each Host gets its own directory;
        /// Dispose deletes it recursively.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "repoforge-host-" + Guid.NewGuid().ToString("N"));
        public readonly string BootLog, FirstSceneLog, SecondSceneLog;
        /// <summary>
        /// Lives beside the test assembly, outside Root, so Dispose must delete it separately.
        /// </summary>
        private readonly string _libraryJson = Path.Combine(AppContext.BaseDirectory, "library.json");

        public Host()
        {
            // The synchronized wrapper keeps writes from several threads from interleaving inside
            // the writer.
            Console.SetOut(TextWriter.Synchronized(new StringWriter(Output)));
            // Must run before any path is read, because ConfigPath and PluginPath below are
            // derived from this root.
            Paths.SetRoot(Path.Combine(Root, "BepInEx"));
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.repoforge.core.cfg"),
                "[Compat]\nHandshake = true\nKickOnHardMismatch = true\nRefreshLibrary = true\n");
            // An empty JSON object, so the library refresh starts from an empty cache.
            File.WriteAllText(CachePath, "{}");
            // A package folder named in the "Author-Version" form with a manifest; library.json
            // below has an entry keyed "Author-Pkg" that lists one patched method.
            Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "Author-Pkg-1.2.0"));
            File.WriteAllText(Path.Combine(Paths.PluginPath, "Author-Pkg-1.2.0", "manifest.json"), "{\"name\": \"Pkg\", \"version_number\": \"1.2.0\"}");
            // Two library entries: one with the "shop_skip" policy and a "Lampshade" marker, and
            // one keyed by the package name that declares a patch on ShopManager.ShopInitialize.
            File.WriteAllText(_libraryJson, "{\"mods\": [" +
                "{\"guid\": \"test.lampshade\", \"name\": \"Lampshade\", \"policy\": [\"shop_skip\"], \"markers\": [\"Lampshade\"]}," +
                "{\"guid\": \"Author-Pkg\", \"patches\": [\"ShopManager.ShopInitialize\"]}]}");

            // DontDestroyOnLoad keeps this object alive through the scene loads below and in later
            // tests; the cart tests rely on its boot line appearing in BootLog.
            var shopCart = new GameObject("ShopCart");
            shopCart.AddComponent<ShopCartMod.ShopCartPlugin>();
            UnityEngine.Object.DontDestroyOnLoad(shopCart);
            // Kept because Set binds settings on this plug-in's Config and Dispose destroys it.
            Plugin = Chainloader.LoadPlugin(typeof(REPOForge.Plugin));
            Chainloader.LoadPlugin(typeof(ShopPlusPlugin));
            // Polls at most about 30 s: each pass advances the player loop 0.05 s and sleeps 50 ms
            // of real time. When the deadline passes, it continues without failing, and the logs
            // show what happened.
            var started = DateTime.UtcNow;
            while (!Harmony.HasAnyPatches("com.repoforge.core") && DateTime.UtcNow - started < TimeSpan.FromSeconds(30))
            {
                PlayerLoop.Step(0.05f);
                Thread.Sleep(50);
            }
            // Mark 0 takes everything written since the redirect, which is the whole boot.
            BootLog = Since(0);
            // Each scene load is bracketed by Mark and Since, so its log holds only that load's
            // output.
            int mark = Mark();
            SceneManager.LoadScene("Warmup");
            FirstSceneLog = Since(mark);
            mark = Mark();
            SceneManager.LoadScene("Warmup Again");
            SecondSceneLog = Since(mark);
        }

        /// <summary>
        /// Static and computed on each read, so it follows whatever root Paths holds at the time.
        /// </summary>
        public static string CachePath => Path.Combine(Paths.ConfigPath, "com.repoforge.library.cache.json");

        /// <summary>
        /// Mark returns the buffer length, and Since returns what was appended after it. For
        /// example, mark 120 and a current length of 200 give the last 80 characters. This only
        /// works because the buffer never shrinks.
        /// </summary>
        public static int Mark() { lock (Output) return Output.Length; }
        public static string Since(int mark) { lock (Output) return Output.ToString(mark, Output.Length - mark); }

        /// <summary>Sets a setting for one test; disposing puts the old value back.</summary>
        public IDisposable Set<T>(string section, string key, T value)
        {
            // Binding an already bound key returns the existing entry, so value acts as the
            // default only when the key is new. The old value is read before it is overwritten so
            // that Dispose can restore it.
            var entry = Plugin.Config.Bind(section, key, value, "");
            var old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        /// <summary>
        /// Sets the three flags for one block; disposing does not restore the earlier values but
        /// resets the flags to false and clears LocalPlayer and PlayerList.
        /// </summary>
        public static IDisposable Photon(bool inRoom, bool master, bool connected = false)
        {
            PhotonNetwork.InRoom = inRoom;
            PhotonNetwork.IsMasterClient = master;
            PhotonNetwork.IsConnectedAndReady = connected;
            return new Undo(() =>
            {
                PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = PhotonNetwork.IsConnectedAndReady = false;
                PhotonNetwork.LocalPlayer = null;
                PhotonNetwork.PlayerList = new Photon.Realtime.Player[0];
            });
        }

        /// <summary>Loads a plug-in for one test; disposing unloads it.</summary>
        public static IDisposable Loaded(Type pluginType)
        {
            var plugin = Chainloader.LoadPlugin(pluginType);
            // Single throws unless the type carries exactly one BepInPlugin attribute; the GUID is
            // needed to drop the plug-in's entry from PluginInfos again.
            var guid = pluginType.GetCustomAttributes(typeof(BepInPlugin), false).Cast<BepInPlugin>().Single().GUID;
            return new Undo(() => { Chainloader.PluginInfos.Remove(guid); UnityEngine.Object.Destroy(plugin); });
        }

        /// <summary>
        /// Deletes library.json and the root tree and destroys the core plug-in; the ShopCart
        /// object created in the constructor is left alone.
        /// </summary>
        public void Dispose()
        {
            File.Delete(_libraryJson);
            UnityEngine.Object.Destroy(Plugin);
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Runs its action on every Dispose call, so disposing twice repeats the undo.
        /// </summary>
        private sealed class Undo : IDisposable
        {
            private readonly Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }
    }

    /// <summary>
    /// Test classes marked [Collection("Host")] share one Host instance created once for the
    /// collection.
    /// </summary>
    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }

    /// <summary>A shop scene built the way the game lays one out: managers, shelves and items.</summary>
    public sealed class Shop
    {
        public readonly ShopManager Manager;
        public readonly List<ItemVolume> Shelves = new List<ItemVolume>();

        /// <summary>
        /// Loads a fresh scene first so objects from earlier tests are gone, then adds
        /// StatsManager, PunManager and ShopManager to one object, and adds shelves in argument
        /// order.
        /// </summary>
        public Shop(params itemVolume[] shelves)
        {
            SceneManager.LoadScene("Shop Test");
            var managers = new GameObject("Managers");
            managers.AddComponent<StatsManager>();
            managers.AddComponent<PunManager>();
            Manager = managers.AddComponent<ShopManager>();
            foreach (var kind in shelves) AddShelf(kind);
        }

        public ItemVolume AddShelf(itemVolume kind)
        {
            // The name includes the 1-based index and kind, for example the third shelf of kind
            // large is "Shelf 3 large", and the force-place logs quote it. Shelves stand 3 m apart
            // along x at height 1.
            var shelf = new GameObject("Shelf " + (Shelves.Count + 1) + " " + kind);
            shelf.transform.position = new Vector3(Shelves.Count * 3f, 1f, 0f);
            shelf.AddComponent<BoxCollider>().size = new Vector3(0.8f, 0.5f, 0.8f);
            var volume = shelf.AddComponent<ItemVolume>();
            volume.itemVolume = kind;
            Shelves.Add(volume);
            return volume;
        }

        /// <summary>
        /// The prefab is left inactive, so it serves only as a template whose instances are named
        /// "name(Clone)". The price sets both ends of the value range. The item is not added to
        /// StatsManager; Add does that.
        /// </summary>
        public static Item NewItem(string name, itemVolume volume, itemType type = itemType.tool, int maxInShop = 1, float price = 2000f)
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<PhysGrabObject>();
            prefab.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            prefab.AddComponent<Rigidbody>();
            prefab.SetActive(false);
            return new Item { name = name, itemName = name, prefab = prefab, itemVolume = volume, itemType = type, maxAmountInShop = maxInShop, value = new Value { valueMin = price, valueMax = price } };
        }

        public Item Add(string name, itemVolume volume, itemType type = itemType.tool, int maxInShop = 1, float price = 2000f)
        {
            var item = NewItem(name, volume, type, maxInShop, price);
            // Keyed by name, so adding the same name again replaces the earlier item.
            StatsManager.instance.itemDictionary[name] = item;
            return item;
        }

        /// <summary>Names of the item objects standing on a shelf.</summary>
        public static List<string> On(ItemVolume shelf)
        {
            // Overlaps a box 1.2 times the shelf's extents and excludes the shelf itself; shelves
            // stand 3 m apart, so neighbouring shelves do not show up.
            var box = shelf.GetComponent<BoxCollider>().bounds;
            return Physics.OverlapBox(box.center, box.extents * 1.2f, Quaternion.identity)
                .Where(c => c.gameObject != shelf.gameObject).Select(c => c.gameObject.name).ToList();
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects; only names with an exact "(Clone)"
        /// suffix match.
        /// </summary>
        public static List<GameObject> Clones(string itemName)
            => Resources.FindObjectsOfTypeAll<PhysGrabObject>().Select(p => p.gameObject)
                .Where(g => g.name == itemName + "(Clone)").ToList();

        public static List<string> Names(IEnumerable<Item> pool) => pool.Select(i => i.itemName).ToList();
    }
}
