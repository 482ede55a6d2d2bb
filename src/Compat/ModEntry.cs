/*
 * Holds one mod's record as plain mutable fields: its identity, kind (defaulting to "content"),
 * whether the host needs it, a case-insensitive policy set, marker and patch lists, and installed
 * and baked flags.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace REPOForge.Compat
{
    internal sealed class ModEntry
    {
        public string Guid = "";
        public string Name = "";
        public string Thunderstore = "";
        public string Kind = "content";
        public bool HostRequired = true;
        public readonly HashSet<string> Policy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Markers = new List<string>();
        public readonly List<string> Patches = new List<string>();
        public string Version = "";
        public bool Installed;
        public bool Baked;
    }
}
