/*
 * Keeps healer drones consistent across Photon clients without using instantiation data. On the
 * master, Spawn creates a room object, converts it locally and raises a cached convert event
 * carrying the view ID and item names; each client waits for that view and converts it too. Each
 * Tick advances timers by unscaled frame time. After 1.25 s in a room it subscribes OnEvent, every
 * 0.4 s it polls for healers to adopt, and on the master every 2 s it sends each live drone's tank
 * levels. OnEvent accepts only events sent by the current master.
 */
using System;
using System.Collections;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace EVTAVIA.HealerDrone
{
    /// <summary>
    /// Multiplayer safety:
    /// no InstantiationData — subscribe delayed + poll-adopt, master broadcasts tank levels.
    /// </summary>
    internal static class EvtaviaNet
    {
        /// <summary>
        /// Both custom event codes must match on every client; OnEvent ignores all other codes.
        /// </summary>
        internal const byte ConvertEvent = 183;
        internal const byte TankEvent = 184;

        /// <summary>
        /// Only stops Hook from logging more than once; Hook subscribes nothing itself.
        /// </summary>
        private static bool _hooked;
        private static bool _subscribed;
        /// <summary>
        /// Seconds of unscaled time spent in a multiplayer room. It is reset to 0 outside one,
        /// while _subscribed is never cleared, so the handler stays attached once added.
        /// </summary>
        private static float _roomStable;
        private static float _adoptTimer;
        private static float _tankTimer;

        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            Plugin.Log.LogInfo("EvtaviaNet 1.8.44: delayed EventReceived + poll-adopt (no InstantiationData).");
        }

        internal static void Tick()
        {
            try
            {
                // Leaving the room zeroes all three timers, so the subscribe delay and both
                // periodic cycles start over on the next room.
                if (!IsMultiplayer()) { _roomStable = 0f; _adoptTimer = 0f; _tankTimer = 0f; return; }
                _roomStable += Time.unscaledDeltaTime;
                // Retried every tick until it succeeds, because a null client or a failed bind
                // returns without setting _subscribed; at 60 fps the first try comes about 75
                // ticks after entering.
                if (!_subscribed && _roomStable >= 1.25f) SubscribeEvents();

                _adoptTimer += Time.unscaledDeltaTime;
                // The timer is zeroed rather than reduced by 0.4, so leftover time is dropped and
                // the gap is at least 0.4 s.
                if (_adoptTimer >= 0.4f)
                {
                    _adoptTimer = 0f;
                    ShopRegistry.AdoptNetworkedHealers();
                }

                if (IsMaster())
                {
                    _tankTimer += Time.unscaledDeltaTime;
                    if (_tankTimer >= 2f)
                    {
                        _tankTimer = 0f;
                        // Scans the scene for every runtime. Template instances are skipped, so
                        // only live drones send tank data.
                        foreach (var rt in UnityEngine.Object.FindObjectsOfType<EvtaviaRuntime>())
                        {
                            if (rt == null || ShopRegistry.IsTemplate(rt)) continue;
                            BroadcastTank(rt);
                        }
                    }
                }
            }
            catch (System.Exception) { }
        }

        private static void SubscribeEvents()
        {
            if (_subscribed) return;
            try
            {
                var client = PhotonNetwork.NetworkingClient;
                if (client == null) return;
                // The event is found by reflection, public or not, and bound by name to the
                // private static OnEvent. A signature mismatch throws, is logged at debug, and
                // leaves the next tick to try again.
                var evType = client.GetType().GetEvent("EventReceived", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (evType == null) { Plugin.Log.LogDebug("EvtaviaNet: EventReceived event not found."); return; }
                // Map to our static OnEvent handler with signature (EventData).
                var del = Delegate.CreateDelegate(evType.EventHandlerType, typeof(EvtaviaNet), "OnEvent");
                evType.AddEventHandler(client, del);
                _subscribed = true;
                Plugin.Log.LogInfo("EvtaviaNet EventReceived subscribed (delayed, in-room).");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogDebug("EvtaviaNet subscribe: " + ex.Message);
            }
        }

        internal static bool IsMultiplayer()
        {
            // If the game's own check throws, room membership alone decides.
            try { return SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom; }
            catch (System.Exception) { return PhotonNetwork.InRoom; }
        }

        internal static bool IsMaster()
        {
            // Fallback order: outside multiplayer counts as master, otherwise Photon's master
            // flag, and if even that throws the caller is treated as master.
            try { return SemiFunc.IsMasterClientOrSingleplayer(); }
            catch (System.Exception) { try { return !IsMultiplayer() ? true : PhotonNetwork.IsMasterClient; } catch (Exception) { return true; } }
        }

        internal static GameObject Spawn(Item item, Vector3 pos, Quaternion rot)
        {
            if (item == null) return null;
            GameObject go = null;

            if (IsMultiplayer() && IsMaster())
            {
                string path = string.IsNullOrEmpty(item.name) ? null : "Items/" + item.name;
                // Ids are tried in order: the item's own asset under Items/, then the vanilla id,
                // then four fixed drone paths. Empty entries are skipped and the first non-null
                // object wins.
                var tryIds = new[] { path, ShopRegistry.VanillaPhotonId, "Items/Item Drone Feather", "Items/Item Drone Heal", "Items/Item Drone Battery", "Items/Item Drone Indestructible" };
                foreach (var id in tryIds)
                {
                    if (string.IsNullOrEmpty(id)) continue;
                    try
                    {
                        if (PhotonNetwork.InRoom)
                        {
                            go = PhotonNetwork.InstantiateRoomObject(id, pos, rot, 0);
                            if (go != null) break;
                        }
                    }
                    catch (System.Exception ex) { Plugin.Log.LogDebug("Photon " + id + ": " + ex.Message); }
                }
            }

            // Runs in single player, or on the master when every Photon id failed; a non-master
            // client gets null. The copy made here is not networked.
            if (go == null && (!IsMultiplayer() || IsMaster()))
            {
                var tpl = ShopRegistry.Alive(ShopRegistry.GetTemplate(item)) ?? ShopRegistry.Alive(ShopRegistry.VanillaPrefab);
                if (tpl != null) go = UnityEngine.Object.Instantiate(tpl, pos, rot);
            }
            if (go == null) return null;
            go.SetActive(true);
            ShopRegistry.ConvertToHealer(go, item);
            // Does nothing outside multiplayer, so single-player spawns skip the event.
            BroadcastConvert(go, item);
            return go;
        }

        internal static void BroadcastConvert(GameObject go, Item item)
        {
            if (go == null || item == null || !IsMultiplayer() || !IsMaster()) return;
            var pv = go.GetComponent<PhotonView>() ?? go.GetComponentInChildren<PhotonView>();
            if (pv == null) return;
            try
            {
                // Index order is fixed: view ID, display name, asset name. OnEvent reads the same
                // indices, and null names travel as empty strings.
                var data = new object[] { pv.ViewID, item.itemName ?? "", item.name ?? "" };
                // Goes only to the other clients, since the master already converted its own copy.
                // It is also kept in the room cache so players who join later receive it.
                var opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others, CachingOption = EventCaching.AddToRoomCache };
                PhotonNetwork.RaiseEvent(ConvertEvent, data, opts, SendOptions.SendReliable);
            }
            catch (System.Exception ex) { Plugin.Log.LogDebug("BroadcastConvert: " + ex.Message); }
        }

        internal static void BroadcastTank(EvtaviaRuntime rt)
        {
            if (rt == null || !IsMultiplayer() || !IsMaster()) return;
            var pv = rt.GetComponent<PhotonView>() ?? rt.GetComponentInChildren<PhotonView>();
            if (pv == null) return;
            try
            {
                var data = new object[] { pv.ViewID, rt.tankHp, rt.tankMax };
                // Tank events are not cached, so a late joiner gets levels at the next 2 s
                // broadcast.
                var opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(TankEvent, data, opts, SendOptions.SendReliable);
            }
            catch (System.Exception) { }
        }

        private static void OnEvent(EventData e)
        {
            try
            {
                if (e.Code == ConvertEvent)
                {
                    // Requiring the current master as sender stops any other client from
                    // triggering conversions or overwriting tank levels.
                    if (!FromMaster(e)) return;
                    var d = e.CustomData as object[];
                    if (d == null || d.Length < 3) return;
                    // Convert.ToInt32 accepts any boxed number; a non-numeric payload throws and
                    // is logged by the catch below.
                    int viewId = Convert.ToInt32(d[0]);
                    string itemName = d[1] is string s1 ? s1 : "";
                    string assetName = d[2] is string s2 ? s2 : "";
                    // Deferred to a coroutine because the view may not exist yet, for example when
                    // cached events replay on joining.
                    if (Plugin.Instance != null)
                        Plugin.Instance.StartCoroutine(ApplyConvert(viewId, itemName, assetName));
                }
                else if (e.Code == TankEvent)
                {
                    if (!FromMaster(e)) return;
                    var d = e.CustomData as object[];
                    if (d == null || d.Length < 3) return;
                    int viewId = Convert.ToInt32(d[0]);
                    int th = Convert.ToInt32(d[1]);
                    int tm = Convert.ToInt32(d[2]);
                    var pv = PhotonView.Find(viewId);
                    if (pv == null) return;
                    var rt = pv.GetComponent<EvtaviaRuntime>() ?? pv.GetComponentInChildren<EvtaviaRuntime>();
                    if (rt == null) return;
                    // The master's values replace the local ones outright before SyncBattery runs.
                    rt.tankHp = th; rt.tankMax = tm;
                    rt.SyncBattery();
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogDebug("EvtaviaNet event: " + ex.Message); }
        }

        private static bool FromMaster(EventData e)
        {
            var master = PhotonNetwork.MasterClient;
            // With no master, such as outside a room, every event is rejected.
            return master != null && e.Sender == master.ActorNumber;
        }

        private static IEnumerator ApplyConvert(int viewId, string itemName, string assetName)
        {
            // Up to 60 checks 0.1 s apart, about 6 s of scaled time. If the view appears but no
            // matching item is found, the loop ends with no conversion and no warning.
            for (int i = 0; i < 60; i++)
            {
                var pv = PhotonView.Find(viewId);
                if (pv != null)
                {
                    var item = ShopRegistry.FindEvtaviaItem(itemName, assetName);
                    if (item != null) ShopRegistry.ConvertToHealer(pv.gameObject, item);
                    yield break;
                }
                yield return new WaitForSeconds(0.1f);
            }
            Plugin.Log.LogWarning("Client never saw PhotonView " + viewId + " for " + itemName);
        }
    }
}
