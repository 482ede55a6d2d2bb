/*
 * Drives how the host stocks the shop with modded items, through Harmony patches on the game's
 * shop-pool, volume, populate and single-item spawn methods. When the pools are built,
 * GetAllPostfix strips MEDVAC and skipped items, unions registered intents, adopts unlisted mods,
 * reorders or price-sorts the pools, sizes the spawn budgets from the volumes in the scene and
 * publishes a short hash of the result. During the vanilla fill, SpawnPrefix only trims and
 * reorders each list so that the tail vanilla takes suits the volume, and SpawnPostfix records
 * what landed. After the fill, or one item per frame once ArmDeferredForcePlace has been called,
 * ForcePlaceMods puts each remaining reserved mod on an empty volume, in place of a vanilla
 * occupant, or beside a shelf. Per-visit state lives in static fields that the pool and populate
 * hooks reset, and a shared attempt counter and stopwatch cap the work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using REPOForge.Network;
using UnityEngine;
using Object = UnityEngine.Object;

namespace REPOForge.Shop
{
    /// <summary>
    /// Live shop hash + intents. Volume fill is deferred to the postfix — patching
    /// SpawnShopItem with volume filters collapses RandomListEntryCol to 2 items.
    /// </summary>
    internal static class ShopCoordinator
    {
        /// <summary>
        /// Registered intents, at most one per ItemName. Register and Unregister change it only
        /// under _gate, and ReconcileLists reads it under the same lock.
        /// </summary>
        private static readonly List<ShopIntent> _intents = new List<ShopIntent>();
        /// <summary>
        /// Mod items that must reach a shelf this visit, with at most one entry per prefab path
        /// (RememberMod). It is filled by Mix and AdoptMods, emptied only in GetAllPostfix, and
        /// read by ForcePlaceMods and the deferred tick.
        /// </summary>
        private static readonly List<object> _reservedMods = new List<object>();
        /// <summary>
        /// Item names that count as handled this visit. Names land here after a real spawn and also
        /// when ForcePlaceMods skips or gives up on an item, so nothing is retried.
        /// </summary>
        private static readonly HashSet<string> _placedThisVisit = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _gate = new object();
        /// <summary>
        /// Hand-off from SpawnPrefix to SpawnPostfix: the name of the item left at the list tail
        /// for vanilla to spawn, or null when nothing was chosen.
        /// </summary>
        private static string _lastAttempt;
        /// <summary>
        /// Copies spawned per item name this visit, raised by MarkPlaced and compared with
        /// AllowedCopies by CapReached and PreferMatchingVolume.
        /// </summary>
        private static readonly Dictionary<string, int> _spawned =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Identity of the home volume each mod item landed on.
        private static readonly Dictionary<string, object> _homeVol =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Volumes already claimed this visit - never doubles up a Large, never leaves
        // one empty while another copy stacks.
        private static readonly HashSet<string> _usedSlots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // v1.3.42: shared populate-session stopwatch (fail-safe: a mods-only-shop tick
        // used to spend ~6s in Force-place alone → capture timeout → donor fallback).
        private static readonly Stopwatch _fillWatch = new Stopwatch();
        /// <summary>
        /// Frame number the clone index was built on. Setting it to -1 forces EnsureCloneIndex to
        /// rebuild even within the same frame.
        /// </summary>
        private static int _cloneIndexFrame = -1;
        private static List<GameObject> _cloneIndex;
        /// <summary>
        /// Placement attempts this fill session, counted by SpawnPrefix and ForcePlaceMods alike
        /// and checked by PlacementBudgetOk.
        /// </summary>
        private static int _placementAttempts;
        private static bool _fillBudgetWarned;
        /// <summary>
        /// Set by ApplyBudgets when soft safe fill is on and the slot count exceeds the cap or the
        /// spawn-limit plugin is loaded; here it is only reported in log lines.
        /// </summary>
        private static bool _safeFillActive;
        // (item, volume kind) pairs already deferred this visit as volume-incompatible.
        private static readonly HashSet<string> _incompatTried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Deferred force-place: HOST spawns reserved mods one per frame over many seconds.
        private static bool _forceOnePerTick;
        /// <summary>
        /// True while the one-per-frame placement still has work; TickDeferredForcePlace returns at
        /// once when it is false.
        /// </summary>
        private static bool _forceArmed;
        /// <summary>
        /// Number of ticks in which the placed-name set grew. At 16 the deferred run ends.
        /// </summary>
        private static int _forceTickPlaced;
        private static Stopwatch _forceTickWatch;

        /// <summary>
        /// Twelve lowercase hex characters from ComputeHash, set each time GetAllPostfix finishes
        /// on the master.
        /// </summary>
        internal static string LastHash { get; private set; }

        // Verbose-only debug logging for spawn tracing.
        private static void SpawnLog(string msg)
        {
            // Both the config entry and its value are checked, so a call made before config
            // binding logs nothing and does not throw.
            if (Plugin.VerboseLogging == null || !Plugin.VerboseLogging.Value) return;
            Plugin.Log.LogDebug("[spawn] " + msg);
        }

        /// <summary>
        /// Starts a new budget window. It is called from GetAllPostfix and PopulatePrefix, and the
        /// counter and stopwatch it resets are what PlacementBudgetOk measures against.
        /// </summary>
        private static void BeginFillSession()
        {
            _placementAttempts = 0;
            _fillBudgetWarned = false;
            _safeFillActive = false;
            _incompatTried.Clear();
            _fillWatch.Reset();
            _fillWatch.Start();
        }

        // v1.3.49n: guid/name fallback — mods may disable Chainloader after Awake.
        private static bool DetectNoItemSpawnLimit()
        {
            try
            {
                // Looks for a loaded plugin whose GUID or display name contains the marker,
                // ignoring case. Any exception while reading the plugin table yields false, so
                // safe fill then depends on the volume count alone.
                foreach (var info in Chainloader.PluginInfos.Values)
                {
                    if (info?.Metadata == null) continue;
                    string guid = info.Metadata.GUID ?? "";
                    string name = info.Metadata.Name ?? "";
                    if (guid.IndexOf("NoItemSpawnLimit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("NoItemSpawnLimit", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch { }
            return false;
        }

        private static bool PlacementBudgetOk(string where)
        {
            // Config defaults of 80 attempts and 400 ms apply when the entries are not bound.
            // Because the counters only reset in BeginFillSession, once the budget is exceeded
            // every later check in the same session also fails.
            int maxA = Plugin.MaxPlacementAttempts?.Value ?? 80;
            int maxMs = Plugin.FillTimeBudgetMs?.Value ?? 400;
            if (_placementAttempts >= maxA || (_fillWatch.IsRunning && _fillWatch.ElapsedMilliseconds > maxMs))
            {
                // The warning is logged once per session. Later failing checks return false
                // without logging.
                if (!_fillBudgetWarned)
                {
                    _fillBudgetWarned = true;
                    Plugin.Log.LogWarning(
                        $"Shop fill budget hit at {where}: attempts={_placementAttempts}/{maxA} " +
                        $"elapsedMs={_fillWatch.ElapsedMilliseconds}/{maxMs} safeFill={_safeFillActive}. " +
                        "Skipping further remaps/placements this visit."
                    );
                }
                return false;
            }
            return true;
        }

        internal static void Install(Harmony harmony)
        {
            // Each patch is applied only when reflection finds its method, so a missing game
            // method disables that stage and leaves the others in place.
            var shopType = GameAccess.Type("ShopManager");
            var allMethod = AccessTools.Method(shopType, "GetAllItemsFromStatsManager");
            if (allMethod != null)
            {
                harmony.Patch(
                    allMethod,
                    postfix: new HarmonyMethod(typeof(ShopCoordinator), nameof(GetAllPostfix)) { priority = Priority.Last }
                );
                Plugin.Log.LogInfo("Patched ShopManager.GetAllItemsFromStatsManager (postfix last).");
            }
            else Plugin.Log.LogWarning("ShopManager.GetAllItemsFromStatsManager not found.");

            var pun = GameAccess.Type("PunManager");
            var spawn = AccessTools.Method(pun, "SpawnShopItem");
            if (spawn != null)
            {
                var pars = spawn.GetParameters();
                Plugin.Log.LogInfo("Patched PunManager.SpawnShopItem (" + string.Join(", ", Array.ConvertAll(pars, p => p.ParameterType.Name + " " + p.Name)) + ").");
                // The prefix runs at VeryLow priority, after most other prefixes on SpawnShopItem,
                // so it sees the list they leave. Its parameter names (itemVolume, itemList,
                // spawnCount, isSecret) must match the game method for Harmony to bind them.
                harmony.Patch(
                    spawn,
                    prefix: new HarmonyMethod(typeof(ShopCoordinator), nameof(SpawnPrefix)) { priority = Priority.VeryLow },
                    postfix: new HarmonyMethod(typeof(ShopCoordinator), nameof(SpawnPostfix))
                );
            }
            else Plugin.Log.LogWarning("PunManager.SpawnShopItem not found — volume matching still runs via GetAll postfix.");

            var populate = AccessTools.Method(pun, "ShopPopulateItemVolumes");
            if (populate != null)
            {
                // The prefix and postfix are patched in separate calls so that each gets its own
                // priority: the state reset runs before other mods' prefixes, and force-place runs
                // after every other postfix, once vanilla has finished placing.
                harmony.Patch(populate,
                    prefix: new HarmonyMethod(typeof(ShopCoordinator), nameof(PopulatePrefix)) { priority = Priority.First }
                );
                harmony.Patch(populate,
                    postfix: new HarmonyMethod(typeof(ShopCoordinator), nameof(PopulatePostfix)) { priority = Priority.Last }
                );
            }

            var getVol = AccessTools.Method(shopType, "GetAllItemVolumesInScene");
            if (getVol != null)
            {
                // ApplyBudgets reruns whenever the game gathers its volumes, so the spawn amounts
                // track the volumes actually present.
                harmony.Patch(getVol,
                    postfix: new HarmonyMethod(typeof(ShopCoordinator), nameof(VolumesPostfix)) { priority = Priority.Last }
                );
            }
        }

        internal static void Register(ShopIntent intent)
        {
            // Null intents and intents with no item name are ignored without logging.
            if (intent == null || string.IsNullOrEmpty(intent.ItemName)) return;
            lock (_gate)
            {
                // The match is by exact, case-sensitive ItemName, so registering the same name
                // again replaces the earlier intent instead of adding a second one.
                _intents.RemoveAll(i => i.ItemName == intent.ItemName);
                _intents.Add(intent);
                // Writes the intent's volume kind onto the item's itemVolume enum, which
                // VolCompatible and PreferMatchingVolume read later through ItemVolume.
                if (intent.Item != null)
                    GameAccess.SetEnum(intent.Item, "itemVolume", intent.Volume.ToString());
            }
            if (Plugin.VerboseLogging.Value) Plugin.Log.LogInfo($"Shop intent registered: {intent.ItemName} ({intent.PrefabPath})");
        }

        internal static void Unregister(string itemName)
        {
            // Removes by the same exact-name match that Register uses; an unknown name changes
            // nothing.
            lock (_gate) _intents.RemoveAll(i => i.ItemName == itemName);
        }

        private static void GetAllPostfix(object __instance)
        {
            // Nothing runs unless both the plugin and the shop pipeline are on. Clients return
            // before touching any state, so their pools stay as the game built them.
            if (!Plugin.Enabled.Value || !Plugin.ShopPipeline.Value) return;
            if (GameAccess.IsNotMaster())
            {
                // Master controls refresh; newcomers receive the same list.
                Plugin.Log.LogInfo("Shop mix skipped — client. Host fills the shelves; you receive them.");
                return;
            }
            try
            {
                // This hook begins a new visit: the reserved mods, placed names, spawn counts,
                // home volumes and used slots are all cleared before the pools are rebuilt.
                _spawned.Clear();
                _reservedMods.Clear();
                _placedThisVisit.Clear();
                _homeVol.Clear();
                _usedSlots.Clear();
                BeginFillSession();
                // Pools can refill after PopulatePrefix—strip self-spawn again before hash/ReorderList.
                StripSelfSpawnFromPools(__instance);
                // The strip runs before and after the reconcile because intents, adoption and
                // coverage can add excluded items back to the pools, and the hash must only
                // describe the final pools.
                ReconcileLists(__instance);
                StripSelfSpawnFromPools(__instance);
                // The hash is taken after the final strip, so two hosts whose pools hold the same
                // prefab paths get the same value whatever order the entries have.
                string hash = ComputeHash(__instance);
                LastHash = hash;
                // Count includes duplicate entries; Seed is only the current tick count and is not
                // derived from the pools.
                var ev = new ShopReadyEvent
                {
                    ManifestHash = hash,
                    Count = CountItems(__instance),
                    Seed = Environment.TickCount
                };
                PluginBus.Publish(ev);
                int items = GameAccess.ListField(__instance, "potentialItems")?.Count ?? 0;
                int cons = GameAccess.ListField(__instance, "potentialItemConsumables")?.Count ?? 0;
                int upg = GameAccess.ListField(__instance, "potentialItemUpgrades")?.Count ?? 0;
                int hp = GameAccess.ListField(__instance, "potentialItemHealthPacks")?.Count ?? 0;
                var target = GameAccess.GetMember(__instance, "itemSpawnTargetAmount");
                Plugin.Log.LogInfo($"Shop pool items={items} consumables={cons} upgrades={upg} health={hp} target={target} unique={hash}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Shop reconcile failed: {e}");
            }
        }

        private static void PopulatePrefix()
        {
            // Returns on clients and when the pipeline is off, so the vanilla populate then runs
            // with untouched state.
            if (!Plugin.Enabled.Value || !Plugin.ShopPipeline.Value) return;
            if (GameAccess.IsNotMaster()) return;
            // _reservedMods is not cleared here, so the mods reserved by the latest GetAllPostfix
            // are still there when PopulatePostfix force-places them.
            _spawned.Clear();
            _placedThisVisit.Clear();
            _homeVol.Clear();
            _usedSlots.Clear();
            BeginFillSession();
            var shop = GameAccess.Instance("ShopManager");
            if (shop != null)
            {
                StripSelfSpawnFromPools(shop);
                // MEDVAC and skipped items are stripped again before budgets are sized, since the
                // pools may have been refilled after GetAllPostfix ran.
                ApplyBudgets(shop);
            }
        }

        private static void VolumesPostfix(object __instance)
        {
            // Clients and a disabled pipeline leave the game's volume list and budgets unchanged.
            if (!Plugin.Enabled.Value || !Plugin.ShopPipeline.Value) return;
            if (GameAccess.IsNotMaster()) return;
            // No volume filtering — only budgets are applied.
            ApplyBudgets(__instance);
        }

        /// <summary>
        /// Force-spawn reserved mods AFTER vanilla ShopPopulateItemVolumes completes.
        /// </summary>
        private static void PopulatePostfix()
        {
            if (!Plugin.Enabled.Value || !Plugin.ShopPipeline.Value) return;
            if (GameAccess.IsNotMaster()) return;
            // Full pass: cancel any armed one-per-frame deferred placement.
            _forceOnePerTick = false;
            _forceArmed = false;
            // An exception is logged and swallowed, so the vanilla populate result stands even
            // when force-place fails part way.
            try { ForcePlaceMods(); }
            catch (Exception e) { Plugin.Log.LogError($"Force-place failed: {e}"); }
        }

        // itemList is a RandomListEntryCol. Strip out-of-volume entries in place so vanilla
        // decrements+spawns a volume-matching item, and remember it for the postfix.
        private static bool SpawnPrefix(object itemVolume, IList itemList, ref int spawnCount, bool isSecret, ref bool __result)
        {
            // Cleared first, so every early return below leaves SpawnPostfix with no name and it
            // records nothing for this call.
            _lastAttempt = null;
            if (!Plugin.Enabled.Value || !Plugin.ShopPipeline.Value) return true;
            if (GameAccess.IsNotMaster()) return true;
            // The budget is checked before and after the strip sweeps. Once it is exceeded the
            // list passes to vanilla unchanged.
            if (!PlacementBudgetOk("SpawnPrefix")) return true;
            if (itemList == null || itemList.Count == 0)
            {
                SpawnLog($"skip empty-list vol={VolKind(itemVolume)} secret={isSecret} count={spawnCount}");
                return true;
            }

            // Verbose strip spam (hundreds of RemoveAt timeline rows per remap) was
            // one of the shop-visit hitch sources. No logging on list mutations.
            for (int i = itemList.Count - 1; i >= 0; i--)
            {
                var probe = itemList[i];
                if (probe == null) continue;
                string nm = GameAccess.ItemName(probe);
                if (IsMedvac(nm) || IsShopExcluded(nm)) itemList.RemoveAt(i);
            }
            if (itemList.Count == 0)
            {
                SpawnLog($"skip stripped-empty vol={VolKind(itemVolume)} secret={isSecret} count={spawnCount}");
                return true;
            }
            // MEDVAC is real but never a shop pick — extract it and never place.
            // Second sweep after stripping other items so the tail becomes non-MEDVAC when possible.
            for (int i = itemList.Count - 1; i >= 0; i--)
            {
                // The strip walks from the tail down so RemoveAt never shifts an index still to be
                // visited; a null entry is kept and left for vanilla.
                var probe = itemList[i];
                if (probe == null) continue;
                string nm = GameAccess.ItemName(probe);
                if (IsMedvac(nm) || IsShopExcluded(nm)) itemList.RemoveAt(i);
            }
            if (itemList.Count == 0)
            {
                SpawnLog($"skip stripped-empty vol={VolKind(itemVolume)} secret={isSecret} count={spawnCount}");
                return true;
            }
            if (!PlacementBudgetOk("SpawnPrefix")) return true;
            try
            {
                // One attempt is counted per call, however many tail items are stripped or
                // deferred below.
                _placementAttempts++;
                string preview = DescribeTail(itemList);
                if (itemVolume != null)
                    PreferMatchingVolume(itemVolume, itemList);

                // safety counts incompatible tails deferred in this call, capped by the list
                // length or 8, whichever is smaller. With a 3-item list, a fourth deferral returns
                // even if every (item, kind) pair is new.
                int safety = 0;
                int maxRound = Math.Min(itemList.Count, 8);
                while (itemList.Count > 0)
                {
                    // Vanilla spawns the last entry, so each pass of the loop decides only about
                    // the current tail.
                    var tail = itemList[itemList.Count - 1];
                    if (tail == null)
                    {
                        SpawnLog($"skip null-tail vol={VolKind(itemVolume)} secret={isSecret}");
                        return true;
                    }
                    string name = GameAccess.ItemName(tail);
                    string vol = GameAccess.ItemVolume(tail);
                    // Vanilla items ALWAYS take the native path — no filter, no remap.
                    if (!IsModItem(tail))
                    {
                        // A vanilla tail is recorded as the attempt, so SpawnPostfix also marks it
                        // placed and counts its copies once a clone of that name is found.
                        _lastAttempt = name;
                        SpawnLog($"vanilla-path {name}[{vol}] onto {VolName(itemVolume)} secret={isSecret} count={spawnCount} list={itemList.Count} (was {preview})");
                        return true;
                    }
                    // A mod tail that is excluded, capped or already placed this visit is dropped,
                    // and the list is reordered again so that the next tail is the best match for
                    // the volume.
                    if (IsMedvac(name) || IsShopExcluded(name) || CapReached(name, tail) || AlreadyPlaced(name))
                    {
                        SpawnLog($"strip {name} medvac={IsMedvac(name)} excluded={IsShopExcluded(name)} cap={CapReached(name, tail)} already={AlreadyPlaced(name)} vol={VolName(itemVolume)}");
                        itemList.RemoveAt(itemList.Count - 1);
                        if (itemVolume != null && itemList.Count > 0)
                            PreferMatchingVolume(itemVolume, itemList);
                        continue;
                    }

                    // An incompatible tail is moved to the head rather than removed, so it stays
                    // in the list for later volumes of a kind it suits.
                    if (!VolCompatible(itemVolume, tail))
                    {
                        // The key pairs item name and volume kind; a second deferral of the same
                        // pair in this visit makes the method return true and leave the list to
                        // vanilla at once.
                        string repeat = name + "|" + VolKind(itemVolume);
                        SpawnLog($"defer {name}[{vol}] off {VolName(itemVolume)}");
                        itemList.RemoveAt(itemList.Count - 1);
                        itemList.Insert(0, tail);
                        // Once per (item,volume), then fail-fast.
                        if (!_incompatTried.Add(repeat) || ++safety > maxRound)
                        {
                            SpawnLog($"fail-fast incompat {name} on {VolName(itemVolume)} (no infinite remap)");
                            return true;
                        }
                        if (itemVolume != null && itemList.Count > 0)
                            PreferMatchingVolume(itemVolume, itemList);
                        continue;
                    }

                    // A compatible mod tail is left in place and vanilla spawns it; nothing is
                    // spawned from this prefix itself.
                    _lastAttempt = name;
                    SpawnLog($"mod-path {name}[{vol}] onto {VolName(itemVolume)} secret={isSecret} count={spawnCount} list={itemList.Count} — leaving for vanilla SpawnShopItem");
                    return true;
                }
                SpawnLog($"list exhausted after strip vol={VolName(itemVolume)} secret={isSecret} count={spawnCount}");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Spawn remap skipped: " + e.Message); }
            // Every path returns true, so the original SpawnShopItem always runs; this prefix only
            // changes which entries the list holds and in what order.
            return true;
        }

        private static void SpawnPostfix(object itemVolume, IList itemList, ref int spawnCount, bool isSecret, bool __result)
        {
            if (!Plugin.Enabled.Value || !Plugin.ShopPipeline.Value) return;
            // On clients _lastAttempt stays null, because SpawnPrefix clears it and returns before
            // setting it, so this postfix does nothing there.
            string name = _lastAttempt;
            if (string.IsNullOrEmpty(name)) return;
            var clone = FindClone(name);
            // The item counts as placed only when vanilla reported success, a scene clone whose
            // name contains the item name exists, and the volume is known; the slot is then
            // reserved for ForcePlaceMods.
            if (__result && clone != null && itemVolume != null && !string.IsNullOrEmpty(name))
            {
                _homeVol[name] = itemVolume; // remember where it really sits
                RememberSlot(itemVolume);
                MarkPlaced(name);
            }
            SpawnLog($"result ok={__result} item={name ?? "(none)"} secret={isSecret} count={spawnCount} remaining={itemList?.Count ?? 0} clone={(clone != null ? clone.name : "MISSING")} pos={(clone != null ? clone.transform.position.ToString("F2") : "-")} vol={VolName(itemVolume)}");
        }

        // A volume is "at least as large" when it equals the home kind or is a wider bucket.
        private static bool VolCompatible(object volume, object item)
        {
            // Works on the kind strings by substring, ignoring case. For example, a "Large" item
            // fits a volume whose kind contains "wide", and a small item fits a medium volume only
            // when RemapSmallToMedium is on.
            string itemVol = EffectiveVolume(item);
            string volKind = VolKind(volume);
            // An unknown kind on either side counts as compatible, so items or volumes without a
            // readable kind are never deferred.
            if (string.IsNullOrEmpty(itemVol) || string.IsNullOrEmpty(volKind)) return true;
            if (string.Equals(itemVol, volKind, StringComparison.OrdinalIgnoreCase)) return true;

            // Small may display on Medium only when explicitly enabled.
            if (Plugin.RemapSmallToMedium.Value && Contains(itemVol, "small") && Contains(volKind, "medium")) return true;
            // Only large items are widened to other kinds; any other mismatch, such as medium on
            // large, returns false.
            if (Contains(itemVol, "large"))
            {
                if (Contains(volKind, "large") || Contains(volKind, "wide") || Contains(volKind, "plus")) return true;
                return false;
            }
            return false;
        }

        private static string EffectiveVolume(object item)
        {
            // v1.3.49u: game primitive reader (InstanceMap). missing itemVolume must not Console.Error each shop visit.
            return GameAccess.ItemVolume(item);
        }
        // v1.3.49i: healthbox counts as shop-eligible (both empty in stock dump).
        // MC-style hints live in Compat/ModLibrary — do not inline per-mod strings here.
        // v1.3.49x: secret-shop contraband (Rugger, etc.) never correct in normal shops.
        private static bool IsSecretItem(object item)
        {
            // The secret-shop type is read as a string, so an enum name or a number both work. An
            // empty value, any value containing "none", or "0" means the item is not secret.
            string s = GameAccess.GetMember(item, "itemSecretShopType")?.ToString() ?? "";
            if (string.IsNullOrEmpty(s)) return false;
            return !Contains(s, "none") && s != "0";
        }

        private static bool IsValuable(object item)
        {
            // Name, prefab path and item type are each checked for "valuable", then the name and
            // prefab path go through the mod library heuristic; any hit marks the item as
            // valuable.
            string n = GameAccess.ItemName(item);
            string p = GameAccess.PrefabPath(item);
            string t = GameAccess.GetMember(item, "itemType")?.ToString() ?? "";
            return Contains(n, "valuable") || Contains(p, "valuable") || Contains(t, "valuable") ||
                   Compat.ModLibrary.LooksLikeValuable(n) || Compat.ModLibrary.LooksLikeValuable(p);
        }

        private static bool IsShopEligible(object item)
        {
            // The checks run from cheapest to costliest; an item must be a non-excluded mod, not
            // valuable or secret, allow at least one copy in the shop, and not be a shell item
            // under the marked prefab path.
            if (item == null) return false;
            string name = GameAccess.ItemName(item);
            if (IsMedvac(name) || IsShopExcluded(name)) return false;
            if (!IsModItem(item)) return false;
            if (IsValuable(item) || IsSecretItem(item)) return false;
            // v1.3.49k: in-shop availability is the stock guard — not StatsManager value.
            // Cost assignment is handled at validate/release inside GetAllItemsFromStatsManager;
            // hard-stripping 41 healthbox scene clones every visit is what caused the P2 stalls.
            if (GameAccess.ReadInt(item, "maxAmountInShop", 0) <= 0) return false;
            // v1.3.49n: MC Item prefab is the weapon shell; Firework is usable.
            if (Contains(GameAccess.PrefabPath(item), "MC Item") && !Contains(name, "Firework")) return false;
            return true;
        }
        // v1.3.49k: adopt shop-valid mods missing from vanilla pools (was 0 of 41 healthboxes on EXPORT/INTERNATIONAL).
        private static void AdoptMods(object shop)
        {
            // The option is checked here and again by ReconcileLists, so a direct call also
            // respects it.
            if (!Plugin.AdoptUnlistedMods.Value) return;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Collect(GameAccess.ListField(shop, "potentialItems"), seen);
            Collect(GameAccess.ListField(shop, "potentialItemConsumables"), seen);
            Collect(GameAccess.ListField(shop, "potentialItemUpgrades"), seen);
            Collect(GameAccess.ListField(shop, "potentialItemHealthPacks"), seen);
            int adopted = 0;
            // The seen set already holds every prefab in the four pools, so each prefab is adopted
            // at most once and never alongside a pool entry for the same prefab.
            foreach (var item in GameAccess.AllStatItems())
            {
                if (!IsShopEligible(item)) continue;
                string prefab = GameAccess.PrefabPath(item);
                if (string.IsNullOrEmpty(prefab) || !seen.Add(prefab)) continue;
                // Route by volume: health packs belong on health shelves, not general.
                System.Collections.IList dest = ListFor(shop, ShopCategoryKind.Items);
                string vol = GameAccess.ItemVolume(item);
                // Routing is by substring of the volume kind: "health" goes to health packs and
                // "upgrade" to upgrades, and anything else stays in the general pool.
                if (Contains(vol, "health")) dest = GameAccess.ListField(shop, "potentialItemHealthPacks");
                else if (Contains(vol, "upgrade")) dest = GameAccess.ListField(shop, "potentialItemUpgrades");
                if (dest != null) dest.Add(item);
                // The item is reserved for force-place even when its target pool could not be read
                // and nothing was added.
                RememberMod(item); adopted++; Plugin.Log.LogInfo($"Shop adopt {GameAccess.ItemName(item)} [{vol}] {prefab}");
            }
            if (adopted > 0) Plugin.Log.LogInfo($"Shop adopted {adopted} unlisted shop item(s).");
        }

        private static string DescribeTail(IList itemList)
        {
            if (itemList == null || itemList.Count == 0) return "(empty)";
            var item = itemList[itemList.Count - 1];
            return item == null ? "(null)" : GameAccess.ItemName(item) + "[" + GameAccess.ItemVolume(item) + "]";
        }

        private static void PreferMatchingVolume(object itemVolume, IList itemList)
        {
            // A list with fewer than two items has nothing to reorder.
            if (itemList.Count < 2) return;
            string volKind = GameAccess.GetMember(itemVolume, "itemVolume")?.ToString() ?? "";
            int idxMatch = -1, idxFirst = -1;
            // Scans from the tail toward the head. idxFirst remembers the first eligible match
            // seen; idxMatch is the first that can still take another copy, and finding it ends
            // the scan.
            for (int i = itemList.Count - 1; i >= 0; i--)
            {
                var item = itemList[i];
                if (item == null) continue;
                string eff = EffectiveVolume(item);
                bool match = string.Equals(eff, volKind, StringComparison.OrdinalIgnoreCase)
                             || (Plugin.RemapSmallToMedium.Value && Contains(eff, "small") && Contains(volKind, "medium"));
                if (!match) continue;
                string n = GameAccess.ItemName(item);
                if (IsMedvac(n) || IsShopExcluded(n)) continue; // never extract MEDVAC
                if (CapReached(n, item)) continue;
                if (idxFirst < 0) idxFirst = i;
                // For example, with two copies allowed and one spawned, 1 < 2 picks this entry; at
                // two spawned the scan moves on and falls back to idxFirst if nothing else
                // qualifies.
                if ((_spawned.TryGetValue(n, out int sc) ? sc : 0) < AllowedCopies(item))
                {
                    idxMatch = i;
                    break;
                }
            }
            // If no entry matches the volume kind the list is left as it is, and SpawnPrefix then
            // defers or lets vanilla handle the tail.
            int idx = idxMatch >= 0 ? idxMatch : idxFirst;
            if (idx < 0) return; // nothing matches: leave list, vanilla will fail harmlessly
            var chosen = itemList[idx];
            string chosenName = GameAccess.ItemName(chosen);
            if (IsMedvac(chosenName) || IsShopExcluded(chosenName) || CapReached(chosenName, chosen)) return; // never swap MEDVAC
            // The chosen entry moves to the tail and the others keep their order, so only the
            // choice of what vanilla takes next changes.
            if (idx != itemList.Count - 1)
            {
                itemList.RemoveAt(idx);
                itemList.Add(chosen); // tail is what vanilla takes next
            }
        }

        // Runtime reconcile: union intents by prefab, cover shelf kinds, adopt unlisted mods,
        // then mix or price-weight the pools and apply budgets.
        private static void ReconcileLists(object shop)
        {
            // Prefab paths already in the four pools are gathered first, so an intent whose prefab
            // is already listed is only logged and not added a second time.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Collect(GameAccess.ListField(shop, "potentialItems"), seen);
            Collect(GameAccess.ListField(shop, "potentialItemConsumables"), seen);
            Collect(GameAccess.ListField(shop, "potentialItemUpgrades"), seen);
            Collect(GameAccess.ListField(shop, "potentialItemHealthPacks"), seen);

            lock (_gate)
            {
                foreach (var intent in _intents)
                {
                    if (intent.Item == null) continue;
                    // When an intent has no prefab path, the path of its item is used, so intents
                    // that differ only in this field still deduplicate.
                    string prefab = string.IsNullOrEmpty(intent.PrefabPath) ? GameAccess.PrefabPath(intent.Item) : intent.PrefabPath;
                    if (!seen.Add(prefab))
                    {
                        if (Plugin.VerboseLogging.Value)
                            Plugin.Log.LogInfo($"Shop intent '{intent.ItemName}' already in pool ({prefab}).");
                        continue;
                    }
                    // The item goes into the pool for its category; an unreadable pool drops the
                    // intent for this visit without an error.
                    ListFor(shop, intent.Category)?.Add(intent.Item);
                }
            }

            // Offer general-pool items to the category pools matching their volume kind.
            EnsureCoverage(shop);
            // Adoption runs after coverage, so adopted items are not offered to the category pools
            // by EnsureCoverage in this pass.
            if (Plugin.AdoptUnlistedMods.Value) AdoptMods(shop);

            // DiversifyPool takes precedence: when it is on, price weighting is never applied.
            // Only Mix and AdoptMods reserve mods, so with DiversifyPool off, only adopted mods
            // are force-placed.
            if (Plugin.DiversifyPool.Value)
            {
                Mix(GameAccess.ListField(shop, "potentialItems"), "items", reserve: true);
                Mix(GameAccess.ListField(shop, "potentialItemConsumables"), "consumables", reserve: true);
                Mix(GameAccess.ListField(shop, "potentialItemUpgrades"), "upgrades", reserve: true);
                Mix(GameAccess.ListField(shop, "potentialItemHealthPacks"), "health", reserve: true);
                MixSecrets(shop);
            }
            else if (Plugin.PriceWeight.Value)
            {
                // Pools only (never Mix). Can wedge out loose mods: mods seed first, then
                // duplicate vanilla items bury them in the PreferMatchingVolume tail scan.
                WeightByPrice(GameAccess.ListField(shop, "potentialItems"));
                WeightByPrice(GameAccess.ListField(shop, "potentialItemConsumables"));
                WeightByPrice(GameAccess.ListField(shop, "potentialItemUpgrades"));
                WeightByPrice(GameAccess.ListField(shop, "potentialItemHealthPacks"));
            }
            ApplyBudgets(shop);
        }

        private static void Mix(IList list, string label, bool reserve)
        {
            // Collapses the pool into one group per prefab path with its number of copies, then
            // rebuilds it. Null, excluded and MEDVAC entries are dropped from the rebuilt list.
            if (list == null || list.Count == 0) return;

            var groups = new List<Group>();
            var idx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in list)
            {
                if (item == null || IsShopExcluded(GameAccess.ItemName(item)) || IsMedvac(GameAccess.ItemName(item))) continue;
                string prefab = GameAccess.PrefabPath(item);
                // Groups keep the order of first appearance; a repeated prefab only raises the
                // count of its first group.
                if (idx.TryGetValue(prefab, out int at)) groups[at].Count++;
                else
                {
                    idx[prefab] = groups.Count;
                    groups.Add(new Group { Path = prefab, Item = item, Count = 1,
                        Name = GameAccess.ItemName(item),
                        Mod = Plugin.PreferModItems.Value && !VanillaCatalog.IsVanilla(prefab, GameAccess.ItemName(item)) });
                }
            }

            // maxRound is the highest copy count among all groups, taken before mod groups are
            // reduced to one copy.
            int maxRound = 1;
            foreach (var g in groups) if (g.Count > maxRound) maxRound = g.Count;
            var modGroups = new List<Group>();
            var vanillaGroups = new List<Group>();
            foreach (var g in groups) (g.Mod ? modGroups : vanillaGroups).Add(g);
            // A group only counts as a mod when PreferModItems is on; otherwise mods are treated
            // as vanilla groups and keep their duplicate copies.
            foreach (var g in modGroups) g.Count = 1; // one copy max — no spam duplicates in shop
            list.Clear();
            // Vanilla rounds run from maxRound-1 down to 0, then mods are appended. For example,
            // A×3, B×1 and mod M give A, A, A, B, M: the most duplicated items sit near the head
            // and mods at the tail, where vanilla takes first.
            for (int n = maxRound - 1; n >= 0; n--) AppendRoundRobin(list, vanillaGroups, n);
            AppendRoundRobin(list, modGroups, 0);

            string pinned = modGroups.Count == 0 ? "(none)" :
                string.Join(", ", modGroups.ConvertAll(m => $"{m.Name}[{GameAccess.ItemVolume(m.Item)}]"));
            Plugin.Log.LogInfo($"Shop mix {label}: unique={groups.Count} kept={list.Count} mods={modGroups.Count} pinned={pinned}");
            // Secret pools are mixed with reserve false, so their mods are reordered but never
            // reserved for force-place.
            if (!reserve) return; // secret treasure must not burn the reserved-mod budget
            foreach (var m in modGroups) RememberMod(m.Item);
        }

        // Some shelf kinds have NO vanilla rows (e.g. health pack: 0 potential vs 13 real HP/LC items).
        // Top up from the general pool by volume kind — does NOT fabricate stats for body/weapon rows.
        private static void EnsureCoverage(object shop)
        {
            // Each general-pool item is offered to at most one category pool, chosen by the first
            // substring that matches its volume kind; the item also stays in the general pool.
            var all = GameAccess.ListField(shop, "potentialItems");
            if (all == null) return;
            var cons = GameAccess.ListField(shop, "potentialItemConsumables");
            var upg = GameAccess.ListField(shop, "potentialItemUpgrades");
            var hp = GameAccess.ListField(shop, "potentialItemHealthPacks");
            foreach (var item in all)
            {
                if (item == null) continue;
                string vol = GameAccess.ItemVolume(item);
                if (Contains(vol, "health")) Offer(hp, item);
                else if (Contains(vol, "upgrade") || Contains(vol, "rubber") || Contains(vol, "duck")) Offer(upg, item);
                else if (Contains(vol, "crystal") || Contains(vol, "power")) Offer(cons, item);
            }
        }

        private static void Offer(IList dest, object item)
        {
            // Offering is idempotent: an item whose prefab path is already in the destination,
            // compared ignoring case, is not added again.
            if (dest == null) return;
            string prefab = GameAccess.PrefabPath(item);
            foreach (var e in dest)
                if (e != null && string.Equals(GameAccess.PrefabPath(e), prefab, StringComparison.OrdinalIgnoreCase)) return;
            dest.Add(item);
        }

        /// <summary>
        /// Case-insensitive substring test used for the kind and name checks in this class.
        /// </summary>
        private static bool Contains(string a, string b) => a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0;

        private static void MixSecrets(object shop)
        {
            // Each secret list is mixed on its own, keyed by its dictionary key in the log label;
            // entries that are not lists are skipped.
            var dict = GameAccess.GetMember(shop, "potentialSecretItems") as IDictionary;
            if (dict == null) return;
            foreach (DictionaryEntry e in dict)
                if (e.Value is IList list) Mix(list, "secret:" + e.Key, reserve: false);
        }
        private static bool IsModItem(object item)
        {
            // Anything the vanilla catalog does not recognise by prefab path and name counts as a
            // mod; null is never a mod.
            if (item == null) return false;
            return !VanillaCatalog.IsVanilla(GameAccess.PrefabPath(item), GameAccess.ItemName(item));
        }

        private static void RememberMod(object item)
        {
            // Excluded, secret and valuable items are never reserved, and a second item with the
            // same prefab path as one already reserved is ignored.
            if (item == null) return;
            string name = GameAccess.ItemName(item);
            if (IsMedvac(name) || IsShopExcluded(name) || IsSecretItem(item) || IsValuable(item)) return;
            string path = GameAccess.PrefabPath(item);
            foreach (var m in _reservedMods) if (string.Equals(GameAccess.PrefabPath(m), path, StringComparison.OrdinalIgnoreCase)) return;
            _reservedMods.Add(item);
        }

        private static bool IsMedvac(string name)
        {
            // The mod library check comes first; the four MV tag substrings still catch the items
            // when it returns false.
            if (string.IsNullOrEmpty(name)) return false;
            // Catalog with legacy fallback (ModLibrary). Explicit MV-* checks are a fast path
            // for old clients where AddEnableLogging may fail and catalog is empty.
            if (Compat.ModLibrary.SelfSpawns(name)) return true;
            return name.IndexOf("MV-50", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("MV-100", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("MV-150", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("MV-200", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsShopExcluded(string name) => Compat.ModLibrary.ShopSkip(name);
  
        // v1.3.49l: explosive items are never force-placed; they only come from the vanilla roll.
        private static bool IsExplosiveShopPin(string name)
        {
            // Substring checks on the name, ignoring case, for explosive terms. ForcePlaceMods and
            // the deferred tick skip these items so they only appear through the vanilla roll.
            if (string.IsNullOrEmpty(name)) return false;
            if (name.IndexOf("Firework", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("Grenade", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("Explosive", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("Dynamite", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        /// <summary>
        /// A null or empty name never counts as placed.
        /// </summary>
        private static bool AlreadyPlaced(string name) => !string.IsNullOrEmpty(name) && _placedThisVisit.Contains(name);

        private static void MarkPlaced(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            // Adds the name to the placed set and counts one more copy; for example, a second call
            // for the same name raises its count from 1 to 2.
            _placedThisVisit.Add(name);
            _spawned.TryGetValue(name, out int c);
            _spawned[name] = c + 1;
        }

        private static int AllowedCopies(object item)
        {
            // The global limit is at least 1 and defaults to 2. A missing or zero maxAmountInShop
            // falls back to MaxInShop, and to the global limit if that throws.
            int global = Math.Max(1, Plugin.MaxCopiesPerItem?.Value ?? 2);
            int shopMax = 0;
            try { shopMax = GameAccess.ReadInt(item, "maxAmountInShop", 0); } catch { shopMax = 0; }
            if (shopMax <= 0)
            {
                try { shopMax = GameAccess.MaxInShop(item); } catch { shopMax = global; }
            }
            // Vanilla 1 = one copy. Mods that declare >1 (healthbox 15) may use up to global.
            if (shopMax == 1) return 1;
            // For example, with a global limit of 2, a shop maximum of 15 gives 2, 1 gives 1, and
            // 0 or less gives 1 after the outer Max.
            return Math.Min(global, Math.Max(1, shopMax));
        }

        private static bool CapReached(string name, object item = null)
        {
            // Excluded and MEDVAC names always count as capped. Without an item, the global copy
            // limit is used in place of AllowedCopies.
            if (string.IsNullOrEmpty(name)) return false;
            if (IsMedvac(name) || IsShopExcluded(name)) return true;
            int cap = item != null ? AllowedCopies(item) : Math.Max(1, Plugin.MaxCopiesPerItem?.Value ?? 2);
            // A single-copy item is capped as soon as its name is in the placed set, even if its
            // count was never raised.
            if (cap <= 1 && _placedThisVisit.Contains(name)) return true;
            _spawned.TryGetValue(name, out int c);
            return c >= cap;
        }
        internal static void ArmDeferredForcePlace()
        {
            // Arming only starts work when mods are reserved, but one-per-frame mode is switched
            // on in any case, so a later ForcePlaceMods call uses the short per-tick limits until
            // PopulatePostfix or the tick turns it off.
            _forceArmed = _reservedMods.Count > 0;
            _forceOnePerTick = true;
            _forceTickPlaced = 0;
            _forceTickWatch = Stopwatch.StartNew();
            if (_forceArmed)
                Plugin.Log.LogInfo($"Force-place deferred armed reserved={_reservedMods.Count} (1/frame)");
        }

        internal static void TickDeferredForcePlace()
        {
            // Meant to be called once per frame while armed. Each call runs ForcePlaceMods with a
            // 20 ms, two-try window that stops after its first successful spawn.
            if (!_forceArmed) return;
            // The run ends after 16 counted ticks, 2.5 seconds from arming, or when nothing is
            // reserved, whichever comes first.
            if (_forceTickPlaced >= 16 || (_forceTickWatch != null && _forceTickWatch.ElapsedMilliseconds > 2500) || _reservedMods.Count == 0)
            {
                _forceArmed = false;
                _forceOnePerTick = false;
                Plugin.Log.LogInfo($"Force-place deferred done placed={_forceTickPlaced} elapsedMs={(_forceTickWatch != null ? _forceTickWatch.ElapsedMilliseconds : 0)}");
                return;
            }
            try
            {
                // The placed set also grows when ForcePlaceMods skips items and marks them placed,
                // so such ticks count toward the limit of 16 as well.
                int before = _placedThisVisit.Count;
                ForcePlaceMods();
                if (_placedThisVisit.Count > before) _forceTickPlaced++;
                bool anyPending = false;
                // A reserved mod is still pending if it is not placed and not excluded, MEDVAC or
                // explosive; when none is pending the run ends early.
                foreach (var m in _reservedMods)
                {
                    string n = GameAccess.ItemName(m);
                    if (!AlreadyPlaced(n) && !IsMedvac(n) && !IsShopExcluded(n) && !IsExplosiveShopPin(n))
                    { anyPending = true; break; }
                }
                if (!anyPending)
                {
                    _forceArmed = false;
                    _forceOnePerTick = false;
                    Plugin.Log.LogInfo($"Force-place deferred done (queue empty) placed={_forceTickPlaced}");
                }
            }
            catch (Exception e)
            {
                // Any exception disarms the run for the rest of the visit instead of retrying on
                // the next frame.
                Plugin.Log.LogWarning("Force-place tick: " + e.Message);
                _forceArmed = false;
                _forceOnePerTick = false;
            }
        }

        // Reserved mods reach the shelf even when perf knobs shrink the vanilla
        // spawn target. An *empty* volume is filled via vanilla SpawnShopItem first;
        // otherwise a vanilla occupant is swapped out or the item goes beside a volume.
        private static void ForcePlaceMods()
        {
            // Works through the reserved mods in order. Items that are excluded, capped, placed,
            // explosive or already in the scene are marked placed and skipped; the rest each get
            // one placement attempt within the window limits.
            if (_reservedMods.Count == 0) return;

            // A deferred tick gets 20 ms and 2 tries; a full pass gets 500 ms and 12 tries. These
            // limits are separate from the session budget, although each try still adds to its
            // attempt counter.
            int maxMs = _forceOnePerTick ? 20 : 500;
            int maxTries = _forceOnePerTick ? 2 : 12;
            var sw = Stopwatch.StartNew();
            int tries = 0, spawnedNow = 0;
            int sessionMs = _fillWatch.IsRunning ? (int)_fillWatch.ElapsedMilliseconds : 0;
            if (!_forceOnePerTick)
                Plugin.Log.LogInfo($"Force-place window start (own {maxMs}ms/{maxTries} tries; populate session already {sessionMs}ms)");

            var needSpawn = new List<object>();
            // Marking a skipped item placed means neither this pass nor a later tick looks at it
            // again during this visit.
            foreach (var m in _reservedMods)
            {
                string n = GameAccess.ItemName(m);
                if (IsMedvac(n) || IsShopExcluded(n) || CapReached(n, m) || AlreadyPlaced(n))
                {
                    MarkPlaced(n);
                    continue;
                }
                // v1.3.49l: explosives only roll in Lab — never forced into every store.
                if (IsExplosiveShopPin(n))
                {
                    MarkPlaced(n);
                    Plugin.Log.LogInfo($"Force-place skip {n} — explosive, leave to vanilla roll only");
                    continue;
                }
                // A scene clone whose name contains the item name counts as present, so a copy
                // spawned by vanilla is not doubled.
                var clone = FindClone(n);
                if (clone != null)
                {
                    MarkPlaced(n);
                    Plugin.Log.LogInfo($"Force-place skip {n} — already present ({clone.name}), leave alone");
                    continue;
                }
                needSpawn.Add(m);
            }

            List<object> volumes = null, empty = null;
            if (needSpawn.Count > 0)
            {
                // Volumes are gathered only when something needs spawning. An empty volume must
                // have no item overlapping it and must not have been claimed this visit, so a slot
                // already used counts as taken even if it looks empty.
                volumes = CollectShopVolumes();
                empty = volumes.FindAll(v => VolumeEmpty(v) && !_usedSlots.Contains(SlotKey(v)));
                if (!_forceOnePerTick)
                    Plugin.Log.LogInfo($"Force-place: needSpawn={needSpawn.Count} empty={empty.Count} volumes={volumes.Count}");
            }
            else if (!_forceOnePerTick)
                Plugin.Log.LogInfo("Force-place: nothing to spawn (all reserved already handled)");

            foreach (var item in needSpawn)
            {
                // The limit is checked before each item, so an item that was never tried is not
                // marked placed and can be tried on a later tick.
                if (tries >= maxTries || sw.ElapsedMilliseconds > maxMs)
                {
                    Plugin.Log.LogInfo($"Force-place window done tries={tries}/{maxTries} forceMs={sw.ElapsedMilliseconds}/{maxMs}");
                    break;
                }
                tries++;
                // Force-place tries add to the shared session counter, so later SpawnPrefix calls
                // in the same session see them in PlacementBudgetOk.
                _placementAttempts++;
                string name = GameAccess.ItemName(item);
                string want = EffectiveVolume(item);
                UnityEngine.GameObject spawned = null;
                string via = "";
                object vol = null;
                bool beside = false;

                // Swap empties via the real registered prefab (native OnEnable in MP).
                // CreateItem fallback only when stacking is unavoidable.
                vol = TakeVolume(empty, want);
                // An empty volume of the item's own kind is taken first, then any empty volume.
                // Either way it is removed from the list, so two items in one pass never get the
                // same empty volume.
                if (vol == null && empty.Count > 0) vol = TakeAt(empty, 0);
                if (vol != null)
                {
                    // The game's own SpawnShopItem is tried first, and a direct PrefabRegistry
                    // spawn on the volume is only a fallback.
                    spawned = VanillaSpawnOn(vol, item);
                    via = spawned != null ? "vanilla-empty " + VolName(vol) : "";
                    if (spawned == null)
                    {
                        spawned = PlaceOnVolume(item, vol);
                        via = "fallback-empty " + VolName(vol);
                    }
                }
                else
                {
                    string replaced;
                    // With no empty volume left, a vanilla occupant of a matching or large volume
                    // is replaced. Failing that, the item is spawned on the largest fitting
                    // volume, or beside it when that fails too.
                    if (volumes != null && TrySwapVanilla(item, want, volumes, out spawned, out replaced))
                        via = "swap " + replaced + " on " + want;
                    else if (volumes != null)
                    {
                        // With no large or matching volume, the first collected volume serves as
                        // the anchor; if there are no volumes at all the anchor is null and
                        // VanillaSpawnOn returns null.
                        vol = LargestVolume(volumes, want) ?? (volumes.Count > 0 ? volumes[0] : null);
                        spawned = VanillaSpawnOn(vol, item);
                        if (spawned != null)
                            via = "vanilla-anchor " + VolName(vol);
                        else
                        {
                            spawned = PlaceNeighbor(item, vol);
                            via = "neighbor of " + VolName(vol);
                            beside = true;
                        }
                    }
                }

                // The clone is activated and seated, its bodies are put to sleep, and its name and
                // slot are recorded; RememberSlot ignores a null volume.
                if (spawned != null)
                {
                    // vol stays null after a swap, and an item placed beside its anchor keeps its
                    // neighbour position, so then this call only activates the clone and does not
                    // move it.
                    SitOnVolume(spawned, vol, item, move: !beside);
                    SleepBodies(spawned);
                    MarkPlaced(name);
                    RememberSlot(vol);
                    spawnedNow++;
                    Plugin.Log.LogInfo($"Force-place {name} [{want}] via {via} → {spawned.name}");
                    // In deferred mode at most one item is placed per tick, which spreads the
                    // spawns over frames.
                    if (_forceOnePerTick) break;
                }
                else
                {
                    // A failed item is still marked placed, so it is not attempted again during
                    // this visit.
                    MarkPlaced(name); // don't retry endlessly
                    Plugin.Log.LogWarning($"Force-place FAILED (no retry) {name} [{want}] via {via}");
                }
            }
            if (!_forceOnePerTick)
                Plugin.Log.LogInfo($"Force-place done: spawnedNow={spawnedNow} placed={_placedThisVisit.Count} forceMs={sw.ElapsedMilliseconds} sessionMs={sessionMs} safeFill={_safeFillActive}");
        }

        // Removes shop-excluded items already instanced in the scene, so the
        // shopping cart (rebuilds its shop list from scene colliders) cannot
        // resolve an exploder anvil. Targeted to shop spawns only.
        private static void PurgeExcluded()
        {
            // (1.3.29j) Cart scans collider/rigidbody component types; clear every type it might index.
            foreach (string compName in new[] { "PhysGrabObject", "ItemAttributes", "ItemEquippable" })
            {
                foreach (var c in GameAccess.FindAll(compName, true))
                {
                    if (!(c is Component comp)) continue;
                    GameObject go = comp.gameObject;
                    if (go == null || go.name.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (!IsShopExcluded(go.name)) continue;
                    SpawnLog($"purge excluded shop clone {go.name} at {go.transform.position.ToString("F2")}");
                    DestroyShopItem(go);
                }
            }
        }

        private static List<object> CollectShopVolumes()
        {
            // Volumes are keyed by SlotKey, so two active volumes of the same kind at the same
            // rounded position count once; inactive volumes are skipped.
            var volumes = new List<object>();
            var seen = new HashSet<string>();
            void add(object p)
            {
                var com = p as Component;
                if (com == null || !com.gameObject.activeInHierarchy) return;
                string key = SlotKey(p);
                if (seen.Add(key)) volumes.Add(p);
            }
            // The shop's own itemVolumes list is used first, and a scene-wide search for
            // ItemVolume only runs when that list yields no active volume.
            var shop = GameAccess.Instance("ShopManager");
            var list = shop != null ? GameAccess.ListField(shop, "itemVolumes") : null;
            if (list != null)
            {
                foreach (var v in list) add(v);
            }
            // Scene scan only when the shop's own itemVolumes list yields nothing.
            if (volumes.Count == 0)
            {
                foreach (var v in GameAccess.FindAll("ItemVolume", false)) add(v);
            }
            return volumes;
        }

        private static string SlotKey(object vol)
        {
            // Non-component volumes fall back to their hash code, and null gives an empty key.
            var com = vol as Component;
            if (com == null) return vol?.GetHashCode().ToString() ?? "";
            var p = com.transform.position;
            // The position is rounded to a 0.25 grid. For example, (1.13, 0.5, -2.0) becomes
            // "1.25,0.5,-2" followed by ":" and the volume kind, so slight position jitter maps to
            // the same key.
            return $"{Mathf.Round(p.x * 4f) / 4f:0.##},{Mathf.Round(p.y * 4f) / 4f:0.##},{Mathf.Round(p.z * 4f) / 4f:0.##}:{VolKind(vol)}";
        }

        /// <summary>
        /// Claims the volume's slot for the rest of the visit; ForcePlaceMods leaves claimed slots
        /// out of its empty list.
        /// </summary>
        private static void RememberSlot(object vol) { if (vol != null) _usedSlots.Add(SlotKey(vol)); }

        private static object TakeVolume(List<object> empty, string want)
        {
            // Exact kind match ignoring case; the matched volume is removed from the list it came
            // from.
            for (int i = 0; i < empty.Count; i++)
                if (string.Equals(VolKind(empty[i]), want, StringComparison.OrdinalIgnoreCase)) return TakeAt(empty, i);
            return null;
        }

        /// <summary>
        /// Removes and returns the entry at index i, so the caller's list no longer offers it.
        /// </summary>
        private static object TakeAt(List<object> list, int i) { var v = list[i]; list.RemoveAt(i); return v; }

        /// <summary>
        /// An unreadable itemVolume member gives an empty kind, which VolCompatible treats as
        /// compatible.
        /// </summary>
        private static string VolKind(object vol) => vol == null ? "" : GameAccess.GetMember(vol, "itemVolume")?.ToString() ?? "";

        private static string VolName(object vol)
        {
            // Used only for log text: the Unity object name, or the type name when the volume is
            // not a Unity object, followed by its kind.
            if (vol == null) return "(none)";
            return ((vol is UnityEngine.Object uo ? uo.name : null) ?? vol.GetType().Name) + "[" + VolKind(vol) + "]";
        }

        // Corrective placement: the item replaces a NON-mod (vanilla) occupant of a volume
        // of the wanted kind or of a large-class volume.
        // Returns the spawned clone and the name of the replaced occupant (for logging).
        private static bool TrySwapVanilla(object item, string want, List<object> volumes, out UnityEngine.GameObject spawned, out string replaced)
        {
            // Volumes are scanned in list order. Only volumes of the wanted kind or of a large
            // class are considered, and an occupant whose name looks like a mod is left alone.
            spawned = null; replaced = "";
            foreach (var v in volumes)
            {
                string vk = VolKind(v);
                bool large = IsLarge(vk);
                // A large-class volume qualifies whatever kind the item wants.
                bool qualifies = string.Equals(vk, want, StringComparison.OrdinalIgnoreCase) || large;
                if (!qualifies) continue; // only wanted-kind or large-class shelves
                var occ = Occupier(v);
                if (occ == null) continue;
                string on = occ.name;
                if (IsModName(on)) continue;
                // The occupant is destroyed before the spawn is tried, and the method returns
                // after this first vanilla occupant whether or not the spawn succeeds.
                DestroyShopItem(occ);
                spawned = VanillaSpawnOn(v, item) ?? PlaceOnVolume(item, v);
                replaced = on;
                return spawned != null;
            }
            return false;
        }

        /// <summary>
        /// Kinds containing "large", "wide" or "plus", ignoring case, count as large-class; null
        /// counts as not large.
        /// </summary>
        private static bool IsLarge(string kind) { string k = kind ?? ""; return k.IndexOf("large", System.StringComparison.OrdinalIgnoreCase) >= 0 || k.IndexOf("wide", System.StringComparison.OrdinalIgnoreCase) >= 0 || k.IndexOf("plus", System.StringComparison.OrdinalIgnoreCase) >= 0; }
        private static bool IsModName(string name)
        {
            // A name containing any reserved mod's item name counts as a mod, and so does any name
            // the vanilla catalog does not recognise.
            if (string.IsNullOrEmpty(name)) return false;
            foreach (var m in _reservedMods) if (name.IndexOf(GameAccess.ItemName(m), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return !VanillaCatalog.IsVanilla(name, name); // unknown = not vanilla = a mod
        }

        // Largest large-class volume (area), else largest of the wanted kind, else largest.
        private static object LargestVolume(List<object> volumes, string want)
        {
            // The area is the collider's footprint, bounds x times z; a volume without a collider
            // gets 0.2, and non-component entries are skipped.
            object bestWanted = null, bestLarge = null, biggest = null;
            float bestWantedArea = -1, bestLargeArea = -1, biggestArea = -1;
            foreach (var v in volumes)
            {
                var com = v as UnityEngine.Component; if (com == null) continue;
                var c = com.GetComponent<UnityEngine.Collider>();
                // For example, bounds of 0.6 by 0.5 give 0.3, which beats a collider-less volume's
                // 0.2.
                float area = c != null ? (c.bounds.size.x * c.bounds.size.z) : 0.2f;
                string vk = VolKind(v);
                if (area > biggestArea) { biggestArea = area; biggest = v; }
                if (IsLarge(vk) && area > bestLargeArea) { bestLargeArea = area; bestLarge = v; }
                if (string.Equals(vk, want, StringComparison.OrdinalIgnoreCase) && area > bestWantedArea) { bestWantedArea = area; bestWanted = v; }
            }
            // A large-class volume wins over a wanted-kind one, and the largest of any kind is the
            // last resort; null only when no entry is a component.
            return bestLarge ?? bestWanted ?? biggest;
        }

        private static UnityEngine.GameObject Occupier(object vol)
        {
            // Overlaps a box of 90% of the collider's extents, or 0.35 half-extents without a
            // collider, so neighbours that only touch the edge are not counted.
            var com = vol as UnityEngine.Component; if (com == null) return null;
            var c = com.GetComponent<UnityEngine.Collider>();
            var center = c != null ? c.bounds.center : com.transform.position;
            // Hits on the volume itself or its children are ignored; the first hit that belongs to
            // an item root is returned.
            var ext = c != null ? (c.bounds.extents * 0.9f) : (UnityEngine.Vector3.one * 0.35f);
            foreach (var hit in UnityEngine.Physics.OverlapBox(center, ext, UnityEngine.Quaternion.identity))
            {
                if (hit.transform == com.transform || hit.transform.IsChildOf(com.transform)) continue;
                // A hit with no item-like ancestor, such as shelf geometry, is skipped.
                var go = ItemRoot(hit.gameObject);
                if (go != null) return go;
            }
            return null;
        }

        private static UnityEngine.GameObject ItemRoot(UnityEngine.GameObject go)
        {
            // Walks up to the scene root and keeps the highest ancestor whose name contains "Item
            // " or "(Clone)", so a hit on a child collider resolves to the whole item.
            var t = go.transform; UnityEngine.Transform root = null;
            while (t != null) { var n = t.name; if (n.IndexOf("Item ", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase) >= 0) root = t; t = t.parent; }
            return root != null ? root.gameObject : null;
        }

        private static void DestroyShopItem(UnityEngine.GameObject go)
        {
            try
            {
                // PhotonNetwork.Destroy is looked up by reflection under either type name, with a
                // GameObject or object parameter.
                var pn = GameAccess.Type("Photon.Pun.PhotonNetwork") ?? GameAccess.Type("PhotonNetwork");
                var dest = AccessTools.Method(pn, "Destroy", new Type[] { typeof(UnityEngine.GameObject) })
                    ?? AccessTools.Method(pn, "Destroy", new Type[] { typeof(object) });
                // In multiplayer, when the network destroy is found, it is used and the method
                // returns; it removes the object for every client.
                if (GameAccess.IsMultiplayer() && dest != null) { dest.Invoke(null, new object[] { go }); return; }
            }
            catch (Exception) { }
            // Reached offline, when no network destroy was found, or after the network call threw;
            // it only removes the local object.
            UnityEngine.Object.Destroy(go);
        }

        private static GameObject PlaceNeighbor(object item, object volume)
        {
            // Without a component to anchor to, the item is spawned at the world origin.
            var com = volume as Component;
            if (com == null) return PrefabRegistry.SpawnItem(item, Vector3.zero, Quaternion.identity);
            var col = com.GetComponent<Collider>();
            // The offset is the larger horizontal extent times 2.15, at least 0.4. For example,
            // extents of 0.3 and 0.5 give 1.075, and 0.1 gives 0.4; 0.65 is used without a
            // collider.
            float offset = col != null ? Mathf.Max(0.4f, Mathf.Max(col.bounds.extents.x, col.bounds.extents.z) * 2.15f) : 0.65f;
            Transform t = com.transform;
            Quaternion rot = RotationFor(item, com);
            var candidates = new[] {
                t.position + t.right * offset,
                t.position - t.right * offset,
                t.position + t.forward * offset,
                t.position - t.forward * offset,
                t.position + t.right * offset * 0.5f + Vector3.up * 0.12f
            };
            foreach (var pos in candidates)
            {
                // The occupancy check only skips the middle candidates; the first and last
                // candidates are always tried, even when occupied.
                if (Occupied(pos, 0.28f) && pos != candidates[0] && pos != candidates[candidates.Length - 1]) continue;
                var spawned = PrefabRegistry.SpawnItem(item, pos, rot);
                if (spawned != null) return spawned;
            }
            // When every candidate spawn returned null, one more spawn is tried at the first
            // offset.
            return PrefabRegistry.SpawnItem(item, t.position + t.right * offset, rot);
        }

        private static bool Occupied(Vector3 pos, float radius)
        {
            // A sphere hit on any object whose name contains "Item " or "(Clone)" counts as
            // occupied; other colliders, such as shelves, do not.
            foreach (var h in Physics.OverlapSphere(pos, radius))
            {
                string n = h.gameObject.name;
                if (n.IndexOf("Item ", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (n.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static bool InScene(string name) => FindClone(name) != null;

        private static bool VolumeEmpty(object vol)
        {
            // A non-component volume is never empty, so it is never offered as an empty slot.
            var com = vol as Component;
            if (com == null) return false;
            Collider col = com.GetComponent<Collider>();
            Vector3 c, ext;
            // The box is 85% of the collider's extents, or 0.35 half-extents at the transform
            // without a collider.
            if (col != null) { c = col.bounds.center; ext = col.bounds.extents * 0.85f; }
            else { c = com.transform.position; ext = Vector3.one * 0.35f; }
            foreach (var hit in Physics.OverlapBox(c, ext, Quaternion.identity))
            {
                if (hit.transform == com.transform || hit.transform.IsChildOf(com.transform)) continue;
                string n = hit.gameObject.name;
                if (n.IndexOf("Item ", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (n.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }
            return true;
        }
  
        // v1.3.43: scene .Find("PhysGrabObject") every tick was catastrophically hot
        // (many mods × every shop visit). Cache per frame.
        private static void EnsureCloneIndex()
        {
            // The index is built at most once per frame unless FindClone forces a rebuild, which
            // keeps repeated name lookups within one frame from searching the scene again.
            int f = Time.frameCount;
            if (_cloneIndex != null && _cloneIndexFrame == f) return;
            _cloneIndexFrame = f;
            _cloneIndex = new List<GameObject>(256);
            var seenGo = new HashSet<int>();
            object[] objs = GameAccess.FindAll("PhysGrabObject", true);
            if (objs == null) return;
            for (int i = 0; i < objs.Length; i++)
            {
                Component c = objs[i] as Component;
                GameObject go = c != null ? c.gameObject : null;
                if (go == null) continue;
                // A GameObject can carry several PhysGrabObject components, so instance IDs keep
                // each object in the index once.
                int id = go.GetInstanceID();
                if (!seenGo.Add(id)) continue;
                // Only names containing "(Clone)" are indexed, which leaves out objects placed in
                // the scene itself.
                if (go.name.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase) >= 0)
                    _cloneIndex.Add(go);
            }
        }

        private static GameObject FindClone(string name)
        {
            // Returns the first indexed clone whose name contains the given name, ignoring case,
            // so a short name can match a longer item's clone.
            if (string.IsNullOrEmpty(name)) return null;
            EnsureCloneIndex();
            var list = _cloneIndex;
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
            {
                var go = list[i];
                // List order is the order of the scene search, so with several matches the first
                // one found wins.
                if (go != null && go.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return go;
            }
            // Stale index — refresh once
            _cloneIndexFrame = -1;
            // A miss rebuilds the index once within the same frame, so a clone spawned since the
            // index was built can still be found.
            EnsureCloneIndex();
            list = _cloneIndex;
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
            {
                var go = list[i];
                if (go != null && go.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return go;
            }
            return null;
        }

        // Calls the real PunManager.SpawnShopItem with a single-item list on the given volume
        // and returns the resulting clone (or the matching occupant of the volume).
        private static GameObject VanillaSpawnOn(object volume, object item)
        {
            // With no volume, nothing is invoked and null is returned.
            if (volume == null) return null;
            string name = GameAccess.ItemName(item);
            try
            {
                var pun = GameAccess.Instance("PunManager");
                var spawn = AccessTools.Method(GameAccess.Type("PunManager"), "SpawnShopItem");
                var list = GameAccess.NewItemList(item);
                if (pun == null || spawn == null || list == null) { SpawnLog($"vanilla-call {name} aborted pun={pun != null} method={spawn != null} list={list != null}"); return null; }
                // The arguments follow SpawnShopItem's order: volume, item list, spawn count 0,
                // not secret. The call goes through the Harmony-patched method, so SpawnPrefix and
                // SpawnPostfix run for it too.
                object[] args = new object[] { volume, list, 0, false };
                SpawnLog($"vanilla-call {name}[{GameAccess.ItemVolume(item)}] vol={VolName(volume)}");
                // The return value is only logged; the clone is found by name afterwards instead.
                object result = spawn.Invoke(pun, args);
                GameObject clone = FindClone(name);
                // When no clone matches by name, the volume's current occupant is accepted if its
                // name contains the item name.
                if (clone == null)
                {
                    var occ = Occupier(volume);
                    if (occ != null && occ.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) clone = occ;
                }
                SpawnLog($"vanilla-return {name} result={result} leftover={list.Count} clone={(clone != null ? clone.name + " active=" + clone.activeInHierarchy.ToString() : "MISSING")}");
                return clone;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Vanilla SpawnShopItem failed: " + e.Message);
                SpawnLog($"vanilla-call {name} EXCEPTION {e}");
                return null;
            }
        }

        // Confirm placement. With move=true the clone is translated onto the volume
        // and rotated by the stock helper chain — Instantiate alone floats
        // because the prefab's shelf OnEnable / ItemVolume seat never ran.
        private static void SitOnVolume(GameObject go, object volume, object item, bool move)
        {
            try
            {
                // The clone is always activated; with move=false nothing else changes.
                go.SetActive(true);
                if (move)
                {
                    var com = volume as UnityEngine.Component;
                    if (com != null)
                    {
                        float top = ShelfTop(volume);
                        var vp = com.transform.position;
                        // The item sits 0.08 above the collider's top at the volume's horizontal
                        // position; without a collider the top is the volume's own height.
                        go.transform.position = new UnityEngine.Vector3(vp.x, top + 0.08f, vp.z);
                        go.transform.rotation = RotationFor(item, com);
                    }
                }
                SpawnLog($"sit {go.name} move={move} pos={go.transform.position.ToString("F2")} vol={VolName(volume)}");
            }
            catch (Exception e) { SpawnLog($"sit failed {go?.name}: {e.Message}"); }
        }

        private static float ShelfTop(object volume)
        {
            // A non-component volume yields 0, which puts the item near world height zero.
            var com = volume as Component;
            if (com == null) return 0f;
            var col = com.GetComponent<Collider>();
            return col != null ? col.bounds.max.y : com.transform.position.y;
        }

        private static void SleepBodies(GameObject go)
        {
            // Kinematic bodies are skipped; every other body, including those on inactive
            // children, has its velocity zeroed and is put to sleep so the item does not drift
            // after placement.
            if (go == null) return;
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb == null || rb.isKinematic) continue;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.Sleep();
            }
        }

        private static void Freeze(GameObject go)
        {
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                rb.isKinematic = true; // no rb.Sleep() under NetworkRigidbody — hard NRE inside PhysicsScene.Simulate (1.3.49a login wedge)
                rb.detectCollisions = true;
            }
        }

        private static GameObject PlaceOnVolume(object item, object volume)
        {
            // Without a component volume, the item spawns at the origin with no rotation, and
            // SitOnVolume then only activates it.
            var pos = UnityEngine.Vector3.zero;
            var rot = UnityEngine.Quaternion.identity;
            var com = volume as UnityEngine.Component;
            if (com != null)
            {
                pos = new UnityEngine.Vector3(com.transform.position.x, ShelfTop(volume) + 0.08f, com.transform.position.z);
                rot = RotationFor(item, com);
            }
            string nm = GameAccess.ItemName(item);
            // v1.3.29r: PunManager.Instantiate fails under ServerClient; mirror SpawnScan.
            SpawnLog($"fallback-instantiate {nm} at {pos.ToString("F2")} vol={VolName(volume)}");
            var go = PrefabRegistry.SpawnItem(item, pos, rot);
            if (go != null) { SitOnVolume(go, volume, item, move: true); SpawnLog($"fallback-ok {nm} → {go.name} active={go.activeInHierarchy} pos={go.transform.position.ToString("F2")}"); }
            else SpawnLog($"fallback-FAIL {nm} PrefabRegistry returned null");
            return go;
        }

        private static UnityEngine.Quaternion RotationFor(object item, UnityEngine.Component volume)
        {
            try
            {
                // Uses the shop's rotate helper transform to combine the volume's rotation with
                // the item's spawnRotationOffset, then returns the helper to the shop.
                var shop = GameAccess.Instance("ShopManager");
                var helper = GameAccess.GetMember(shop, "itemRotateHelper") as UnityEngine.Transform;
                var offsetObj = GameAccess.GetMember(item, "spawnRotationOffset");
                if (helper != null)
                {
                    var shopComp = shop as UnityEngine.Component;
                    if (shopComp != null)
                    {
                        // With worldPositionStays false, the helper keeps its local pose under the
                        // volume; when the item has no Quaternion offset, the helper's existing
                        // local rotation is used.
                        helper.SetParent(volume.transform, false);
                        if (offsetObj is UnityEngine.Quaternion q) helper.localRotation = q;
                        var rotation = helper.rotation;
                        // Parenting back keeps the world pose, so the helper stays at the volume
                        // until the next call moves it.
                        helper.SetParent(shopComp.transform, true);
                        return rotation;
                    }
                }
            }
            catch (Exception) {}
            // Reached when the shop, helper or reparenting is unavailable or throws; the item then
            // takes the volume's own rotation.
            return volume.transform.rotation;
        }

        private static void AppendRoundRobin(IList list, List<Group> groups, int n)
        {
            // Adds one entry for each group that still has a copy in round n; groups with fewer
            // copies drop out of the higher rounds.
            foreach (var g in groups)
                if (n < g.Count) list.Add(g.Item);
        }

        private static void StripSelfSpawnFromPools(object shop)
        {
            // A null shop is ignored; pools that cannot be read are skipped one by one.
            if (shop == null) return;
            string[] lists = {
                "potentialItems",
                "potentialItemConsumables",
                "potentialItemUpgrades",
                "potentialItemHealthPacks"
            };
            int stripped = 0;
            foreach (string ln in lists)
            {
                var list = GameAccess.ListField(shop, ln);
                if (list == null) continue;
                // Walks backwards so RemoveAt does not shift entries not yet checked.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var it = list[i];
                    if (it == null) continue;
                    string n = GameAccess.ItemName(it);
                    if (IsMedvac(n) || IsShopExcluded(n))
                    {
                        list.RemoveAt(i);
                        stripped++;
                    }
                }
            }
            if (stripped > 0)
                Plugin.Log.LogInfo($"Shop stripped {stripped} self-spawn/skip item(s) from potential pools (MEDVAC etc).");
        }

        private static void ApplyBudgets(object shop)
        {
            if (shop == null) return;
            // Counts the active volumes by kind, decides whether soft safe fill applies, and then
            // writes the four spawn amounts onto the shop in one of three ways.
            GameAccess.DumpType(shop.GetType());

            int generalSlots = 0, upgradeSlots = 0, healthSlots = 0, crystalSlots = 0;
            // Each volume is counted once: health, then upgrade, then crystal or power, by
            // substring of its kind; anything else counts as a general slot.
            foreach (var vol in CollectShopVolumes())
            {
                string k = VolKind(vol) ?? "";
                if (k.IndexOf("health", StringComparison.OrdinalIgnoreCase) >= 0) healthSlots++;
                else if (k.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0) upgradeSlots++;
                else if (k.IndexOf("crystal", StringComparison.OrdinalIgnoreCase) >= 0 || k.IndexOf("power", StringComparison.OrdinalIgnoreCase) >= 0) crystalSlots++;
                else generalSlots++;
            }
            int activeVols = generalSlots + upgradeSlots + healthSlots + crystalSlots;

            // The configured cap defaults to 128. A cap below 128 rises to 128 when more than 90
            // volumes are active, and a cap of 40 or less rises to 80 when more than 50 are
            // active; for example, a cap of 40 with 60 volumes becomes 80.
            int cap = Plugin.MaxVolumesConsidered?.Value ?? 128;
            // Never cap below slot reality; NoItemSpawnLimit makes >cap normal and usually harmless.
            if (cap < 128 && activeVols > 90) cap = 128;
            else if (cap <= 40 && activeVols > 50) cap = 80;

            bool noLim = DetectNoItemSpawnLimit();
            // Safe fill needs the SoftSafeFill option, which counts as on when unbound, together
            // with the spawn-limit plugin or more active volumes than the cap.
            _safeFillActive = (Plugin.SoftSafeFill == null || Plugin.SoftSafeFill.Value)
                              && (noLim || activeVols > cap);

            int items = generalSlots, upg = upgradeSlots, health = healthSlots, cons = crystalSlots;
            // Read before any change, only for the log line below.
            int prevItems = GameAccess.ReadInt(shop, "itemSpawnTargetAmount", 0);

            if (_safeFillActive)
            {
                // v1.3.49n: budgets must be ≤ cap on the HOT path. PreferModItems/Force-place own mod fill.
                // v1.3.49n: cap=128 with 41 healthbox shelves still hit SPAWN BUDGET MISS — balanced
                // budgets must be strictly smaller than in-scene slot counts or the shop stops at ~54.
                int minSlot = Math.Max(6, cap / 8);
                // Guards the divisions below against zero.
                if (activeVols <= 0) activeVols = 1;
                // Up to 16 volumes above the cap, every slot keeps its full count; beyond that the
                // counts are scaled to the cap.
                if (activeVols <= cap + 16)
                {
                    items = generalSlots; upg = upgradeSlots; health = healthSlots; cons = crystalSlots;
                }
                else
                {
                    // Each kind gets the cap times its share of slots, at least minSlot when it
                    // has slots, and never more than its slots. For example, cap 128 with 120
                    // general, 40 upgrade, 30 health and 10 crystal slots gives 76, 25, 19 and 10,
                    // using integer division.
                    items  = Math.Min(generalSlots, Math.Max(minSlot,                       cap * Math.Max(generalSlots, 1) / activeVols));
                    upg    = Math.Min(upgradeSlots, Math.Max(upgradeSlots > 0 ? minSlot : 0, cap * Math.Max(upgradeSlots, 0) / activeVols));
                    health = Math.Min(healthSlots, Math.Max(healthSlots > 0 ? minSlot : 0, cap * Math.Max(healthSlots, 0) / activeVols));
                    cons   = Math.Min(crystalSlots, Math.Max(crystalSlots > 0 ? minSlot : 0, cap * Math.Max(crystalSlots, 0) / activeVols));
                    int sum = items + upg + health + cons;
                    // When the floors push the total over the cap, each amount is scaled by cap
                    // over sum; in the example, 130 becomes 74, 24, 18 and 9, which sum to 125.
                    if (sum > cap && sum > 0)
                    {
                        items = Math.Max(0, items * cap / sum);
                        upg   = Math.Max(0, upg * cap / sum);
                        health = Math.Max(0, health * cap / sum);
                        cons  = Math.Max(0, cons * cap / sum);
                    }
                }
                Plugin.Log.LogWarning($"Shop SoftSafeFill ON (NoItemSpawnLimit={noLim} activeVolumes={activeVols} cap={cap}). " +
                    $"HARD-SET spawn budgets items≤{items} up≤{upg} hp≤{health} cons≤{cons} (fill-all≤cap+16). " +
                    $"PreferModItems/Force-place respect maxAmountInShop (MEDVAC=1).");
                // The rescue component is told how many volumes are active.
                ShopCartRescue.OnShopPopulate(activeVols);
                // v1.3.49n SoftSafeFill: skip DynamicVolumes — always trim to cap (mods+vanilla
                // don't fill every kind; score can exceed cap with nothing left to spawn).
                GameAccess.SetField(shop, "itemSpawnTargetAmount", items);
                GameAccess.SetField(shop, "itemUpgradesAmount", upg);
                GameAccess.SetField(shop, "itemHealthPacksAmount", health);
                GameAccess.SetField(shop, "itemConsumablesAmount", cons);
            }
            else if (Plugin.FillEmptyVolumes.Value)
            {
                // Without safe fill, FillEmptyVolumes passes each slot count to RaiseInt instead
                // of overwriting the amount.
                GameAccess.RaiseInt(shop, "itemSpawnTargetAmount", items);
                GameAccess.RaiseInt(shop, "itemUpgradesAmount", upg);
                GameAccess.RaiseInt(shop, "itemHealthPacksAmount", health);
                GameAccess.RaiseInt(shop, "itemConsumablesAmount", cons);
            }
            else if (Plugin.ItemSpawnTargetAmount.Value > 0)
            {
                // Only the general target is set from config here; the category amounts keep their
                // game values.
                GameAccess.SetField(shop, "itemSpawnTargetAmount", Plugin.ItemSpawnTargetAmount.Value);
            }

            // Read back after the write, so the log shows what the field now holds.
            int after = GameAccess.ReadInt(shop, "itemSpawnTargetAmount", 0);
            Plugin.Log.LogInfo($"Shop budgets items={after} (was {prevItems}, general slots={generalSlots}) " +
                               $"upgrades={GameAccess.ReadInt(shop, "itemUpgradesAmount", 0)} (slots={upgradeSlots}) " +
                               $"health={GameAccess.ReadInt(shop, "itemHealthPacksAmount", 0)} (slots={healthSlots}) " +
                               $"consumables={GameAccess.ReadInt(shop, "itemConsumablesAmount", 0)} (crystal slots={crystalSlots}) " +
                               $"activeVolumes={activeVols} safeFill={_safeFillActive}");
        }

        private static IList ListFor(object shop, ShopCategoryKind cat)
        {
            // Any category that has no case of its own, including Items, maps to the general pool.
            switch (cat)
            {
                case ShopCategoryKind.Upgrades: return GameAccess.ListField(shop, "potentialItemUpgrades");
                case ShopCategoryKind.Health: return GameAccess.ListField(shop, "potentialItemHealthPacks");
                case ShopCategoryKind.Consumables: return GameAccess.ListField(shop, "potentialItemConsumables");
                default: return GameAccess.ListField(shop, "potentialItems");
            }
        }

        private static void Collect(IList list, HashSet<string> seen)
        {
            // Null entries add nothing; prefab paths are compared by the set's comparer.
            if (list == null) return;
            foreach (var e in list) if (e != null) seen.Add(GameAccess.PrefabPath(e));
        }

        /// <summary>Sorts the pool by averaged cost, highest first. Mutates list only.</summary>
        private static void WeightByPrice(IList list)
        {
            // Lists with fewer than two entries are left untouched.
            if (list == null || list.Count < 2) return;
            var entries = new System.Collections.Generic.List<object>();
            foreach (var e in list) if (e != null) entries.Add(e);
            // Highest average price first; List.Sort is not stable, so items with equal prices can
            // swap places, and null entries are dropped from the rebuilt list.
            entries.Sort((a, b) => AveragePrice(b).CompareTo(AveragePrice(a)));
            list.Clear();
            foreach (var e in entries) list.Add(e);
        }

        private static int AveragePrice(object item)
        {
            return GameAccess.AveragePrice(item);
        }

        /// <summary>
        /// Sum of the four pool sizes including duplicates; an unreadable pool counts as zero.
        /// </summary>
        private static int CountItems(object shop)
            => (GameAccess.ListField(shop, "potentialItems")?.Count ?? 0)
               + (GameAccess.ListField(shop, "potentialItemConsumables")?.Count ?? 0)
               + (GameAccess.ListField(shop, "potentialItemUpgrades")?.Count ?? 0)
               + (GameAccess.ListField(shop, "potentialItemHealthPacks")?.Count ?? 0);

        private static string ComputeHash(object shop)
        {
            // Builds one string from the prefab paths of the four pools, each pool sorted on its
            // own and every path followed by ';', so duplicates change the hash.
            var sb = new StringBuilder();
            void AppendSortedPaths(IList list)
            {
                if (list == null) return;
                var names = new System.Collections.Generic.List<string>();
                foreach (var e in list) if (e != null) names.Add(GameAccess.PrefabPath(e));
                // Sorting within each pool makes the hash ignore entry order, but moving an item
                // between pools changes it.
                names.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (var n in names) sb.Append(n).Append(';');
            }
            AppendSortedPaths(GameAccess.ListField(shop, "potentialItems"));
            AppendSortedPaths(GameAccess.ListField(shop, "potentialItemConsumables"));
            AppendSortedPaths(GameAccess.ListField(shop, "potentialItemUpgrades"));
            AppendSortedPaths(GameAccess.ListField(shop, "potentialItemHealthPacks"));
            // SHA-256 of the UTF-8 string, written as hex without dashes and cut to 12 lowercase
            // characters, which is the first six bytes of the digest.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "").Substring(0, 12).ToLowerInvariant();
        }

        /// <summary>
        /// One prefab within a pool being mixed: Count is its number of copies in the list, Mod is
        /// set only when PreferModItems is on, and Item is its first entry.
        /// </summary>
        private sealed class Group { public object Item; public int Count; public bool Mod; public string Path = ""; public string Name = ""; }
    }
}
