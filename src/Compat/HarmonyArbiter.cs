/*
 * Records, per method name, which owners claimed a Harmony patch there and in which lane, and
 * warns at once whenever a method has more than one owner. On the first scene load after Install
 * it logs a one-time summary of every method with two or more owners.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace REPOForge.Compat
{
    // Tracks which mods claim Harmony patches on the same method and logs the overlaps.
    internal static class HarmonyArbiter
    {
        /// <summary>
        /// Method keys compare case-insensitively; each list holds at most one entry per owner.
        /// </summary>
        private static readonly Dictionary<string, List<(string owner, HarmonyLane lane)>> _claims = new Dictionary<string, List<(string, HarmonyLane)>>(StringComparer.OrdinalIgnoreCase);
        private static bool _dumped;

        internal static void Install(Harmony harmony)
        {
            // Every scene load calls DumpIfNeeded, but only the first one does any work.
            SceneManager.sceneLoaded += (a, b) => DumpIfNeeded();
        }

        internal static void Claim(string method, HarmonyLane lane, string owner)
        {
            if (string.IsNullOrEmpty(method) || string.IsNullOrEmpty(owner)) return;
            List<(string owner, HarmonyLane lane)> list;
            if (!_claims.TryGetValue(method, out list)) { list = new List<(string, HarmonyLane)>(); _claims[method] = list; }
            // A repeat claim by the same owner replaces its lane and moves it to the end of the
            // list.
            list.RemoveAll(c => c.owner == owner);
            list.Add((owner, lane));
            if (list.Count > 1)
            {
                var who = string.Join(", ", list.ConvertAll(c => c.owner + "[" + c.lane + "]"));
                // The override note is added only when Override and non-Override lanes are both
                // present.
                bool hasOverride = list.Exists(c => c.lane == HarmonyLane.Override) && list.Exists(c => c.lane != HarmonyLane.Override);
                Plugin.Log.LogWarning("Harmony claim on " + method + ": " + who + (hasOverride ? " — Override vs others, last skip-original Prefix will win unless they use Forge.Shop." : ""));
            }
        }

        private static void DumpIfNeeded()
        {
            if (_dumped) return;
            // Set before the loop, so claims made after the first scene load show up only in
            // Claim's warnings.
            _dumped = true;
            foreach (var kv in _claims)
                if (kv.Value.Count >= 2)
                    Plugin.Log.LogInfo(string.Format("[arbiter] {0} owned by {1} mods", kv.Key, kv.Value.Count));
        }
    }
}
