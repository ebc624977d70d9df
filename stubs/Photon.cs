/*
 * Stand-in for the Photon networking library (not Photon): one offline room in which this machine
 * is the only client and the master client. Views get ids, RPCs run on this client when the target
 * includes it, and network instantiation clones a registered template locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; internal set; } = 1;
        /// <summary>
        /// Fixed at true here; in PUN only the client acting as master client has this set.
        /// </summary>
        public bool IsMasterClient => true;
        public bool IsLocal => true;
        public string NickName = "Local";
    }
}

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer }
    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }

    public interface IPunObservable { void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info); }
    public interface IPunInstantiateMagicCallback { void OnPhotonInstantiate(PhotonMessageInfo info); }
    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    public struct PhotonMessageInfo
    {
        public Photon.Realtime.Player Sender;
        public PhotonView photonView;
        public PhotonMessageInfo(Photon.Realtime.Player sender, PhotonView view) { Sender = sender; photonView = view; }
    }

    public sealed class PhotonStream
    {
        private readonly Queue<object> values = new Queue<object>();
        public bool IsWriting { get; set; }
        public bool IsReading => !IsWriting;
        public void SendNext(object value) => values.Enqueue(value);
        public object ReceiveNext() => values.Dequeue();
    }

    public class PhotonView : MonoBehaviour
    {
        internal static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static int nextId = 1;
        public int ViewID { get; private set; }
        public int ControllerActorNr = 1;
        /// <summary>
        /// Fixed at true here; in PUN it is true only on the client that controls the view.
        /// </summary>
        public bool IsMine => true;
        public ViewSynchronization Synchronization;
        public List<Component> ObservedComponents = new List<Component>();
        public object[] InstantiationData;
        public Photon.Realtime.Player Owner => PhotonNetwork.LocalPlayer;
        public Photon.Realtime.Player Controller => PhotonNetwork.LocalPlayer;

        private void Awake()
        {
            ViewID = nextId++;
            views[ViewID] = this;
        }
        private void OnDestroy() => views.Remove(ViewID);

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out PhotonView v) && v != null ? v : null;
        public static PhotonView Get(Component component) => component.GetComponent<PhotonView>();
        /// <summary>
        /// Empty here, because RPC looks the methods up by reflection on every call instead of
        /// keeping a cache.
        /// </summary>
        public void RefreshRpcMonoBehaviourCache() { }

        /// <summary>Only this client plays, so a call to a player runs here.</summary>
        public void RPC(string methodName, Photon.Realtime.Player targetPlayer, params object[] parameters) => RPC(methodName, RpcTarget.All, parameters);

        /// <summary>Runs the [PunRPC] method on this client when the target includes it.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // Calls run at once on this client. Buffered targets keep nothing for later joiners,
            // and AllViaServer is not routed through a server as it is in PUN.
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, this);
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
                foreach (MethodInfo method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != methodName || method.GetCustomAttribute<PunRPC>() == null) continue;
                    ParameterInfo[] formal = method.GetParameters();
                    object[] args = formal.Length == parameters.Length + 1 && formal[^1].ParameterType == typeof(PhotonMessageInfo)
                        ? parameters.Append(info).ToArray() : parameters;
                    if (args.Length != formal.Length) continue;
                    method.Invoke(behaviour, args);
                }
        }
    }

    /// <summary>Keeps templates by name and clones them, inactive until set up.</summary>
    public sealed class LocalPrefabPool : IPunPrefabPool
    {
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        public void RegisterPrefab(string prefabId, GameObject prefab) => prefabs[prefabId] = prefab;
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!prefabs.TryGetValue(prefabId, out GameObject prefab)) throw new ArgumentException($"No prefab registered as {prefabId}.");
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(prefab, position, rotation);
            prefab.SetActive(wasActive);
            copy.name = prefabId;
            return copy;
        }
        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public static class PhotonNetwork
    {
        /// <summary>
        /// Starts true, as InRoom does, whereas PUN starts with offline mode off and outside any
        /// room.
        /// </summary>
        public static bool OfflineMode = true;
        public static bool InRoom = true;
        public static bool IsMasterClient => true;
        public static Photon.Realtime.Player LocalPlayer { get; } = new Photon.Realtime.Player();
        public static LocalPrefabPool PrefabPool { get; } = new LocalPrefabPool();

        public static PhotonView GetPhotonView(int viewID) => PhotonView.Find(viewID);

        /// <summary>
        /// The group argument is ignored here; PUN puts the object into that interest group.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject instance = PrefabPool.Instantiate(prefabName, position, rotation);
            PhotonView view = instance.GetComponent<PhotonView>();
            if (view != null) view.InstantiationData = data;
            instance.SetActive(true);
            var info = new PhotonMessageInfo(LocalPlayer, view);
            foreach (IPunInstantiateMagicCallback callback in instance.GetComponents<IPunInstantiateMagicCallback>())
                callback.OnPhotonInstantiate(info);
            return instance;
        }

        /// <summary>
        /// Destroys the object only on this client, with none of PUN's network removal or ownership
        /// checks.
        /// </summary>
        public static void Destroy(GameObject target) => PrefabPool.Destroy(target);
    }
}
