/*
 * Tests the shop patches through a Shop scene built for each test. GetAllItemsFromStatsManager
 * runs the roll: it strips some items, applies registered ShopIntents, pins mod items at the pool
 * tails, sets the manifest hash and raises ShopReadyEvent. GetAllItemVolumesInScene sets the spawn
 * budgets from shelf counts. SpawnShopItem decides what each shelf takes, and
 * ShopPopulateItemVolumes force-places mod items left over by the budget. Each settings change
 * goes through Host.Set inside a using block, so it is undone when the test ends.
 */
using UnityEngine;
using Xunit;

namespace REPOForge.Tests
{
    [Collection("Host")]
    public class ShopTests
    {
        private readonly Host _host;

        public ShopTests(Host host) { _host = host; }

        /// <summary>
        /// All four pools in one sequence, for checks that must hold across every pool.
        /// </summary>
        private static IEnumerable<Item> Pools(ShopManager m)
            => m.potentialItems.Concat(m.potentialItemConsumables).Concat(m.potentialItemUpgrades).Concat(m.potentialItemHealthPacks);

        // Job 2
        [Fact]
        public void Shop_roll_strips_registers_covers_and_pins_mod_items()
        {
            var shop = new Shop(itemVolume.medium, itemVolume.medium, itemVolume.health_pack, itemVolume.upgrade, itemVolume.power_crystal);
            // A maxAmountInShop of 2 gives the handgun two copies in the general pool.
            var handgun = shop.Add("Item Gun Handgun", itemVolume.medium, itemType.gun, maxInShop: 2);
            shop.Add("Item MEDVAC MV-100", itemVolume.medium, itemType.drone);
            shop.Add("Item Echo Mannequin", itemVolume.medium);
            shop.Add("Item Golden Valuable", itemVolume.medium);
            shop.Add("Item Lantern Deluxe", itemVolume.medium);
            var bandage = shop.Add("Item Bandage Box", itemVolume.health_pack);
            var chip = shop.Add("Item Speed Chip", itemVolume.upgrade);
            var cell = shop.Add("Item Battery Cell", itemVolume.power_crystal);
            var rope = Shop.NewItem("Item Rope Ladder", itemVolume.medium);
            // The Large volume in the intent overrides the item's medium volume. The second intent
            // reuses the handgun under another name, and the pool still holds only its two vanilla
            // copies.
            Forge.Shop.Register(new ShopIntent { ItemName = "Item Rope Ladder", Item = rope, Category = ShopCategoryKind.Items, Volume = ItemVolumeKind.Large });
            Forge.Shop.Register(new ShopIntent { ItemName = "Handgun again", Item = handgun, Category = ShopCategoryKind.Items });
            ShopReadyEvent ready = null;
            Action<ShopReadyEvent> onReady = e => ready = e;
            Forge.Bus.Subscribe(onReady);
            // The finally block unsubscribes and unregisters even if the roll throws, so no intent
            // or handler leaks into other tests.
            try
            {
                shop.Manager.GetAllItemVolumesInScene();
                shop.Manager.GetAllItemsFromStatsManager();
            }
            finally
            {
                Forge.Bus.Unsubscribe(onReady);
                Forge.Shop.Unregister("Item Rope Ladder");
                Forge.Shop.Unregister("Handgun again");
            }

            var m = shop.Manager;
            // The drone-type item and the "Echo" and "Valuable" items are gone from every pool.
            Assert.DoesNotContain(Pools(m), i => i.itemName.Contains("MEDVAC") || i.itemName.Contains("Echo") || i.itemName.Contains("Valuable"));
            Assert.Equal(itemVolume.large, rope.itemVolume);
            // Vanilla copies first, then each mod item once at the tail, where the shelves take from.
            Assert.Equal(new[] { "Item Gun Handgun", "Item Gun Handgun", "Item Lantern Deluxe", "Item Bandage Box", "Item Speed Chip", "Item Battery Cell", "Item Rope Ladder" }, Shop.Names(m.potentialItems));
            Assert.Equal(new[] { bandage }, m.potentialItemHealthPacks);
            Assert.Equal(new[] { chip }, m.potentialItemUpgrades);
            Assert.Equal(new[] { cell }, m.potentialItemConsumables);
            Assert.Equal(Forge.Shop.LastManifestHash, ready.ManifestHash);
            // The count is the size of all four pools together: 7 general, 1 health pack, 1
            // upgrade and 1 consumable make 10.
            Assert.Equal(10, ready.Count);
        }

        [Fact]
        public void Manifest_hash_depends_on_the_pools_contents_not_their_order()
        {
            // Mixing is off, so the pool order follows the insertion order and the reversed adds
            // really produce a different order.
            using var _ = _host.Set("Shop", "DiversifyPool", false);
            var names = new[] { "Item Gun Handgun", "Item Melee Frying Pan", "Item Grenade Stun" };
            var shop = new Shop(itemVolume.medium);
            foreach (var n in names) shop.Add(n, itemVolume.medium);
            shop.Manager.GetAllItemsFromStatsManager();
            var first = Forge.Shop.LastManifestHash;
            var firstOrder = Shop.Names(shop.Manager.potentialItems);

            shop = new Shop(itemVolume.medium);
            foreach (var n in names.Reverse()) shop.Add(n, itemVolume.medium);
            shop.Manager.GetAllItemsFromStatsManager();
            Assert.NotEqual(firstOrder, Shop.Names(shop.Manager.potentialItems));
            Assert.Equal(first, Forge.Shop.LastManifestHash);

            shop.Add("Item Melee Sword", itemVolume.medium);
            shop.Manager.GetAllItemsFromStatsManager();
            Assert.NotEqual(first, Forge.Shop.LastManifestHash);
        }

        [Fact]
        public void Without_mixing_the_price_setting_orders_pools_dearest_first()
        {
            using var _ = _host.Set("Shop", "DiversifyPool", false);
            using var __ = _host.Set("Shop", "UseShopPriceForItemSelection", true);
            var shop = new Shop(itemVolume.medium);
            shop.Add("Item Gun Handgun", itemVolume.medium, price: 1000f);
            shop.Add("Item Lantern Deluxe", itemVolume.medium, price: 5000f);
            shop.Add("Item Melee Sword", itemVolume.medium, price: 3000f);
            shop.Manager.GetAllItemsFromStatsManager();
            // The prices 1000, 5000 and 3000 are sorted dearest first into 5000, 3000, 1000.
            Assert.Equal(new[] { "Item Lantern Deluxe", "Item Melee Sword", "Item Gun Handgun" }, Shop.Names(shop.Manager.potentialItems));
        }

        [Fact]
        public void A_client_leaves_the_roll_to_the_host()
        {
            var shop = new Shop(itemVolume.medium);
            shop.Add("Item MEDVAC MV-100", itemVolume.medium);
            int mark = Host.Mark();
            using (Host.Photon(inRoom: true, master: false))
                shop.Manager.GetAllItemsFromStatsManager();
            // On a client the pool keeps the item that a host roll would strip.
            Assert.Equal(new[] { "Item MEDVAC MV-100" }, Shop.Names(shop.Manager.potentialItems));
            Assert.Contains("Shop mix skipped — client", Host.Since(mark));
        }

        [Fact]
        public void Vanilla_catalog_decides_which_items_are_pinned_as_mods()
        {
            var shop = new Shop(itemVolume.medium);
            shop.Add("Item Cart Laser Mk2", itemVolume.medium);
            shop.Add("Item Featherguard Drone", itemVolume.medium);
            shop.Add("Item Drone Feather", itemVolume.medium);
            int mark = Host.Mark();
            shop.Manager.GetAllItemsFromStatsManager();
            // "item cart laser" makes the Mk2 vanilla; the Featherguard marker beats "item drone feather".
            Assert.Contains("Shop mix items: unique=3 kept=3 mods=1 pinned=Item Featherguard Drone[medium]", Host.Since(mark));
            // The one pinned mod sits at the pool's tail.
            Assert.Equal("Item Featherguard Drone", shop.Manager.potentialItems.Last().itemName);
        }

        // Job 3
        [Fact]
        public void FillEmptyVolumes_raises_budgets_to_shelf_counts_without_lowering_them()
        {
            // Four general shelves (two medium, one small, one large), two health-pack, three
            // upgrade and one power-crystal shelf.
            var shop = new Shop(itemVolume.medium, itemVolume.medium, itemVolume.small, itemVolume.large, itemVolume.health_pack, itemVolume.health_pack,
                itemVolume.upgrade, itemVolume.upgrade, itemVolume.upgrade, itemVolume.power_crystal);
            shop.Manager.itemConsumablesAmount = 5;
            shop.Manager.GetAllItemVolumesInScene();
            Assert.Equal(4, shop.Manager.itemSpawnTargetAmount);
            Assert.Equal(2, shop.Manager.itemHealthPacksAmount);
            Assert.Equal(3, shop.Manager.itemUpgradesAmount);
            // One power-crystal shelf would give 1, but the preset 5 is kept because budgets are
            // never lowered.
            Assert.Equal(5, shop.Manager.itemConsumablesAmount);
        }

        [Fact]
        public void SoftSafeFill_hard_sets_budgets_and_trims_them_past_cap_plus_16()
        {
            Shop shop;
            // With this plug-in loaded, the preset 50 is replaced by the shelf counts: 3 medium
            // and 1 health pack.
            using (Host.Loaded(typeof(NoItemSpawnLimitPlugin)))
            {
                shop = new Shop(itemVolume.medium, itemVolume.medium, itemVolume.medium, itemVolume.health_pack);
                shop.Manager.itemSpawnTargetAmount = 50;
                shop.Manager.GetAllItemVolumesInScene();
                Assert.Equal(3, shop.Manager.itemSpawnTargetAmount);
                Assert.Equal(1, shop.Manager.itemHealthPacksAmount);
            }
            using var _ = _host.Set("Shop", "MaxVolumesConsidered", 8);
            // Each call builds a new shop into the captured variable, so the health-pack check
            // below reads the last shop built.
            int Budget(int general, int health)
            {
                shop = new Shop(Enumerable.Repeat(itemVolume.medium, general).Concat(Enumerable.Repeat(itemVolume.health_pack, health)).ToArray());
                shop.Manager.GetAllItemVolumesInScene();
                return shop.Manager.itemSpawnTargetAmount;
            }
            // With a cap of 8, budgets up to 8 + 16 = 24 pass: 20 stays 20, while 30 exceeds 24
            // and is cut to the cap.
            Assert.Equal(20, Budget(20, 0));
            Assert.Equal(8, Budget(30, 0));
            // Past the cap, the per-kind floors are scaled back so the budgets sum to at most the cap.
            Assert.Equal(5, Budget(40, 4));
            Assert.Equal(2, shop.Manager.itemHealthPacksAmount);
        }

        [Fact]
        public void With_FillEmptyVolumes_off_the_spawn_target_is_the_hard_cap()
        {
            using var _ = _host.Set("Shop", "FillEmptyVolumes", false);
            using var __ = _host.Set("Shop", "ItemSpawnTargetAmount", 40);
            var shop = new Shop(itemVolume.medium, itemVolume.medium);
            shop.Manager.GetAllItemVolumesInScene();
            // With filling off, the configured 40 is kept although only two shelves exist.
            Assert.Equal(40, shop.Manager.itemSpawnTargetAmount);
        }

        // Job 4
        private static bool Spawn(ItemVolume shelf, List<Item> list)
        {
            // The count starts at zero for each call; the return value reports whether something
            // was spawned on the shelf.
            int count = 0;
            return PunManager.instance.SpawnShopItem(shelf, list, ref count, false);
        }

        [Fact]
        public void A_mod_item_off_its_volume_is_deferred_while_a_vanilla_item_takes_the_shelf()
        {
            using var _ = _host.Set("Shop", "RemapSmallItemsOntoMediumVolumes", false);
            var shop = new Shop(itemVolume.medium);
            shop.Manager.GetAllItemsFromStatsManager();
            var lantern = Shop.NewItem("Item Lantern Deluxe", itemVolume.large);
            var list = new List<Item> { Shop.NewItem("Item Grenade Stun", itemVolume.small), lantern };

            Assert.True(Spawn(shop.Shelves[0], list));
            // The large mod lantern does not fit the medium shelf, so it stays in the list for
            // later while the small vanilla grenade takes the shelf.
            Assert.Equal(new[] { lantern }, list);
            Assert.Equal(new[] { "Item Grenade Stun(Clone)" }, Shop.On(shop.Shelves[0]));
        }

        [Fact]
        public void Remap_lets_a_small_mod_item_onto_a_medium_shelf()
        {
            foreach (var remap in new[] { true, false })
            {
                using var _ = _host.Set("Shop", "RemapSmallItemsOntoMediumVolumes", remap);
                var shop = new Shop(itemVolume.medium);
                shop.Manager.GetAllItemsFromStatsManager();
                var list = new List<Item> { Shop.NewItem("Item Gun Handgun", itemVolume.medium), Shop.NewItem("Item Pocket Torch", itemVolume.small) };

                Assert.True(Spawn(shop.Shelves[0], list));
                // With remap on, the small mod torch takes the medium shelf ahead of the handgun;
                // with remap off, the handgun does.
                Assert.Equal(remap ? "Item Pocket Torch(Clone)" : "Item Gun Handgun(Clone)", Assert.Single(Shop.On(shop.Shelves[0])));
            }
        }

        [Fact]
        public void Mod_items_fit_their_own_or_large_class_shelves_only()
        {
            var shop = new Shop(itemVolume.large_wide, itemVolume.large);
            shop.Manager.GetAllItemsFromStatsManager();
            var crate = Shop.NewItem("Item Big Crate", itemVolume.large);
            var lamp = Shop.NewItem("Item Desk Lamp", itemVolume.medium);

            Spawn(shop.Shelves[0], new List<Item> { Shop.NewItem("Item Gun Handgun", itemVolume.medium), crate });
            Spawn(shop.Shelves[1], new List<Item> { Shop.NewItem("Item Gun Handgun", itemVolume.medium), lamp });
            // The large mod crate fits the large_wide shelf, but the medium mod lamp is refused by
            // the large shelf, so the handgun takes that one.
            Assert.Equal(new[] { "Item Big Crate(Clone)" }, Shop.On(shop.Shelves[0]));
            Assert.Equal(new[] { "Item Gun Handgun(Clone)" }, Shop.On(shop.Shelves[1]));
        }

        [Fact]
        public void A_mod_item_is_placed_once_a_visit_and_only_when_its_clone_stands()
        {
            var shop = new Shop(itemVolume.medium, itemVolume.medium, itemVolume.medium, itemVolume.medium);
            shop.Manager.GetAllItemsFromStatsManager();
            var lamp = Shop.NewItem("Item Desk Lamp", itemVolume.medium);
            var ghost = Shop.NewItem("Item Ghost Lamp", itemVolume.medium);
            ghost.prefab.name = "Lamp Model";

            Assert.True(Spawn(shop.Shelves[0], new List<Item> { lamp }));
            // The lamp's clone already stands, so a second placement in the same visit is refused
            // and only one clone exists.
            Assert.False(Spawn(shop.Shelves[1], new List<Item> { lamp }));
            Assert.Single(Shop.Clones("Item Desk Lamp"));
            // The ghost's clone does not carry its name, so no placement is recorded and it spawns again.
            Assert.True(Spawn(shop.Shelves[2], new List<Item> { ghost }));
            Assert.True(Spawn(shop.Shelves[3], new List<Item> { ghost }));
            Assert.Equal(2, Shop.Clones("Lamp Model").Count);
        }

        [Fact]
        public void Copy_caps_steer_repeats_to_another_matching_item()
        {
            foreach (var cap in new[] { 2, 3 })
            {
                using var _ = _host.Set("Shop", "MaxCopiesPerItem", cap);
                var shop = new Shop(itemVolume.medium, itemVolume.medium, itemVolume.medium, itemVolume.medium, itemVolume.medium);
                shop.Manager.GetAllItemsFromStatsManager();
                var pan = Shop.NewItem("Item Melee Frying Pan", itemVolume.medium, maxInShop: 5);
                var gun = Shop.NewItem("Item Gun Handgun", itemVolume.medium, maxInShop: 5);
                var sword = Shop.NewItem("Item Melee Sword", itemVolume.medium, maxInShop: 1);
                var list = new List<Item> { pan, gun, gun, gun };
                for (int i = 0; i < 3; i++) Spawn(shop.Shelves[i], list);
                // With a cap of 2 the third shelf goes to the pan instead of a third handgun; with
                // a cap of 3 the third handgun copy is allowed.
                Assert.Equal(cap == 2 ? "Item Melee Frying Pan(Clone)" : "Item Gun Handgun(Clone)", Assert.Single(Shop.On(shop.Shelves[2])));

                list = new List<Item> { pan, sword };
                Spawn(shop.Shelves[3], list);
                list.Add(sword);
                Spawn(shop.Shelves[4], list);
                // The sword allows only one copy in the shop, so the repeat falls to the pan.
                Assert.Equal("Item Melee Frying Pan(Clone)", Assert.Single(Shop.On(shop.Shelves[4])));
            }
        }

        // Job 5
        private static Shop ForcePlaceShop(int budget, itemVolume lanternVolume, params itemVolume[] shelves)
        {
            // Registers a vanilla handgun and the mod lantern and runs the budget and the roll,
            // then overwrites the general budget so normal population places at most that many
            // items and leaves the lantern to force-place.
            var shop = new Shop(shelves);
            shop.Add("Item Gun Handgun", itemVolume.medium);
            shop.Add("Item Lantern Deluxe", lanternVolume);
            shop.Manager.GetAllItemVolumesInScene();
            shop.Manager.GetAllItemsFromStatsManager();
            shop.Manager.itemSpawnTargetAmount = budget;
            return shop;
        }

        private static GameObject PlaceClone(Item item, ItemVolume shelf)
        {
            // Puts an active clone on the shelf before population, so the shelf counts as
            // occupied.
            var clone = UnityEngine.Object.Instantiate(item.prefab, shelf.transform.position, Quaternion.identity);
            clone.SetActive(true);
            return clone;
        }

        [Fact]
        public void Force_place_puts_a_reserved_mod_item_on_an_empty_shelf()
        {
            using var _ = _host.Set("Shop", "FillEmptyVolumes", false);
            var shop = ForcePlaceShop(1, itemVolume.large, itemVolume.medium, itemVolume.medium, itemVolume.large);
            int mark = Host.Mark();
            PunManager.instance.ShopPopulateItemVolumes();
            // A budget of 1 lets the handgun take the first shelf, and the lantern goes to the
            // empty large shelf, the third.
            Assert.Contains("Force-place Item Lantern Deluxe [large] via vanilla-empty Shelf 3 large[large]", Host.Since(mark));
            Assert.Equal(new[] { "Item Gun Handgun(Clone)" }, Shop.On(shop.Shelves[0]));
            Assert.Equal(new[] { "Item Lantern Deluxe(Clone)" }, Shop.On(shop.Shelves[2]));

            // No shelf of its kind: the registry places it on the empty one.
            shop = ForcePlaceShop(1, itemVolume.large, itemVolume.medium, itemVolume.medium);
            mark = Host.Mark();
            PunManager.instance.ShopPopulateItemVolumes();
            Assert.Contains("Force-place Item Lantern Deluxe [large] via fallback-empty Shelf 2 medium[medium]", Host.Since(mark));
            Assert.Equal(new[] { "Item Lantern Deluxe(Clone)" }, Shop.On(shop.Shelves[1]));
        }

        [Fact]
        public void Without_an_empty_shelf_force_place_swaps_a_vanilla_occupant_or_anchors_beside()
        {
            using var _ = _host.Set("Shop", "FillEmptyVolumes", false);
            // A budget of 0 and the only shelf already holding a handgun clone leave no empty
            // shelf, so the vanilla occupant is swapped out and destroyed.
            var shop = ForcePlaceShop(0, itemVolume.medium, itemVolume.medium);
            var occupant = PlaceClone(StatsManager.instance.itemDictionary["Item Gun Handgun"], shop.Shelves[0]);
            int mark = Host.Mark();
            PunManager.instance.ShopPopulateItemVolumes();
            Assert.Contains("Force-place Item Lantern Deluxe [medium] via swap Item Gun Handgun(Clone) on medium", Host.Since(mark));
            Assert.True(occupant == null);
            Assert.Equal(new[] { "Item Lantern Deluxe(Clone)" }, Shop.On(shop.Shelves[0]));

            // A mod occupant is never swapped out, and a large item cannot take the medium shelf.
            shop = ForcePlaceShop(0, itemVolume.large, itemVolume.medium);
            // The statue is not in the item dictionary, so its clone counts as a mod occupant.
            PlaceClone(Shop.NewItem("Item Odd Statue", itemVolume.medium), shop.Shelves[0]);
            mark = Host.Mark();
            PunManager.instance.ShopPopulateItemVolumes();
            Assert.Contains("Force-place Item Lantern Deluxe [large] via neighbor of Shelf 1 medium[medium]", Host.Since(mark));
            Assert.Contains("Item Odd Statue(Clone)", Shop.On(shop.Shelves[0]));
            // The neighbour stays beside the shelf, outside its footprint.
            var beside = Assert.Single(Shop.Clones("Item Lantern Deluxe")).transform.position;
            var footprint = shop.Shelves[0].GetComponent<BoxCollider>().bounds;
            // The neighbour counts as outside when it lies past the shelf's half-size along x or
            // along z.
            Assert.True(System.Math.Abs(beside.x - footprint.center.x) > footprint.extents.x || System.Math.Abs(beside.z - footprint.center.z) > footprint.extents.z, beside.ToString());
        }

        [Fact]
        public void Force_place_skips_explosives_and_items_already_present()
        {
            using var _ = _host.Set("Shop", "FillEmptyVolumes", false);
            var shop = new Shop(itemVolume.medium, itemVolume.medium);
            shop.Add("Item Firework Rocket", itemVolume.medium);
            var lantern = shop.Add("Item Lantern Deluxe", itemVolume.medium);
            shop.Manager.GetAllItemVolumesInScene();
            shop.Manager.GetAllItemsFromStatsManager();
            shop.Manager.itemSpawnTargetAmount = 0;
            // A standing lantern clone makes the lantern count as already present.
            PlaceClone(lantern, shop.Shelves[0]);
            int mark = Host.Mark();
            PunManager.instance.ShopPopulateItemVolumes();
            var log = Host.Since(mark);
            Assert.Contains("Force-place skip Item Firework Rocket — explosive", log);
            Assert.Contains("Force-place skip Item Lantern Deluxe — already present", log);
            Assert.Empty(Shop.Clones("Item Firework Rocket"));
            Assert.Single(Shop.Clones("Item Lantern Deluxe"));
        }
    }
}
