/*
 * Tests how Forge.Network.SpawnItem finds a prefab: the item's own prefab, a GameObject one field
 * down in a wrapper object, the case-insensitive RegisterPrefab registry keyed "Items/" plus the
 * item name, or else a small placeholder cube. Further tests cover the refusal on Photon clients,
 * the host in a room seeding PhotonNetwork.PrefabPool and falling back to a replicated drone, and
 * a finalizer that turns failed InstantiateRoomObject calls for item paths into placeholders. Room
 * state is set through Host.Photon, and log lines are checked through Host.Mark and Since.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace REPOForge.Tests
{
    /// <summary>
    /// The GameObject sits one level below the wrapper's prefab field, so SpawnItem must look
    /// inside that object to find it.
    /// </summary>
    public class PrefabHolder
    {
        public GameObject Prefab;
    }

    /// <summary>
    /// Not an Item: only the field names itemName and prefab resemble one.
    /// </summary>
    public class WrappedItem
    {
        public string itemName;
        public PrefabHolder prefab;
    }

    // Job 6
    [Collection("Host")]
    public class PrefabTests
    {
        private readonly Host _host;
        /// <summary>
        /// A position away from the origin, so the tests can tell whether a spawn was moved to the
        /// requested spot.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(3f, 1f, 2f);

        public PrefabTests(Host host) { _host = host; }

        /// <summary>
        /// Has no prefab, so SpawnItem must resolve one from the item name alone.
        /// </summary>
        private static Item Bare(string name) => new Item { name = name, itemName = name };

        [Fact]
        public void SpawnItem_solo_uses_the_item_prefab_a_wrapper_the_registry_or_a_placeholder()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene("Prefab Test");
            var own = Forge.Network.SpawnItem(Shop.NewItem("Item Solo Lamp", itemVolume.medium), Spot, Quaternion.identity);
            Assert.Equal("Item Solo Lamp(Clone)", own.name);
            Assert.Equal(Spot, own.transform.position);

            var wrapped = new WrappedItem { itemName = "Item Wrapped Lamp", prefab = new PrefabHolder { Prefab = new GameObject("Wrapped Model") } };
            Assert.Equal("Wrapped Model(Clone)", Forge.Network.SpawnItem(wrapped, Spot, Quaternion.identity).name);

            var first = new GameObject("First Model");
            Assert.True(Forge.Network.RegisterPrefab("Items/Item Registered Lamp", first));
            int mark = Host.Mark();
            // The lower-case path collides with the one registered above, so registry keys compare
            // case-insensitively and the first registration is kept.
            Assert.False(Forge.Network.RegisterPrefab("items/item registered lamp", new GameObject("Second Model")));
            Assert.Contains("Prefab 'items/item registered lamp' already registered. First registrant (com.repoforge.core) wins.", Host.Since(mark));
            Assert.False(Forge.Network.RegisterPrefab("", first));
            Assert.False(Forge.Network.RegisterPrefab("Items/Item Null", null));
            // The bare item resolves through "Items/" plus its item name to the prefab registered
            // above.
            Assert.Equal("First Model(Clone)", Forge.Network.SpawnItem(Bare("Item Registered Lamp"), Spot, Quaternion.identity).name);

            var placeholder = Forge.Network.SpawnItem(Bare("Item Nowhere"), Spot, Quaternion.identity);
            // The placeholder name carries the resolved path, which shows that the lookup key was
            // "Items/Item Nowhere".
            Assert.Equal("REPOForge_Placeholder_Items/Item Nowhere", placeholder.name);
            Assert.Equal(Vector3.one * 0.35f, placeholder.transform.localScale);
            Assert.NotNull(placeholder.GetComponent<BoxCollider>());
        }

        [Fact]
        public void SpawnItem_is_refused_on_a_client()
        {
            int mark = Host.Mark();
            // In a room but not master: the call returns null and only logs.
            using (Host.Photon(inRoom: true, master: false, connected: true))
                Assert.Null(Forge.Network.SpawnItem(Shop.NewItem("Item Client Lamp", itemVolume.medium), Spot, Quaternion.identity));
            Assert.Contains("SpawnItem is host-only.", Host.Since(mark));
        }

        [Fact]
        public void SpawnItem_co_op_host_seeds_the_pool_and_never_spawns_only_locally()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene("Prefab Test");
            var item = Shop.NewItem("Item Coop Lamp", itemVolume.medium);
            // A PhotonView lets the network instantiate give the clone a non-zero ViewID.
            item.prefab.AddComponent<PhotonView>();
            using (Host.Photon(inRoom: true, master: true, connected: true))
            {
                var spawned = Forge.Network.SpawnItem(item, Spot, Quaternion.identity);
                // The item's own prefab instance is stored under "Items/" plus its name.
                Assert.Same(item.prefab, PhotonNetwork.PrefabPool.ResourceCache["Items/Item Coop Lamp"]);
                Assert.Equal("Item Coop Lamp(Clone)", spawned.name);
                Assert.True(spawned.activeSelf);
                Assert.NotEqual(0, spawned.GetComponent<PhotonView>().ViewID);

                // The seeded path counts as registered: a later registration is refused, not thrown.
                int seeded = Host.Mark();
                Assert.False(Forge.Network.RegisterPrefab("Items/Item Coop Lamp", new GameObject("Other Model")));
                Assert.Contains("Prefab 'Items/Item Coop Lamp' already registered. First registrant (com.repoforge.core) wins.", Host.Since(seeded));
                Assert.Equal("Item Coop Lamp(Clone)", Forge.Network.SpawnItem(Bare("Item Coop Lamp"), Spot, Quaternion.identity).name);

                // A path missing from the pool gets no local placeholder: the drone fallback replicates.
                PhotonNetwork.PrefabPool.ResourceCache["Items/Item Drone Heal"] = new GameObject("Item Drone Heal");
                // The ghost item has no pool entry, so the drone prefab that was put in the cache
                // spawns instead, and no object named after the ghost exists anywhere.
                Assert.Equal("Item Drone Heal(Clone)", Forge.Network.SpawnItem(Bare("Item Ghost Lamp"), Spot, Quaternion.identity).name);
                Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name.Contains("Ghost Lamp"));
                // Removed so the drone fallback does not leak into later tests.
                PhotonNetwork.PrefabPool.ResourceCache.Remove("Items/Item Drone Heal");
            }

            // The room does not answer: neither path nor any drone fallback replicates.
            int mark = Host.Mark();
            // Not connected: the call returns null, logs, and creates nothing locally.
            using (Host.Photon(inRoom: true, master: true, connected: false))
                Assert.Null(Forge.Network.SpawnItem(Bare("Item Lost Lamp"), Spot, Quaternion.identity));
            Assert.Contains("[spawn] Co-op: 'Item Lost Lamp' did not replicate.", Host.Since(mark));
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name.Contains("Lost Lamp"));
        }

        [Fact]
        public void Finalizer_turns_a_missing_item_prefab_into_a_placeholder()
        {
            using (Host.Photon(inRoom: true, master: true, connected: true))
            {
                // Only paths under "Items/" become placeholders; other paths, and item paths with
                // PlaceholderMissingPrefabs off, still throw ArgumentException.
                var placeholder = PhotonNetwork.InstantiateRoomObject("Items/Item Missing", Spot, Quaternion.identity);
                Assert.Equal("REPOForge_Placeholder_Items/Item Missing", placeholder.name);
                Assert.Equal(Spot, placeholder.transform.position);
                Assert.Throws<ArgumentException>(() => PhotonNetwork.InstantiateRoomObject("Enemies/Thing", Spot, Quaternion.identity));
                using (_host.Set("Compat", "PlaceholderMissingPrefabs", false))
                    Assert.Throws<ArgumentException>(() => PhotonNetwork.InstantiateRoomObject("Items/Item Missing", Spot, Quaternion.identity));
            }
        }
    }
}
