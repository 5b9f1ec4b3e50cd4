using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Host;
using Elnevel.Players;
using Elnevel.Sound;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>Raising the alert and telling others: a guard who has the player in sight informs an allied guard who has not.</summary>
    public class AIAlertTests
    {
        /// <summary>
        /// The host's faction table as a scene's table asset would extend it: a second guard faction, the
        /// watch, also the player's enemy, and (if asked) allied with the guards. Put on the AI manager for
        /// the test; the host's own table is put back after.
        /// </summary>
        private static AIFactionTable Table(AIFaction watch, bool allied)
        {
            var players = Asset<AIFactionGroup>("Player Group", ("groupId", "player"), ("factions", new[] { Game.Assets.PlayerFaction }));
            var guards = Asset<AIFactionGroup>("Guard Group", ("groupId", "guards"), ("factions", new[] { Game.Assets.GuardFaction, watch }));
            var enemies = Asset<AIFactionRelationship>("Guards vs Player", ("factionGroupA", guards), ("factionGroupB", players),
                ("relationType", AIRelationType.Enemy));
            var watchGroup = Asset<AIFactionGroup>("Watch Group", ("groupId", "watch"), ("factions", new[] { watch }));
            var guardGroup = Asset<AIFactionGroup>("Guards Only", ("groupId", "guards-only"), ("factions", new[] { Game.Assets.GuardFaction }));
            var friends = Asset<AIFactionRelationship>("Guards and Watch", ("factionGroupA", guardGroup), ("factionGroupB", watchGroup),
                ("relationType", AIRelationType.Allied));
            return Asset<AIFactionTable>("Faction Table", ("relationships", allied ? new[] { enemies, friends } : new[] { enemies }),
                ("aiFactions", new[] { Game.Assets.PlayerFaction, Game.Assets.GuardFaction, watch }), ("playerFaction", Game.Assets.PlayerFaction));
        }

        /// <summary>A guard whose sound library holds the warn and inform barks (AISense only warns with the bark to say).</summary>
        private static AIEntity Guard(Vector3 at, Vector3 facing, AIFaction faction) => AIWorld.Guard(at, facing, faction, extra: go =>
        {
            var library = (AISoundCueLibrary)Get(go.GetComponent<AISounds>(), "library");
            object vocal = Get(library, "vocal");
            var bark = Asset<SoundAsset>("Bark", ("clips", new[] { AudioClip.Create("bark", 4410, 1, 44100, false) }));
            Set(vocal, "combatWarnAlly", bark);
            Set(vocal, "informFoundPlayer", bark);
        });

        /// <summary>A guard faces the player with a watchman in his cone; the watchman faces away from the player.</summary>
        private static (AIEntity informant, AIEntity ally) Pair(PlayerEntity player, AIFaction watch)
        {
            Vector3 p = player.transform.position;
            var informant = Guard(p + new Vector3(8f, 0f, 0f), Vector3.left, Game.Assets.GuardFaction);
            var ally = Guard(p + new Vector3(4f, 0f, 3f), Vector3.forward, watch);
            return (informant, ally);
        }

        private static void WithTable(AIFactionTable table, System.Action body)
        {
            AIManager manager = GameManager.AIManager;
            object own = Get(manager, "factionTable");
            Set(manager, "factionTable", table);
            try { body(); }
            finally { Set(manager, "factionTable", own); }
        }

        [Fact]
        public void GuardWhoSeesThePlayerInformsAnAlliedGuardWhoDoesNot()
        {
            var player = AIWorld.Level();
            var watch = Asset<AIFaction>("Watch");
            WithTable(Table(watch, true), () =>
            {
                var (informant, ally) = Pair(player, watch);
                Assert.Equal(AIRelationType.Allied, informant.GetRelationship(ally));

                Assert.True(AIWorld.Until(() => AIWorld.Detection(ally, player)?.level > AIDetectLevel.None, 90));
                var told = AIWorld.Detection(ally, player);
                Assert.False(told.WasSeen);
                Assert.True(told.WasHeard);
            });
        }

        [Fact]
        public void GuardTellsNothingToAWatchmanOfAFactionNotAllied()
        {
            var player = AIWorld.Level();
            var watch = Asset<AIFaction>("Watch");
            WithTable(Table(watch, false), () =>
            {
                var (informant, ally) = Pair(player, watch);
                Game.Frames(90);
                Assert.True(informant.Targeting.HasTarget);
                Assert.Equal(AIDetectLevel.None, AIWorld.Detection(ally, player)?.level ?? AIDetectLevel.None);
            });
        }
    }
}
