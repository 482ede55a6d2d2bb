/*
 * Tests run against the shared Host fixture, whose boot and first and second scene logs are
 * captured once and read here, and later log output is sliced with Host.Mark and Host.Since. They
 * cover the co-op fingerprint handshake over Photon player properties, how declared prefab paths
 * shape the fingerprint, the merged mod library, Harmony claim arbitration and the event bus.
 * Forge.Bus and Forge.Compat are shared static state, so each test that subscribes or declares
 * undoes it before finishing, leaving the fingerprint and the subscriber lists as the next test
 * expects them.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace REPOForge.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these never touch the shared
    /// Forge state at the same time.
    /// </summary>
    [Collection("Host")]
    public class CompatTests
    {
        private readonly Host _host;

        public CompatTests(Host host) { _host = host; }

        [Fact]
        public void Boot_without_auth_signals_installs_after_the_timeout()
        {
            Assert.Contains("Deferred boot timed out after 12", _host.BootLog);
            Assert.Contains("applying patches anyway", _host.BootLog);
            // Owners holds the Harmony ids of every patch on the method, so this checks that the
            // core id patched it despite the timeout.
            var patched = Harmony.GetPatchInfo(AccessTools.Method(typeof(ShopManager), "GetAllItemsFromStatsManager"));
            Assert.Contains("com.repoforge.core", patched.Owners);
            // RefreshLibrary is on here, so Start kept the catalog cache.
            Assert.True(File.Exists(Host.CachePath));
        }

        // Job 7
        [Fact]
        public void Handshake_compares_peers_once_per_room_and_publishes_this_machine()
        {
            var reports = new List<DriftReportEvent>();
            // Kept in a variable so the same delegate instance can be unsubscribed at the end.
            Action<DriftReportEvent> onReport = reports.Add;
            Forge.Bus.Subscribe(onReport);
            using (Host.Photon(inRoom: true, master: true))
            {
                var local = new Player("Me");
                var twin = new Player("Twin");
                var stranger = new Player("Stranger");
                // The twin sends this machine's fingerprint with a different version text, and it
                // is still expected to be aligned, so only the fingerprint before the bar decides
                // the match.
                twin.CustomProperties["rf"] = Forge.Compat.Fingerprint + "|1.6.2";
                stranger.CustomProperties["rf"] = "0123456789ab|1.5.0";
                PhotonNetwork.LocalPlayer = local;
                PhotonNetwork.PlayerList = new[] { local, twin, stranger };
                // Mark returns a position in the log, and Since returns only what was written
                // after it.
                int mark = Host.Mark();
                PlayerLoop.Run(2f, 0.1f);
                var log = Host.Since(mark);

                Assert.Contains("[OnJoinedRoom] fingerprint " + Forge.Compat.Fingerprint, log);
                Assert.Equal(Forge.Compat.Fingerprint + "|" + MyPluginInfo.Version, local.CustomProperties["rf"]);
                Assert.Contains("Co-op aligned with Twin/join", log);
                Assert.Contains("Co-op mismatch with Stranger/join", log);
                Assert.Contains("host should kick Stranger/join", log);
                Assert.DoesNotContain("kick Twin", log);
                // Two reports, one per remote peer: the local player is never compared with
                // itself, and only the stranger is a hard mismatch.
                var mismatch = Assert.Single(reports, r => r.HardMismatch);
                Assert.Equal(Forge.Compat.Fingerprint, mismatch.HostFingerprint);
                Assert.Equal("0123456789ab", mismatch.ClientFingerprint);
                Assert.Equal(2, reports.Count);

                // A peer who joins after this machine, and publishes later still, is compared once.
                var late = new Player("Late");
                PhotonNetwork.PlayerList = new[] { local, twin, stranger, late };
                // Late is listed but has no "rf" yet, so this run must produce no report; the
                // count only rises to 3 once the property appears.
                PlayerLoop.Run(1f, 0.1f);
                late.CustomProperties["rf"] = "0123456789ab|1.5.0";
                PlayerLoop.Run(2f, 0.1f);
                Assert.Contains("Co-op mismatch with Late/join", Host.Since(mark));
                Assert.Equal(3, reports.Count);
                // Late is dropped again so the rejoin below compares exactly two peers.
                PhotonNetwork.PlayerList = new[] { local, twin, stranger };

                // Rejoining as a client reports both peers again, with the roles swapped.
                PhotonNetwork.InRoom = false;
                PlayerLoop.Run(1f, 0.1f);
                PhotonNetwork.InRoom = true;
                PhotonNetwork.IsMasterClient = false;
                PlayerLoop.Run(1f, 0.1f);
                // Three earlier reports plus one for each of the two peers after rejoining as a
                // client gives 5; the last report puts the stranger's fingerprint on the host
                // side.
                Assert.Equal(5, reports.Count);
                Assert.Equal("0123456789ab", reports[4].HostFingerprint);
                Assert.Equal(Forge.Compat.Fingerprint, reports[4].ClientFingerprint);
            }
            Forge.Bus.Unsubscribe(onReport);
        }

        [Fact]
        public void Fingerprint_follows_declared_prefab_paths_not_load_order()
        {
            var before = Forge.Compat.Fingerprint;
            Forge.Compat.Declare(new CompatManifest { Guid = "test.a", PrefabPaths = { "Items/Item Rope" } });
            var withPath = Forge.Compat.Fingerprint;
            // Same path in other letter case under another guid: the fingerprint must not change,
            // so paths are compared without case and counted once.
            Forge.Compat.Declare(new CompatManifest { Guid = "test.b", PrefabPaths = { "items/item rope" } });
            var samePathTwice = Forge.Compat.Fingerprint;
            var infos = BepInEx.Bootstrap.Chainloader.PluginInfos;
            var first = infos.First();
            infos.Remove(first.Key);
            infos[first.Key] = first.Value;
            // The first plugin entry is removed and added again before this declare, and the
            // fingerprint is expected to stay the same.
            Forge.Compat.Declare(new CompatManifest { Guid = "test.b", PrefabPaths = { "ITEMS/ITEM ROPE" } });
            var reordered = Forge.Compat.Fingerprint;
            // Empty manifests withdraw the test paths, which must bring back the starting
            // fingerprint.
            Forge.Compat.Declare(new CompatManifest { Guid = "test.a" });
            Forge.Compat.Declare(new CompatManifest { Guid = "test.b" });

            Assert.NotEqual(before, withPath);
            Assert.Equal(withPath, samePathTwice);
            Assert.Equal(withPath, reordered);
            Assert.Equal(before, Forge.Compat.Fingerprint);

            // ShopPlus declared its path in Awake; stage 2's own declarations kept it, and its later Declare replaces it.
            Forge.Compat.Declare(new CompatManifest { Guid = "test.a", PrefabPaths = { "Items/Item Early Kettle" } });
            // Equal to before, because ShopPlus already declared this path, so a second
            // declaration adds nothing.
            Assert.Equal(before, Forge.Compat.Fingerprint);
            Forge.Compat.Declare(new CompatManifest { Guid = "test.a" });
            // Clearing ShopPlus's own path is what changes the fingerprint; the next line declares
            // it again for later tests.
            Forge.Compat.Declare(new CompatManifest { Guid = "Zichen.ShopPlus" });
            Assert.NotEqual(before, Forge.Compat.Fingerprint);
            Forge.Compat.Declare(new CompatManifest { Guid = "Zichen.ShopPlus", PrefabPaths = { "Items/Item Early Kettle" } });
        }

        // Job 8
        [Fact]
        public void Library_merges_side_file_plugins_folder_and_loaded_plugins()
        {
            Assert.Contains("Library loaded " + Path.Combine(AppContext.BaseDirectory, "library.json"), _host.BootLog);
            Assert.True(Forge.Library.ShopSkip("Item Lampshade Deluxe"));
            Assert.False(Forge.Library.ShopSkip("Item Gun Handgun"));
            Assert.True(Forge.Library.SelfSpawns("Item MEDVAC MV-100"));
            // 25 baked rows and the side file's two; the plugins folder's Author-Pkg merges into one.
            Assert.Equal(27, Forge.Library.Count);
            Assert.Contains("Library: 27 known REPO mods, 3 installed, 27 total.", _host.BootLog);
            // Installed entries claim their patches: the scanned package and the loaded ShopPlus share one.
            Assert.Contains("Harmony claim on ShopManager.ShopInitialize: Zichen.ShopPlus[Content], Author-Pkg[Content]", _host.BootLog);
            Assert.Contains("Auto-discovered 2 plugins.", _host.BootLog);
        }

        [Fact]
        public void Catalog_refresh_without_an_answer_leaves_the_boot_running()
        {
            var waited = DateTime.UtcNow;
            while (!Host.Since(0).Contains("no catalog endpoint answered") && DateTime.UtcNow - waited < TimeSpan.FromSeconds(30)) Thread.Sleep(100);
            Assert.Contains("Library Thunderstore refresh skipped: no catalog endpoint answered.", Host.Since(0));
            Assert.Contains("Auto-discovered", _host.BootLog);
        }

        // Job 9
        [Fact]
        public void Arbiter_summarises_shared_methods_on_the_first_scene_load_only()
        {
            Assert.Contains("[arbiter] ShopManager.ShopInitialize owned by 2 mods", _host.FirstSceneLog);
            Assert.Contains("[arbiter] PunManager.SpawnShopItem owned by 2 mods", _host.FirstSceneLog);
            Assert.DoesNotContain("ShopManager.GetAllItemsFromStatsManager owned", _host.FirstSceneLog);
            Assert.DoesNotContain("[arbiter]", _host.SecondSceneLog);
        }

        [Fact]
        public void Arbiter_warns_on_overlaps_and_a_repeat_claim_replaces_the_lane()
        {
            int mark = Host.Mark();
            Forge.Harmony.Claim("Test.Method", HarmonyLane.Core, "alpha");
            // A single claimant is not an overlap, so nothing is logged.
            Assert.DoesNotContain("Test.Method", Host.Since(mark));

            Forge.Harmony.Claim("Test.Method", HarmonyLane.Override, "beta");
            Assert.Contains("Harmony claim on Test.Method: alpha[Core], beta[Override] — Override vs others", Host.Since(mark));

            mark = Host.Mark();
            // Beta's second claim replaces its Override lane with Content, so the Override warning
            // disappears.
            Forge.Harmony.Claim("Test.Method", HarmonyLane.Content, "beta");
            var log = Host.Since(mark);
            Assert.Contains("Harmony claim on Test.Method: alpha[Core], beta[Content]", log);
            Assert.DoesNotContain("Override vs others", log);
        }

        // Job 10
        [Fact]
        public void Bus_delivers_by_exact_type_and_survives_a_throwing_handler()
        {
            var got = new List<string>();
            Action<ShopReadyEvent> first = e => got.Add("first " + e.ManifestHash);
            Action<ShopReadyEvent> thrower = e => throw new InvalidOperationException("boom");
            Action<object> baseType = e => got.Add("object");
            Forge.Bus.Subscribe(first);
            Forge.Bus.Subscribe(first);
            Forge.Bus.Subscribe(thrower);
            Forge.Bus.Subscribe(baseType);
            int mark = Host.Mark();

            Forge.Bus.Publish(new ShopReadyEvent { ManifestHash = "a" });
            Forge.Bus.Unsubscribe(first);
            Forge.Bus.Publish(new ShopReadyEvent { ManifestHash = "b" });
            Forge.Bus.Unsubscribe(first);
            Forge.Bus.Unsubscribe(thrower);
            Forge.Bus.Unsubscribe(baseType);
            Forge.Bus.Publish(new ShopReadyEvent { ManifestHash = "c" });

            // First is subscribed twice, so "a" arrives twice; each Unsubscribe removes one copy,
            // giving one "b" and no "c". The Action<object> handler never runs, since delivery
            // matches the exact event type, and the throwing handler does not stop the others.
            Assert.Equal(new[] { "first a", "first a", "first b" }, got);
            Assert.Contains("Bus handler for ShopReadyEvent threw: System.InvalidOperationException: boom", Host.Since(mark));
        }
    }
}
