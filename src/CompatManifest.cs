/*
 * Plain data carriers: a mod's identity and what it ships or patches, and a host-versus-client
 * comparison result with its fingerprints and findings.
 */
using System.Collections.Generic;

namespace REPOForge
{
    public sealed class CompatManifest
    {
        public string Guid { get; set; } = "";
        public string Version { get; set; } = "";
        public string DisplayName { get; set; } = "";
        /// <summary>
        /// Defaults to true. The two lists below are get-only, so callers fill the existing
        /// instances instead of replacing them.
        /// </summary>
        public bool HostRequired { get; set; } = true;

        public List<string> PrefabPaths { get; } = new List<string>();
        public List<string> PatchClaims { get; } = new List<string>();
    }

    public sealed class DriftReportEvent
    {
        public bool HardMismatch { get; set; }
        public string HostFingerprint { get; set; } = "";
        public string ClientFingerprint { get; set; } = "";
        public List<string> Findings { get; set; } = new List<string>();
    }
}
