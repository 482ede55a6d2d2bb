/*
 * Keeps a single shop cart in place for each shop visit by taking over another plugin's spawning.
 * A Harmony prefix on that plugin's SpawnCart returns false on every path, so the original never
 * runs. A postfix on its Update drives a retry timer instead: on the master client or in
 * singleplayer, it either adopts an active cart already in the scene or instantiates an inactive
 * template, then puts the cart beside the floor row of vanilla Medium carts. Static fields carry
 * state between frames: whether this visit is done, the live cart, the next attempt time and the
 * retry count. OnShopPopulate, level-name changes and extraction-point jumps re-arm a spawn, and
 * leaving the shop clears all of it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace REPOForge.Shop
{
    /// <summary>
    /// 1.6.34 — the ShopCart mod's own spawn is suppressed. Once per shop visit the
    /// cart is placed locally beside the vanilla Medium cart row, with Photon ViewIDs
    /// allocated. After too many failed attempts the cart stays off until the next bay.
    /// </summary>
    internal static class ShopCartRescue
    {
        /// <summary>
        /// Set when TryPatch finishes without an exception, whether or not either target method was
        /// found, so later calls return at once.
        /// </summary>
        private static bool _patched;
        /// <summary>
        /// True once this visit has a cart, or once it has given up after MaxRetries. Either way it
        /// blocks further attempts until a populate, a level or bay change, or leaving the shop
        /// clears it.
        /// </summary>
        private static bool _spawnedThisVisit;
        /// <summary>
        /// Unscaled time at which the next attempt may run. Zero or less means nothing is
        /// scheduled, and the next SpawnCart or Update call schedules one 4 s ahead.
        /// </summary>
        private static float _retryAt;
        /// <summary>
        /// Counted attempts for the current visit. From 6 on, a missing ShopManager no longer
        /// delays spawning; from 8 on, ShopFloorPose may use the checkout fallback; at MaxRetries
        /// the visit gives up.
        /// </summary>
        private static int _retries;
        /// <summary>
        /// Unity's overloaded null check makes this read null once the cart is destroyed, which is
        /// how UpdatePostfix notices a lost cart.
        /// </summary>
        private static GameObject _liveCart;
        /// <summary>
        /// Extraction-point position from the previous DetectBayChange call. A jump of more than 20
        /// m from it counts as a new bay.
        /// </summary>
        private static Vector3 _spawnAnchor;
        private static bool _haveSpawnAnchor;
        /// <summary>
        /// Time of the last accepted populate. It gives an 8 s debounce in OnShopPopulate and holds
        /// off level-change detection for 2 s and bay-change detection for 5 s afterwards.
        /// </summary>
        private static float _populateAt;
        private static int _lastPopulateVolumes = -1;
        /// <summary>
        /// Last non-empty level name seen. An empty name never overwrites it, so a frame without a
        /// level name cannot register as a change.
        /// </summary>
        private static string _lastLevelKey = "";
        // Tries a visit gets before it gives up; a given-up visit is not re-armed by a missing cart.
        private const int MaxRetries = 12;

        private static ManualLogSource Log => Plugin.Log;

        internal static void TryPatch(Harmony harmony)
        {
            // If the plugin type is absent, the method returns before setting _patched, so a later
            // call looks it up again.
            if (_patched) return;
            try
            {
                var cartPlugin = AccessTools.TypeByName("ShopCartMod.ShopCartPlugin");
                if (cartPlugin == null)
                {
                    Log.LogDebug("ShopCartRescue: ShopCart plugin type not found (mod absent).");
                    return;
                }
                // Each target is patched only if it exists. A plugin without Update gets the
                // suppressing prefix but no spawn loop.
                var spawn = AccessTools.Method(cartPlugin, "SpawnCart");
                var update = AccessTools.Method(cartPlugin, "Update");
                if (spawn != null)
                    harmony.Patch(spawn, prefix: new HarmonyMethod(typeof(ShopCartRescue), nameof(SpawnCartPrefix)));
                if (update != null)
                    harmony.Patch(update, postfix: new HarmonyMethod(typeof(ShopCartRescue), nameof(UpdatePostfix)));

                _patched = true;
                Log.LogInfo("ShopCartRescue 1.6.34: wait for vanilla cart row, allocate Photon ViewID.");
            }
            catch (Exception ex)
            {
                // An exception here leaves _patched false, so the next TryPatch call tries again.
                Log.LogWarning($"ShopCartRescue patch failed: {ex.Message}");
            }
        }

        internal static void OnShopPopulate(int activeVolumes)
        {
            // Debounce. With an accepted populate at t=100, calls until t=108 are ignored, and the
            // spawn armed below runs at t=104.
            if (Time.unscaledTime - _populateAt < 8f) return;

            string level = CurrentShopLevelName();

            // HUB/Highway/checkout Populate spam: same map, cart still alive — do nothing.
            if (_liveCart != null && string.Equals(level, _lastLevelKey, StringComparison.Ordinal) && _spawnedThisVisit)
            {
                _populateAt = Time.unscaledTime;
                return;
            }

            _lastPopulateVolumes = activeVolumes;
            _populateAt = Time.unscaledTime;
            Log.LogInfo($"ShopCartRescue: new shop populate volumes={activeVolumes} level='{level}' — arm respawn");
            // Re-arms from scratch: the old cart is destroyed, the retry count is zeroed, the
            // first attempt is set 4 s out, and the stored anchor is dropped so the next
            // extraction point is not compared against the previous bay's.
            ClearLiveCart();
            _spawnedThisVisit = false;
            _retries = 0;
            _retryAt = Time.unscaledTime + 4f;
            _haveSpawnAnchor = false;
        }

        /// <summary>
        /// Destroy only removes the object at the end of the frame. Nulling the field at once makes
        /// the rest of this frame treat the cart as gone.
        /// </summary>
        private static void ClearLiveCart()
        {
            if (_liveCart != null)
            {
                try { UnityEngine.Object.Destroy(_liveCart); } catch { }
            }
            _liveCart = null;
        }

        private static bool SpawnCartPrefix()
        {
            // Returning false from a bool Harmony prefix skips the original SpawnCart. That
            // happens outside the shop and when RunIsShop throws too.
            try { if (!SemiFunc.RunIsShop()) return false; }
            catch { return false; }

            DetectBayChange();
            // Inside the shop the prefix only runs change detection and schedules an attempt. The
            // cart itself is placed later by UpdatePostfix.
            if (_spawnedThisVisit || _liveCart != null) return false;

            if (_retryAt <= 0f)
            {
                _retryAt = Time.unscaledTime + 4f;
                _retries = 0;
            }
            return false; // spawn is handled locally from Update after vanilla cart is up
        }

        /// <summary>
        /// Two triggers re-arm a spawn 2 s later. One is a level name different from the last
        /// non-empty one, more than 2 s after a populate. The other is the extraction point moving
        /// over 20 m between calls, more than 5 s after a populate.
        /// </summary>
        private static void DetectBayChange()
        {
            try
            {
                string level = CurrentShopLevelName();
                if (!string.IsNullOrEmpty(level) && !string.IsNullOrEmpty(_lastLevelKey)
                    && !string.Equals(level, _lastLevelKey, StringComparison.Ordinal)
                    && Time.unscaledTime - _populateAt > 2f)
                {
                    Log.LogInfo($"ShopCartRescue: shop level changed '{_lastLevelKey}' -> '{level}' — arm respawn");
                    ClearLiveCart();
                    _spawnedThisVisit = false;
                    _retries = 0;
                    _retryAt = Time.unscaledTime + 2f;
                    _haveSpawnAnchor = false;
                }
                if (!string.IsNullOrEmpty(level)) _lastLevelKey = level;

                // Without a ShopManager or an extraction point, the method returns early and the
                // stored anchor stays as it was for the next call.
                Vector3 anchor = Vector3.zero;
                bool haveAnchor = false;
                if (ShopManager.instance != null)
                {
                    var extract = ShopManager.instance.extractionPoint;
                    if (extract != null) { anchor = extract.position; haveAnchor = true; }
                }
                if (!haveAnchor) return;

                // Example: an anchor at (0,0,0) on the last call and (30,0,0) now gives 30 > 20,
                // which re-arms if the populate was more than 5 s ago. _haveSpawnAnchor stays true
                // because the new anchor is stored right after.
                if (_haveSpawnAnchor
                    && Vector3.Distance(anchor, _spawnAnchor) > 20f
                    && Time.unscaledTime - _populateAt > 5f)
                {
                    Log.LogInfo($"ShopCartRescue: shop bay changed ({Vector3.Distance(anchor, _spawnAnchor):F1}m) — arm respawn");
                    ClearLiveCart();
                    _spawnedThisVisit = false;
                    _retries = 0;
                    _retryAt = Time.unscaledTime + 2f;
                }
                _spawnAnchor = anchor;
                _haveSpawnAnchor = true;
            }
            catch { }
        }

        /// <summary>
        /// Runs after the plugin's Update on every frame. Outside the shop it resets the whole
        /// state, including the timer to 0, so the next shop visit starts with a fresh 4 s arming
        /// step. If RunIsShop throws, the frame is skipped with no changes.
        /// </summary>
        private static void UpdatePostfix()
        {
            try
            {
                if (!SemiFunc.RunIsShop())
                {
                    _spawnedThisVisit = false;
                    ClearLiveCart();
                    _retryAt = 0f;
                    _retries = 0;
                    _haveSpawnAnchor = false;
                    _lastPopulateVolumes = -1;
                    return;
                }
            }
            catch { return; }

            // Change detection runs before the checks below, so a re-arm it triggers is honoured
            // in this same frame.
            DetectBayChange();

            // If the cart was destroyed by something else while marked as spawned, a new attempt
            // is scheduled 1 s later. A visit given up after 12 tries placed no cart and stays off.
            if (_spawnedThisVisit && _liveCart == null && _retries < MaxRetries)
            {
                _spawnedThisVisit = false;
                _retryAt = Time.unscaledTime + 1f;
            }

            if (_spawnedThisVisit || _liveCart != null) return;

            // The first frame after a reset only schedules an attempt 4 s ahead; nothing is tried
            // in that frame.
            if (_retryAt <= 0f)
            {
                _retryAt = Time.unscaledTime + 4f;
                return;
            }
            if (Time.unscaledTime < _retryAt) return;

            // While ShopManager is missing, the first six checks each wait 0.8 s and count as
            // retries. From the seventh on, the spawn is attempted anyway. Example: 4 s of arming
            // plus 6 × 0.8 s means the first forced attempt comes 8.8 s after arming.
            if (ShopManager.instance == null && _retries < 6)
            {
                _retries++;
                _retryAt = Time.unscaledTime + 0.8f;
                return;
            }

            // On success the level key is read again, so later DetectBayChange calls compare
            // against the level the cart was placed on.
            if (TryLocalSpawn())
            {
                _spawnedThisVisit = true;
                _retryAt = 0f;
                _lastLevelKey = CurrentShopLevelName();
                return;
            }

            // The ShopManager waits above share this counter. Example: six waits and failures at
            // counts 7 and 8 mean the next attempt runs with _retries = 8, which allows
            // ShopFloorPose's checkout fallback.
            _retries++;
            if (_retries >= MaxRetries)
            {
                // _retries stays at MaxRetries, so the lost-cart check above does not re-arm this
                // visit.
                _spawnedThisVisit = true; // stop storm; still no Instantiate from here
                _retryAt = 0f;
                Log.LogWarning("ShopCartRescue: gave up this bay after retries.");
            }
            else
                _retryAt = Time.unscaledTime + 1.2f;
        }

        private static bool TryLocalSpawn()
        {
            // Other clients never place a cart here. Each of their attempts counts as a failure
            // until the visit gives up.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return false;

            // Adopting comes first: the first active cart found becomes _liveCart and the attempt
            // succeeds, even if PullLiveCarts finds no pose and leaves the cart where it is.
            var carts = FindLiveCarts();
            if (carts.Count > 0)
            {
                _liveCart = carts[0];
                PullLiveCarts(carts);
                return true;
            }

            // The template is inactive, so the copy starts inactive until the SetActive call
            // below.
            var template = FindTemplate();
            if (template == null)
            {
                Log.LogWarning("ShopCartRescue: template not ready.");
                return false;
            }

            // With no Medium row and fewer than 8 retries, no pose exists, and the attempt fails
            // and counts as a retry.
            if (!ShopFloorPose(out var target, out var rot))
                return false;

            var go = UnityEngine.Object.Instantiate(template, target, rot);
            // The "(local)" suffix keeps this copy out of FindTemplate and out of the Medium-row
            // anchor search.
            go.name = "SosoTeam Shop Cart (local)";
            go.hideFlags = HideFlags.None;
            go.SetActive(true);
            AssignPhotonViewIDs(go);
            ForceEnableVisuals(go);
            PushOverlappingCartsOut(go, target, rot);
            WakePhysics(go, target);
            _liveCart = go;
            Log.LogInfo($"ShopCartRescue: local cart at {target:F2} (per-map spawn, ViewID allocated)");
            return true;
        }

        /// <summary>
        /// PUN types are resolved by name, with or without the namespace. Only PhotonViews whose
        /// ViewID reads as 0 get an allocation. The scene, room and generic allocators are tried in
        /// that order, and each counts as successful only if it returns true, so any other return
        /// value also lets the next one run.
        /// </summary>
        private static void AssignPhotonViewIDs(GameObject go)
        {
            var pn = AccessTools.TypeByName("Photon.Pun.PhotonNetwork")
                     ?? AccessTools.TypeByName("PhotonNetwork");
            var pv = AccessTools.TypeByName("Photon.Pun.PhotonView")
                     ?? AccessTools.TypeByName("PhotonView");
            if (pv == null)
            {
                Log.LogWarning("ShopCartRescue: PhotonView type missing.");
                return;
            }
            var allocateScene = pn != null
                ? AccessTools.Method(pn, "AllocateSceneViewID", new[] { pv })
                : null;
            var allocateRoom = pn != null
                ? AccessTools.Method(pn, "AllocateRoomViewID", new[] { pv })
                : null;
            var allocateGeneric = pn != null
                ? AccessTools.Method(pn, "AllocateViewID", new[] { pv })
                : null;

            // The second argument includes PhotonViews on inactive children.
            foreach (var comp in go.GetComponentsInChildren(pv, true))
            {
                if (comp == null) continue;
                try
                {
                    var prop = pv.GetProperty("ViewID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    int vid = 0;
                    if (prop != null && prop.CanRead)
                        vid = (int)prop.GetValue(comp, null);
                    // A component that already has a non-zero ID is skipped entirely, including
                    // the enable step below.
                    if (vid != 0) continue;

                    bool ok = false;
                    if (allocateScene != null)
                    {
                        var r = allocateScene.Invoke(null, new object[] { comp });
                        ok = r is bool b && b;
                    }
                    if (!ok && allocateRoom != null)
                    {
                        var r = allocateRoom.Invoke(null, new object[] { comp });
                        ok = r is bool b && b;
                    }
                    if (!ok && allocateGeneric != null)
                    {
                        var r = allocateGeneric.Invoke(null, new object[] { comp });
                        ok = r is bool b && b;
                    }
                    // The value is read back only for the log line.
                    int after = vid;
                    if (prop != null && prop.CanRead)
                        after = (int)prop.GetValue(comp, null);
                    // Ensure PUN component is enabled.
                    if (comp is Behaviour beh) { try { beh.enabled = true; } catch { } }
                    Log.LogInfo($"ShopCartRescue: PhotonView allocate ok={ok} viewID={after}");
                }
                catch (Exception ex)
                {
                    // A failure on one component is logged and the loop moves on to the next.
                    Log.LogWarning($"ShopCartRescue: AllocateViewID failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Activates the child named in the string if present, then the root, then every renderer,
        /// including those under inactive children. The counts are logged.
        /// </summary>
        private static void ForceEnableVisuals(GameObject go)
        {
            var model = go.transform.Find("SHOPPING C.A.R.T. Model");
            if (model != null && !model.gameObject.activeSelf)
                model.gameObject.SetActive(true);

            if (!go.activeSelf)
                go.SetActive(true);

            var renders = go.GetComponentsInChildren<Renderer>(true);
            int forced = 0, total = 0;
            foreach (var r in renders)
            {
                if (r == null) continue;
                if (!r.enabled)
                {
                    r.enabled = true;
                    forced++;
                }
                total++;
            }
            Log.LogInfo($"ShopCartRescue: visuals chrome={model != null} renderers={total} enabledNow={forced}");
        }

        /// <summary>
        /// Clears constraints, makes each rigidbody in the hierarchy non-kinematic, zeroes its
        /// motion and sets its position to target, then enables every collider.
        /// </summary>
        private static void WakePhysics(GameObject go, Vector3 target)
        {
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb == null) continue;
                rb.constraints = RigidbodyConstraints.None;
                rb.isKinematic = false;
                rb.detectCollisions = true;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.position = target;
            }
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                if (col != null) col.enabled = true;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and loaded assets that are not in a
        /// scene. Only inactive objects qualify, so an active cart in the scene never serves as a
        /// template. The first pass matches by name and excludes placed copies; the second takes
        /// any inactive object carrying a component whose type is named ShopCartMarker.
        /// </summary>
        private static GameObject FindTemplate()
        {
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (go == null) continue;
                var n = go.name ?? "";
                if (n.IndexOf("SosoTeam Shop Cart", StringComparison.OrdinalIgnoreCase) >= 0
                    && !go.activeInHierarchy
                    && n.IndexOf("(local)", StringComparison.OrdinalIgnoreCase) < 0)
                    return go;
            }
            foreach (var c in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                if (c == null) continue;
                if (c.GetType().Name != "ShopCartMarker") continue;
                var go = c.gameObject;
                if (go != null && !go.activeInHierarchy) return go;
            }
            return null;
        }

        /// <summary>
        /// Collects active objects that carry a component named ShopCartMarker or PhysGrabCart and
        /// sit in a valid scene, which drops assets. Objects below y = -200 are dropped too. A
        /// PhysGrabCart counts only if its name has one of the three substrings; a marker always
        /// counts.
        /// </summary>
        private static List<GameObject> FindLiveCarts()
        {
            var list = new List<GameObject>();
            foreach (var c in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                if (c == null) continue;
                var t = c.GetType();
                if (t == null) continue;
                var typeName = t.Name;
                if (typeName != "ShopCartMarker" && typeName != "PhysGrabCart") continue;
                var go = c.gameObject;
                if (go == null || !go.activeInHierarchy) continue;
                var n = go.name ?? "";
                bool named = n.IndexOf("SosoTeam", StringComparison.OrdinalIgnoreCase) >= 0
                             || n.IndexOf("SHOPPING C.A.R.T", StringComparison.OrdinalIgnoreCase) >= 0
                             || n.IndexOf("(local)", StringComparison.OrdinalIgnoreCase) >= 0
                             || typeName == "ShopCartMarker";
                if (!named) continue;
                if (!go.scene.IsValid()) continue;
                if (go.transform.position.y < -200f) continue;
                // The Contains check stops an object that carries both component types from being
                // listed twice.
                if (!list.Contains(go)) list.Add(go);
            }
            return list;
        }

        private static void PullLiveCarts(List<GameObject> carts)
        {
            // Without a pose nothing is done, and any duplicate carts stay as they are.
            if (!ShopFloorPose(out var target, out var rot) || carts == null || carts.Count == 0) return;
            var keep = carts[0];
            for (int i = 1; i < carts.Count; i++)
            {
                // Every cart after the first is destroyed, so at most one adopted cart remains.
                try { UnityEngine.Object.Destroy(carts[i]); } catch { }
            }
            AssignPhotonViewIDs(keep);
            ForceEnableVisuals(keep);
            keep.transform.SetPositionAndRotation(target, rot);
            PushOverlappingCartsOut(keep, target, rot);
            WakePhysics(keep, target);
            Log.LogInfo($"ShopCartRescue: pulled cart to {target:F2}");
        }

        /// <summary>
        /// Tries the run manager's current level name first, then the active scene name, but only
        /// if it contains "Shop". Otherwise it returns empty, which DetectBayChange treats as
        /// unknown.
        /// </summary>
        private static string CurrentShopLevelName()
        {
            try
            {
                if (RunManager.instance != null && RunManager.instance.levelCurrent != null)
                {
                    var n = RunManager.instance.levelCurrent.name ?? "";
                    if (n.Length > 0) return n;
                }
            }
            catch { }
            try
            {
                var sc = SceneManager.GetActiveScene().name ?? "";
                if (sc.Length > 0 && sc.IndexOf("Shop", StringComparison.OrdinalIgnoreCase) >= 0)
                    return sc;
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Per-map spawn: beside the vanilla Medium cart row on the floor. After
        /// several retries falls back to the checkout on the same deck.
        /// </summary>
        private static bool ShopFloorPose(out Vector3 target, out Quaternion rot)
        {
            target = Vector3.zero;
            rot = Quaternion.identity;
            try
            {
                string level = CurrentShopLevelName();
                // The Medium row always comes first. The checkout fallback opens only at 8
                // retries, so earlier attempts without a row fail and wait for the next one.
                if (TryPoseBesideShopMediums(out target, out rot, out var mediumY))
                {
                    target.y = mediumY;
                    Log.LogInfo($"ShopCartRescue: Medium-row slot {target:F2} mediumY={mediumY:F2} level={level}");
                    return true;
                }
                if (_retries >= 8 && TryCheckoutPoseSameDeck(out target, out rot))
                {
                    Log.LogInfo($"ShopCartRescue: checkout-same-deck {target:F2} level={level}");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.LogWarning($"ShopCartRescue: ShopFloorPose failed: {ex.Message}");
                return false;
            }
        }

        // 1.6.35: per-map Medium-cart sockets (yaw off vanilla cart +right).
        private static readonly (string key, float x, float y, float z, float yaw)[] FixedShopSlots = new[]
        {
            ("Dead Forest", 0.56f, 4.55f, 8.94f, 0f),
            ("Shop Forest", 1.44f, 4.55f, 6.94f, 0f),
            ("Harbor",     -0.31f, 4.55f, 6.93f, 0f),
            ("Suburb",     -3.81f, 4.55f, 2.75f, 0f),
            ("Wasteland",   0.57f, 4.55f, 7.19f, 0f),
            ("Museum",      2.40f, 4.75f, 10.70f, 0f),
            ("Arctic",      1.84f, 4.75f, 9.73f, 0f),
        };

        private static bool TryFixedShopSlot(string level, out Vector3 target, out Quaternion rot)
        {
            target = Vector3.zero;
            rot = Quaternion.identity;
            if (string.IsNullOrEmpty(level)) return false;
            for (int i = 0; i < FixedShopSlots.Length; i++)
            {
                var (key, x, y, z, yaw) = FixedShopSlots[i];
                if (level.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0) continue;
                target = new Vector3(x, y, z);
                rot = Quaternion.Euler(0f, yaw, 0f);
                TryAlignYawToNearbyMedium(ref target, ref rot);
                return true;
            }
            return false;
        }

        private static void TryAlignYawToNearbyMedium(ref Vector3 target, ref Quaternion rot)
        {
            try
            {
                var all = UnityEngine.Object.FindObjectsOfType<PhysGrabCart>();
                PhysGrabCart best = null;
                float bestD = 6f;
                for (int i = 0; i < all.Length; i++)
                {
                    var c = all[i];
                    if (c == null || c.isSmallCart) continue; // vanilla Medium only
                    var go = c.gameObject;
                    if (go == null || !go.activeInHierarchy) continue;
                    var n = go.name ?? "";
                    if (n.IndexOf("SosoTeam", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (n.IndexOf("(local)", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    var d = Vector3.Distance(go.transform.position, target);
                    if (d < bestD) { bestD = d; best = c; }
                }
                if (best != null)
                {
                    var t = best.transform;
                    target = t.position + t.right * 2.4f;
                    rot = t.rotation;
                }
            }
            catch { }
        }

        private static bool TryCheckoutPose(out Vector3 target, out Quaternion rot)
        {
            target = Vector3.zero;
            rot = Quaternion.identity;
            if (ShopManager.instance == null) return false;
            var extract = ShopManager.instance.extractionPoint;
            if (extract == null) return false;
            target = extract.position - extract.forward * 3.2f + extract.right * 2.4f + Vector3.up * 1.2f;
            rot = Quaternion.Euler(0f, extract.eulerAngles.y + 180f, 0f);
            return true;
        }

        /// <summary>
        /// Only the vanilla Medium cart (not Small chrome) becomes the anchor.
        /// 1.6.33: the slot is always paired with a real Medium laid on the floor.
        /// </summary>
        private static bool TryPoseBesideShopMediums(out Vector3 target, out Quaternion rot, out float mediumY)
        {
            target = Vector3.zero;
            rot = Quaternion.identity;
            mediumY = 0f;
            // Candidates are active, non-small PhysGrabCarts that neither carry a ShopCartMarker
            // component nor have a name marking them as a placed or modded cart.
            var mediums = new List<PhysGrabCart>();
            var all = UnityEngine.Object.FindObjectsOfType<PhysGrabCart>();
            Vector3 anchor = Vector3.zero;
            bool haveAnchor = false;
            try
            {
                // The extraction point is optional. Without it, the pick is the first row cart in
                // FindObjectsOfType order.
                if (ShopManager.instance != null && ShopManager.instance.extractionPoint != null)
                {
                    anchor = ShopManager.instance.extractionPoint.position;
                    haveAnchor = true;
                }
            }
            catch { }

            for (int i = 0; i < all.Length; i++)
            {
                var c = all[i];
                if (c == null) continue;
                var go = c.gameObject;
                if (go == null || !go.activeInHierarchy) continue;
                var n = go.name ?? "";
                if (n.IndexOf("SosoTeam", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (n.IndexOf("(local)", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (n.IndexOf("SHOPPING C.A.R.T", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                var comps = go.GetComponents<MonoBehaviour>();
                bool marker = false;
                for (int j = 0; j < comps.Length; j++)
                {
                    if (comps[j] != null && comps[j].GetType().Name == "ShopCartMarker") { marker = true; break; }
                }
                if (marker) continue;
                if (c.isSmallCart) continue;
                mediums.Add(c);
            }
            if (mediums.Count == 0) return false;

            // Use the lowest floor band of Mediums as the row.
            float floorMinY = float.MaxValue;
            // Example: Mediums at y 4.5, 4.6 and 7.8 give floorMinY 4.5 and a band up to 5.25, so
            // the first two form the row and the upper-deck cart is left out.
            for (int i = 0; i < mediums.Count; i++)
            {
                float y = mediums[i].transform.position.y;
                if (y < floorMinY) floorMinY = y;
            }
            var rowCarts = new List<PhysGrabCart>();
            for (int i = 0; i < mediums.Count; i++)
            {
                if (mediums[i].transform.position.y <= floorMinY + 0.75f)
                    rowCarts.Add(mediums[i]);
            }
            if (rowCarts.Count == 0) rowCarts = mediums;

            PhysGrabCart pick = rowCarts[0];
            // Only the horizontal squared distance to the extraction point is compared; height is
            // ignored.
            if (haveAnchor)
            {
                float bestD = float.MaxValue;
                for (int i = 0; i < rowCarts.Count; i++)
                {
                    var p = rowCarts[i].transform.position;
                    float dx = p.x - anchor.x;
                    float dz = p.z - anchor.z;
                    float d = dx * dx + dz * dz;
                    if (d < bestD) { bestD = d; pick = rowCarts[i]; }
                }
            }

            // Row = Mediums on the same floor band, within ~8m of the picked cart.
            var cluster = new List<PhysGrabCart>();
            // The cluster measures full 3D distance and always contains the pick itself, at
            // distance 0, so it is never empty.
            var pickP = pick.transform.position;
            for (int i = 0; i < rowCarts.Count; i++)
            {
                if (Vector3.Distance(rowCarts[i].transform.position, pickP) <= 8f)
                    cluster.Add(rowCarts[i]);
            }

            var t = pick.transform;
            // The pick's right vector is flattened onto the ground. If it is nearly vertical,
            // world +x is used instead.
            Vector3 rowRight = t.right;
            rowRight.y = 0f;
            if (rowRight.sqrMagnitude < 0.01f) rowRight = Vector3.right;
            rowRight.Normalize();

            // End-cap = the Medium that is FURTHEST in +right from its peers.
            cluster.Sort((a, b) =>
            {
                // Sorts ascending by projection on rowRight. Example: projections of -2, 0 and 2.4
                // make the 2.4 cart the end cap.
                float ka = Vector3.Dot(a.transform.position, rowRight);
                float kb = Vector3.Dot(b.transform.position, rowRight);
                return ka.CompareTo(kb);
            });
            var end = cluster[cluster.Count - 1];
            var et = end.transform;
            // Height and rotation come from the end cap. The side offset uses its unflattened
            // right vector.
            mediumY = et.position.y;
            rot = et.rotation;
            Vector3 right = et.right;
            // Take whichever side of the end-cap Medium has fewer carts nearby.
            Vector3 pR = et.position + right * 2.4f;
            Vector3 pL = et.position - right * 2.4f;
            pR.y = mediumY;
            pL.y = mediumY;
            int cartsRight = CountCartsNear(pR, 1.4f, null);
            int cartsLeft = CountCartsNear(pL, 1.4f, null);
            // Counts include vanilla carts within 1.4 m but not marker carts. A tie goes to the
            // right side.
            bool takeRight = cartsRight <= cartsLeft;
            target = takeRight ? pR : pL;
            string slotWhy = takeRight ? "+right" : "-right";

            // Avoid slots blocked by walls or other static geometry.
            if (SlotBlockedByStatics(et.position, target, 1.55f))
            {
                // If the chosen side is blocked, the other side is tried. If both are blocked, a
                // point 1.25 m back along the chosen side is tried. If that fails too, the default
                // slot stays, so the method returns true from here on.
                var alt = takeRight ? pL : pR;
                if (!SlotBlockedByStatics(et.position, alt, 1.55f))
                {
                    target = alt;
                    slotWhy = takeRight ? "-right(clearance)" : "+right(clearance)";
                    Log.LogInfo("ShopCartRescue: default slot blocked — switched side");
                }
                else
                {
                    // 1.6.36: both side slots can brush colliders on a crowded row.
                    var fallback = et.position - et.forward * 1.25f + (takeRight ? right : -right) * 2.4f;
                    fallback.y = mediumY;
                    if (!SlotBlockedByStatics(et.position, fallback, 1.55f))
                    {
                        target = fallback;
                        slotWhy = "nudge-back(clearance)";
                        Log.LogInfo("ShopCartRescue: both sides blocked — nudged back from Medium");
                    }
                    else
                    {
                        Log.LogInfo("ShopCartRescue: clearance failed — keeping default slot");
                    }
                }
            }
            Log.LogInfo($"ShopCartRescue: Medium cluster={cluster.Count}/{mediums.Count} floorMinY={floorMinY:F2} " +
                        $"end={et.name} endY={mediumY:F2} side={slotWhy} clearR={cartsRight} clearL={cartsLeft}");
            return true;
        }

        /// <summary>
        /// Casts two horizontal rays 0.55 m above the base heights, skipping triggers and layer 2,
        /// Unity's Ignore Raycast layer. Example: with dist 2.4, the first ray reaches 2.8 m but
        /// only blocks on a non-cart hit closer than 2.65 m. The second ray starts at the slot and
        /// runs outward for minOutwardClear.
        /// </summary>
        private static bool SlotBlockedByStatics(Vector3 mediumPos, Vector3 slot, float minOutwardClear)
        {
            Vector3 outward = slot - mediumPos;
            outward.y = 0f;
            float dist = outward.magnitude;
            // A slot less than 5 cm from the Medium horizontally has no direction to test and
            // counts as clear.
            if (dist < 0.05f) return false;
            // Anything other than a cart between the Medium and the slot blocks it.
            var dir = outward / dist;
            var fromMedium = new Vector3(mediumPos.x, mediumPos.y + 0.55f, mediumPos.z);
            if (Physics.Raycast(fromMedium, dir, out var mediumHit, dist + 0.4f, ~(1 << 2), QueryTriggerInteraction.Ignore))
            {
                if (!IsCartCollider(mediumHit.collider) && mediumHit.distance < dist + 0.25f) return true;
            }
            // Walls just beyond the slot.
            var fromSlot = new Vector3(slot.x, slot.y + 0.55f, slot.z);
            if (Physics.Raycast(fromSlot, dir, out var slotHit, minOutwardClear, ~(1 << 2), QueryTriggerInteraction.Ignore))
            {
                if (!IsCartCollider(slotHit.collider)) return true;
            }
            return false;
        }

        /// <summary>
        /// True when the collider or any of its parents has a PhysGrabCart, so the cart's own
        /// colliders and those of its neighbours never block a slot.
        /// </summary>
        private static bool IsCartCollider(Collider col)
        {
            if (col == null) return false;
            try
            {
                var cart = col.GetComponentInParent<PhysGrabCart>();
                if (cart != null) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Counts active carts within radius in 3D distance, leaving out marker carts and the
        /// ignore object.
        /// </summary>
        private static int CountCartsNear(Vector3 pos, float radius, GameObject ignore)
        {
            int n = 0;
            var all = UnityEngine.Object.FindObjectsOfType<PhysGrabCart>();
            float r2 = radius * radius;
            for (int i = 0; i < all.Length; i++)
            {
                var c = all[i];
                if (c == null) continue;
                var go = c.gameObject;
                if (go == null || !go.activeInHierarchy) continue;
                if (ignore != null && go == ignore) continue;
                if (c.GetComponent("ShopCartMarker") != null) continue;
                if ((go.transform.position - pos).sqrMagnitude <= r2) n++;
            }
            return n;
        }

        /// <summary>
        /// Move any nearby SMALL vanilla cart (never Medium/Large) out of the spawned cart.
        /// </summary>
        private static void PushOverlappingCartsOut(GameObject chrome, Vector3 chromePos, Quaternion chromeRot)
        {
            // Only active small carts without a marker and within 2.2 m horizontally are moved.
            // They go 3.2 m along the placed cart's flattened right, keeping their own height.
            // Example: a placed cart at (0, 4.5, 0) with yaw 0 moves a small cart at (1, p.y, 1)
            // to (3.2, p.y, 0).
            if (chrome == null) return;
            Vector3 dir = chromeRot * Vector3.right;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.right;
            dir.Normalize();

            var all = UnityEngine.Object.FindObjectsOfType<PhysGrabCart>();
            int pushed = 0;
            for (int i = 0; i < all.Length; i++)
            {
                var c = all[i];
                if (c == null) continue;
                var go = c.gameObject;
                if (go == null || go == chrome) continue;
                if (!go.activeInHierarchy) continue;
                if (c.GetComponent("ShopCartMarker") != null) continue;
                if (!c.isSmallCart) continue;
                var p = go.transform.position;
                var d = p - chromePos;
                d.y = 0f;
                if (d.sqrMagnitude > 2.2f * 2.2f) continue;

                var to = chromePos + dir * 3.2f;
                if ((to - chromePos).sqrMagnitude < 0.5f)
                    to = chromePos - dir * 3.2f;
                to.y = p.y;
                go.transform.position = to;
                // The rigidbody position is set too, so the physics state matches the moved
                // transform.
                var rb = go.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    rb.position = to;
                }
                pushed++;
                Log.LogInfo($"ShopCartRescue: pushed overlapping '{go.name}' out to {to:F2}");
            }
            if (pushed > 0)
                Log.LogInfo($"ShopCartRescue: cleared {pushed} cart(s) from inside chrome");
        }

        /// <summary>
        /// Checkout-only fallbacks (after several retries — prefer Medium row).
        /// </summary>
        private static bool TryCheckoutPoseSameDeck(out Vector3 target, out Quaternion rot)
        {
            target = Vector3.zero;
            rot = Quaternion.identity;
            if (ShopManager.instance == null) return false;
            var extract = ShopManager.instance.extractionPoint;
            if (extract == null) return false;
            // Example: an extraction point at (10, 2, 0) facing +z gives (12.4, 2, -3.2), with yaw
            // turned 180° to face back toward it.
            target = extract.position - extract.forward * 3.2f + extract.right * 2.4f;
            target.y = extract.position.y;
            rot = Quaternion.Euler(0f, extract.eulerAngles.y + 180f, 0f);
            return true;
        }

        private static void SnapToFloor(ref Vector3 target)
        {
            if (Physics.Raycast(target + Vector3.up * 0.8f, Vector3.down, out var hit, 2.5f))
                target.y = hit.point.y + 0.35f;
        }
    }
}
