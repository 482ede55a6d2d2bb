/*
 * Spawns items on the host and keeps a case-insensitive cache of prefabs by path. In co-op it
 * seeds Photon's prefab pool with the item's prefab under both its path and its prefab name, then
 * calls InstantiateRoomObject by reflection, trying the path, the prefab name and a fixed list of
 * drone paths. It returns null rather than spawning only on the host. In single player it
 * instantiates the prefab directly, then tries Photon, then a placeholder cube. The finalizer that
 * Install applies turns failed item spawns into placeholders, and in co-op PhotonInstantiate
 * discards these so they count as failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOForge.Network
{
    // Caches mod prefabs by path and intercepts InstantiateRoomObject with a finalizer.
    internal static class PrefabRegistry
    {
        /// <summary>
        /// Shared by Register and EnsurePhotonCache; the first entry for a path is never replaced.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _local = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Owner per cached path, read back only in Register's duplicate warning.
        /// </summary>
        private static readonly Dictionary<string, string> _owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Placeholder names start with this prefix, which PhotonInstantiate checks to recognise
        /// them.
        /// </summary>
        private const string PlaceholderPrefix = "REPOForge_Placeholder_";

        internal static void Install(Harmony harmony)
        {
            var photon = GameAccess.Type("Photon.Pun.PhotonNetwork") ?? GameAccess.Type("PhotonNetwork");
            if (photon == null) return;
            // Prefers the five-parameter overload and otherwise looks the method up by name; if
            // neither is found, no finalizer is applied and failures propagate.
            var target = AccessTools.Method(photon, "InstantiateRoomObject", new[] { typeof(string), typeof(Vector3), typeof(Quaternion), typeof(byte), typeof(object[]) })
                      ?? AccessTools.Method(photon, "InstantiateRoomObject");
            if (target == null) return;
            // A finalizer runs whether or not the original throws; InstantiateFinalizer acts only
            // when it did.
            harmony.Patch(target, finalizer: new HarmonyMethod(typeof(PrefabRegistry), nameof(InstantiateFinalizer)));
        }

        internal static bool Register(string path, GameObject prefab)
        {
            if (string.IsNullOrEmpty(path) || prefab == null) return false;
            // A duplicate path returns false and keeps the first prefab and owner.
            if (_local.ContainsKey(path))
            {
                Plugin.Log.LogWarning("Prefab '" + path + "' already registered. First registrant (" + _owners[path] + ") wins.");
                return false;
            }
            _local[path] = prefab;
            _owners[path] = MyPluginInfo.GUID;
            if (Plugin.VerboseLogging.Value) Plugin.Log.LogInfo("Prefab registered " + path);
            return true;
        }

        internal static GameObject SpawnItem(object item, Vector3 position, Quaternion rotation)
        {
            // Non-masters get null and nothing is spawned.
            if (!GameAccess.IsMaster()) { Plugin.Log.LogError("SpawnItem is host-only."); return null; }

            var path = GameAccess.PrefabPath(item);
            var itemName = GameAccess.ItemName(item);

            var prefabModel = GameAccess.GetMember(item, "prefab");
            var go = prefabModel as GameObject;
            // The item's "prefab" member may be a GameObject itself or a wrapper whose Prefab or
            // prefab member holds one.
            if (go == null && prefabModel != null)
            {
                var inner = GameAccess.GetMember(prefabModel, "Prefab") ?? GameAccess.GetMember(prefabModel, "prefab");
                go = inner as GameObject;
            }
            // The registered cache is the last source tried for the GameObject.
            if (go == null && !string.IsNullOrEmpty(path) && _local.TryGetValue(path, out var cached)) go = cached;

            var prefabName = (GameAccess.GetMember(prefabModel, "PrefabName") ?? GameAccess.GetMember(prefabModel, "prefabName")) as string;
            Plugin.Log.LogDebug(string.Format("[spawn] PrefabRegistry {0} path={1} prefabName={2} prefab={3} mp={4} pos={5}",
                itemName, path, prefabName, go != null ? go.name : "NULL", GameAccess.IsMultiplayer(), position.ToString("F2")));

            try
            {
                if (GameAccess.IsMultiplayer())
                {
                    // Seeding under both strings lets Photon resolve whichever one the instantiate
                    // below uses.
                    EnsurePhotonCache(path, go);
                    EnsurePhotonCache(prefabName, go);

                    var inst = PhotonInstantiate(path, position, rotation) ??
                               PhotonInstantiate(prefabName, position, rotation);
                    if (inst == null)
                    {
                        // Tried in order when neither the path nor the prefab name replicates; the
                        // first one that instantiates is returned.
                        string[] fallbacks = { "Items/Item Drone Heal", "Items/Item Drone Feather", "Items/Item Drone Battery", "Items/Item Drone Indestructible", "Item Drone Heal", "Item Drone Feather" };
                        foreach (var fb in fallbacks)
                            if ((inst = PhotonInstantiate(fb, position, rotation)) != null)
                            {
                                Plugin.Log.LogDebug("[spawn] PrefabRegistry photon-fallback " + itemName + " via " + fb + " → " + inst.name);
                                return inst;
                            }
                    }
                    if (inst != null)
                    {
                        Plugin.Log.LogDebug("[spawn] PrefabRegistry photon " + itemName + " → " + inst.name);
                        return inst;
                    }
                    // Co-op never falls back to a local Instantiate or placeholder.
                    Plugin.Log.LogWarning("[spawn] Co-op: '" + itemName + "' did not replicate. Not spawning it only on the host — guests would not see it.");
                    return null;
                }

                if (go != null)
                {
                    // Single player prefers a direct Instantiate whenever a GameObject was found.
                    var singleInst = UnityEngine.Object.Instantiate(go, position, rotation);
                    Plugin.Log.LogDebug("[spawn] PrefabRegistry Instantiate " + itemName + " → " + (singleInst != null ? singleInst.name : "NULL"));
                    return singleInst;
                }
                var viaSinglePhoton = PhotonInstantiate(path, position, rotation) ??
                                      PhotonInstantiate(prefabName, position, rotation);
                if (viaSinglePhoton != null)
                {
                    Plugin.Log.LogDebug("[spawn] PrefabRegistry photon-sp " + itemName + " → " + viaSinglePhoton.name);
                    return viaSinglePhoton;
                }
                Plugin.Log.LogWarning("[spawn] PrefabRegistry FAIL " + itemName + " no Prefab GameObject, photon null. path=" + path);
                // Both direct and Photon spawns failed, so a placeholder cube stands in at the
                // requested position.
                return Placeholder(path, position, rotation);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("SpawnItem(" + path + ") failed: " + e.Message);
                // In co-op an exception still yields null; single player retries a direct
                // Instantiate and then the placeholder.
                if (GameAccess.IsMultiplayer()) return null;
                if (go != null) { try { return UnityEngine.Object.Instantiate(go, position, rotation); } catch (Exception) { } }
                return Placeholder(path, position, rotation);
            }
        }

        private static void EnsurePhotonCache(string path, GameObject prefab)
        {
            if (string.IsNullOrEmpty(path) || prefab == null) return;
            try
            {
                // Added to the local cache only if absent, so an earlier Register keeps its
                // prefab.
                if (!_local.ContainsKey(path)) { _local[path] = prefab; _owners[path] = MyPluginInfo.GUID; }
                var photon = GameAccess.Type("Photon.Pun.PhotonNetwork") ?? GameAccess.Type("PhotonNetwork");
                if (photon == null) return;
                // Reaches Photon's prefab pool through its static PrefabPool property and writes
                // into a ResourceCache dictionary field under either casing, if the pool has one.
                var poolProp = AccessTools.Property(photon, "PrefabPool");
                var pool = poolProp != null ? poolProp.GetValue(null, null) : null;
                if (pool != null)
                {
                    var resourceCacheField = AccessTools.Field(pool.GetType(), "ResourceCache") ?? AccessTools.Field(pool.GetType(), "resourceCache");
                    if (resourceCacheField != null)
                    {
                        var dict = resourceCacheField.GetValue(pool) as IDictionary;
                        if (dict != null)
                        {
                            // Overwrites any existing entry for this path.
                            dict[path] = prefab;
                            Plugin.Log.LogDebug("[spawn] seeded Photon ResourceCache " + path);
                        }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("EnsurePhotonCache: " + e.Message); }
        }

        private static GameObject PhotonInstantiate(string path, Vector3 position, Quaternion rotation)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var photon = GameAccess.Type("Photon.Pun.PhotonNetwork") ?? GameAccess.Type("PhotonNetwork");
            // The method is looked up again on each call.
            var method = AccessTools.Method(photon, "InstantiateRoomObject", new[] { typeof(string), typeof(Vector3), typeof(Quaternion), typeof(byte), typeof(object[]) })
                      ?? AccessTools.Method(photon, "InstantiateRoomObject");
            if (method == null) return null;
            // Uses interest group 0 and no instantiation data.
            var result = method.Invoke(null, new object[] { path, position, rotation, (byte)0, null });
            // In co-op the finalizer's placeholder exists only on this machine, so it counts as a
            // failed network spawn and the next path or fallback is tried.
            if (result is GameObject local && GameAccess.IsMultiplayer() && local.name.StartsWith(PlaceholderPrefix)) { UnityEngine.Object.Destroy(local); return null; }
            // A result that is not a GameObject becomes null.
            return result as GameObject;
        }

        // Harmony finalizer on PhotonNetwork.InstantiateRoomObject: replaces a failed item spawn
        // with a placeholder and leaves other failures untouched.
        private static Exception InstantiateFinalizer(Exception __exception, string __0, Vector3 __1, Quaternion __2, ref GameObject __result)
        {
            // Returning null with no exception keeps the original result.
            if (__exception == null) return null;
            // With either setting off, the original exception is rethrown unchanged.
            if (!Plugin.Enabled.Value || !Plugin.PlaceholderMissingPrefabs.Value) return __exception;
            var path = __0 ?? "";
            // Only paths containing "Item" (any case) get a placeholder; for example "Items/Item
            // Cart" does and "Enemies/Duck" rethrows.
            if (path.IndexOf("Item", StringComparison.OrdinalIgnoreCase) < 0 &&
                !path.StartsWith("Items/", StringComparison.OrdinalIgnoreCase)) return __exception;

            Plugin.Log.LogWarning("Photon instantiate failed for '" + path + "': " + __exception.Message + ". Spawning placeholder.");
            // Returning null swallows the exception, and the caller receives the placeholder as
            // the result.
            __result = Placeholder(path, __1, __2);
            return null;
        }

        private static GameObject Placeholder(string path, Vector3 position, Quaternion rotation)
        {
            try
            {
                // A cube primitive scaled to 0.35, named with the prefix and the path, or
                // "unknown" when the path is null.
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = PlaceholderPrefix + (path ?? "unknown");
                go.transform.position = position;
                go.transform.rotation = rotation;
                go.transform.localScale = Vector3.one * 0.35f;
                return go;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Placeholder spawn failed: " + e.Message); return null; }
        }
    }
}
