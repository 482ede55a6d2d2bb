/*
 * Public static entry point for other mods: each nested class forwards its calls one-to-one to an
 * internal REPOForge type and holds no state of its own. Bus goes to PluginBus, Library to
 * ModLibrary, Shop to ShopCoordinator, Compat to DiscrepancyGuard, Network to PrefabRegistry and
 * Harmony to HarmonyArbiter.
 */
using System;
using BepInEx.Bootstrap;
using REPOForge.Compat;
using REPOForge.Network;
using REPOForge.Shop;

namespace REPOForge
{
    /// <summary>
    /// Mod Platform SDK — one window for mod authors.
    /// Forge.Bus · Forge.Library · Forge.Shop · Forge.Compat · Forge.Network · Forge.Harmony
    /// </summary>
    public static class Forge
    {
        public static class Bus
        {
            public static void Subscribe<T>(Action<T> handler)
            {
                PluginBus.Subscribe(handler);
            }

            public static void Unsubscribe<T>(Action<T> handler)
            {
                PluginBus.Unsubscribe(handler);
            }

            public static void Publish<T>(T evt)
            {
                PluginBus.Publish(evt);
            }
        }

        public static class Library
        {
            public static int Count
            {
                // Each read copies the catalog under its lock through Entries, so the count
                // reflects whatever has been merged so far, including entries from a running
                // refresh.
                get { return ModLibrary.Entries.Count; }
            }

            public static bool ShopSkip(string itemName)
            {
                return ModLibrary.ShopSkip(itemName);
            }

            public static bool SelfSpawns(string itemName)
            {
                return ModLibrary.SelfSpawns(itemName);
            }
        }

        public static class Shop
        {
            public static string LastManifestHash
            {
                get { return ShopCoordinator.LastHash; }
            }

            public static void Register(ShopIntent intent)
            {
                ShopCoordinator.Register(intent);
            }

            public static void Unregister(string itemName)
            {
                ShopCoordinator.Unregister(itemName);
            }
        }

        public static class Compat
        {
            public static string Fingerprint
            {
                get { return DiscrepancyGuard.LocalFingerprint; }
            }

            public static void Declare(CompatManifest manifest)
            {
                // Forwards without the keepPrefabPaths argument that the library passes as true
                // when it declares loaded plugins.
                DiscrepancyGuard.Declare(manifest);
            }
        }

        public static class Network
        {
            public static bool RegisterPrefab(string path, UnityEngine.GameObject prefab)
            {
                return PrefabRegistry.Register(path, prefab);
            }

            public static UnityEngine.GameObject SpawnItem(object item, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation)
            {
                return PrefabRegistry.SpawnItem(item, position, rotation);
            }
        }

        public static class Harmony
        {
            /// <summary>
            /// The library claims its patch targets in the Content lane, with the entry GUID as
            /// owner.
            /// </summary>
            public static void Claim(string method, HarmonyLane lane, string owner)
            {
                HarmonyArbiter.Claim(method, lane, owner);
            }
        }
    }
}
