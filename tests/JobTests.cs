using System;
using System.IO;
using System.Linq;
using EVTAVIA.HealerDrone.Example;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EVTAVIA.HealerDrone.Tests
{
    /// <summary>One test a job, through the plug-in as BepInEx and the game drive it.</summary>
    public class JobTests
    {
        public JobTests() { World.Fresh(); }

        [Fact]
        public void Load_ReadsTheConfig_AppliesEveryPatch_AndWritesTheRefillTable()
        {
            // After loading, Plugin.HealAmount must already hold World.EditedHealAmount, and the
            // file check further down wants that same number on the HealAmount line.
            Assert.Equal(World.EditedHealAmount, Plugin.HealAmount.Value);
            string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "EVTAVIA.HealerDrone.cfg"));
            // Each of these nine keys must appear as "key = ", the form BepInEx uses to write a
            // config entry, so a key missing from the written file fails here.
            foreach (string key in new[] { "TouchRange", "HealInterval", "HealAmount", "MedkitRestore", "SipCriticalPercent",
                         "InjectTiers", "EnableHealDiag", "PlayVanillaHealEffect", "AllowCrystalCharge" })
                Assert.Contains(key + " = ", cfg);
            Assert.Contains("HealAmount = " + World.EditedHealAmount, cfg);
            Assert.True(World.Logged("EVTAVIA Healer Drone 1.8.68 loaded."));
            // Any logged "Skipped patch" line fails the test, so this holds the load to applying
            // its patches.
            Assert.False(World.Logged("Skipped patch"));
            Assert.True(World.Logged("Hooked R.A.M."));
            Assert.True(World.Logged("EVTAVIA ShopHost created"));
            // The first retry step runs at Start: it hooks NoItemSpawnLimit and readies Compat.
            Assert.True(World.Logged("Hooked NoItemSpawnLimit"));
            Assert.True(World.Logged("Compat ready"));
            Assert.True(World.Logged("# EVTAVIA refill table"));
            // The refill table is read back from MyDocuments/EVTAVIA/REFILL-TABLE.md, and it must
            // have a section for the MV-150 with its 150 HP tank.
            string table = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "EVTAVIA", "REFILL-TABLE.md");
            Assert.Contains("## MV-150 (tank 150 HP)", File.ReadAllText(table));
        }

        [Fact]
        public void Tiers_AreInTheItemList_AndInRamsMenu()
        {
            // R.A.M. cached its menu before the tiers came; the next level change adds them.
            RepoAdminMenu.Utils.ItemUtil.GetItems().RemoveAll(Plugin.IsEvtaviaItem);
            GameHost.EnterLevel();
            foreach (Tier tier in Plugin.Tiers)
            {
                // Each tier's Item must be found by reference in R.A.M.'s list again after
                // EnterLevel, and it must carry the name the tier declares.
                Item item = World.Tier(tier.Name);
                Assert.Equal(tier.ItemName, item.itemName);
                Assert.Contains(item, RepoAdminMenu.Utils.ItemUtil.GetItems());
            }
        }

        [Fact]
        public void Shop_PutsEachTierOnceOnAFreeShelf_AsAPricedHealer()
        {
            var shelves = GameHost.EnterShop(8);
            var healers = GameHost.Healers();
            Assert.Equal(Plugin.Tiers.Length, healers.Length);
            foreach (Tier tier in Plugin.Tiers)
            {
                // Single throws if a tier's item sits on no shelf or on two, so this checks that
                // each tier is placed exactly once.
                ItemVolume shelf = shelves.Single(s => s.itemAttributes != null && s.itemAttributes.item == World.Tier(tier.Name));
                ItemAttributes attrs = shelf.itemAttributes;
                Assert.NotNull(attrs.GetComponent<EvtaviaRuntime>());
                Assert.True(attrs.transform.IsChildOf(shelf.transform));
                // The shelf label is the item name, two spaces, then the full tank twice. This is
                // the same form as the level drone's label checked in the next test.
                Assert.Equal(tier.ItemName + "  " + tier.TankHp + "/" + tier.TankHp + "HP", attrs.itemName);
                // The shelf price must be the tier's PriceMid.
                Assert.Equal(tier.PriceMid, attrs.value);
            }
            // The rest of the shelves hold what the game's own populate put there.
            Assert.Equal(4, shelves.Count(s => s.itemAttributes != null && !Plugin.IsEvtaviaItem(s.itemAttributes.item)));
        }

        [Fact]
        public void Cart_CountsARepeatedHealerRowOnce_AndNegativeValuesAsZero()
        {
            var shelves = GameHost.EnterShop(8);
            // Returns the first shelved item that passes the filter, skipping empty shelves.
            ItemAttributes Shelved(Func<Item, bool> which) => shelves.Select(s => s.itemAttributes).First(a => a != null && which(a.item));
            ItemAttributes mv100 = Shelved(i => i == World.Tier("MV-100"));
            ItemAttributes mv150 = Shelved(i => i == World.Tier("MV-150"));
            ItemAttributes vanilla = Shelved(i => !Plugin.IsEvtaviaItem(i));
            vanilla.value = -500;
            ShopManager.instance.shoppingList.AddRange(new[] { mv100, mv100, mv150, vanilla });
            SemiFunc.ShopUpdateCost();
            // The cart holds the same mv100 reference twice, then mv150, then an item valued at
            // -500. The expected 82000 + 128000 is one MV-100 and one MV-150: the repeated
            // reference counts once, and the negative value adds nothing rather than taking 500
            // off.
            Assert.Equal(82000 + 128000, ShopManager.instance.totalCost);
            // A second MV-100 healer in the cart is its own row and costs its own price.
            ShopManager.instance.shoppingList.Add(UnityEngine.Object.Instantiate(mv100.gameObject).GetComponent<ItemAttributes>());
            SemiFunc.ShopUpdateCost();
            // The instantiated copy is a different ItemAttributes, so the total is 2 * 82000 +
            // 128000 = 292000.
            Assert.Equal(2 * 82000 + 128000, ShopManager.instance.totalCost);
        }

        [Fact]
        public void TruckDrone_BecomesANamedHealer_WithTheStockDroneLogicOff()
        {
            // The second argument is the holder's starting health, as the heal test's later assert
            // of 45 plus one heal shows.
            EvtaviaRuntime healer = World.LevelHealer("MV-100", 50, out PlayerAvatar player);
            ItemAttributes attrs = healer.GetComponent<ItemAttributes>();
            Assert.Equal("EVTAVIA MV-100  100/100HP", attrs.itemName);
            Assert.Same(EvtaviaIcon.Sprite, attrs.icon);
            Assert.NotNull(healer.GetComponent<EvtaviaVisual>());
            World.SwitchOn(healer);
            // After two seconds switched on, every piece of the stock drone behaviour checked
            // below must be off: no magnet, no player targeting, no line, and no Attached state.
            StandInEngine.Run(2f);
            ItemDrone drone = healer.GetComponent<ItemDrone>();
            Assert.False(drone.magnetActive);
            Assert.False(drone.targetPlayers);
            Assert.False(drone.lineBetweenTwoPoints.enabled);
            Assert.NotEqual(ItemDrone.State.Attached, drone.currentState);
            // Looking at it relabels a stale drone prompt, and leaves another item's prompt alone.
            var prompt = new GameObject("Prompt").AddComponent<TMPro.TMP_Text>();
            prompt.text = "DRONE HEAL [E]";
            var feather = new GameObject("Feather Drone").AddComponent<ItemAttributes>();
            var featherText = new GameObject("Feather Prompt").AddComponent<TMPro.TMP_Text>();
            featherText.transform.SetParent(feather.transform, false);
            featherText.text = "FEATHER DRONE [E]";
            // ShowInfo is called on each of 15 frames, as looking at the item would. The loose
            // prompt becomes the healer label with its [E] kept, while the prompt parented under
            // another item keeps its own text.
            for (int i = 0; i < 15; i++) { attrs.ShowInfo(); StandInEngine.Frame(); }
            Assert.Equal("EVTAVIA MV-100  100/100HP [E]", prompt.text);
            Assert.Equal("FEATHER DRONE [E]", featherText.text);
        }

        [Fact]
        public void Heal_GivesTheHolderTheLeastOfAmountMissingAndTank_FromTheTank()
        {
            EvtaviaRuntime healer = World.LevelHealer("MV-50", 45, out PlayerAvatar player);
            World.Hold(healer, player);
            World.SwitchOn(healer);
            // One HealInterval plus 0.05 s leaves room for exactly one heal, so health rises and
            // the tank falls by one World.EditedHealAmount each.
            StandInEngine.Run(Plugin.HealInterval.Value + 0.05f);
            Assert.Equal(45 + World.EditedHealAmount, player.playerHealth.health);
            Assert.Equal(50 - World.EditedHealAmount, healer.tankHp);
            // Ticks go on until the tank is empty: 45 + 50 = 95 HP, short of full.
            StandInEngine.Run(3f);
            // 55 HP missing, but the 50 HP tank runs dry first.
            Assert.Equal(95, player.playerHealth.health);
            Assert.Equal(0, healer.tankHp);
        }

        [Fact]
        public void Refill_TakesTheLargestGroundPackThatFitsWholly()
        {
            EvtaviaRuntime healer = World.LevelHealer("MV-100", 100, out PlayerAvatar player);
            // A tank at 40 of 100 has 60 HP of room. The 50 pack fits wholly and the 100 pack does
            // not, so the tank ends at 40 + 50 = 90. The 50 pack then compares equal to null, as a
            // destroyed Unity object does, and the 100 pack stays unused.
            healer.tankHp = 40;
            World.SwitchOn(healer);
            StandInEngine.Frame();
            ItemHealthPack pack50 = GameHost.DropPack(50, healer.transform.position);
            ItemHealthPack pack100 = GameHost.DropPack(100, healer.transform.position);
            StandInEngine.Run(1.5f);
            Assert.Equal(90, healer.tankHp);
            Assert.True(pack50 == null);
            Assert.False(pack100 == null);
            Assert.False(pack100.used);
        }

        [Fact]
        public void Flight_SnapsBesideTheNearestPlayer_WhenFarAway()
        {
            EvtaviaRuntime healer = World.LevelHealer("MV-100", 100, out PlayerAvatar player);
            World.SwitchOn(healer);
            StandInEngine.Run(1f);
            // The player jumps 10 m along x. Within 0.1 s the healer must already be 1 to 5.5 m
            // from them, which it can only reach by snapping beside them.
            player.transform.position += new Vector3(10f, 0f, 0f);
            StandInEngine.Run(0.1f);
            float distance = Vector3.Distance(healer.transform.position, player.transform.position);
            Assert.InRange(distance, 1f, 5.5f);
        }

        [Fact]
        public void TankReadouts_DriveTheInventoryStateSpotBarAndHud()
        {
            EvtaviaRuntime healer = World.LevelHealer("MV-100", 100, out PlayerAvatar player);
            // The battery UI, inventory and inventory spot are made by hand, so the healer's
            // readouts have something to drive.
            var battery = new GameObject("Battery UI").AddComponent<BatteryUI>();
            var inventory = new GameObject("Inventory").AddComponent<Inventory>();
            var spot = new GameObject("Spot").AddComponent<InventorySpot>();
            healer.tankHp = 50;
            World.Hold(healer, player);
            StandInEngine.Run(0.5f);
            // A held tank at 50 of 100 draws this label through GUI.Label, and the ordinary
            // battery UI is hidden.
            Assert.Contains("TANK 50/100 HP", StandInEngine.GuiLabels);
            Assert.True(battery.hidden);
            spot.EquipItem(healer.GetComponent<ItemEquippable>());
            StandInEngine.Run(0.5f);
            Assert.Equal(3, inventory.GetBatteryStateFromInventorySpot(0));
            var bars = spot.batteryVisualLogic.bars.Select(b => b.GetComponent<RawImage>()).ToList();
            Assert.Equal(EvtaviaRuntime.TankBarCount, bars.Count);
            // A bar counts as lit when its alpha is above 0.5, and a half tank lights five bars.
            Assert.Equal(5, bars.Count(b => b.color.a > 0.5f));
            // Once the healer is let go and out of the inventory, an ordinary battery shows again.
            spot.UnequipItem();
            // Ending the grab after unequipping leaves the healer neither held nor in the
            // inventory. The torch with an ItemBattery then has to bring the normal battery
            // readout back at scale one with some bars shown.
            healer.GetComponent<PhysGrabObject>().GrabEnded(player.GetComponent<PhysGrabber>());
            var torch = new GameObject("Torch").AddComponent<PhysGrabObject>();
            torch.gameObject.AddComponent<ItemBattery>();
            torch.GrabStarted(player.GetComponent<PhysGrabber>());
            StandInEngine.Run(0.5f);
            Assert.False(battery.hidden);
            Assert.Equal(Vector3.one, battery.transform.localScale);
            Assert.True(battery.batteryVisualLogic.gameObject.activeSelf);
            Assert.True(battery.batteryVisualLogic.bars.Count(b => b.GetComponent<RawImage>().enabled) > 0);
        }

        [Fact]
        public void Visual_BuildsTheModel_SpinsRotorsWhenOn_GlowsOnHeal_AndShowsThePips()
        {
            EvtaviaRuntime healer = World.LevelHealer("MV-100", 60, out PlayerAvatar player);
            Transform root = healer.transform.Find("MV_Root");
            Assert.NotNull(root);
            // Every renderer whose name does not start with MV_ must be disabled, so only the
            // built model draws.
            Assert.All(healer.GetComponentsInChildren<Renderer>(true).Where(r => !r.name.StartsWith("MV_")), r => Assert.False(r.enabled));
            Transform rotor = root.GetComponentsInChildren<Transform>(true).First(t => t.name == "MV_Rotor");
            Quaternion still = rotor.localRotation;
            StandInEngine.Run(0.2f);
            // While the healer is switched off, 0.2 s of frames must leave the rotor's rotation
            // untouched.
            Assert.Equal(still, rotor.localRotation);
            World.Hold(healer, player);
            World.SwitchOn(healer);
            StandInEngine.Run(Plugin.HealInterval.Value + 0.05f);
            Assert.NotEqual(still, rotor.localRotation);
            Light cross = root.GetComponentsInChildren<Light>(true).Single();
            // Right after the heal, the model's single Light must read 1.55. Single fails if the
            // model has no light or more than one.
            Assert.Equal(1.55f, cross.intensity);
            // Tank 90/100: nine of the ten pips lit.
            var pips = root.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name.StartsWith("MV_Pip")).ToList();
            Material lit = pips[0].sharedMaterial;
            // The first pip's material is taken as the lit one, and nine pips must share it.
            Assert.Equal(9, pips.Count(p => p.sharedMaterial == lit));
        }

        [Fact]
        public void Multiplayer_ClientConvertsTheMastersViewAndShowsItsTank()
        {
            StandInRoom.Join(1, 1);
            PlayerAvatar player = GameHost.MakePlayer(Vector3.zero, 80);
            RepoAdminMenu.Utils.ItemUtil.SpawnItem(World.Tier("MV-150"));
            StandInEngine.Frame();
            EvtaviaRuntime master = GameHost.Healers().Single();
            World.Hold(master, player);
            World.SwitchOn(master);
            StandInEngine.Run(2.5f);
            // The MV-150 starts full, so a tank of 130 means 20 HP went to the 80 HP player in 2.5
            // s.
            Assert.Equal(130, master.tankHp);
            int viewId = master.GetComponent<PhotonView>().ViewID;
            // The master's raised events are copied before NewScene, to be replayed on the client
            // side later.
            var sent = StandInRoom.Raised.ToList();

            GameHost.NewScene();
            StandInRoom.Join(2, 1);
            GameObject copy = UnityEngine.Object.Instantiate(GameHost.HealItem.prefab);
            copy.GetComponent<PhotonView>().ViewID = viewId;
            copy.SetActive(true);
            StandInEngine.Run(1.5f);
            // A copy with the master's ViewID stays unconverted until the recorded events arrive,
            // even after 1.5 s of frames.
            Assert.Null(copy.GetComponent<EvtaviaRuntime>());
            sent.ForEach(StandInRoom.Deliver);
            StandInEngine.Run(0.2f);
            EvtaviaRuntime client = copy.GetComponent<EvtaviaRuntime>();
            // Delivering the master's events binds the copy to the MV-150 item, with the master's
            // tank of 130 out of 150.
            Assert.Same(World.Tier("MV-150"), client.boundItem);
            Assert.Equal(130, client.tankHp);
            Assert.Equal(150, client.tankMax);
        }

        [Fact]
        public void Ram_SpawnsEvtaviaItemsAsHealers_AndOtherItemsAsUsual()
        {
            GameHost.MakePlayer(Vector3.zero, 100);
            RepoAdminMenu.Utils.ItemUtil.SpawnItem(World.Tier("MV-200"));
            RepoAdminMenu.Utils.ItemUtil.SpawnItem(GameHost.OtherItem);
            StandInEngine.Frame();
            var spawned = UnityEngine.Object.FindObjectsOfType<ItemAttributes>();
            // Exactly two items exist: the EVTAVIA item spawned as a healer bound to MV-200, and
            // the other item spawned plainly.
            Assert.Equal(2, spawned.Length);
            Assert.Same(World.Tier("MV-200"), spawned.Single(a => a.GetComponent<EvtaviaRuntime>() != null).item);
            Assert.Single(spawned, a => a.item == GameHost.OtherItem);
        }

        [Fact]
        public void NoItemSpawnLimit_SpawnsEvtaviaItemsAsHealers_AndOtherItemsAsUsual()
        {
            var at = new Vector3(2f, 0.5f, -6f);
            NoItemSpawnLimit.Patches.PunManagerPatch.SpawnItemAtPosition(World.Tier("MV-50"), at);
            NoItemSpawnLimit.Patches.PunManagerPatch.SpawnItemAtPosition(GameHost.OtherItem, at);
            StandInEngine.Frame();
            var spawned = UnityEngine.Object.FindObjectsOfType<ItemAttributes>();
            Assert.Equal(2, spawned.Length);
            EvtaviaRuntime healer = spawned.Single(a => a.GetComponent<EvtaviaRuntime>() != null).GetComponent<EvtaviaRuntime>();
            Assert.Same(World.Tier("MV-50"), healer.boundItem);
            // The healer must stand exactly where SpawnItemAtPosition was told to put it.
            Assert.Equal(at, healer.transform.position);
            Assert.Single(spawned, a => a.item == GameHost.OtherItem);
        }
    }
}
