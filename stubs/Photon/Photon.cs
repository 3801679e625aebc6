// Stand-in for Photon PUN 2 / Photon Realtime / ExitGames (PhotonNetwork, PhotonView, Player, events):
// one in-process room with no server, driven by the host through StandInRoom; not Photon.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }

    /// <summary>An event as a client receives it.</summary>
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        /// <summary>Actor number of the client that raised the event.</summary>
        public int Sender { get; set; }
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public enum EventCaching : byte { AddToRoomCache = 4 }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        public ReceiverGroup Receivers;
        public EventCaching CachingOption;
    }

    public class Player
    {
        public int ActorNumber { get; }

        internal Player(int actorNumber) { ActorNumber = actorNumber; }
    }

    /// <summary>The client connection; only its event stream is stood in for.</summary>
    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        internal void Receive(EventData data)
        {
            var handlers = EventReceived;
            if (handlers != null) handlers(data);
        }
    }
}

namespace Photon.Pun
{
    /// <summary>A networked object's identity. Views with a ViewID can be found with <see cref="Find"/>.</summary>
    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();

        int viewId;

        /// <summary>Settable by the host, e.g. to give a client-side copy the master's ViewID.</summary>
        public int ViewID
        {
            get { return viewId; }
            set
            {
                PhotonView known;
                if (viewId != 0 && Views.TryGetValue(viewId, out known) && ReferenceEquals(known, this)) Views.Remove(viewId);
                viewId = value;
                if (value != 0) Views[value] = this;
            }
        }

        /// <summary>The live view with that id, or null.</summary>
        public static PhotonView Find(int viewID)
        {
            PhotonView view;
            if (!Views.TryGetValue(viewID, out view)) return null;
            if (view == null || view.viewId != viewID) { Views.Remove(viewID); return null; }
            return view;
        }

        void OnDestroy()
        {
            PhotonView known;
            if (viewId != 0 && Views.TryGetValue(viewId, out known) && ReferenceEquals(known, this)) Views.Remove(viewId);
        }
    }

    public static class PhotonNetwork
    {
        static readonly LoadBalancingClient Client = new LoadBalancingClient();
        static readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();

        public static LoadBalancingClient NetworkingClient { get { return Client; } }
        public static bool InRoom { get { return StandInRoom.InRoom; } }
        public static bool IsMasterClient { get { return InRoom && StandInRoom.LocalActor == StandInRoom.MasterActor; } }
        public static Player MasterClient { get { return InRoom ? PlayerFor(StandInRoom.MasterActor) : null; } }

        internal static Player PlayerFor(int actor)
        {
            Player p;
            if (!Players.TryGetValue(actor, out p)) Players[actor] = p = new Player(actor);
            return p;
        }

        /// <summary>
        /// Instantiates the prefab registered under <paramref name="prefabName"/> (StandInRoom.RegisterPrefab)
        /// and gives its PhotonViews new ViewIDs before the copy wakes. Only the master client in a room may
        /// do this; otherwise, or for an unknown prefab, an error is logged and null is returned.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom || !IsMasterClient)
            {
                Debug.LogError("PhotonNetwork.InstantiateRoomObject: only the master client in a room can instantiate room objects (" + prefabName + ").");
                return null;
            }
            GameObject prefab = StandInRoom.PrefabFor(prefabName);
            if (prefab == null)
            {
                Debug.LogError("PhotonNetwork.InstantiateRoomObject: no prefab registered as \"" + prefabName + "\".");
                return null;
            }
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(prefab, position, rotation); }
            finally { prefab.SetActive(wasActive); }
            foreach (var view in go.GetComponentsInChildren<PhotonView>(true)) view.ViewID = StandInRoom.NextViewId();
            go.SetActive(true);
            return go;
        }

        /// <summary>Records the event in StandInRoom.Raised; with ReceiverGroup.All (or MasterClient on the
        /// master) the local client receives it too. False outside a room.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var options = raiseEventOptions ?? RaiseEventOptions.Default;
            int sender = StandInRoom.LocalActor;
            StandInRoom.Raised.Add(new StandInRoom.RaisedEvent(eventCode, eventContent, sender));
            if (options.Receivers == ReceiverGroup.All || (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient))
                StandInRoom.Deliver(eventCode, eventContent, sender);
            return true;
        }

        public static void Destroy(GameObject targetGo)
        {
            if (targetGo != null) UnityEngine.Object.Destroy(targetGo);
        }
    }

    /// <summary>
    /// Stand-in only (not part of Photon): the host's handle on the one in-process room. Join as the
    /// master (local == master) or as a client, register prefabs by path for InstantiateRoomObject, read
    /// the events raised, and deliver events to NetworkingClient.EventReceived as another client would
    /// receive them.
    /// </summary>
    public static class StandInRoom
    {
        public sealed class RaisedEvent
        {
            public byte Code { get; }
            public object Content { get; }
            public int SenderActor { get; }

            internal RaisedEvent(byte code, object content, int senderActor)
            {
                Code = code; Content = content; SenderActor = senderActor;
            }
        }

        static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        static int _lastViewId = 1000;

        public static bool InRoom { get; private set; }
        public static int LocalActor { get; private set; } = -1;
        public static int MasterActor { get; private set; } = -1;

        /// <summary>Every event raised through PhotonNetwork.RaiseEvent, in order. The host may clear it.</summary>
        public static readonly List<RaisedEvent> Raised = new List<RaisedEvent>();

        /// <summary>Enters the room as actor <paramref name="localActor"/>; the master is <paramref name="masterActor"/>.</summary>
        public static void Join(int localActor, int masterActor)
        {
            InRoom = true;
            LocalActor = localActor;
            MasterActor = masterActor;
        }

        public static void Leave()
        {
            InRoom = false;
            LocalActor = -1;
            MasterActor = -1;
        }

        /// <summary>Makes <paramref name="prefab"/> instantiable as <paramref name="path"/> (e.g. "Items/Item Drone Heal").</summary>
        public static void RegisterPrefab(string path, GameObject prefab)
        {
            if (prefab == null) Prefabs.Remove(path);
            else Prefabs[path] = prefab;
        }

        internal static GameObject PrefabFor(string path)
        {
            GameObject prefab;
            if (path == null || !Prefabs.TryGetValue(path, out prefab) || prefab == null) return null;
            return prefab;
        }

        internal static int NextViewId()
        {
            do _lastViewId++; while (PhotonView.Find(_lastViewId) != null);
            return _lastViewId;
        }

        /// <summary>Hands an event to NetworkingClient.EventReceived as sent by actor <paramref name="senderActor"/>.</summary>
        public static void Deliver(byte code, object content, int senderActor)
        {
            PhotonNetwork.NetworkingClient.Receive(new EventData { Code = code, CustomData = content, Sender = senderActor });
        }

        /// <summary>Hands a recorded event to EventReceived with its original sender.</summary>
        public static void Deliver(RaisedEvent raised)
        {
            if (raised != null) Deliver(raised.Code, raised.Content, raised.SenderActor);
        }
    }
}
