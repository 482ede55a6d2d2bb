/*
 * Reaches into the game and Photon only through reflection, and turns every failure into null,
 * false, zero, a fallback value or an empty array instead of an exception. Types are looked up by
 * name, with the game assembly tried as a fallback. Members are found by a case-insensitive
 * field-then-property lookup that is cached per type and name. Role detection asks Photon first,
 * then the game's SemiFunc helper, then falls back to the multiplayer check. Item helpers try
 * several candidate member names in turn, use fixed defaults when none can be read, and log each
 * inspected type's layout once through the shared Dumped set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace REPOForge
{
    /// <summary>
    /// Every touch of the game assembly goes through here, and everything is
    /// reflective with a fallback. A renamed class degrades to "shop item could
    /// not be created" instead of refusing to compile against an unknown build.
    /// </summary>
    internal static class GameAccess
    {
        /// <summary>
        /// Keyed by type and requested name. A failed lookup stores null as well, so a missing
        /// member is never searched for again. "instance" and "Instance" resolve to the same member
        /// but are cached under separate keys.
        /// </summary>
        private static readonly Dictionary<(Type, string), MemberInfo> Cache = new Dictionary<(Type, string), MemberInfo>();
        /// <summary>
        /// Holds the full names of types DumpOnce has already logged, so each type produces at most
        /// one dump line for the life of the process.
        /// </summary>
        private static readonly HashSet<string> Dumped = new HashSet<string>();
        /// <summary>
        /// IgnoreCase makes every lookup through Resolve, SetField and SetEnum case-insensitive.
        /// Instance plus Static lets one resolver serve both GetStatic and Read.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase;

        /// <summary>
        /// Tries the bare name first, then the name qualified with the game assembly, and returns
        /// null when neither resolves.
        /// </summary>
        internal static Type Type(string name)
            => AccessTools.TypeByName(name) ?? AccessTools.TypeByName(name + ", Assembly-CSharp");

        /// <summary>
        /// Probes three singleton member names in order and returns the first non-null value.
        /// Returns null when the type is missing or none of the members holds anything.
        /// </summary>
        internal static object Instance(string typeName)
        {
            Type t = Type(typeName);
            if (t == null) return null;
            return GetStatic(t, "instance") ?? GetStatic(t, "Instance") ?? GetStatic(t, "Singleton");
        }

        /// <summary>
        /// Decision order: Photon's own answer first, then SemiFunc, preferring the variant that
        /// also counts singleplayer, then "host unless multiplayer". Only the first two paths log
        /// the role.
        /// </summary>
        internal static bool IsMaster()
        {
            bool? photon = PhotonIsMaster();
            if (photon.HasValue) { LogRoleOnce(photon.Value); return photon.Value; }
            try
            {
                Type semiFunc = Type("SemiFunc");
                MethodInfo m = semiFunc?.GetMethod("IsMasterClientOrSingleplayer", Flags) ?? semiFunc?.GetMethod("IsMasterClient", Flags);
                // If the result is not a bool, the cast throws and the empty catch falls through
                // to the multiplayer check.
                if (m != null) { bool v = (bool)m.Invoke(null, null); LogRoleOnce(v); return v; }
            }
            catch (Exception) { }
            return !IsMultiplayer();
        }

        /// <summary>
        /// Returns null when Photon cannot be found or read, which lets IsMaster move on to its
        /// next source.
        /// </summary>
        private static bool? PhotonIsMaster()
        {
            try
            {
                Type pn = Type("Photon.Pun.PhotonNetwork") ?? Type("PhotonNetwork");
                if (pn == null) return null;
                bool? master = StaticBool(pn, "IsMasterClient") ?? StaticBool(pn, "isMasterClient");
                bool? inRoom = StaticBool(pn, "InRoom") ?? StaticBool(pn, "inRoom");
                // Inside a room, Photon's master flag is taken as final.
                if (inRoom == true && master.HasValue) return master.Value;
                bool? offline = StaticBool(pn, "OfflineMode") ?? StaticBool(pn, "offlineMode");
                // In Photon offline mode this machine counts as the host.
                if (offline == true) return true;
                // Not in a room (InRoom false) gives true. If InRoom could not be read, the master
                // flag is returned as read; it may itself be null, which hands the decision back
                // to IsMaster.
                return inRoom == false ? true : master;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Shared with ResetRoleLog. While it is true, further IsMaster calls log nothing.
        /// </summary>
        private static bool _roleLogged;
        private static void LogRoleOnce(bool master)
        {
            if (_roleLogged) return;
            _roleLogged = true;
            // The logging call is wrapped so that a missing or failing log can never change the
            // role IsMaster returns.
            try
            {
                Plugin.Log.LogInfo(master
                    ? "Co-op: this machine is the host. Shop items spawn here; others receive them."
                    : "Co-op: this machine is a client. Shop spawn is skipped here so it does not desync.");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Clearing the flag makes the next IsMaster call log the role again.
        /// </summary>
        internal static void ResetRoleLog() => _roleLogged = false;

        /// <summary>True when the game is actually running as a multiplayer room.
        /// Asked live every time, never cached.</summary>
        internal static bool IsMultiplayer()
        {
            // InRoom true with OfflineMode false returns true at once. InRoom true with
            // OfflineMode true falls through to the count check, which is skipped because InRoom
            // was readable, and then to the game-side check.
            try
            {
                Type pn = Type("Photon.Pun.PhotonNetwork") ?? Type("PhotonNetwork");
                if (pn != null)
                {
                    bool? inRoom = StaticBool(pn, "InRoom") ?? StaticBool(pn, "inRoom");
                    bool? offline = StaticBool(pn, "OfflineMode") ?? StaticBool(pn, "offlineMode");
                    if (inRoom == true && offline != true) return true;
                    object count = GetStatic(pn, "CountOfPlayersInRooms") ?? GetStatic(pn, "CountOfPlayers");
                    // The counts are server-wide, so a player count above one is taken as
                    // multiplayer only when InRoom could not be read.
                    if (!inRoom.HasValue && count is int n && n > 1) return true;
                }
            }
            catch (Exception) { }
            // Reached when Photon is absent, unreadable or inconclusive. A game method named
            // IsMultiplayer or Multiplayer on SemiFunc or GameManager then decides.
            try
            {
                Type t = Type("SemiFunc") ?? Type("GameManager");
                MethodInfo m = t?.GetMethod("IsMultiplayer", Flags) ?? t?.GetMethod("Multiplayer", Flags);
                if (m != null) return (bool)m.Invoke(null, null);
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Any non-bool value, including the null from a missing member, becomes null, so callers
        /// can chain fallback names with ??.
        /// </summary>
        private static bool? StaticBool(Type t, string name)
        {
            object v = GetStatic(t, name);
            return v is bool b ? b : (bool?)null;
        }

        internal static object PhotonLocalPlayer()
        {
            Type pn = Type("Photon.Pun.PhotonNetwork") ?? Type("PhotonNetwork");
            return pn == null ? null : (GetStatic(pn, "LocalPlayer") ?? GetStatic(pn, "localPlayer"));
        }

        /// <summary>
        /// Iterator: the roster is read only when enumeration starts. A missing Photon type or a
        /// roster that is not enumerable yields an empty sequence, and null entries are skipped.
        /// </summary>
        internal static IEnumerable<object> PhotonPlayers()
        {
            Type pn = Type("Photon.Pun.PhotonNetwork") ?? Type("PhotonNetwork");
            object roster = pn != null ? GetStatic(pn, "PlayerList") ?? GetStatic(pn, "playerList") : null;
            if (!(roster is IEnumerable en)) yield break;
            foreach (object p in en)
                if (p != null) yield return p;
        }

        internal static bool IsNotMaster() => !IsMaster();

        /// <summary>Sets one custom property of the local Photon player; optional parameters keep
        /// their defaults.</summary>
        internal static void PhotonSetLocalProperty(string key, object value)
        {
            object local = PhotonLocalPlayer();
            MethodInfo set = local?.GetType().GetMethod("SetCustomProperties", Flags);
            if (set == null) return;
            // Mirrors the parameter list of the SetCustomProperties method that was found: the
            // first parameter's type is instantiated as the property table, and the remaining
            // parameters take their declared defaults or null. Unlike most helpers here, a failure
            // to create or invoke propagates to the caller.
            ParameterInfo[] ps = set.GetParameters();
            var props = (IDictionary)Activator.CreateInstance(ps[0].ParameterType);
            props[key] = value;
            object[] args = Array.ConvertAll(ps, p => p.HasDefaultValue ? p.DefaultValue : null);
            args[0] = props;
            set.Invoke(local, args);
        }

        internal static bool PhotonInRoom()
        {
            Type pn = Type("Photon.Pun.PhotonNetwork") ?? Type("PhotonNetwork");
            if (pn == null) return false;
            // When InRoom cannot be read as a bool, IsConnectedAndReady stands in. If that cannot
            // be read either, the result is false.
            try { return (GetStatic(pn, "InRoom") ?? GetStatic(pn, "inRoom")) is bool ir ? ir : (GetStatic(pn, "IsConnectedAndReady") is bool ic && ic); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns null when the member is missing or holds something that is not an IList.
        /// </summary>
        internal static System.Collections.IList ListField(object obj, string name)
        {
            return Read(obj, name) as System.Collections.IList;
        }

        /// <summary>Every value held in any dictionary or list field on StatsManager, de-duplicated.
        /// Which fields an item lands in is never hard-coded here - they are
        /// discovered, and dumped to the log so the real layout is visible.</summary>
        internal static IEnumerable<object> AllStatItems()
        {
            // Yields nothing when there is no StatsManager singleton. The manager's layout is
            // logged once on the first call.
            object sm = Instance("StatsManager");
            if (sm == null) yield break;
            DumpType(sm.GetType());
            Type itemType = Type("Item");
            // Items are tracked by hash code, so an item held in several fields is yielded only
            // once, at its first sighting.
            var seen = new HashSet<int>();
            foreach (FieldInfo f in sm.GetType().GetFields(Flags))
            {
                object v;
                try { v = f.GetValue(sm); } catch (Exception) { continue; }
                // Fields that throw on read are skipped. Only dictionary values, never keys, and
                // list elements are examined; fields of any other type are ignored.
                if (v is IDictionary dict)
                    foreach (System.Collections.DictionaryEntry e in dict)
                    {
                        object it = e.Value;
                        // If the Item type cannot be resolved, the type filter is dropped and any
                        // non-null value passes.
                        if (it != null && (itemType == null || itemType.IsInstanceOfType(it)) && seen.Add(it.GetHashCode()))
                            yield return it;
                    }
                else if (v is IList list)
                    foreach (object it in list)
                        if (it != null && (itemType == null || itemType.IsInstanceOfType(it)) && seen.Add(it.GetHashCode()))
                            yield return it;
            }
        }

        /// <summary>
        /// Returns null when there is no prefab member or it holds something other than a
        /// GameObject.
        /// </summary>
        internal static GameObject PrefabObject(object item)
            => Read(item, "prefab") is GameObject g ? g : null;

        /// <summary>Set an enum member by name if it has one.</summary>
        internal static void SetEnum(object obj, string name, string value)
        {
            // Only fields are considered, and the value name is parsed case-insensitively. A name
            // the enum does not define throws inside the try and leaves the field unchanged.
            if (obj == null || string.IsNullOrEmpty(value)) return;
            FieldInfo f = obj.GetType().GetField(name, Flags);
            if (f == null || !f.FieldType.IsEnum) return;
            try { f.SetValue(obj, Enum.Parse(f.FieldType, value, true)); } catch (Exception) { }
        }

        /// <summary>A List&lt;Item&gt; containing one item.</summary>
        internal static IList NewItemList(object item)
        {
            // Builds the list with the runtime Item type so it can be assigned to fields declared
            // as a list of that type. Returns null when the type or the item is missing, or when
            // creating or adding fails.
            Type itemType = Type("Item");
            if (itemType == null || item == null) return null;
            try
            {
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                list.Add(item);
                return list;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Sets fields only, never properties. A missing field is silently ignored, but a failing
        /// SetValue throws to the caller.
        /// </summary>
        internal static void SetField(object obj, string name, object value)
        {
            FieldInfo f = obj.GetType().GetField(name, Flags);
            if (f != null) f.SetValue(obj, value);
        }

        // Log fields/properties once per type, so the real game build's class
        // shapes are visible in the log instead of guessed.
        internal static void DumpType(Type t) => DumpOnce(t);

        /// <summary>
        /// An int is returned as is and a float is truncated toward zero (3.9 gives 3). Any other
        /// type or a missing member gives the fallback.
        /// </summary>
        internal static int ReadInt(object obj, string name, int fallback = 0)
        {
            object v = Read(obj, name);
            if (v is int i) return i;
            if (v is float f) return (int)f;
            return fallback;
        }

        /// <summary>Raise an integer field to at least <paramref name="atLeast"/> WITHOUT
        /// lowering it.</summary>
        internal static void RaiseInt(object obj, string name, int atLeast)
        {
            // Current value 2 with atLeast 5 sets 5. Current value 7 is left untouched. An atLeast
            // of zero or less does nothing.
            if (obj == null || atLeast <= 0) return;
            int cur = ReadInt(obj, name);
            if (atLeast > cur) SetField(obj, name, atLeast);
        }

        // Live scene objects are preferred whenever one exists: hidden objects, objects
        // parked far below the level and DontDestroyOnLoad survivors are skipped.
        internal static object[] FindAll(string typeName, bool includeInactive = false)
        {
            Type t = Type(typeName);
            if (t == null) return Array.Empty<object>();

            // First pass: Resources.FindObjectsOfTypeAll also returns assets and inactive objects,
            // so its results are filtered down to objects in play. This pass ignores
            // includeInactive.
            try
            {
                Type res = typeof(Resources);
                MethodInfo findAll = AccessTools.Method(res, "FindObjectsOfTypeAll", new[] { typeof(Type) });
                if (findAll != null && findAll.Invoke(null, new object[] { t }) is System.Array arr && arr.Length > 0)
                {
                    var liveOnly = new List<object>(arr.Length);
                    for (int i = 0; i < arr.Length; i++)
                    {
                        object c = arr.GetValue(i);
                        // Unity's overloaded truth test drops objects that are already destroyed
                        // but whose managed reference still exists.
                        if (c == null || !(c is UnityEngine.Object o) || !o) continue;
                        // Skip hidden objects, objects far below the level and anything
                        // outside a valid loaded scene.
                        try
                        {
                            if (c is UnityEngine.Component comp)
                            {
                                if (comp.hideFlags != HideFlags.None) continue;
                                if (comp.transform != null && comp.transform.position.y < -500f) continue;
                                var sc = comp.gameObject.scene;
                                if (!sc.IsValid() || (sc.name ?? "").IndexOf("DontDestroyOnLoad", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            }
                        }
                        catch (Exception) { }
                        // Results that are not Components skip the checks entirely. A check that
                        // throws also leaves the object in the list.
                        liveOnly.Add(c);
                    }
                    // If the filter removed everything, control falls through to the second pass
                    // instead of returning an empty array.
                    if (liveOnly.Count > 0) return liveOnly.ToArray();
                }
            }
            catch (Exception) { }

            try
            {
                // Second pass: first asks for inactive objects too, and only if that finds nothing
                // retries with the caller's flag.
                object[] live = InvokeFind(typeof(UnityEngine.Object), "FindObjectsOfType", t, true);
                if (live != null && live.Length > 0) return live;
                return InvokeFind(typeof(UnityEngine.Object), "FindObjectsOfType", t, includeInactive);
            }
            catch (Exception) { return Array.Empty<object>(); }
        }

        /// <summary>
        /// Scans the public static overloads with this name. It takes the (Type, bool) form, or the
        /// (Type) form only when inactive objects are not wanted. The first overload returning a
        /// non-empty array wins, and that array is copied into a plain object[] whatever its
        /// element type.
        /// </summary>
        private static object[] InvokeFind(Type host, string method, Type target, bool includeInactive = false)
        {
            foreach (MethodInfo m in host.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != method) continue;
                ParameterInfo[] ps = m.GetParameters();
                object[] args = null;
                if (ps.Length == 2 && ps[0].ParameterType == typeof(Type) && ps[1].ParameterType == typeof(bool)) args = new object[] { target, includeInactive };
                else if (!includeInactive && ps.Length == 1 && ps[0].ParameterType == typeof(Type)) args = new object[] { target };
                if (args == null) continue;
                object res = m.Invoke(null, args);
                if (res is System.Array arr && arr.Length > 0)
                {
                    var copy = new object[arr.Length];
                    arr.CopyTo(copy, 0);
                    return copy;
                }
            }
            return Array.Empty<object>();
        }

        internal static object GetMember(object obj, string name) => Read(obj, name);

        /// <summary>
        /// The item must be non-null, because the last fallback calls ToString on it.
        /// </summary>
        internal static string ItemName(object item)
            => (Read(item, "itemName") as string)
               ?? (Read(item, "name") as string)
               ?? (item as UnityEngine.Object)?.name
               ?? item.ToString();

        /// <summary>
        /// A prefab's resourcePath wins when it is non-empty. For example, a GameObject prefab
        /// named Crate with no resourcePath gives "Items/Crate". The item must be non-null, because
        /// its type is dumped first.
        /// </summary>
        internal static string PrefabPath(object item)
        {
            DumpOnce(item.GetType());
            object prefab = Read(item, "prefab");
            if (prefab != null)
            {
                DumpOnce(prefab.GetType());
                if (Read(prefab, "resourcePath") is string p && !string.IsNullOrEmpty(p)) return p;
                if (prefab is GameObject g && g != null)
                    return "Items/" + g.name;
            }
            // Fall back to the item name under Items/ rather than nothing.
            return "Items/" + ItemName(item);
        }

        /// <summary>The shop's own size bucket for this item, read from the item's own
        /// field; "Medium" when it has none.</summary>
        internal static string ItemVolume(object item)
            => (Read(item, "itemVolume") ?? Read(item, "volume") ?? Read(item, "itemType"))?.ToString() ?? "Medium";

        /// <summary>
        /// maxAmountInShop 0 gives 1 and 3 gives 3. A missing or non-int value gives 1.
        /// </summary>
        internal static int MaxInShop(object item)
        {
            object v = Read(item, "maxAmountInShop") ?? Read(item, "maxAmount") ?? Read(item, "maxPurchaseAmount");
            return v is int n ? Math.Max(1, n) : 1;
        }

        /// <summary>
        /// Returns the midpoint of the price range. valueMin 1000 with valueMax 3000 gives 2000. If
        /// nothing can be read, min becomes 8000, max copies it, and the result is 8000.
        /// </summary>
        internal static int AveragePrice(object item)
        {
            object value = Read(item, "value") ?? Read(item, "valuePreset") ?? Read(item, "ValuePreset");
            if (value != null) DumpOnce(value.GetType());

            // The range is read from the value preset, or from the item itself when it has none.
            object source = value ?? item;
            int min = CoerceInt(Read(source, "valueMin") ?? Read(source, "min") ?? Read(source, "from")
                ?? Read(source, "x"));
            int max = CoerceInt(Read(source, "valueMax") ?? Read(source, "max") ?? Read(source, "to")
                ?? Read(source, "y"));
            // When neither bound is readable, a single "value" member on the source is used as the
            // minimum.
            if (min <= 0 && max <= 0) min = CoerceInt(Read(source, "value"));
            if (min <= 0) min = 8000;
            if (max <= 0) max = min;
            return Math.Max(1, (min + max) / 2);
        }

        /// <summary>
        /// Truncates float and double, widens short, and turns any other type or null into 0.
        /// </summary>
        private static int CoerceInt(object v)
            => v is int i ? i : v is float f ? (int)f : v is double d ? (int)d : v is short sh ? sh : 0;

        // ---- reflection helpers ----
        private static object GetStatic(Type t, string name)
        {
            // A missing member reaches no case and returns null. A getter that throws also returns
            // null.
            MemberInfo m = Resolve(t, name);
            try
            {
                switch (m)
                {
                    case FieldInfo f: return f.GetValue(null);
                    case PropertyInfo p when p.CanRead: return p.GetValue(null);
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Because Flags also matches static members, a static field or property can be read this
        /// way too; the target object is then ignored.
        /// </summary>
        private static object Read(object obj, string name)
        {
            if (obj == null) return null;
            MemberInfo m = Resolve(obj.GetType(), name);
            try
            {
                switch (m)
                {
                    case FieldInfo f: return f.GetValue(obj);
                    case PropertyInfo p when p.CanRead: return p.GetValue(obj);
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// A field wins over a property with the same name. Whatever is found, including null, is
        /// cached before returning.
        /// </summary>
        private static MemberInfo Resolve(Type t, string name)
        {
            var key = (t, name);
            if (Cache.TryGetValue(key, out var hit)) return hit;
            MemberInfo m = (MemberInfo)t.GetField(name, Flags) ?? t.GetProperty(name, Flags);
            Cache[key] = m;
            return m;
        }

        private static void DumpOnce(Type t)
        {
            // The name is added before the dump is attempted, so a type whose dump fails is logged
            // once as a warning and never retried. Only instance members are listed, and indexed
            // properties are left out.
            if (t == null || !Dumped.Add(t.FullName ?? t.Name)) return;
            try
            {
                var parts = new List<string>();
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    parts.Add(f.FieldType.Name + " " + f.Name);
                foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (p.GetIndexParameters().Length == 0) parts.Add(p.PropertyType.Name + " " + p.Name + "{get}");
                Plugin.Log.LogInfo("[reflect] " + t.Name + ": " + (parts.Count > 0 ? string.Join(", ", parts) : "(no instance members)"));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[reflect] " + t.Name + " dump failed: " + ex.Message); }
        }
    }
}
