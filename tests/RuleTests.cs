/*
 * Covers the healer drone's rules: medkit pack choice, tier lookup by name, shop and spawn
 * conversion, healing and refilling limits, inventory battery state, toggle debounce, network
 * authority and null tolerance. xUnit builds a new RuleTests for every test, so the constructor's
 * World.Fresh call gives each test a new scene, an empty room and cleared raised events on top of
 * the plugin and game that load once. Each test sets up objects through GameHost, advances
 * StandInEngine by a frame or a span, then asserts on the resulting components and values.
 */
using System.Collections.Generic;
using System.Linq;
using EVTAVIA.HealerDrone.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace EVTAVIA.HealerDrone.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// World.Fresh writes a config with HealAmount set to 10 and boots the plugin only on its
        /// first call, then leaves the room, clears raised events and builds a new scene, so no
        /// test inherits another's objects.
        /// </summary>
        public RuleTests() { World.Fresh(); }

        /// <summary>
        /// Display name and asset name are set separately, so tier lookup can be checked against
        /// each one alone.
        /// </summary>
        static Item NamedItem(string itemName, string asset)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = itemName;
            item.name = asset;
            return item;
        }

        /// <summary>
        /// Each row pairs free room with the expected pack: 75 of room takes 50 rather than 100,
        /// and 24 is below every pack size, so the result is 0.
        /// </summary>
        [Theory]
        [InlineData(24, 0)]
        [InlineData(25, 25)]
        [InlineData(75, 50)]
        [InlineData(150, 100)]
        public void MedkitTable_PicksTheLargestPackThatFits(int room, int pack)
        {
            Assert.Equal(pack, MedkitTable.BestPackForRoom(room));
        }

        [Fact]
        public void MedkitTable_RefusesAPackThatDoesNotFitWholly_AndWritesTheTable()
        {
            // At 75/150 there are 75 of room, so a 100 pack does not fit wholly and gives nothing,
            // while a 50 pack fits and gives all 50. The table rows show the same choice: 75/150
            // picks 50 and ends at 125/150, and 40/50 has only 10 of room, so it waits.
            Assert.False(MedkitTable.CanSip(75, 150, 100));
            Assert.Equal(0, MedkitTable.Give(75, 150, 100));
            Assert.Equal(50, MedkitTable.Give(75, 150, 50));
            string table = MedkitTable.BuildTableMarkdown();
            Assert.Contains("| 75/150 | 75 | 50 | 125/150 |", table);
            Assert.Contains("| 40/50 | 10 | — | wait |", table);
        }

        [Fact]
        public void Tiers_AreTakenFromEitherName_IgnoringCase()
        {
            // The tier may sit in either name and in any case; null or a name with no tier falls
            // back to MV-50, and IsEvtaviaItem is false for the plain heal drone and for null.
            Assert.Equal("MV-150", Plugin.GetTier(NamedItem("EVTAVIA MV-150", "x")).Name);
            Assert.Equal("MV-200", Plugin.GetTier(NamedItem("Thing", "Item evtavia mv-200")).Name);
            Assert.Equal("MV-50", Plugin.GetTier(null).Name);
            Assert.Equal("MV-50", Plugin.GetTier(NamedItem("Heal Drone", "Item Drone Heal")).Name);
            Assert.True(Plugin.IsEvtaviaItem(NamedItem("Drone", "Item mv-100")));
            Assert.False(Plugin.IsEvtaviaItem(NamedItem("Heal Drone", "Item Drone Heal")));
            Assert.False(Plugin.IsEvtaviaItem(null));
        }

        [Fact]
        public void InjectTiersOff_LeavesTheItemListAlone()
        {
            // The booted StatsManager and the InjectShop setting are restored in finally, so later
            // tests keep the injected tiers even if an assert here fails.
            StatsManager booted = StatsManager.instance;
            Plugin.InjectShop.Value = false;
            try
            {
                var other = new GameObject("Stats").AddComponent<StatsManager>();
                other.itemFolder.Add(GameHost.HealItem);
                StandInEngine.Frame();
                // With injection off, the dictionary holds only the heal drone's own key and no
                // tier keys.
                Assert.Equal(new[] { "Item Drone Heal" }, other.itemDictionary.Keys.ToArray());
            }
            finally
            {
                Plugin.InjectShop.Value = true;
                StatsManager.instance = booted;
            }
        }

        [Fact]
        public void Cart_ConvertsAnUnconvertedEvtaviaRow_BeforePricingIt()
        {
            // The row is a plain heal drone prefab that only carries an MV-150 name.
            // ShopUpdateCost must therefore bind it to the MV-150 tier before the total is
            // computed.
            GameHost.EnterShop(0);
            GameObject row = Object.Instantiate(GameHost.HealItem.prefab);
            row.SetActive(true);
            ItemAttributes attrs = row.GetComponent<ItemAttributes>();
            attrs.item = GameHost.HealItem;
            attrs.itemName = "EVTAVIA MV-150";
            ShopManager.instance.shoppingList.Add(attrs);
            SemiFunc.ShopUpdateCost();
            Assert.Same(World.Tier("MV-150"), row.GetComponent<EvtaviaRuntime>().boundItem);
            Assert.Equal(128000, ShopManager.instance.totalCost);
        }

        [Fact]
        public void Shop_CullsASecondCopyOfATierOnTheShelves()
        {
            // An MV-50 copy is placed on an extra shelf. After the run there must be exactly one
            // healer per tier, and the original shelf item must survive, which Unity's == null
            // checks.
            var shelves = GameHost.EnterShop(8);
            ItemAttributes mv50 = shelves.First(s => s.itemAttributes.item == World.Tier("MV-50")).itemAttributes;
            var free = new GameObject("Extra Shelf").AddComponent<ItemVolume>();
            Object.Instantiate(mv50.gameObject, free.transform);
            StandInEngine.Run(0.2f);
            Assert.Equal(Plugin.Tiers.Length, GameHost.Healers().Length);
            Assert.False(mv50 == null);
        }

        [Fact]
        public void SpawnItemAndAddingItem_TurnEvtaviaDronesIntoHealers()
        {
            // Both spawn routes are covered: SpawnItem into a volume, and AddingItem by asset name
            // on a bare heal drone instance.
            GameHost.EnterLevel();
            var volume = new GameObject("Volume").AddComponent<ItemVolume>();
            PunManager.instance.SpawnItem(World.Tier("MV-150"), volume);
            StandInEngine.Frame();
            Assert.Same(World.Tier("MV-150"), volume.itemAttributes.GetComponent<EvtaviaRuntime>().boundItem);

            GameObject bare = Object.Instantiate(GameHost.HealItem.prefab);
            PunManager.instance.AddingItem("Item EVTAVIA MV-200", 0, 0, bare.GetComponent<ItemAttributes>());
            Assert.Same(World.Tier("MV-200"), bare.GetComponent<EvtaviaRuntime>().boundItem);
        }

        [Fact]
        public void Heal_NotInTheShop_NorOnAShelf()
        {
            // The healer stays on its shop shelf while held and switched on. The player's 30
            // health and the full 100 tank must stay unchanged.
            var shelves = GameHost.EnterShop(8);
            EvtaviaRuntime healer = shelves.First(s => s.itemAttributes.item == World.Tier("MV-100")).itemAttributes.GetComponent<EvtaviaRuntime>();
            PlayerAvatar player = GameHost.MakePlayer(healer.transform.position, 30);
            World.Hold(healer, player);
            World.SwitchOn(healer);
            StandInEngine.Run(1f);
            Assert.Equal(30, player.playerHealth.health);
            Assert.Equal(100, healer.tankHp);
        }

        [Fact]
        public void Refill_LeavesPacksInAnInventoryAndUnsoldInTheShop()
        {
            // The healer spawned through the admin menu is the only one outside an ItemVolume. One
            // pack is equipped, so it counts as carried, and the other is parented under a shelf.
            // Neither may be used, and the tank stays at 10.
            var shelves = GameHost.EnterShop(8);
            GameHost.MakePlayer(Vector3.zero, 100);
            RepoAdminMenu.Utils.ItemUtil.SpawnItem(World.Tier("MV-100"));
            StandInEngine.Frame();
            EvtaviaRuntime healer = GameHost.Healers().Single(h => h.GetComponentInParent<ItemVolume>() == null);
            healer.tankHp = 10;
            World.SwitchOn(healer);
            ItemHealthPack carried = GameHost.DropPack(50, healer.transform.position);
            carried.GetComponent<ItemEquippable>().isEquipped = true;
            ItemHealthPack unsold = GameHost.DropPack(25, healer.transform.position);
            unsold.transform.SetParent(shelves[7].transform, true);
            StandInEngine.Run(1f);
            Assert.Equal(10, healer.tankHp);
            Assert.False(carried.used || unsold.used);
        }

        [Fact]
        public void InventoryState_IsClamped_AndANegativeVanillaAnswerIsLeftAlone()
        {
            // A tank of 250 is over capacity, so the reported state is clamped to 6. Once
            // ItemBattery is removed, the vanilla answer of -1 passes through untouched.
            EvtaviaRuntime healer = World.LevelHealer("MV-100", 100, out PlayerAvatar player);
            var inventory = new GameObject("Inventory").AddComponent<Inventory>();
            var spot = new GameObject("Spot").AddComponent<InventorySpot>();
            spot.EquipItem(healer.GetComponent<ItemEquippable>());
            healer.tankHp = 250;
            Assert.Equal(6, inventory.GetBatteryStateFromInventorySpot(0));
            Object.DestroyImmediate(healer.GetComponent<ItemBattery>());
            Assert.Equal(-1, inventory.GetBatteryStateFromInventorySpot(0));
        }

        [Fact]
        public void Toggle_IgnoresAnOffBounceRightAfterOn_ButNotLater()
        {
            // An off arriving 0.2 after on is treated as a bounce and ignored. After a further
            // second the same off takes effect.
            EvtaviaRuntime healer = World.LevelHealer("MV-100", 100, out PlayerAvatar player);
            ItemToggle toggle = healer.GetComponent<ItemToggle>();
            toggle.ToggleItem(true);
            StandInEngine.Run(0.2f);
            toggle.ToggleItem(false);
            Assert.True(toggle.toggleState);
            Assert.True(healer.IsActivated());
            StandInEngine.Run(1f);
            toggle.ToggleItem(false);
            Assert.False(toggle.toggleState);
            Assert.False(healer.IsActivated());
        }

        [Fact]
        public void Net_IgnoresEventsFromANonMaster()
        {
            // ViewID 4242 ties the delivered events to this copy. Sender 3 is ignored and sender 1
            // is obeyed, for both the convert event and the tank event.
            StandInRoom.Join(2, 1);
            GameObject copy = Object.Instantiate(GameHost.HealItem.prefab);
            copy.GetComponent<PhotonView>().ViewID = 4242;
            copy.SetActive(true);
            StandInEngine.Run(1.5f);
            var convert = new object[] { 4242, "EVTAVIA MV-100", "Item EVTAVIA MV-100" };
            StandInRoom.Deliver(EvtaviaNet.ConvertEvent, convert, 3);
            StandInEngine.Run(0.2f);
            Assert.Null(copy.GetComponent<EvtaviaRuntime>());
            StandInRoom.Deliver(EvtaviaNet.ConvertEvent, convert, 1);
            StandInEngine.Run(0.2f);
            EvtaviaRuntime healer = copy.GetComponent<EvtaviaRuntime>();
            StandInRoom.Deliver(EvtaviaNet.TankEvent, new object[] { 4242, 5, 100 }, 3);
            Assert.Equal(100, healer.tankHp);
            StandInRoom.Deliver(EvtaviaNet.TankEvent, new object[] { 4242, 5, 100 }, 1);
            Assert.Equal(5, healer.tankHp);
        }

        [Fact]
        public void ShopRegistry_ToleratesNull_AndRepeats()
        {
            // Every ShopRegistry entry point is called with null and must return without throwing,
            // and the two lookups must return null.
            ShopRegistry.TryInject(null);
            ShopRegistry.ConvertToHealer(null, null);
            ShopRegistry.AddToShop(null);
            ShopRegistry.NoteVolume(null);
            ShopRegistry.SnapshotFrom(null);
            ShopRegistry.ClampShopCaps(null);
            ShopRegistry.BindValueRange(null);
            ShopRegistry.ApplyTierPrice(null, true);
            ShopRegistry.BindLivePrefabs(null);
            ShopRegistry.BindSpawned(null, null);
            ShopRegistry.SpawnInWorld(null);
            ShopRegistry.StripForeignDroneLogic(null);
            ShopRegistry.PatchNoItemSpawnLimit(null);
            Assert.Null(ShopRegistry.GetTemplate(null));
            Assert.Null(ShopRegistry.FindEvtaviaItem(null, null));

            // Injecting a second time must neither add dictionary entries nor replace the existing
            // tier items.
            int known = StatsManager.instance.itemDictionary.Count;
            Item mv100 = World.Tier("MV-100");
            ShopRegistry.TryInject(StatsManager.instance);
            Assert.Equal(known, StatsManager.instance.itemDictionary.Count);
            Assert.Same(mv100, World.Tier("MV-100"));

            // Converting the same object twice must leave exactly one runtime and one visual
            // component.
            GameObject drone = Object.Instantiate(GameHost.HealItem.prefab);
            ShopRegistry.ConvertToHealer(drone, mv100);
            ShopRegistry.ConvertToHealer(drone, mv100);
            Assert.Single(drone.GetComponents<EvtaviaRuntime>());
            Assert.Single(drone.GetComponents<EvtaviaVisual>());

            GameHost.EnterShop(0);
            // MV-100 is added to the potential items twice. After AddToShop only one entry for it
            // may remain.
            ShopManager.instance.potentialItems.AddRange(new List<Item> { mv100, mv100 });
            ShopRegistry.ClampShopCaps(null);
            ShopRegistry.AddToShop(ShopManager.instance);
            Assert.Single(ShopManager.instance.potentialItems, i => i == mv100);
        }
    }
}
