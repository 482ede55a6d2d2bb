/*
 * Binds the plugin's settings, rewrites a few stored values, and delays installing the Harmony
 * patches until the game looks past network authentication. Awake and Start both arm the same
 * deferred boot. After that, Update on every frame and each sceneLoaded event retry
 * TryFinishDeferredBoot. It consults IsPastNetworkAuth only after one second, accepts a menu-like
 * scene name after three seconds, and forces the install at twelve seconds. Shared static flags
 * keep the start time stamped once, the scene hook added once and ApplyDeferredInstalls run at
 * most once, while OnDestroy removes the patches again.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOForge.Compat;
using REPOForge.Network;
using REPOForge.Shop;
using UnityEngine.SceneManagement;

namespace REPOForge
{
    /// <summary>
    /// Entry point: bootstraps the host-authoritative shop manifest and wires it
    /// into the game's existing spawn pipeline via Harmony.
    ///
    /// Boot is SPLIT:
    ///   Stage 1 (Awake / Start): config, log banner, cache cleanup only.
    ///   Stage 2 (deferred): Harmony installs, once past network auth or after a timeout.
    /// </summary>
    [BepInPlugin(MyPluginInfo.GUID, MyPluginInfo.Name, "1.6.34")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>Singleton-ish accessor for the single plugin instance.</summary>
        internal static Plugin Instance { get; private set; } = null!;

        /// <summary>
        /// Static copy of the plugin logger, assigned in Awake, so static helpers such as
        /// SafeInstall and PluginBus can log; it stays null until Awake runs.
        /// </summary>
        internal static new ManualLogSource Log { get; private set; } = null!;
        /// <summary>
        /// Created in Awake under the plugin GUID even when the master switch is off, so OnDestroy
        /// has an instance to unpatch.
        /// </summary>
        internal static Harmony Harmony { get; private set; } = null!;

        // ---------- config ----------
        internal static ConfigEntry<bool> Enabled = null!;
        /// <summary>
        /// Settings are bound once in Awake and exposed as static entries, so other classes read
        /// the current Value directly.
        /// </summary>
        internal static ConfigEntry<bool> Handshake = null!;
        internal static ConfigEntry<bool> KickOnHardMismatch = null!;
        internal static ConfigEntry<bool> PlaceholderMissingPrefabs = null!;
        internal static ConfigEntry<bool> VerboseLogging = null!;

        /// <summary>
        /// Shop section; Awake rewrites some of these entries when they hold values the code treats
        /// as outdated.
        /// </summary>
        internal static ConfigEntry<bool> ShopPipeline = null!;
        internal static ConfigEntry<bool> PriceWeight = null!;
        internal static ConfigEntry<int> ExtraShelves = null!;
        internal static ConfigEntry<int> ItemSpawnTargetAmount = null!;
        internal static ConfigEntry<bool> FillEmptyVolumes = null!;
        internal static ConfigEntry<bool> DiversifyPool = null!;
        internal static ConfigEntry<bool> PreferModItems = null!;
        internal static ConfigEntry<int> MaxVolumesConsidered = null!;
        internal static ConfigEntry<int> MaxPlacementAttempts = null!;
        internal static ConfigEntry<int> FillTimeBudgetMs = null!;
        internal static ConfigEntry<bool> SoftSafeFill = null!;
        internal static ConfigEntry<int> MaxCopiesPerItem = null!;
        internal static ConfigEntry<bool> RemapSmallToMedium = null!;
        internal static ConfigEntry<bool> AdoptUnlistedMods = null!;
        internal static ConfigEntry<bool> RefreshLibrary = null!;

        // ---------- two-stage boot (System.DateTime clock, no Unity Time API) ----------
        private static bool _deferredBootDone;
        /// <summary>
        /// Set on the first ScheduleDeferredBoot call, so later calls keep the original start time
        /// instead of restarting the wait.
        /// </summary>
        private static bool _deferredBootScheduled;
        /// <summary>
        /// Prevents adding OnDeferredSceneLoaded twice; cleared again when the hook is removed
        /// after boot finishes.
        /// </summary>
        private static bool _deferredBootHooked;
        /// <summary>
        /// Lets the Update message appear only once.
        /// </summary>
        private static bool _deferredUpdateLogged;
        /// <summary>
        /// DeferredElapsedSec subtracts this from the current ticks.
        /// </summary>
        private static long _deferredBootStartTicks; // DateTime.UtcNow.Ticks at schedule
        /// <summary>
        /// Floor before IsPastNetworkAuth is consulted at all.
        /// </summary>
        private const double DeferredMinWaitSec = 1.0;
        /// <summary>
        /// Hard deadline: once this many seconds pass without an auth signal, the installs run
        /// anyway.
        /// </summary>
        private const double DeferredMaxWaitSec = 12.0;

        /// <summary>
        /// Binds every setting, corrects stale values, creates the Harmony instance, and arms stage
        /// two unless the plugin is disabled.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Log.LogInfo("REPOForge 1.6.34 waking.");

            Enabled = Config.Bind("General", "Enabled", true, "Master switch.");
            Handshake = Config.Bind("Compat", "Handshake", false,
                "In co-op, compare loaded mods with other players and log a mismatch. Default OFF — avoids Photon hang when not connected.");
            KickOnHardMismatch = Config.Bind("Compat", "KickOnHardMismatch", false,
                "Kick clients with hard mismatches. Default is warn-only.");
            PlaceholderMissingPrefabs = Config.Bind("Compat", "PlaceholderMissingPrefabs", true,
                "Spawn a placeholder instead of crashing when a prefab is missing on a client.");
            VerboseLogging = Config.Bind("Compat", "VerboseLogging", false,
                "Extra log lines for patches and shop rolls.");

            ShopPipeline = Config.Bind("Shop", "Pipeline", true,
                "Intercept shop item lists and spawn through the host manifest.");
            PriceWeight = Config.Bind("Shop", "UseShopPriceForItemSelection", false,
                "Reorder the pool so cheaper items spawn more often. Off by default — vanilla/MSI already weight by duplicate entries.");
            ExtraShelves = Config.Bind("Shop", "ExtraShelves", 0,
                new ConfigDescription("Unused. Kept so old configs still load.",
                    new AcceptableValueRange<int>(0, 6)));
            ItemSpawnTargetAmount = Config.Bind("Shop", "ItemSpawnTargetAmount", 0,
                new ConfigDescription(
                    "Hard cap. Ignored while FillEmptyVolumes is on. 0 = do not override.",
                    new AcceptableValueRange<int>(0, 256)));
            FillEmptyVolumes = Config.Bind("Shop", "FillEmptyVolumes", true,
                "Raise spawn budgets to match empty shelf slots. SoftSafeFill HARD-SETS to ≤ MaxVolumesConsidered when NISL / huge volume counts.");
            DiversifyPool = Config.Bind("Shop", "DiversifyPool", true,
                "Round-robin unique items so one type cannot fill every slot (e.g. only medium health packs).");
            PreferModItems = Config.Bind("Shop", "PreferModItems", true,
                "Give non-vanilla (REPOLib / other mods) items a guaranteed shelf slot before vanilla repeats.");
            MaxVolumesConsidered = Config.Bind("Shop", "MaxVolumesConsidered", 96,
                new ConfigDescription(
                    "SoftSafeFill budget cap. 1.6.34: 96 dense shelves without 125-spawn start hitch. Range 8–128.",
                    new AcceptableValueRange<int>(8, 128)));
            MaxPlacementAttempts = Config.Bind("Shop", "MaxPlacementAttempts", 32,
                new ConfigDescription("Max remap tries per shop visit. 1.6.34: 32.",
                    new AcceptableValueRange<int>(8, 512)));
            FillTimeBudgetMs = Config.Bind("Shop", "FillTimeBudgetMs", 1200,
                new ConfigDescription(
                    "Remap wall-clock budget. Force-place is deferred 1/frame. 1.6.34: 1200.",
                    new AcceptableValueRange<int>(50, 8000)));
            SoftSafeFill = Config.Bind("Shop", "SoftSafeFill", true,
                "When NoItemSpawnLimit is present or volume count exceeds MaxVolumesConsidered, HARD-SET spawn budgets to ≤ MaxVolumesConsidered (1.6.34: default cap 80 fills shelves without MEDVAC flood).");
            MaxCopiesPerItem = Config.Bind("Shop", "MaxCopiesPerItem", 2,
                new ConfigDescription(
                    "Max copies of one prefab on the shelves. 1 = all unique, 2 = at most a pair.",
                    new AcceptableValueRange<int>(1, 16)));
            RemapSmallToMedium = Config.Bind("Shop", "RemapSmallItemsOntoMediumVolumes", true,
                "If no unused item matches the shelf volume, place a different unused item instead of a duplicate.");
            AdoptUnlistedMods = Config.Bind("Shop", "AdoptUnlistedMods", false,
                "Off: only items already in the shop roll (REPOLib RegisterItem / vanilla GetAll). On: also pull extra StatsManager items that look like shop gear (never valuables or secret attic loot).");
            RefreshLibrary = Config.Bind("Compat", "RefreshLibrary", false,
                "On Start, scan BepInEx/plugins manifests and optionally fetch the Thunderstore R.E.P.O. package index. Default OFF — full catalog (+31585) froze lobby join.");
            // Forced off at every start, so a config that still has it enabled is rewritten to
            // false.
            if (AdoptUnlistedMods.Value)
            {
                Log.LogWarning("Shop.AdoptUnlistedMods was on (1.2.0 stuffed level loot into the shop). Turning off. Future shop mods still appear via REPOLib RegisterItem.");
                AdoptUnlistedMods.Value = false;
            }
            // Only a cap between 1 and 28 is cleared, and only while FillEmptyVolumes is on. For
            // example, 20 becomes 0, while 40, or any value with FillEmptyVolumes off, is left
            // alone.
            if (FillEmptyVolumes.Value && ItemSpawnTargetAmount.Value > 0 && ItemSpawnTargetAmount.Value <= 28)
            {
                Log.LogWarning($"Shop.ItemSpawnTargetAmount was {ItemSpawnTargetAmount.Value} (old cap). Ignored — FillEmptyVolumes fills every shelf. Set FillEmptyVolumes=false if you want a hard cap.");
                ItemSpawnTargetAmount.Value = 0;
            }
            // Any value of 6 or more, e.g. 8, is reset to 2; values 1 to 5 stay as set.
            if (MaxCopiesPerItem.Value >= 6)
            {
                Log.LogWarning($"Shop.MaxCopiesPerItem was {MaxCopiesPerItem.Value} (old default). Reset to 2 so shelves are not walls of the same crystal/pan.");
                MaxCopiesPerItem.Value = 2;
            }

            // Created before the enabled check, so the instance exists for OnDestroy in either
            // case.
            Harmony = new Harmony(MyPluginInfo.GUID);

            if (!Enabled.Value)
            {
                Log.LogWarning("REPOForge is disabled in config.");
                return;
            }

            Log.LogInfo("REPOForge 1.6.34 config bound; Harmony patches deferred until after Steam/Photon auth (Lobby / ConnectedToMaster).");
            // A failure here is only logged; Start calls ScheduleDeferredBoot again.
            try { ScheduleDeferredBoot(); }
            catch (Exception ex) { Log.LogWarning("Deferred boot schedule from Awake failed: " + ex.Message); }
        }

        /// <summary>
        /// Removes the library cache file unless RefreshLibrary is on, then calls
        /// ScheduleDeferredBoot again. That second call neither resets the clock nor adds a second
        /// scene hook, because the scheduled and hooked flags are already set.
        /// </summary>
        private void Start()
        {
            if (!Enabled.Value) return;
            try
            {
                // Only keep the library cache when the user explicitly opted into
                // RefreshLibrary. We do NOT regenerate the cache on join.
                try
                {
                    string cachePath = System.IO.Path.Combine(
                        BepInEx.Paths.ConfigPath, "com.repoforge.library.cache.json");
                    // With RefreshLibrary on, an existing cache is kept; with it off, an existing
                    // file is removed at every start.
                    if (System.IO.File.Exists(cachePath) && !RefreshLibrary.Value)
                    {
                        System.IO.File.Delete(cachePath);
                        Log.LogInfo("Deleted com.repoforge.library.cache.json (RefreshLibrary=false).");
                    }
                }
                catch (Exception ex) { Log.LogDebug("Cache cleanup: " + ex.Message); }
            }
            catch (Exception ex) { Log.LogWarning("Cache cleanup skipped: " + ex.Message); }

            // Stage 2 scheduling is owned by Awake/Update (see ScheduleDeferredBoot).
            ScheduleDeferredBoot();
        }

        /// <summary>True once a multiplayer Lobby/Menu scene is active or we are past host auth.</summary>
        private static bool IsPastNetworkAuth()
        {
            // Each probe sits in its own try, so a failure in one still lets the later probes run;
            // an exception counts as no signal.
            try
            {
                if (GameAccess.PhotonInRoom()) return true;
            }
            catch (Exception) { }

            try
            {
                // Second probe: a scene name containing Lobby, Menu or Shop, or exactly equal to
                // Main, counts as past auth.
                Scene active = SceneManager.GetActiveScene();
                string sn = active.name;
                // Keep this check name-only.
                if (!string.IsNullOrEmpty(sn))
                {
                    if (sn.IndexOf("Lobby", StringComparison.OrdinalIgnoreCase) >= 0
                        || sn.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0
                        || sn.IndexOf("Shop", StringComparison.OrdinalIgnoreCase) >= 0
                        || sn.Equals("Main", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch (Exception) { }

            try
            {
                // PhotonNetwork is found by reflection, first by its full name and then by its
                // short name; if neither resolves, the method returns false.
                Type pn = GameAccess.Type("Photon.Pun.PhotonNetwork") ?? GameAccess.Type("PhotonNetwork");
                if (pn == null) return false;
                var inRoomProp = AccessTools.Property(pn, "InRoom");
                if (inRoomProp != null)
                {
                    // The properties are static, hence the null target.
                    object? ir = inRoomProp.GetValue(null, null);
                    if (ir is bool b && b)
                        return true;
                }
                // A non-empty CloudRegion string also counts as a signal.
                var cloudRegionProp = AccessTools.Property(pn, "CloudRegion");
                if (!string.IsNullOrEmpty(cloudRegionProp?.GetValue(null, null) as string))
                    return true;
                var stateProp = AccessTools.Property(pn, "NetworkClientState");
                if (stateProp != null)
                {
                    object? st = stateProp.GetValue(null, null);
                    // The client state is compared as text. "Joined" also matches names such as
                    // JoinedLobby, so any state name containing it passes.
                    string stStr = st?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(stStr)
                        && (stStr.IndexOf("ConnectedToMaster", StringComparison.OrdinalIgnoreCase) >= 0
                            || stStr.IndexOf("JoinedLobby", StringComparison.OrdinalIgnoreCase) >= 0
                            || stStr.IndexOf("Joined", StringComparison.OrdinalIgnoreCase) >= 0))
                        return true;
                }
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>Seconds since deferred boot started (System.DateTime — never Unity Time).</summary>
        private static double DeferredElapsedSec()
        {
            // Example: 25,000,000 ticks since scheduling, divided by 10,000,000 ticks per second,
            // gives 2.5 seconds. This is wall-clock time, so a system clock change can make it
            // negative, which TryFinishDeferredBoot clamps to zero.
            return (DateTime.UtcNow.Ticks - _deferredBootStartTicks) / (double)TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// Stamps the start time only on the first call, then makes sure the scene hook exists and
        /// tries to finish at once; it returns immediately once boot is done or when disabled.
        /// </summary>
        private void ScheduleDeferredBoot()
        {
            if (_deferredBootDone || !Enabled.Value) return;
            if (!_deferredBootScheduled)
            {
                _deferredBootScheduled = true;
                _deferredBootStartTicks = DateTime.UtcNow.Ticks;
                Log.LogInfo("Deferred boot armed (Update + sceneLoaded; DateTime clock, no Unity Time).");
            }

            HookDeferredSceneLoaded();
            // On the first call the elapsed time is about zero, so this attempt returns without
            // installing.
            TryFinishDeferredBoot("schedule");
        }

        private void HookDeferredSceneLoaded()
        {
            if (_deferredBootHooked) return;
            _deferredBootHooked = true;
            try
            {
                // Scene loads add a trigger besides the polling in Update.
                SceneManager.sceneLoaded += OnDeferredSceneLoaded;
            }
            catch (Exception ex)
            {
                Log.LogWarning("sceneLoaded hook failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs each scene seen while waiting and retries with the scene name as the reason;
        /// exceptions are caught so they do not escape into the scene event.
        /// </summary>
        private void OnDeferredSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                string sn = scene.name ?? "";
                Log.LogInfo("Deferred boot saw scene: " + sn);
                TryFinishDeferredBoot("scene:" + sn);
            }
            catch (Exception ex)
            {
                Log.LogWarning("OnDeferredSceneLoaded: " + ex.Message);
            }
        }

        /// <summary>
        /// Polls the deferred boot each frame; TryFinishDeferredBoot also runs on sceneLoaded.
        /// </summary>
        private void Update()
        {
            // Does nothing before scheduling (for example when disabled) and stops polling once
            // boot is done.
            if (!_deferredBootScheduled || _deferredBootDone) return;
            if (!_deferredUpdateLogged)
            {
                _deferredUpdateLogged = true;
                try { Log.LogInfo("Deferred boot Update() is running."); }
                catch (Exception) { }
            }
            TryFinishDeferredBoot("update");
        }

        /// <summary>
        /// Decides whether to install now. Example: in a Lobby scene, a call at 0.5 s fails the
        /// one-second floor and a call at 1.2 s passes through IsPastNetworkAuth. With no signal
        /// and a scene named e.g. Level, nothing happens until 12 s, when the install runs with a
        /// timeout warning.
        /// </summary>
        private void TryFinishDeferredBoot(string reason)
        {
            if (_deferredBootDone || !_deferredBootScheduled || !Enabled.Value) return;

            double elapsed = DeferredElapsedSec();
            // Clamps a negative reading caused by the system clock moving backwards.
            if (elapsed < 0) elapsed = 0;

            bool pastAuth = false;
            bool timedOut = false;
            try
            {
                // The short-circuit keeps IsPastNetworkAuth from running at all before the
                // one-second floor.
                pastAuth = elapsed >= DeferredMinWaitSec && IsPastNetworkAuth();
            }
            catch (Exception ex)
            {
                Log.LogWarning("IsPastNetworkAuth threw: " + ex.Message);
            }

            // After three seconds a looser scene test applies: Main anywhere in the name, not only
            // an exact match, plus Lobby, Shop or Menu.
            if (!pastAuth && elapsed >= 3.0)
            {
                try
                {
                    Scene active = SceneManager.GetActiveScene();
                    string sn = active.name ?? "";
                    if (sn.IndexOf("Main", StringComparison.OrdinalIgnoreCase) >= 0
                        || sn.IndexOf("Lobby", StringComparison.OrdinalIgnoreCase) >= 0
                        || sn.IndexOf("Shop", StringComparison.OrdinalIgnoreCase) >= 0
                        || sn.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0)
                        pastAuth = true;
                }
                catch (Exception) { }
            }
            if (!pastAuth && elapsed >= DeferredMaxWaitSec)
            {
                timedOut = true;
                pastAuth = true; // force install after timeout so world still gets Harmony
            }

            if (!pastAuth) return;

            // Set before installing, so later Update or sceneLoaded calls return early and a
            // failed install is never retried.
            _deferredBootDone = true;
            try
            {
                if (_deferredBootHooked)
                {
                    // The hook is no longer needed once boot is done.
                    SceneManager.sceneLoaded -= OnDeferredSceneLoaded;
                    _deferredBootHooked = false;
                }
            }
            catch (Exception) { }

            if (timedOut)
                Log.LogWarning($"Deferred boot timed out after {elapsed:0.0}s ({reason}) — applying patches anyway.");
            else
                Log.LogInfo($"Past network auth after {elapsed:0.0}s ({reason}) — applying deferred Harmony installs.");

            try
            {
                // Logs the full exception, including its stack, if anything escapes the individual
                // guards.
                ApplyDeferredInstalls();
            }
            catch (Exception ex)
            {
                Log.LogError("ApplyDeferredInstalls failed: " + ex);
            }
        }

        /// <summary>
        /// Runs the four patch installers, each isolated by SafeInstall, and then the cart patch.
        /// After those come the library boot, plugin discovery and the watch, each in its own try
        /// so that one failure does not stop the rest.
        /// </summary>
        private void ApplyDeferredInstalls()
        {
            SafeInstall("HarmonyArbiter", () => HarmonyArbiter.Install(Harmony));
            SafeInstall("PrefabRegistry", () => PrefabRegistry.Install(Harmony));
            SafeInstall("ShopCoordinator", () => ShopCoordinator.Install(Harmony));
            SafeInstall("DiscrepancyGuard", () => DiscrepancyGuard.Install(Harmony));

            // Failures here are logged only at debug level.
            try { ShopCartRescue.TryPatch(Harmony); }
            catch (Exception ex) { Log.LogDebug("ShopCartRescue: " + ex.Message); }

            Log.LogInfo("REPOForge 1.6.34 loaded (deferred). Duplicate copies of this GUID are skipped by BepInEx — keep one folder.");
            try { ModLibrary.Boot(); }
            catch (Exception ex) { Log.LogWarning("Library boot skipped: " + ex.Message); }
            try { DiscrepancyGuard.DiscoverLoadedPlugins(); }
            catch (Exception ex) { Log.LogWarning("Auto-discover skipped: " + ex.Message); }
            // Receives the plugin instance itself.
            try { DiscrepancyGuard.BeginWatch(this); }
            catch (Exception ex) { Log.LogWarning("Handshake watch skipped: " + ex.Message); }
        }

        private void OnDestroy()
        {
            // Removes every patch applied through this Harmony instance; the null-conditional
            // covers a destroy before Awake assigned it.
            Harmony?.UnpatchSelf();
        }

        /// <summary>
        /// One install step; one exception here doesn't skip the rest. Logs the
        /// deepest inner exception so a failure is actually diagnosable.
        /// </summary>
        private static void SafeInstall(string name, System.Action fn)
        {
            // GetBaseException reports the innermost exception, e.g. the real cause under a
            // wrapping TargetInvocationException, and the caller then carries on with the next
            // step.
            try { fn(); }
            catch (Exception ex) { Log.LogError($"{name} install failed (continuing): {ex.GetBaseException().Message}"); }
        }
    }
}
