// Stand-in for the game's network layer (Photon PUN): room state the host sets, a prefab pool,
// room-object instantiation, network destroy and view IDs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static int _lastViewId;

        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static bool OfflineMode { get; set; }
        public static bool IsConnectedAndReady { get; set; }
        public static Photon.Realtime.Player LocalPlayer { get; set; }
        public static Photon.Realtime.Player[] PlayerList { get; set; } = new Photon.Realtime.Player[0];
        public static DefaultPool PrefabPool { get; set; } = new DefaultPool();

        /// <summary>Instantiates the cached prefab for every peer; null when not connected, and
        /// throws when the pool has no prefab of that name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            // There is no master-client check here; PUN returns null when a client that is not the
            // master instantiates a room object.
            if (!IsConnectedAndReady && !OfflineMode) return null;
            // Only ResourceCache is searched; PUN's DefaultPool falls back to Resources.Load.
            if (!PrefabPool.ResourceCache.TryGetValue(prefabName, out var prefab) || prefab == null)
                throw new ArgumentException("Failed to find prefab '" + prefabName + "' in the prefab pool.");
            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            go.SetActive(true);
            foreach (var view in go.GetComponentsInChildren<PhotonView>(true)) AllocateSceneViewID(view);
            return go;
        }

        /// <summary>
        /// Destroys locally only; PUN's Destroy removes the networked object on every peer.
        /// </summary>
        public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);

        public static bool AllocateSceneViewID(PhotonView view)
        {
            view.ViewID = ++_lastViewId;
            return true;
        }
    }

    public class DefaultPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(string nickName) { NickName = nickName; }

        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (DictionaryEntry e in propertiesToSet) CustomProperties[e.Key] = e.Value;
            return true;
        }
    }
}
