/*
 * Computes a short fingerprint of this machine's loaded plugins and declared prefab paths, and
 * compares it with the one each other player publishes in the Photon room. BeginWatch starts the
 * WatchRoom coroutine, which polls room state on real time. On entering a room it logs the
 * fingerprint, publishes it as the "rf" player property and scans the room, and on later ticks it
 * rescans. Each remote value passes through ReadPlayer, ParsePayload and OnRemoteFingerprint,
 * which reports each peer once and publishes a DriftReportEvent on PluginBus. The fingerprint is
 * cached and recomputed only after Declare marks it dirty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;

namespace REPOForge.Compat
{
    // Poll-only handshake: Photon room callbacks are not patched.
    internal static class DiscrepancyGuard
    {
        /// <summary>
        /// Declared manifests, at most one per GUID because Declare replaces by GUID; their prefab
        /// paths form the second half of the fingerprint text.
        /// </summary>
        private static readonly List<CompatManifest> _manifests = new List<CompatManifest>();
        /// <summary>
        /// Holds "nick|fingerprint" keys already reported; it is cleared on leaving a room so the
        /// next join reports every peer again.
        /// </summary>
        private static readonly HashSet<string> _seenPeers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string _cached = "";
        /// <summary>
        /// Starts true so the first read of LocalFingerprint computes it.
        /// </summary>
        private static bool _dirty = true;

        internal static string LocalFingerprint
        {
            // Compute clears _dirty itself, so later reads return the cached string until Declare
            // marks it dirty again.
            get { if (_dirty) _cached = Compute(); return _cached; }
        }

        /// <summary>
        /// Applies no patch; the whole handshake depends on the WatchRoom polling started by
        /// BeginWatch.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony _harmony)
        {
            Plugin.Log.LogInfo("Handshake is poll-only. Photon join is not patched (that hung co-op loading in 1.5.0).");
        }

        internal static void BeginWatch(MonoBehaviour host)
        {
            if (host == null) return;
            // The Handshake setting is checked only here before starting; when it is off no
            // polling coroutine runs at all.
            if (!Plugin.Handshake.Value)
            {
                Plugin.Log.LogInfo("Handshake disabled — WatchRoom not started (co-op stability).");
                return;
            }
            host.StartCoroutine(WatchRoom());
        }

        private static IEnumerator WatchRoom()
        {
            var wasIn = false;
            // One realtime wait object is reused every tick, so the 0.75 second interval ignores
            // Time.timeScale.
            var wait = new WaitForSecondsRealtime(0.75f);
            while (true)
            {
                yield return wait;
                bool inRoom;
                // A failing Photon query counts as not in a room, so while in a room it runs the
                // leave branch below and clears the reported peers.
                try { inRoom = GameAccess.PhotonInRoom(); } catch (Exception) { inRoom = false; }

                // Acts on the edge of entering a room, so each join logs and publishes once.
                if (inRoom && !wasIn)
                {
                    try
                    {
                        GameAccess.ResetRoleLog();
                        if (Plugin.Enabled.Value && Plugin.Handshake.Value)
                        {
                            Plugin.Log.LogInfo(string.Format("[OnJoinedRoom] fingerprint {0} ({1} mods) host={2} coop={3}. Compare this line with other players.",
                                LocalFingerprint, _manifests.Count, GameAccess.IsMaster(), GameAccess.IsMultiplayer()));
                            // Publishes this machine's payload, which peers read in ReadPlayer.
                            GameAccess.PhotonSetLocalProperty("rf", LocalFingerprint + "|" + MyPluginInfo.Version);
                            ScanRoom("join");
                        }
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Handshake failed: " + e.Message); }
                }
                // Later ticks scan the room again, so peers who join or publish after this machine
                // are compared too; each nick and fingerprint pair still reports once.
                else if (inRoom && Plugin.Enabled.Value && Plugin.Handshake.Value) ScanRoom("join");

                // Runs only on the in-to-out edge, so each room starts with no peers marked as
                // reported.
                if (!inRoom && wasIn) { _seenPeers.Clear(); GameAccess.ResetRoleLog(); }
                // Remembering the previous tick's state is what makes the join branch fire once
                // per room entry.
                wasIn = inRoom;
            }
        }

        internal static void DiscoverLoadedPlugins()
        {
            try
            {
                // Declares every BepInEx-loaded plugin, including this one; only this plugin's own
                // GUID gets HostRequired false.
                foreach (var info in Chainloader.PluginInfos.Values)
                {
                    var meta = info.Metadata;
                    if (meta == null) continue;
                    Declare(new CompatManifest
                    {
                        Guid = meta.GUID,
                        Version = meta.Version != null ? meta.Version.ToString() : "0",
                        DisplayName = meta.Name ?? meta.GUID,
                        HostRequired = meta.GUID != MyPluginInfo.GUID
                    }, keepPrefabPaths: true);
                }
                // Reading LocalFingerprint here computes it, because each Declare above set
                // _dirty.
                Plugin.Log.LogInfo(string.Format("Auto-discovered {0} plugins. Fingerprint {1}.", _manifests.Count, LocalFingerprint));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Plugin auto-discover skipped: " + e.Message); }
        }

        internal static void Declare(CompatManifest manifest, bool keepPrefabPaths = false)
        {
            // Manifests that are null or have no GUID are ignored without a log.
            if (manifest == null || string.IsNullOrEmpty(manifest.Guid)) return;
            // The automatic declarations of loaded plugins keep the prefab paths a mod declared
            // under its GUID before them.
            if (keepPrefabPaths) manifest.PrefabPaths.AddRange(_manifests.Where(m => m.Guid == manifest.Guid).SelectMany(m => m.PrefabPaths));
            // The last declaration for a GUID wins; only its prefab paths can carry over, when
            // keepPrefabPaths is set.
            _manifests.RemoveAll(m => m.Guid == manifest.Guid);
            _manifests.Add(manifest);
            _dirty = true;
            if (Plugin.VerboseLogging.Value) Plugin.Log.LogInfo("Compat declared " + manifest.Guid + "@" + manifest.Version);
        }

        private static void ScanRoom(string reason)
        {
            try
            {
                // Any exception ends this scan silently; the next tick scans again.
                foreach (var p in GameAccess.PhotonPlayers())
                    ReadPlayer(p, reason);
            }
            catch (Exception) { }
        }

        private static void ReadPlayer(object player, string reason)
        {
            if (player == null) return;
            try
            {
                var nick = (GameAccess.GetMember(player, "NickName") as string) ?? "player";
                var local = GameAccess.PhotonLocalPlayer();
                // The local player is skipped by reference, so only other players' payloads are
                // compared.
                if (local != null && local == player) return;

                // Custom properties are read by reflection under either casing and used only if
                // they form an IDictionary containing "rf".
                var props = GameAccess.GetMember(player, "CustomProperties") ?? GameAccess.GetMember(player, "customProperties");
                string payload = null;
                var dict = props as IDictionary;
                if (dict != null && dict.Contains("rf")) payload = dict["rf"]?.ToString();
                // The label passed on is "<nick>/<reason>", and it becomes part of the dedup key
                // in OnRemoteFingerprint.
                if (!string.IsNullOrEmpty(payload)) ParsePayload(payload, nick + "/" + reason);
            }
            catch (Exception) { }
        }

        private static void ParsePayload(string payload, string nick)
        {
            if (string.IsNullOrEmpty(payload)) return;
            // For "abc123|2.0", remote is "abc123" and version "2.0"; with no '|' the version
            // becomes "?", and any further segments are ignored.
            var parts = payload.Split('|');
            var remote = parts[0];
            var version = parts.Length > 1 ? parts[1] : "?";
            OnRemoteFingerprint(remote, version, nick);
        }

        internal static void OnRemoteFingerprint(string remote, string version, string nick)
        {
            if (string.IsNullOrEmpty(remote)) return;
            var peerKey = nick + "|" + remote;
            // HashSet.Add returns false for a key already present, so the same peer with an
            // unchanged fingerprint is reported once; a changed fingerprint reports again.
            if (!_seenPeers.Add(peerKey)) return;

            var local = LocalFingerprint;
            var findings = new List<string>();
            // A hard mismatch is exact ordinal inequality of the two hex strings.
            var hard = local != remote;
            if (hard)
            {
                findings.Add("fingerprint " + local + " vs " + remote);
                Plugin.Log.LogWarning("Co-op mismatch with " + nick + ": this machine " + local + ", theirs " + remote + " (Forge " + version + "). Use the same mods or the shop will desync.");
            }
            else Plugin.Log.LogInfo("Co-op aligned with " + nick + " (" + remote + ")");

            // The event is published for aligned and mismatched peers alike; the host and client
            // fields are swapped depending on whether this machine is master.
            PluginBus.Publish(new DriftReportEvent
            {
                HardMismatch = hard,
                HostFingerprint = GameAccess.IsMaster() ? local : remote,
                ClientFingerprint = GameAccess.IsMaster() ? remote : local,
                Findings = findings
            });

            if (!hard) return;
            // With the setting on, the host only logs a warning; this method removes no one from
            // the room.
            if (Plugin.KickOnHardMismatch.Value && GameAccess.IsMaster())
                Plugin.Log.LogWarning("KickOnHardMismatch is on — host should kick " + nick + ".");
        }

        private static string Compute()
        {
            _dirty = false;
            var text = string.Join(";", BepInEx.Bootstrap.Chainloader.PluginInfos.Values
                .Select(p => string.Format("{0}@{1}", p.Metadata.GUID, p.Metadata.Version))
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) +
                "|" + string.Join(";", _manifests.SelectMany(m => m.PrefabPaths).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                // Keeps the first 12 hex characters (6 bytes) of the SHA-256 hash, lowercased.
                return BitConverter.ToString(bytes).Replace("-", "").Substring(0, 12).ToLowerInvariant();
            }
        }
    }
}
