/*
 * Runs the host's side of a session in the game's order and prints what the plug-in changed after
 * each step. Each step builds on the ones before it: from step 2 on, the tier items that Tier
 * looks up are expected in the item dictionary, and later steps reuse the healer and player made
 * earlier. Between actions, time is advanced with StandInEngine.Run and Frame, so timed behaviour
 * gets a chance to happen before each readout.
 */
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace EVTAVIA.HealerDrone.Example
{
    /// <summary>
    /// Plays the host's part in the order the game would and prints what the plug-in did: its log
    /// lines, and a short readout after each step.
    /// </summary>
    public static class Program
    {
        static void Step(string title) { Console.WriteLine(); Console.WriteLine("==== " + title + " ===="); }

        static void Readout(string text) { Console.WriteLine(">> " + text); }

        /// <summary>
        /// Builds the asset key "Item EVTAVIA " + name, which is the form the plug-in's injection
        /// produces ("Item " + tier.ItemName). The lookup has no fallback for a tier that was never
        /// injected.
        /// </summary>
        static Item Tier(string name) { return StatsManager.instance.itemDictionary["Item EVTAVIA " + name]; }

        /// <summary>
        /// Gives one readout line for a healer: its displayed name, its tank fill and its world
        /// position.
        /// </summary>
        static string Describe(EvtaviaRuntime healer)
        {
            ItemAttributes attrs = healer.GetComponent<ItemAttributes>();
            return "'" + attrs.itemName + "' tank " + healer.tankHp + "/" + healer.tankMax + " at " + healer.transform.position;
        }

        public static void Main()
        {
            Step("1. BepInEx loads the plug-in");
            GameHost.LoadPlugin();
            Readout("config " + BepInEx.Paths.ConfigPath + "/EVTAVIA.HealerDrone.cfg: HealAmount " + Plugin.HealAmount.Value
                + ", HealInterval " + Plugin.HealInterval.Value + ", InjectTiers " + Plugin.InjectShop.Value);

            Step("2. The game boots");
            StatsManager stats = GameHost.BootGame();
            Readout("items: " + string.Join(", ", stats.itemDictionary.Values.Select(i => i.itemName)));

            Step("3. The shop");
            var shelves = GameHost.EnterShop(8);
            foreach (ItemVolume shelf in shelves)
            {
                ItemAttributes a = shelf.itemAttributes;
                Readout(shelf.name + ": " + (a == null ? "empty" : "'" + a.itemName + "' price " + a.value
                    + (a.GetComponent<EvtaviaRuntime>() != null ? " (healer)" : "")));
            }

            Step("4. The cart");
            ShopManager shop = ShopManager.instance;
            // First throws if no shelf matches. This step therefore needs the shop to have shelved
            // both tiers and at least one non-EVTAVIA item among the eight shelves.
            ItemAttributes mv100 = shelves.Select(s => s.itemAttributes).First(a => a != null && a.item == Tier("MV-100"));
            ItemAttributes mv150 = shelves.Select(s => s.itemAttributes).First(a => a != null && a.item == Tier("MV-150"));
            ItemAttributes vanilla = shelves.Select(s => s.itemAttributes).First(a => a != null && !Plugin.IsEvtaviaItem(a.item));
            // MV-100 goes in twice so the readout shows how ShopUpdateCost totals a repeated
            // healer entry next to a single tier and a vanilla item.
            shop.shoppingList.AddRange(new[] { mv100, mv100, mv150, vanilla });
            SemiFunc.ShopUpdateCost();
            Readout("cart: MV-100 listed twice (" + mv100.value + "), MV-150 (" + mv150.value + "), " + vanilla.itemName + " (" + vanilla.value
                + ") -> totalCost " + shop.totalCost);

            Step("5. A level: the truck brings a bought MV-100; the player holds it and switches it on");
            GameHost.EnterLevel(Tier("MV-100"));
            // Single needs exactly one active healer. The plug-in's templates are inactive, and
            // FindObjectsOfType skips inactive objects, so only the truck's drone counts.
            EvtaviaRuntime healer = GameHost.Healers().Single();
            Readout("from the truck: " + Describe(healer));
            PlayerAvatar player = GameHost.MakePlayer(Vector3.zero, 40);
            var grabber = player.GetComponent<PhysGrabber>();
            // The drone is grabbed before it is toggled on. Three seconds then pass, so HP, tank
            // and HUD are read after the healer has been running.
            healer.GetComponent<PhysGrabObject>().GrabStarted(grabber);
            healer.GetComponent<ItemToggle>().ToggleItem(true);
            StandInEngine.Run(3f);
            Readout("player HP " + player.playerHealth.health + "/" + player.playerHealth.maxHealth + ", tank " + healer.tankHp + "/" + healer.tankMax
                + ", HUD '" + string.Join(" | ", StandInEngine.GuiLabels) + "'");
            var inventory = new GameObject("Inventory").AddComponent<Inventory>();
            var spot = new GameObject("Spot 0").AddComponent<InventorySpot>();
            // A frame lets the new Inventory and spot start up before the drone is equipped into
            // spot 0 and its battery state is read.
            StandInEngine.Frame();
            spot.EquipItem(healer.GetComponent<ItemEquippable>());
            Readout("inventory battery state (0..6): " + inventory.GetBatteryStateFromInventorySpot(0));
            spot.UnequipItem();

            Step("6. Medkits: the player lets go; packs of 50 and 100 lie beside the healer");
            // The drone is released first, then runs alone for a second, before the two packs are
            // dropped one unit to its right.
            healer.GetComponent<PhysGrabObject>().GrabEnded(grabber);
            StandInEngine.Run(1f);
            Vector3 beside = healer.transform.position + Vector3.right;
            ItemHealthPack pack50 = GameHost.DropPack(50, beside), pack100 = GameHost.DropPack(100, beside);
            StandInEngine.Run(2f);
            // Unity's overloaded == makes a destroyed pack compare equal to null, so only packs
            // still in the scene are listed.
            Readout("tank " + healer.tankHp + "/" + healer.tankMax + "; packs left: "
                + string.Join(", ", new[] { pack50, pack100 }.Where(p => p != null).Select(p => p.healAmount + " HP")));

            Step("7. Flight: the player walks 10 m away");
            // The player moves 10 m along x, and two seconds follow before the gap is printed to
            // two decimals.
            player.transform.position += new Vector3(10f, 0f, 0f);
            StandInEngine.Run(2f);
            Readout("drone to player: " + Vector3.Distance(healer.transform.position, player.transform.position).ToString("F2") + " m");

            Step("8. Spawns through R.A.M. and NoItemSpawnLimit");
            // The count is taken before spawning, so Skip(before) prints only healers beyond the
            // earlier count.
            int before = GameHost.Healers().Length;
            // MV-200 and a grenade go through R.A.M., and MV-50 goes through NoItemSpawnLimit at
            // (0, 0.5, -6). The grenade check below shows whether a non-EVTAVIA item still spawns
            // by R.A.M.'s usual path.
            RepoAdminMenu.Utils.ItemUtil.SpawnItem(Tier("MV-200"));
            RepoAdminMenu.Utils.ItemUtil.SpawnItem(GameHost.OtherItem);
            NoItemSpawnLimit.Patches.PunManagerPatch.SpawnItemAtPosition(Tier("MV-50"), new Vector3(0f, 0.5f, -6f));
            StandInEngine.Run(0.5f);
            foreach (EvtaviaRuntime h in GameHost.Healers().Skip(before)) Readout("new healer: " + Describe(h));
            Readout("R.A.M.'s grenade: " + (UnityEngine.Object.FindObjectsOfType<ItemAttributes>().Any(a => a.item == GameHost.OtherItem) ? "spawned as usual" : "missing"));

            Step("9. Multiplayer: the master spawns a healer; a client receives the events");
            GameHost.NewScene();
            StandInRoom.Join(1, 1);
            PlayerAvatar hurt = GameHost.MakePlayer(Vector3.zero, 70);
            RepoAdminMenu.Utils.ItemUtil.SpawnItem(Tier("MV-150"));
            StandInEngine.Frame();
            EvtaviaRuntime master = GameHost.Healers().Single();
            master.GetComponent<PhysGrabObject>().GrabStarted(hurt.GetComponent<PhysGrabber>());
            master.GetComponent<ItemToggle>().ToggleItem(true);
            StandInEngine.Run(2.5f);
            Readout("master: player HP " + hurt.playerHealth.health + ", healer " + Describe(master));
            // The events raised so far are copied into a list before the scene is cleared and the
            // room is rejoined, so the client side replays exactly these.
            var sent = StandInRoom.Raised.ToList();
            int viewId = master.GetComponent<PhotonView>().ViewID;
            Readout("master raised " + sent.Count + " events for view " + viewId);
            GameHost.NewScene();
            StandInRoom.Join(2, 1);
            // The client's copy is a plain heal drone that carries the master's view id and is
            // activated. The delivered events then have a matching view, and 1.5 s of running lets
            // the copy start before they arrive.
            GameObject copy = UnityEngine.Object.Instantiate(GameHost.HealItem.prefab, new Vector3(0f, 1f, 2f), Quaternion.identity);
            copy.GetComponent<PhotonView>().ViewID = viewId;
            copy.GetComponent<ItemAttributes>().item = GameHost.HealItem;
            copy.SetActive(true);
            StandInEngine.Run(1.5f);
            foreach (var e in sent) StandInRoom.Deliver(e);
            StandInEngine.Run(0.5f);
            // Prints every healer in the client's scene after the events and half a second of
            // running.
            foreach (EvtaviaRuntime h in GameHost.Healers()) Readout("client healer: " + Describe(h));
            StandInRoom.Leave();
        }
    }
}
