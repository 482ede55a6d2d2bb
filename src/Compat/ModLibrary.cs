/*
 * Builds an in-memory catalog of REPO mods and answers name-based policy questions from it. Boot
 * fills the catalog in a fixed order: built-in rows, an optional library.json beside the plugin
 * DLL, manifest.json files under the plugin folder, the plugins BepInEx loaded, then Harmony
 * claims for installed entries, and optionally a background Thunderstore download. Every source
 * goes through Upsert, which merges rows sharing a GUID or Thunderstore id into one ModEntry. The
 * shop checks match an item name against markers of entries carrying a policy tag, under Gate
 * because the refresh thread writes concurrently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;

namespace REPOForge.Compat
{
    /// <summary>Curated REPO mod library with optional Thunderstore catalog refresh.</summary>
    internal static class ModLibrary
    {
        /// <summary>
        /// Guards ByGuid and All; the Thunderstore refresh thread upserts while game code calls
        /// Entries and the policy checks, so both sides take this lock.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Index from GUID or Thunderstore id to entry, matched case-insensitively. One entry can
        /// sit under both keys, so this can hold more keys than All holds entries; All is what gets
        /// enumerated.
        /// </summary>
        private static readonly Dictionary<string, ModEntry> ByGuid =
            new Dictionary<string, ModEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each merged entry appears here once, in insertion order; Upsert is the only method that
        /// adds to it.
        /// </summary>
        private static readonly List<ModEntry> All = new List<ModEntry>();
        /// <summary>
        /// Set on the first Boot so later calls return at once and no source is merged twice.
        /// </summary>
        private static bool _booted;

        /// <summary>GUID/name -> policy + markers. Edit here or library.json.</summary>
        private static readonly string[][] Baked =
        {
            new[] { "com.repoforge.core", "REPOForge", "REPOForge-REPOForge", "library", "core", "", "ShopManager.GetAllItemsFromStatsManager|PunManager.SpawnShopItem" },
            new[] { "Zehs.REPOLib", "REPOLib", "Zehs-REPOLib", "library", "content_api", "", "StatsManager.AddItem" },
            new[] { "Jettcodey.MoreShopItems", "More Shop Items", "Jettcodey-MoreShopItems", "shop", "raise_budgets|keep_weights", "", "ShopManager.GetAllItemsFromStatsManager" },
            new[] { "HeroHanex.NoItemSpawnLimit", "NoItemSpawnLimit", "HeroHanex-NoItemSpawnLimit", "shop", "raise_caps", "", "" },
            new[] { "MEDVAC.HealerDrone", "MEDVAC Healer Drone", "cherdak-MEDVAC_Healer_Drone", "content", "self_spawns|shop_skip", "MEDVAC", "" },
            new[] { "uz.cherdak.repo.cargobackpack", "C.A.R.G.O. Backpack", "cherdak-CARGO_Backpack_Mod", "content", "shop_pin", "C.A.R.G.O|CARGO Backpack", "" },
            new[] { "uz.cherdak.repo.featherguarddrone", "Featherguard Drone", "cherdak-FeatherguardDrone", "content", "shop_pin", "Featherguard|Feather Guard", "" },
            new[] { "uz.cherdak.repo.echomannequin", "Echo Mannequin", "cherdak-EchoMannequin", "content", "shop_skip", "Echo Mannequin|Item Echo", "" },
            new[] { "com.github.zehsteam.LethalCompanyValuables", "LethalCompanyValuables", "Zehs-LethalCompanyValuables", "valuable", "valuables", "Valuable", "" },
            new[] { "Rangerbb275.REPOing_Valuables", "REPOing Valuables", "Rangerbb275-REPOing_Valuables", "valuable", "valuables", "Valuable", "" },
            new[] { "Roemi.Blackbox", "Blackbox", "Roemi-Blackbox", "qol", "", "", "" },
            new[] { "MinecraftStrongholdLevel", "Minecraft Stronghold Level", "AriIcedT-MinecraftStrongholdLevel", "level", "level_loot", "MC Item", "" },
            new[] { "DirtyGames.REPOGambling", "REPOGambling", "DirtyGames-REPOGambling", "shop", "shop_module", "", "" },
            new[] { "Tolga.ShoppingCart", "ShoppingCart", "Tolga-ShoppingCart", "qol", "shop_module", "", "" },
            new[] { "HVG.ShopSpawnByType", "ShopSpawnByType", "HVG_Solutions-ShopSpawnByType", "shop", "shop_list", "", "PunManager.SpawnShopItem|ShopManager.GetAllItemsFromStatsManager" },
            new[] { "Zichen.ShopPlus", "ShopPlus", "Zichen-ShopPlus", "shop", "shop_list", "", "ShopManager.ShopInitialize|PunManager.SpawnShopItem" },
            new[] { "SeroRonin.ItemBundles", "ItemBundles", "SeroRonin-ItemBundles", "shop", "shop_pin", "Bundle", "ShopManager.GetAllItemsFromStatsManager" },
            new[] { "itsUndefined.Shop_Items_Spawn_in_Level", "Shop Items Spawn in Level", "itsUndefined-Shop_Items_Spawn_in_Level", "shop", "level_loot", "", "ValuableDirector.Spawn" },
            new[] { "papucsevo.All_Shop_Items_In_Level", "All Shop Items In Level", "papucsevo-All_Shop_Items_In_Level", "shop", "level_loot", "", "ValuableDirector.Spawn" },
            new[] { "BULLETBOT.MoreUpgrades", "MoreUpgrades", "BULLETBOT-MoreUpgrades", "content", "shop_pin", "", "" },
            new[] { "nickklmao.repoconfig", "REPOConfig", "nickklmao-REPOConfig", "qol", "client_ok", "", "" },
            new[] { "flipf17.DeadTTS", "DeadTTS", "flipf17-DeadTTS", "qol", "client_ok", "", "" },
            new[] { "com.empress.blackboxfixer", "Empress Blackbox Fixer", "Empress-BlackboxFixer", "fix", "client_ok", "", "" },
            new[] { "WesleysEnemies", "WesleysEnemies", "Wesley-WesleysEnemies", "content", "enemies", "", "" },
            new[] { "WesleysLevels", "WesleysLevels", "Wesley-WesleysLevels", "level", "level_loot", "", "" },
        };

        /// <summary>
        /// Returns an array copied under Gate, so callers can enumerate it while the refresh thread
        /// keeps adding entries.
        /// </summary>
        internal static IReadOnlyList<ModEntry> Entries
        {
            get { lock (Gate) { return All.ToArray(); } }
        }

        /// <summary>
        /// Order matters: built-in rows come first so later sources merge into them, and the
        /// installed flags from the manifest scan and chainloader must be set before
        /// ApplyHarmonyClaims, which skips entries not installed. The refresh starts only after all
        /// local sources are in.
        /// </summary>
        internal static void Boot()
        {
            if (_booted) return;
            _booted = true;
            LoadBaked();
            LoadJsonBesideDll();
            ScanInstalledManifests();
            BindChainloader();
            ApplyHarmonyClaims();
            // Counts come from All, so an entry reachable by both its GUID and its Thunderstore id
            // is counted once.
            int installed = 0, baked = 0;
            foreach (var e in All) { if (e.Installed) installed++; if (e.Baked) baked++; }
            Plugin.Log.LogInfo("Library: " + baked + " known REPO mods, " + installed + " installed, " +
                All.Count + " total. Unknown packages are treated as shop-pin if they register via REPOLib.");
            // With RefreshLibrary off, the catalog holds only local sources for the whole session.
            if (Plugin.RefreshLibrary.Value) {
                // A background thread keeps the download from blocking plugin loading and does not
                // keep the process alive on exit.
                new Thread(RefreshThunderstore) { IsBackground = true, Name = "REPOForge.Library" }.Start();
            }
        }

        /// <summary>
        /// Decides whether an item name is kept out of the shop. Two names are hard-coded;
        /// otherwise any marker of an entry tagged shop_skip, self_spawns or valuables found in the
        /// name counts. Entries need not be installed, so built-in markers apply even when their
        /// mod is absent: a name such as Gold Valuable Bar contains the marker Valuable and returns
        /// true.
        /// </summary>
        internal static bool ShopSkip(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.IndexOf("Echo Mannequin", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("Item Echo", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return MarkerHits(name, "shop_skip") || MarkerHits(name, "self_spawns") || MarkerHits(name, "valuables");
        }

        /// <summary>
        /// True for items that spawn themselves rather than through the shop: several hard-coded
        /// substrings are checked directly before the marker lookup for entries tagged self_spawns.
        /// Null or empty names are false.
        /// </summary>
        internal static bool SelfSpawns(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.IndexOf("MEDVAC", StringComparison.OrdinalIgnoreCase) >= 0) return true; // safety net
            if (name.IndexOf("MV-50", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("MV-100", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("MV-150", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("MV-200", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return MarkerHits(name, "self_spawns");
        }

        /// <summary>
        /// Matches the word valuable anywhere in the text, ignoring case, or any marker of an entry
        /// tagged valuables; null or empty text is false.
        /// </summary>
        internal static bool LooksLikeValuable(string blob)
        {
            return !string.IsNullOrEmpty(blob) &&
                   (blob.IndexOf("valuable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    MarkerHits(blob, "valuables"));
        }

        /// <summary>
        /// True when the name contains a marker of an entry tagged shop_pin; for example the
        /// built-in marker Bundle makes a name like Item Bundle Pack match.
        /// </summary>
        internal static bool ShopPin(string name)
        {
            return !string.IsNullOrEmpty(name) && MarkerHits(name, "shop_pin");
        }

        /// <summary>
        /// Scans every entry under Gate, so cost grows with catalog size. Empty markers are skipped
        /// because IndexOf with an empty string returns 0, which would make every name match. It
        /// returns on the first hit, so the order of All does not change the answer.
        /// </summary>
        private static bool MarkerHits(string text, string policy)
        {
            lock (Gate)
            {
                foreach (var e in All)
                {
                    if (!e.Policy.Contains(policy)) continue;
                    foreach (var m in e.Markers)
                    {
                        if (m.Length == 0) continue;
                        if (text.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Merges one entry keyed by Guid, falling back to the Thunderstore id; rows with neither
        /// are dropped. It takes no lock itself. On a match, non-empty incoming strings overwrite,
        /// Installed and Baked only ever turn on, and markers and patches are appended when not
        /// already present, ignoring case. Example: a scanned manifest with Guid and Thunderstore
        /// both Author-Pack finds a built-in row indexed under Author-Pack and marks it installed.
        /// </summary>
        private static void Upsert(ModEntry incoming)
        {
            if (string.IsNullOrEmpty(incoming.Guid) && string.IsNullOrEmpty(incoming.Thunderstore)) return;
            var key = !string.IsNullOrEmpty(incoming.Guid) ? incoming.Guid : incoming.Thunderstore;
            ModEntry existing;
            if (ByGuid.TryGetValue(key, out existing))
            {
                if (!string.IsNullOrEmpty(incoming.Name)) existing.Name = incoming.Name;
                if (!string.IsNullOrEmpty(incoming.Version)) existing.Version = incoming.Version;
                if (!string.IsNullOrEmpty(incoming.Thunderstore)) existing.Thunderstore = incoming.Thunderstore;
                if (incoming.Installed) existing.Installed = true;
                if (incoming.Baked) existing.Baked = true;
                foreach (var p in incoming.Policy) existing.Policy.Add(p);
                foreach (var m in incoming.Markers) if (!existing.Markers.Exists(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase))) existing.Markers.Add(m);
                foreach (var p in incoming.Patches) if (!existing.Patches.Exists(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase))) existing.Patches.Add(p);
                // Adds the incoming GUID as an alias when the match came through a different key,
                // so later lookups by that GUID reach the same entry.
                if (!string.IsNullOrEmpty(incoming.Guid) && !ByGuid.ContainsKey(incoming.Guid)) ByGuid[incoming.Guid] = existing;
            }
            else
            {
                // A new entry is indexed under its key, its GUID if different, and its
                // Thunderstore id only when that id is unclaimed, so an earlier entry keeps an
                // alias it already holds.
                ByGuid[key] = incoming;
                if (!string.IsNullOrEmpty(incoming.Guid) && incoming.Guid != key) ByGuid[incoming.Guid] = incoming;
                // The Thunderstore id is a second key, so a scanned package or catalog entry merges
                // into the known row that names it.
                if (!string.IsNullOrEmpty(incoming.Thunderstore) && !ByGuid.ContainsKey(incoming.Thunderstore)) ByGuid[incoming.Thunderstore] = incoming;
                All.Add(incoming);
            }
        }

        /// <summary>
        /// Turns every built-in row into an entry flagged Baked; this runs first, so each row is a
        /// fresh insert unless two rows share a key.
        /// </summary>
        private static void LoadBaked()
        {
            lock (Gate)
            {
                foreach (var row in Baked)
                {
                    var e = ParseRow(row);
                    e.Baked = true;
                    Upsert(e);
                }
            }
        }

        /// <summary>
        /// Reads library.json from the folder of the running assembly and merges it with baked set,
        /// so its rows count as built-in. A missing folder or file is a silent no-op; any exception
        /// is logged as a warning and Boot carries on.
        /// </summary>
        private static void LoadJsonBesideDll()
        {
            try
            {
                var dll = Assembly.GetExecutingAssembly().Location;
                var dir = Path.GetDirectoryName(dll);
                if (string.IsNullOrEmpty(dir)) return;
                var path = Path.Combine(dir, "library.json");
                if (!File.Exists(path)) return;
                MergeJson(File.ReadAllText(path), baked: true);
                Plugin.Log.LogInfo("Library loaded " + path);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Library json skipped: " + ex.Message); }
        }

        /// <summary>Version lock: index BepInEx/plugins/* manifest.json (Thunderstore layout).</summary>
        private static void ScanInstalledManifests()
        {
            try
            {
                // Walks every manifest.json below the BepInEx plugin folder at any depth; the
                // inner catch makes a failure on one file skip only that file.
                var root = Paths.PluginPath;
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;
                foreach (var f in Directory.GetFiles(root, "manifest.json", SearchOption.AllDirectories))
                {
                    try
                    {
                        var text = File.ReadAllText(f);
                        var name = JsonStr(text, "name");
                        var ver = JsonStr(text, "version_number");
                        // The package folder name, which is also the fallback display name when
                        // the manifest has no name.
                        var dir = Path.GetFileName(Path.GetDirectoryName(f) ?? "");
                        // Folder is usually Author-FolderName-Version: keep Author-FolderName for TS query.
                        var ts = dir;
                        var dash = dir.IndexOf('-');
                        if (dash > 0)
                        {
                            var rest = dir.Substring(dash + 1);
                            var last = rest.LastIndexOf('-');
                            // Strips the version suffix only when the last dash of the remainder
                            // is followed by a digit. Example: Author-Pack-1.2.3 gives dash 6,
                            // rest Pack-1.2.3, last 4, rest[5] is 1, so ts becomes the first 11
                            // characters, Author-Pack. A folder with no dash, or one starting with
                            // a dash, is used whole.
                            if (last > 0 && char.IsDigit(rest[last + 1])) ts = dir.Substring(0, dash + 1 + last);
                        }
                        // Guid is set to the Thunderstore id, so a scanned package merges with its
                        // catalog entry and a known row that names it, but not with the BepInEx
                        // plugin GUID of a mod that has no such row, which BindChainloader adds later.
                        var e = new ModEntry { Name = string.IsNullOrEmpty(name) ? dir : name, Version = ver, Thunderstore = ts, Guid = ts, Installed = true, Kind = "content" };
                        Upsert(e);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Library scan skipped: " + ex.Message); }
        }

        /// <summary>
        /// Registers each plugin BepInEx loaded as installed under its plugin GUID; one whose GUID
        /// matches a known row merges into it. Plugins without metadata are skipped, a missing name
        /// falls back to the GUID, and a missing version becomes empty.
        /// </summary>
        private static void BindChainloader()
        {
            try
            {
                foreach (var kv in Chainloader.PluginInfos)
                {
                    var info = kv.Value;
                    var meta = info.Metadata;
                    if (meta == null) continue;
                    var e = new ModEntry
                    {
                        Guid = meta.GUID,
                        Name = meta.Name ?? meta.GUID,
                        Version = meta.Version != null ? meta.Version.ToString() ?? "" : "",
                        Installed = true
                    };
                    // Gate is held only for the Upsert of each plugin; the DiscrepancyGuard
                    // declaration below runs outside it.
                    lock (Gate) Upsert(e);
                    // Each plugin is also declared to DiscrepancyGuard with the name and version
                    // just read from its metadata, marked host required.
                    DiscrepancyGuard.Declare(new CompatManifest
                    {
                        Guid = meta.GUID,
                        Version = e.Version,
                        DisplayName = e.Name,
                        HostRequired = true
                    }, keepPrefabPaths: true);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Library chainloader bind skipped: " + ex.Message); }
        }

        /// <summary>
        /// Claims every patch target of every installed entry in the Content lane, with the entry's
        /// Guid as owner. Entries known only from the built-in table, library.json or the catalog
        /// claim nothing unless their mod was found installed.
        /// </summary>
        private static void ApplyHarmonyClaims()
        {
            lock (Gate)
            {
                foreach (var e in All)
                {
                    if (!e.Installed) continue;
                    foreach (var p in e.Patches)
                        HarmonyArbiter.Claim(p, HarmonyLane.Content, e.Guid);
                }
            }
        }

        /// <summary>
        /// Runs on the background thread started by Boot. Any exception, including one from the
        /// merge, is logged as a warning; entries already merged stay in the catalog.
        /// </summary>
        private static void RefreshThunderstore()
        {
            try
            {
                // OR-ing keeps the protocols already enabled and adds TLS 1.2.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.UserAgent] = "REPOForge/1.5.4";
                    // Try the two Thunderstore API shapes (schema drifts); on failure keep baked list.
                    string json = null;
                    // The first endpoint that answers with a non-empty body wins; an error from
                    // one endpoint is swallowed so the next is tried.
                    foreach (var url in new[] {
                        "https://thunderstore.io/c/repo/api/v1/package/",
                        "https://thunderstore.io/api/experimental/community/repo/packages/"
                    })
                    {
                        try { json = wc.DownloadString(url); if (!string.IsNullOrEmpty(json)) break; } catch (Exception) { }
                    }
                    if (string.IsNullOrEmpty(json))
                    {
                        Plugin.Log.LogWarning("Library Thunderstore refresh skipped: no catalog endpoint answered.");
                        return;
                    }
                    // MergeThunderstorePage upserts as it parses, so when the count is checked the
                    // new entries are already in the catalog; the 500 limit only decides whether
                    // the success log and the cache file follow.
                    int added = MergeThunderstorePage(json);
                    // Huge catalog pages bloat merge time and cache reads on every co-op join (multi-min hang).
                    if (added > 500)
                    {
                        Plugin.Log.LogWarning("Library Thunderstore refresh aborted: +" + added + " packages would bloat cache (co-op hang). Keep RefreshLibrary=false.");
                        return;
                    }
                    Plugin.Log.LogInfo("Library Thunderstore refresh: +" + added + " packages.");
                    // The raw downloaded JSON is saved under the BepInEx config folder; a write
                    // failure is ignored.
                    try { File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.repoforge.library.cache.json"), json); }
                    catch (Exception) { }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Library Thunderstore refresh skipped: " + ex.Message); }
        }

        /// <summary>
        /// Walks the catalog text with one shared cursor: each full_name value becomes both Guid
        /// and Thunderstore id, and the next name key after it becomes the display name, falling
        /// back to the full_name. Since built-in rows carry the same Author-Package form as their
        /// Thunderstore id, catalog packages merge into known rows. Returns how many entries were
        /// new, measured by growth of All; the loop ends when no further full_name is found.
        /// </summary>
        private static int MergeThunderstorePage(string json)
        {
            int added = 0;
            int i = 0;
            while (true)
            {
                var guid = ExtractAfter(json, "\"full_name\":", ref i);
                if (guid == null) break;
                var name = ExtractAfter(json, "\"name\":", ref i) ?? guid;
                var e = new ModEntry { Guid = guid, Name = name, Thunderstore = guid, Kind = "content" };
                // Gate is taken per package, so readers on other threads can interleave between
                // packages.
                lock (Gate)
                {
                    int before = All.Count;
                    Upsert(e);
                    if (All.Count > before) added++;
                }
            }
            return added;
        }

        /// <summary>
        /// Finds the first mods key and the bracket after it, then cuts out each top-level object
        /// by counting brace depth, so nested braces stay inside one object. Example:
        /// [{"guid":"a","x":{}},{"guid":"b"}] yields two objects. Each is parsed by FromJsonObject
        /// and upserted under Gate with the given Baked flag; no mods key or no bracket merges
        /// nothing.
        /// </summary>
        private static void MergeJson(string json, bool baked)
        {
            var modsIdx = json.IndexOf("\"mods\"", StringComparison.Ordinal);
            if (modsIdx < 0) return;
            var arr = json.IndexOf('[', modsIdx);
            if (arr < 0) return;
            int depth = 0, objStart = -1;
            for (int i = arr; i < json.Length; i++)
            {
                var ch = json[i];
                if (ch == '{') { if (depth == 0) objStart = i; depth++; }
                else if (ch == '}')
                {
                    depth--;
                    if (depth == 0 && objStart >= 0)
                    {
                        var obj = json.Substring(objStart, i - objStart + 1);
                        var e = FromJsonObject(obj);
                        e.Baked = baked;
                        lock (Gate) Upsert(e);
                        objStart = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Reads guid, name, thunderstore, kind, hostRequired and the policy, markers and patches
        /// arrays from one object; a missing kind becomes content. hostRequired is true unless its
        /// value is exactly false, so a missing key gives true. Version and Installed are not read
        /// here.
        /// </summary>
        private static ModEntry FromJsonObject(string obj)
        {
            var e = new ModEntry
            {
                Guid = JsonStr(obj, "guid"),
                Name = JsonStr(obj, "name"),
                Thunderstore = JsonStr(obj, "thunderstore"),
                Kind = JsonStr(obj, "kind")
            };
            if (string.IsNullOrEmpty(e.Kind)) e.Kind = "content";
            var hr = JsonStr(obj, "hostRequired");
            e.HostRequired = hr != "false";
            foreach (var p in JsonArr(obj, "policy")) e.Policy.Add(p);
            e.Markers.AddRange(JsonArr(obj, "markers"));
            e.Patches.AddRange(JsonArr(obj, "patches"));
            return e;
        }

        /// <summary>
        /// Finds the first occurrence of the quoted key anywhere in the text, ignoring case, and
        /// reads the value after the next colon. A quoted value runs to the next quote; an unquoted
        /// one runs to the next comma, closing brace or bracket and is trimmed, so "hostRequired":
        /// false } gives false. Every miss returns an empty string, never null.
        /// </summary>
        private static string JsonStr(string json, string key)
        {
            var k = "\"" + key + "\"";
            var i = json.IndexOf(k, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            i = json.IndexOf(':', i);
            if (i < 0) return "";
            i++;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i >= json.Length) return "";
            if (json[i] == '"')
            {
                i++;
                var end = json.IndexOf('"', i);
                if (end < 0) return "";
                return json.Substring(i, end - i);
            }
            int e = i;
            while (e < json.Length && json[e] != ',' && json[e] != '}' && json[e] != ']') e++;
            return json.Substring(i, e - i).Trim();
        }

        /// <summary>
        /// Takes the text from the first opening bracket after the key up to the first closing
        /// bracket after that, and returns every quoted string inside as an element. Example:
        /// "policy": ["shop_pin", "raise_caps"] gives two items; a missing key or bracket gives an
        /// empty list.
        /// </summary>
        private static List<string> JsonArr(string json, string key)
        {
            var outl = new List<string>();
            var k = "\"" + key + "\"";
            var i = json.IndexOf(k, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return outl;
            i = json.IndexOf('[', i);
            if (i < 0) return outl;
            var end = json.IndexOf(']', i);
            if (end < 0) return outl;
            var body = json.Substring(i, end - i);
            int p = 0;
            while (true)
            {
                var a = body.IndexOf('"', p);
                if (a < 0) break;
                var b = body.IndexOf('"', a + 1);
                if (b < 0) break;
                outl.Add(body.Substring(a + 1, b - a - 1));
                p = b + 1;
            }
            return outl;
        }

        /// <summary>
        /// Finds key at or after i with ordinal matching, returns the text between the next two
        /// quotes and moves i past the closing quote, so repeated calls walk forward. Returns null
        /// and leaves i unchanged when the key or either quote is missing.
        /// </summary>
        private static string ExtractAfter(string json, string key, ref int i)
        {
            var a = json.IndexOf(key, i, StringComparison.Ordinal);
            if (a < 0) return null;
            var q1 = json.IndexOf('"', a + key.Length);
            if (q1 < 0) return null;
            var q2 = json.IndexOf('"', q1 + 1);
            if (q2 < 0) return null;
            i = q2 + 1;
            return json.Substring(q1 + 1, q2 - q1 - 1);
        }

        /// <summary>
        /// Built-in row layout: GUID, display name, Thunderstore id, kind, then pipe-separated
        /// policy tags, markers and patch targets, so each row needs seven columns. Empty pieces
        /// are dropped, so an empty field yields nothing and raise_budgets|keep_weights gives two
        /// policy tags.
        /// </summary>
        private static ModEntry ParseRow(string[] r)
        {
            var e = new ModEntry { Guid = r[0], Name = r[1], Thunderstore = r[2], Kind = r[3] };
            foreach (var p in r[4].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)) e.Policy.Add(p);
            foreach (var m in r[5].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)) e.Markers.Add(m);
            foreach (var p in r[6].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)) e.Patches.Add(p);
            return e;
        }
    }
}
