/*
 * Sends console commands through Core.Run and checks both the answer line each command logs and
 * the state it changed on the player, the cheats manager, the inventory, the persistent state or
 * the settings. Tests that act on the player first start a fresh playable level with Core.Play,
 * while tests that only need the managers call Game.Boot. Player, cheats and settings are read
 * through the static GameManager, so tests that switch a mode on switch it off again before they
 * end.
 */
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Players;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The console commands that change the player, the inventory and the game's values.</summary>
    public class ConsoleCommandGameTests
    {
        /// <summary>
        /// Read through GameManager on every use, so after Core.Play it is the new level's player
        /// and not one kept from an earlier test.
        /// </summary>
        private static PlayerEntity Player => GameManager.Player;

        /// <summary>
        /// Fails the test when no entity type has the id, and the cast throws if the id names an
        /// entity that is not an inventory item.
        /// </summary>
        private static InventoryItemConfig ItemType(string id)
        {
            Assert.True(EntityManager.TryFindEntityType(id, out EntityConfig config));
            return (InventoryItemConfig)config;
        }

        [Fact]
        public void GodAndLifeCommands()
        {
            Core.Play();
            Assert.Equal("God mode has been set to 'True'", Core.Run("GOD"));
            Assert.True(Player.Health.Invulnerable);
            Assert.Equal("God mode has been set to 'False'", Core.Run("GOD 0"));
            Assert.False(Player.Health.Invulnerable);
            Assert.Equal("Input 'always' is not a recognizable value.", Core.Run("GOD always"));

            Assert.Equal("Setting player health to '40'.", Core.Run("LIFE 40"));
            // With no amount LIFE reports health as amount/maximum (percent), so 40 of 100 reads
            // '40/100 (40%)'.
            Assert.Equal("Player health is '40/100 (40%)'.", Core.Run("LIFE"));
            // The amount that cannot be read leaves health at the 40 set before, as the next line
            // checks.
            Assert.Equal("Input 'lots' could not be read.", Core.Run("LIFE lots"));
            Assert.Equal(40, Player.Health.LifeAmount);
        }

        [Fact]
        public void NoclipGhostAndNotargetCommands()
        {
            Core.Play();
            Assert.Equal("Noclip has been set to 'True'.", Core.Run("NOCLIP"));
            Assert.True(Player.movement.InNoclip);
            Assert.Equal("Notarget has been set to 'True'", Core.Run("NOTARGET 1"));
            Assert.True(Player.noTarget);

            // ghost switches both off unless one of them is off
            Assert.Equal("Ghost has been set to 'False'.", Core.Run("GHOST"));
            Assert.False(Player.movement.InNoclip);
            Assert.False(Player.noTarget);
            Assert.Equal("Ghost has been set to 'True'.", Core.Run("GHOST"));
            Assert.True(Player.movement.InNoclip && Player.noTarget);
            // Leaves noclip and notarget off at the end.
            Core.Run("GHOST 0");
        }

        [Fact]
        public void ThiefCommandSilencesAndHidesPlayer()
        {
            Core.Play();
            // One command sets three flags at once (the cheats manager's, the player's
            // invisibility and the interaction's), and the second THIEF clears all three together.
            Assert.Equal("Thief mode has been set to 'True'", Core.Run("THIEF"));
            Assert.True(GameManager.CheatsManager.ThiefMode);
            Assert.True(Player.Invisible);
            Assert.True(Player.Interact.thief);
            Assert.Equal("Thief mode has been set to 'False'", Core.Run("THIEF"));
            Assert.False(GameManager.CheatsManager.ThiefMode || Player.Invisible || Player.Interact.thief);
        }

        [Fact]
        public void InfiniteAmmoNeedsCheats()
        {
            Game.Boot();
            // Cheats are switched off first, so the refusal below holds whatever an earlier test
            // left on.
            Core.Run("CHEATS 0");
            Assert.Equal("Cheats are disabled. Enter 'CHEATS 1' to enable them.", Core.Run("INFINITE ammo"));
            Assert.False(GameManager.CheatsManager.InfiniteAmmo);

            Assert.Equal("Cheats mode has been set to 'True'.", Core.Run("CHEATS 1"));
            Assert.Equal("Infinite ammo has been set to 'True'", Core.Run("INFINITE ammo"));
            Assert.True(GameManager.CheatsManager.InfiniteAmmo);
            // The subject is read without regard to case: 'ammo' and 'AMMO' name the same switch.
            Assert.Equal("Infinite ammo has been set to 'False'", Core.Run("INFINITE AMMO 0"));
            Assert.Equal("Input 'health' is not a recognizable value.", Core.Run("INFINITE health"));
            Assert.Equal("Input 'yes' is not a recognizable value.", Core.Run("CHEATS yes"));
            // Cheats go off again, so other tests do not start with them on.
            Core.Run("CHEATS 0");
        }

        [Fact]
        public void GiveAddsItemsToTheLuggage()
        {
            Core.Play();
            Assert.Equal("Player has received 3 of 'item_bandage'.", Core.Run("GIVE item_bandage 3"));
            // Receiving an item leaves the player with a luggage case.
            Assert.True(Player.Equipment.HasLuggageCase);
            Assert.Equal(3, Player.Equipment.Inventory.GetItemQuantity(ItemType("item_bandage")));

            // a pickup gives its item, with the quantity on the pickup
            Assert.Equal("Player has received 1 of 'pickup_ammo_pistol'.", Core.Run("GIVE pickup_ammo_pistol"));
            // The answer counts one pickup, while the inventory counts the 6 rounds that pickup
            // carries.
            Assert.Equal(6, Player.Equipment.Inventory.GetItemQuantity(ItemType("item_ammo_pistol")));

            Assert.Equal("Could not determine value or item named 'item_crown'.", Core.Run("GIVE item_crown"));
        }

        /// <summary>The coins lying in the world, summed over their pickups.</summary>
        private static int CoinsLying() => System.Linq.Enumerable.Sum(UnityEngine.Object.FindObjectsOfType<ItemPickup>(),
            k => k.ItemType.EntityId == "item_coin" ? k.Quantity : 0);

        [Fact]
        public void SpawnLaysTheAmountOfAnItemAsked()
        {
            Core.Play();
            // Coins already lying in the level are counted first, so only what the commands add is
            // measured.
            int before = CoinsLying();
            // an amount that can't be read spawns one full stack
            Assert.Equal("Player(Clone) spawned 1 of 'item_coin'.", Core.Run("SPAWN item_coin some"));
            Assert.Equal(before + 50, CoinsLying());
            // an amount is counted in coins, not in stacks
            Assert.Equal("Player(Clone) spawned 30 of 'item_coin'.", Core.Run("SPAWN item_coin 30"));
            // 50 from the full stack plus 30 asked gives 80 more than before.
            Assert.Equal(before + 80, CoinsLying());
        }

        [Fact]
        public void SpawnLaysAWeaponAsItsItemAlone()
        {
            Core.Play();
            // A snapshot of the pickups already lying, so the ones this test lays can be picked
            // out below as those not in it.
            var lying = new System.Collections.Generic.HashSet<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType<ItemPickup>());
            int weapons = UnityEngine.Object.FindObjectsOfType<Entity.Weapons.PlayerWeapon>().Length;
            // the weapon lies as its item, with no weapon object left beside it
            Assert.Equal("Player(Clone) spawned 1 of 'weapon_pistol'.", Core.Run("SPAWN weapon_pistol"));
            // An unchanged count of weapon objects shows the spawn added none.
            Assert.Equal(weapons, UnityEngine.Object.FindObjectsOfType<Entity.Weapons.PlayerWeapon>().Length);
            // in the group the lantern, laid after the pistol, holds none of the pistol's rounds
            Core.Run("SPAWN weapon");
            ItemPickup[] laid = System.Array.FindAll(UnityEngine.Object.FindObjectsOfType<ItemPickup>(), k => !lying.Contains(k));
            // Array.Find gives null when no lantern was laid, and reading LoadedType then throws,
            // which also fails the test.
            Assert.Null(System.Array.Find(laid, k => k.ItemType.EntityId == "item_lantern").LoadedType);
            // Every pickup this test laid, the pistol included, is removed again.
            foreach (ItemPickup pickup in laid) UnityEngine.Object.Destroy(pickup.gameObject);
        }

        [Fact]
        public void ListNamesEntitiesAndLevels()
        {
            Game.Boot();
            // Each name is written with a leading space, and the names are joined by newlines.
            Assert.Equal(" weapon_cane\n weapon_lantern\n weapon_pistol", Core.Run("LIST weapon"));
            Assert.Equal(" Cellar\n Loading\n Title\n Tutorial", Core.Run("LIST levels"));
            Assert.Equal("No entries for ghosts was found.", Core.Run("LIST ghosts"));
        }

        [Fact]
        public void GlobalValuesAreSetAndRead()
        {
            Game.Boot();
            // SET with no value stores true, and 'false' stores false.
            Assert.Equal("Global key 'gate_open' has been set to value 'True'.", Core.Run("SET global gate_open"));
            // Taken once; the check after the second SET shows the change reaches this same state
            // object.
            Saving.PersistentState state = GameManager.SaveLoadManager.PersistentState;
            Assert.True(state.TryGetGlobalValue("gate_open", out bool open) && open);
            Assert.Equal("Global key 'gate_open' has been set to value 'False'.", Core.Run("SET global gate_open false"));
            Assert.True(state.TryGetGlobalValue("gate_open", out open) && !open);
            Assert.Equal("Global key 'bells' has been set to value '12'.", Core.Run("SET global bells 12"));
            Assert.Equal("Global key 'bells' has value '12'.", Core.Run("GET global bells"));
            Assert.Equal("Global key 'tide' has been set to value '0.25'.", Core.Run("SET global tide 0.25"));
            Assert.Equal("Global key 'tide' has value '0.25'.", Core.Run("GET global tide"));
            // A missing key argument and a key that was never set give different answers.
            Assert.Equal("No global key argument found to parse.", Core.Run("GET global"));
            Assert.Equal("No arguments found to apply 'Get' to.", Core.Run("GET global never_set"));
        }

        [Fact]
        public void HudCommandSetsDeveloperFlags()
        {
            Game.Boot();
            // The flag name is matched without regard to case and shown as 'Crosshair', and with
            // no value (as in the next command) the flag is set true.
            Assert.Equal("HUD show flags 'Crosshair' have been set to 'False'.", Core.Run("HUD crosshair 0"));
            Assert.False(GameManager.SettingsManager.Crosshair);
            Assert.Equal("HUD show flags 'Crosshair' have been set to 'True'.", Core.Run("HUD crosshair"));
            Assert.True(GameManager.SettingsManager.Crosshair);
            // A number alone sets the whole HUD display, not a single flag.
            Assert.Equal("HUD display has been set to 'True'.", Core.Run("HUD 1"));
            Assert.Equal("Could not set HUD with argument 'compass'.", Core.Run("HUD compass"));
        }
    }
}
