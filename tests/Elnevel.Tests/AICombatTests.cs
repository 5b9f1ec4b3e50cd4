using Elnevel.AI;
using Elnevel.AI.Weapons;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Weapons;
using Elnevel.Players;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>Chase and attack: a guard armed as his assets arm him strikes the player, and the player's life drops.</summary>
    public class AICombatTests
    {
        /// <summary>
        /// A club as a weapon asset holds it: one attack, one sequence, one state that hits what it aims at
        /// within reach (auto hit) for the given damage.
        /// </summary>
        private static AIWeaponConfig Club(int damage, float reach)
        {
            var state = Asset<WeaponAttackState>("Club Swing", ("duration", 0.3f), ("autoHitRange", reach), ("targetFlags", AttackTargetHitFlags.Enemies), ("damage", Asset<DamageConfig>("Club Damage", ("amountMin", damage), ("amountMax", damage))));
            var sequence = Asset<WeaponAttackSequence>("Club Sequence", ("states", new WeaponState[] { state }), ("playAnimation", false));
            var attack = Asset<AIWeaponAttack>("Club Attack", ("attackId", "swing"), ("sequences", new WeaponSequence[] { sequence }));
            return Asset<AIWeaponConfig>("Club", ("attacks", new WeaponAttack[] { attack }));
        }

        /// <summary>The guard's combat asset: one sequence, in reach, whose one state swings the weapon in hand.</summary>
        private static AICombatConfig Combat(float reach)
        {
            var swing = Asset<AICombatState>("Swing", ("useWeapon", true), ("duration", 0.5f), ("weaponIndex", 0), ("attackIndex", 0));
            var sequence = Asset<AICombatSequence>("Strike", ("rangeMin", 0f), ("rangeMax", reach), ("states", new[] { swing }), ("playAnimation", false));
            return Asset<AICombatConfig>("Guard Combat", ("sequences", new[] { sequence }), ("intervalTimeMin", 0.2f), ("intervalTimeMax", 0.3f));
        }

        /// <summary>A fighting guard with a club in hand (AIEquipment's start weapon) and the combat to use it.</summary>
        private static AIEntity ArmedGuard(PlayerEntity player, int damage, float reach = 2.5f, float distance = 8f) =>
            AIWorld.Guard(player.transform.position + new Vector3(distance, 0f, 0f), Vector3.left, tasks: AIWorld.Fighter(), extra: go =>
            {
                GameObject clubGo = Go("Club", go.transform, new Vector3(0.4f, 1f, 0.3f));
                clubGo.AddComponent<BoxCollider>().isTrigger = true;
                var club = Add<AIWeapon>(clubGo, ("config", Club(damage, reach)));
                var entry = new AIEquipment.AIWeaponEntry { weapon = club, drawn = true };
                Defaults(entry);
                Add<AIEquipment>(go, ("startWeapons", new[] { entry }));
                Set(go.GetComponent<AICombat>(), "config", Combat(reach));
            });

        /// <summary>Runs the body against the started level's player with God mode off (through the console), his life put back after.</summary>
        private static void Mortal(System.Action<PlayerEntity, int> body)
        {
            var player = AIWorld.Level();
            Game.Console("GOD 0");
            Game.Console("!press Escape", 2);
            int life = player.Health.LifeAmount;
            try { body(player, life); }
            finally { player.Health.SetLifeAmount(life); }
        }

        [Fact]
        public void GuardWalksUpToThePlayerAndHisBlowsTakeHisLife() => Mortal((player, life) =>
        {
            var guard = ArmedGuard(player, 10);
            Assert.True(AIWorld.Until(() => player.Health.LifeAmount < life, 600));
            Assert.True(guard.Combat.InAction);
            Assert.True(Vector3.Distance(guard.transform.position, player.transform.position) < 2.5f);
            // blow by blow, 10 each
            Assert.Equal(0, (life - player.Health.LifeAmount) % 10);
            Game.Frames(120);
            Assert.True(player.Health.LifeAmount <= life - 20);
        });

        [Fact]
        public void GuardWhoseStrikesReachLessThanHeStandsOffNeverStrikes() => Mortal((player, life) =>
        {
            // he halts at his stopping distance (1 m and more), short of a 0.5 m strike's range
            var guard = ArmedGuard(player, 10, reach: 0.5f);
            Assert.True(AIWorld.Until(() => Vector3.Distance(guard.transform.position, player.transform.position) < 2f, 600));
            Game.Frames(180);
            Assert.False(guard.Combat.InAction);
            Assert.Equal(life, player.Health.LifeAmount);
        });
    }
}
