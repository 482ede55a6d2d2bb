/*
 * Decides whether an item path and name belong to the base game. The lowercased path and name are
 * first checked against ModMarkers, and any hit means a mod item. Otherwise the path alone is
 * normalised and compared, first by its last segment exactly and then by whether it contains any
 * known entry.
 */
using System;
using System.Collections.Generic;

namespace REPOForge.Shop
{
    // Known vanilla authored item paths. Anything not in here is treated as a mod item.
    internal static class VanillaCatalog
    {
        /// <summary>
        /// Matched as ordinal substrings of the lowercased path and name joined by a space, so a
        /// marker wins even when the path also matches a vanilla entry.
        /// </summary>
        private static readonly string[] ModMarkers = { "medvac", "featherguard", "feather guard", "echo mannequin", "c.a.r.g.o", "cargo backpack", "mannequin" };

        private static readonly HashSet<string> Paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "item gun handgun", "item gun shotgun", "item gun tranq", "item gun laser", "item gun shockwave", "item gun stun",
            "item melee baseball bat", "item melee sledge hammer", "item melee frying pan", "item melee sword", "item melee inflatable hammer", "item melee stun baton",
            "item grenade explosive", "item grenade stun", "item grenade shockwave",
            "item mine explosive", "item mine shockwave", "item mine stun",
            "item drone zero gravity", "item drone feather", "item drone indestructible", "item drone battery", "item drone torque",
            "item staff void", "item staff zero gravity", "item staff torque", "item orb zero gravity",
            "item cart", "item cart small", "item cart laser", "item cart cannon", "item pocket cart",
            "item phase bridge", "item rubber duck", "item power crystal", "item leaf blower", "item reviveitem",
            "item valuable tracker", "item extraction tracker", "item walkietalkiebox",
            "item vehicle semiscooter", "item vehicle semiscooter small",
            "item health pack small", "item health pack medium", "item health pack large",
            "item upgrade player health", "item upgrade player energy", "item upgrade player extra jump", "item upgrade player sprint speed",
            "item upgrade player grab range", "item upgrade player grab strength", "item upgrade player tumble launch", "item upgrade player tumble climb", "item upgrade player tumble wings", "item upgrade player crouch rest",
        };

        internal static bool IsVanilla(string path, string name)
        {
            var blob = ((path ?? "") + " " + (name ?? "")).ToLowerInvariant();
            foreach (var marker in ModMarkers)
                if (blob.IndexOf(marker, StringComparison.Ordinal) >= 0) return false;

            // Backslashes become slashes before lowercasing, so "Items\Item Cart" gives the leaf
            // "item cart".
            var p = (path ?? "").Replace('\\', '/').ToLowerInvariant();
            var slash = p.LastIndexOf('/');
            var leaf = slash >= 0 ? p.Substring(slash + 1) : p;
            if (Paths.Contains(leaf)) return true;
            // Substring fallback: "items/item cart small variant" has a leaf not in the set but
            // contains "item cart", so it counts as vanilla.
            foreach (var known in Paths)
                if (p.IndexOf(known, StringComparison.Ordinal) >= 0) return true;
            // A null or empty path reaches here, since no entry is a substring of "".
            return false;
        }
    }
}
