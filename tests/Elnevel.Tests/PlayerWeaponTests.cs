using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Items;
using Elnevel.Entity.Weapons;
using Elnevel.Players;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>A melee weapon the player is handed in a loadout, drawn, and swung at a guard with the fire button.</summary>
    public class PlayerWeaponTests
    {
        private static Transform prefabs;

        /// <summary>A template object, inactive as an asset's prefab is until spawned.</summary>
        private static GameObject Prefab(string name)
        {
            if (!prefabs)
            {
                var holder = new GameObject("Test Weapon Prefabs");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                prefabs = holder.transform;
            }
            return Go(name, prefabs);
        }

        /// <summary>
        /// A cane as its assets hold it: the inventory item naming the player weapon, whose primary attack
        /// has one press input running one sequence of one state whose short ray strikes what stands within reach.
        /// </summary>
        private static InventoryItemConfig Cane(int damage, float reach)
        {
            // the swing: a short ray ahead of the cane, through what stands on the AI layer
            var swing = new WeaponHitscanEvent();
            Defaults(swing);
            Set(swing, "rayDistance", reach);
            Set(swing, "rayHitLayers", LayerHelper.CreateMask(LayerTypes.AI));
            var state = Asset<WeaponAttackState>("Cane Swing", ("duration", 0.3f), ("hitscans", new[] { swing }), ("hitLayer", (LayerMask)LayerHelper.CreateMask(LayerTypes.AI)), ("targetFlags", AttackTargetHitFlags.Enemies),
                ("damage", Asset<DamageConfig>("Cane Damage", ("amountMin", damage), ("amountMax", damage))));
            var sequence = Asset<WeaponAttackSequence>("Cane Sequence", ("states", new WeaponState[] { state }), ("playAnimation", false));
            var input = new PlayerWeaponInput();
            Defaults(input);
            Set(input, "sequence", sequence);
            var attack = Asset<PlayerWeaponAttack>("Cane Attack", ("attackId", "swing"), ("input", new[] { input }));
            var weapon = Asset<PlayerWeaponConfig>("weapon_test_cane", ("entityId", "weapon_test_cane"), ("entityType", EntityTypes.Weapons),
                ("attacks", new WeaponAttack[] { attack }), ("requireReleaseAfterDraw", false),
                ("draw", Basic("Cane Draw")), ("holster", Basic("Cane Holster")));
            GameObject weaponPrefab = Prefab("weapon_test_cane");
            Set(weapon, "prefab", Add<PlayerWeapon>(weaponPrefab, ("config", weapon)));

            var item = Asset<InventoryItemConfig>("item_test_cane", ("entityId", "item_test_cane"), ("entityType", EntityTypes.Items),
                ("itemGroup", ItemGroups.Weapons), ("stackCountMax", 1), ("weapon", weapon));
            GameObject itemPrefab = Prefab("item_test_cane");
            itemPrefab.AddComponent<BoxCollider>();
            Add<InventoryItem>(itemPrefab, ("config", item));
            Set(item, "prefab", Add<EntityBehaviour>(itemPrefab, ("config", item)));
            return item;
        }

        /// <summary>A draw or holster sequence: one short state, no animation.</summary>
        private static WeaponBasicSequence Basic(string name) =>
            Asset<WeaponBasicSequence>(name, ("states", new[] { Asset<WeaponState>(name + " State", ("duration", 0.2f)) }), ("playAnimation", false));

        [Fact]
        public void ADrawnCaneSwungAtAGuardTakesHisLife()
        {
            PlayerEntity p = AIWorld.Level();
            PlayerRig.Command("GIVE item_luggage");
            var loadout = Asset<ItemLoadoutConfig>("Cane Loadout");
            var entry = new ItemLoadoutEntry(Cane(15, 2.5f), 1, 0, 0, null);
            Set(loadout, "entries", new[] { entry });
            // the loadout path a new game's equipment starts with, drawing the first weapon found
            p.Equipment.AddLoadout(loadout, true);
            Game.Frames(60);
            Assert.True(p.Equipment.TryGetCurrentWeapon(out WeaponEntity cane) && cane.Config.EntityId == "weapon_test_cane");
            Assert.True(cane.IsDrawn, "the loadout's weapon is drawn");

            AIEntity guard = AIWorld.Guard(p.transform.position + new Vector3(1.2f, 0f, 0f), Vector3.left);
            try
            {
                Game.Frames(5);
                int life = guard.Health.LifeAmount;
                Game.Console("!press Mouse0", 60);
                Assert.Equal(life - 15, guard.Health.LifeAmount);
            }
            finally { Object.Destroy(guard.gameObject); Game.Frames(2); }
        }
    }
}
