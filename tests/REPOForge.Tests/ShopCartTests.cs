/*
 * Drives the ShopCart plug-in that the Host created through simulated shop visits. CartShop builds
 * a shop scene with a RunManager level, a ShopManager extraction point and, optionally, a row of
 * three medium carts. PlayerLoop.Run then advances time, and the tests find placed carts by their
 * name prefix. They check the timing and the side of the placement, rearming on a new level or
 * bay, removal on leaving the shop, and the fallback to the extraction deck or giving up.
 */
using System.Text.RegularExpressions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace REPOForge.Tests
{
    // Job 11
    [Collection("Host")]
    public class ShopCartTests
    {
        private readonly Host _host;

        public ShopCartTests(Host host) { _host = host; }

        /// <summary>
        /// Each call passes through "Outside" with one 0.1 s step before loading the shop scene, so
        /// consecutive calls in one test start from a scene that is not the shop.
        /// </summary>
        private static (RunManager run, Transform extraction) CartShop(string level, bool row = true, bool extraction = true)
        {
            SceneManager.LoadScene("Outside");
            PlayerLoop.Step(0.1f);
            SceneManager.LoadScene("Cart Shop");
            var managers = new GameObject("Managers");
            var run = managers.AddComponent<RunManager>();
            // levelCurrent and levelShop are the same Level, so the run stands in its shop level;
            // the name is what the later level-change check compares.
            run.levelCurrent = run.levelShop = new Level { name = level };
            var shop = managers.AddComponent<ShopManager>();
            if (extraction)
            {
                shop.extractionPoint = new GameObject("Extraction Point").transform;
                shop.extractionPoint.position = new Vector3(3f, 3f, -10f);
            }
            if (row)
                for (int i = 0; i < 3; i++) Cart("Item Cart Medium(Clone)", new Vector3(i * 3f, 0f, 0f), small: false);
            return (run, shop.extractionPoint);
        }

        /// <summary>
        /// The collider is lifted 0.6 m so it sits on the floor; its footprint is 1 m across in x
        /// and 1.6 m in z.
        /// </summary>
        private static GameObject Cart(string name, Vector3 position, bool small)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<PhysGrabCart>().isSmallCart = small;
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.6f, 0f);
            box.size = new Vector3(1f, 1.2f, 1.6f);
            go.AddComponent<Rigidbody>();
            return go;
        }

        /// <summary>
        /// FindObjectsOfType returns only active objects, so destroyed or inactive carts are not
        /// counted.
        /// </summary>
        private static List<GameObject> Placed()
            => UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name.StartsWith("SosoTeam Shop Cart")).ToList();

        private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, "expected " + expected + ", was " + actual);

        [Fact]
        public void One_cart_a_visit_stands_beside_the_medium_row_instead_of_the_mod_spawn()
        {
            // The plug-in logs this line during boot, before any shop exists.
            Assert.Contains("ShopCartRescue 1.6.34: wait for vanilla cart row", _host.BootLog);
            CartShop("Shop Harbor");
            var small = Cart("Item Cart Small(Clone)", new Vector3(8.4f, 0f, 0.5f), small: true);
            // Armed 4 s after the first Update, or 2 s when the level name differs from the last shop's.
            PlayerLoop.Run(1.5f, 0.1f);
            Assert.Empty(Placed());
            PlayerLoop.Run(3.5f, 0.1f);

            var cart = Assert.Single(Placed());
            Assert.Equal("SosoTeam Shop Cart (local)", cart.name);
            // The slot lies 2.4 m right of the end Medium: 6 + 2.4 = 8.4. The other side is 6 −
            // 2.4 = 3.6.
            Near(new Vector3(8.4f, 0f, 0f), cart.transform.position);
            Assert.NotEqual(0, cart.GetComponent<PhotonView>().ViewID);
            // The small cart started 0.5 m from that slot, so the plug-in must have moved it more
            // than 2.2 m away from the placed cart.
            Assert.True(Vector3.Distance(small.transform.position, cart.transform.position) > 2.2f);

            // A wall just past the +right slot, or a pillar between the end Medium and that slot (seen by a ray
            // that starts inside the Medium), sends the cart to the other side of the end Medium.
            foreach (var (level, at, size) in new[]
            {
                ("Shop Museum", new Vector3(9.6f, 1.5f, 0f), new Vector3(0.4f, 3f, 6f)),
                ("Shop Quarry", new Vector3(7.3f, 1.5f, 0f), new Vector3(0.3f, 3f, 0.3f)),
            })
            {
                CartShop(level);
                var block = new GameObject("Block");
                block.transform.position = at;
                block.AddComponent<BoxCollider>().size = size;
                PlayerLoop.Run(5f, 0.1f);
                Near(new Vector3(3.6f, 0f, 0f), Assert.Single(Placed()).transform.position);
            }

            // Two carts by the +right slot against one by the other: the emptier side wins.
            CartShop("Shop Suburb");
            Cart("Item Cart Small(Clone)", new Vector3(8.4f, 0f, 0.6f), small: true);
            Cart("Item Cart Small(Clone)", new Vector3(8.4f, 0f, -0.6f), small: true);
            PlayerLoop.Run(5f, 0.1f);
            // Nothing stands near 3.6 except the Medium at x 3, which is one cart against the two
            // small carts at 8.4.
            Near(new Vector3(3.6f, 0f, 0f), Assert.Single(Placed()).transform.position);
        }

        [Fact]
        public void The_cart_is_rearmed_by_a_new_level_or_bay_and_cleared_on_leaving()
        {
            var (run, extraction) = CartShop("Shop Harbor");
            // 8.5 s is past the arming delay, so the cart stands before the repeat populate.
            PlayerLoop.Run(8.5f, 0.5f);
            var first = Assert.Single(Placed());

            // A second populate on the same level leaves the cart alone.
            int mark = Host.Mark();
            // A repeated populate on the same level, run with the NoItemSpawnLimit plug-in loaded,
            // must not arm a respawn.
            using (Host.Loaded(typeof(NoItemSpawnLimitPlugin)))
                ShopManager.instance.GetAllItemVolumesInScene();
            PlayerLoop.Run(5f, 0.1f);
            Assert.DoesNotContain("arm respawn", Host.Since(mark));
            Assert.Same(first, Assert.Single(Placed()));

            run.levelCurrent = run.levelShop = new Level { name = "Shop Arctic" };
            PlayerLoop.Run(3f, 0.1f);
            Assert.Contains("shop level changed 'Shop Harbor' -> 'Shop Arctic' — arm respawn", Host.Since(mark));
            // Unity's == reports a destroyed object as null, so the old cart was destroyed before
            // the new one was placed.
            Assert.True(first == null);
            var second = Assert.Single(Placed());

            PlayerLoop.Run(5f, 0.5f);
            // Moving the extraction point 25 m counts as a new bay, and the log quotes the
            // distance.
            extraction.position += new Vector3(25f, 0f, 0f);
            PlayerLoop.Run(3f, 0.1f);
            Assert.Contains("shop bay changed (25.0m) — arm respawn", Host.Since(mark));
            Assert.True(second == null);
            Assert.Single(Placed());

            // Leaving the shop level removes the cart within one step.
            run.levelCurrent = null;
            PlayerLoop.Step(0.1f);
            Assert.Empty(Placed());
        }

        [Fact]
        public void Without_a_medium_row_the_cart_waits_for_the_extraction_deck_or_gives_up()
        {
            CartShop("Shop Wasteland", row: false);
            PlayerLoop.Run(11f, 0.1f);
            Assert.Empty(Placed());
            int mark = Host.Mark();
            PlayerLoop.Run(4f, 0.1f);
            Assert.Contains("ShopCartRescue: checkout-same-deck", Host.Since(mark));
            // The deck spot is offset (+2.4, 0, −3.2) from the extraction point at (3, 3, −10).
            Near(new Vector3(5.4f, 3f, -13.2f), Assert.Single(Placed()).transform.position);

            CartShop("Shop Wasteland", row: false, extraction: false);
            mark = Host.Mark();
            PlayerLoop.Run(20f, 0.1f);
            // Given up once for the bay: no warning again and no cart, even once a Medium row stands.
            for (int i = 0; i < 3; i++) Cart("Item Cart Medium(Clone)", new Vector3(i * 3f, 0f, 0f), small: false);
            PlayerLoop.Run(6f, 0.1f);
            // A regex count over 26 s of log shows that the give-up warning is written exactly
            // once.
            Assert.Single(Regex.Matches(Host.Since(mark), "gave up this bay after retries"));
            Assert.Empty(Placed());
        }
    }
}
