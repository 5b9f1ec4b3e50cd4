/*
 * Exercises the guard's senses in the running level: each test restarts the level through
 * AIWorld.Level, finds or places guards, steps frames with AIWorld.Until, and reads the detection
 * a guard's sense keeps for the player or another entity. NOTARGET 1 keeps the player from being
 * targeted, so tests set it while placing guards and clear it to start sensing at a chosen moment.
 * Most guards a test places are destroyed at its end, and the save test rewrites slot 1 from a
 * fresh level.
 */
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using Elnevel.Host;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>Sight and targeting: the level's guard, facing the start, sees the player there; then the rules his senses rest on.</summary>
    public class AISenseTests
    {
        [Fact]
        public void GuardSeesThePlayerAtTheStartAndMakesForHimUntilNotargetHidesHim()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.LevelGuard();

            // his dark-vision cone sees the player in the unlit level: he takes him as target and comes for him
            Assert.True(AIWorld.Until(() => guard.Targeting.GetTarget() == player.gameObject, 120));
            // Detection must already exist here, since it is read without a null check once the
            // target is taken.
            Assert.True(AIWorld.Detection(guard, player).LOS);
            Assert.True(AIWorld.Until(() => guard.Sense.AlertLevel == AIAlertLevel.High, 120));
            // His round lies beyond x = 10, so dropping under x = 8 shows he has left it for the
            // player.
            Assert.True(AIWorld.Until(() => guard.transform.position.x < 8f, 300));

            // The answer is matched word for word, so a change to the console's wording breaks
            // this line.
            Assert.Equal("Notarget has been set to 'True'", AIWorld.Command("NOTARGET 1"));
            Assert.True(AIWorld.Until(() => !guard.Targeting.HasTarget, 30));
            // back to his round, beyond his door
            Assert.True(AIWorld.Until(() => guard.transform.position.x > 10f, 600));

            // He is back on his round, so the 300-frame limit covers reacquiring the player from
            // there.
            AIWorld.Command("NOTARGET 0");
            Assert.True(AIWorld.Until(() => guard.Targeting.GetTarget() == player.gameObject, 300));
        }

        [Fact]
        public void GuardWithoutDarkVisionDoesNotSeeTheUnlitPlayerInHisCone()
        {
            var player = AIWorld.Level();
            Vector3 p = player.transform.position;
            // Offset (6, 0, -3) with facing (-6, 0, 3) puts the player dead ahead at about 6.7 m,
            // inside the cone's default 20 m range and 120 degree angle, so only the missing dark
            // vision can hide him.
            var guard = AIWorld.Guard(p + new Vector3(6f, 0f, -3f), new Vector3(-6f, 0f, 3f), AIWorld.Cone(darkVision: false));
            Game.Frames(30);

            var seen = AIWorld.Detection(guard, player);
            Assert.True(seen.LOS);
            // Line of sight is clear, so zero visibility can only come from the unlit level.
            Assert.Equal(0f, seen.visibility);
            // what he knows he has from the level's guard, who sees the player and tells him
            Assert.False(seen.WasSeen);
            Object.Destroy(guard.gameObject);
        }

        [Fact]
        public void GuardHearsALoudNoiseBehindHimButNotASilentOne()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            AIWorld.UntilGuardTurnsAway(guard);
            // Three metres straight behind him, opposite his facing.
            Vector3 behind = guard.transform.position - 3f * guard.transform.forward;

            // A silent noise may leave no detection at all, hence the null-conditional read
            // falling back to None.
            AIWorld.Noise(behind, AISoundType.None, player.gameObject);
            Game.Frames(10);
            Assert.Equal(AIDetectLevel.None, AIWorld.Detection(guard, player)?.level ?? AIDetectLevel.None);

            AIWorld.Noise(behind, AISoundType.Major, player.gameObject);
            Assert.True(AIWorld.Until(() => AIWorld.Detection(guard, player)?.level > AIDetectLevel.None, 30));
            // The noise came from behind, so the detection counts as heard, not seen.
            Assert.False(AIWorld.Detection(guard, player).WasSeen);
        }

        [Fact]
        public void GuardHearsAnEnemysClubAsTheEnemyHimself()
        {
            AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            AIWorld.UntilGuardTurnsAway(guard);
            // a man of the player's side behind the guard, out of his sight, whose club makes a noise
            var enemy = AIWorld.Guard(guard.transform.position - 4f * guard.transform.forward, -guard.transform.forward);
            // Giving him the player's faction makes him an enemy of the guard.
            Build.Set(enemy, "faction", Game.Assets.PlayerFaction);
            GameObject club = enemy.transform.Find("Club").gameObject;

            // The club is the sound's owner and the enemy its instigator; the guard should credit
            // the enemy and keep no detection for the club.
            AIWorld.Noise(club.transform.position, AISoundType.Major, enemy.gameObject, owner: club);
            Assert.True(AIWorld.Until(() => guard.Sense.GetDetection(enemy.gameObject)?.level > AIDetectLevel.None, 30));
            Assert.Null(guard.Sense.GetDetection(club));
            Object.Destroy(enemy.gameObject);
        }

        [Fact]
        public void AGuardWithoutAThinkComesToAlertAtTheSightOfThePlayerWithoutException()
        {
            AIWorld.Level();
            AIWorld.Command("NOTARGET 1");
            GameObject prefab = Game.Assets.GuardPrefab.gameObject;
            // Instantiating an inactive prefab gives an inactive copy, so AIThink can be removed
            // before the copy wakes; the prefab is reactivated at once so later spawns are whole.
            prefab.SetActive(false);
            GameObject go = Object.Instantiate(prefab, new Vector3(8f, 0f, 2f), Quaternion.LookRotation(Vector3.left));
            prefab.SetActive(true);
            Object.DestroyImmediate(go.GetComponent<AIThink>());
            var log = AIWorld.Logging(() =>
            {
                go.SetActive(true);
                // The player becomes targetable only once the guard without AIThink is active, so
                // the sighting runs without it.
                AIWorld.Command("NOTARGET 0");
                Assert.True(AIWorld.Until(() => go.GetComponent<AISense>().AlertLevel > AIAlertLevel.Low, 120));
                Game.Frames(10);
            });
            // Logging gathers every Unity log line during the action, so any exception raised
            // while he sights the player shows here.
            Assert.DoesNotContain(log, l => l.type == LogType.Exception);
            Object.Destroy(go);
        }

        [Fact]
        public void ASpawnersSenseOverrideOutlastsASaveAndLoad()
        {
            AIWorld.Level();
            // as a level's spawner sets it on the guard it spawns
            AIWorld.LevelGuard().Sense.SetProficiencyOverride(AISenseProficiency.Low);
            AIWorld.Command("SAVEGAME 1");
            AIWorld.Command("LOADGAME 1");
            // After the load, frames run and Escape is pressed again, as Level does, before the
            // loaded guard is read.
            Game.Frames(60);
            Game.Console("!press Escape", 2);
            Assert.Equal(AISenseProficiency.Low, AIWorld.LevelGuard().Sense.GetSenseProficiency(AISensoryTypes.Sight));
            // the last save, which a death goes back to, is a plain one again
            AIWorld.Level();
            AIWorld.Command("SAVEGAME 1");
        }

        [Fact]
        public void ASpawnedGuardWhoSeesTheLevelsGuardBeforeSensingThePlayerLogsNoException()
        {
            AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            // The player stays untargetable so the two guards see each other before either senses
            // him.
            AIWorld.Command("NOTARGET 1");
            AIEntity second = null;
            var log = AIWorld.Logging(() =>
            {
                // at the back wall of his ground, where the player's aim meets it
                Assert.StartsWith("Spawned 'ai_guard'", AIWorld.Command("SPAWN ai_guard"));
                // The level's guard is named exactly Guard, so the Guard( prefix picks the spawned
                // one.
                second = System.Array.Find(Object.FindObjectsOfType<AIEntity>(), ai => ai.name.StartsWith("Guard("));
                // Comparing with true lets a missing detection count as not yet seen.
                Assert.True(AIWorld.Until(() => guard.Sense.GetDetection(second.gameObject)?.WasSeen == true
                    && second.Sense.GetDetection(guard.gameObject)?.WasSeen == true, 900));
                Game.Frames(60);
            });
            // Confirms the order the test depends on: the spawned guard never sensed the player.
            Assert.False(second.Sense.HasSensedPlayer);
            Assert.DoesNotContain(log, l => l.type == LogType.Exception);
        }

        [Fact]
        public void GuardWhoSeesThePlayerInformsAnAllyWhoDoesNot()
        {
            var player = AIWorld.Level();
            // in the level guard's sight, facing away from the start
            var ally = AIWorld.Guard(new Vector3(8f, 0f, 9f), Vector3.forward);
            Assert.True(AIWorld.Until(() => AIWorld.Detection(ally, player)?.level > AIDetectLevel.None, 120));
            var told = AIWorld.Detection(ally, player);
            // His knowledge of the player arrives as hearing, from the level's guard telling him.
            Assert.False(told.WasSeen);
            Assert.True(told.WasHeard);
            Object.Destroy(ally.gameObject);
        }

        [Fact]
        public void GuardWhoHasThePlayerAsTargetWarnsAnAllyWithHisWarningBark()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            // his warning and his report of a found player told apart by their clips
            var library = Build.Asset<AISoundCueLibrary>("Guard Warning Cues");
            Build.Set(Build.Get(library, "vocal"), "combatWarnAlly", AIWorld.Bark("guard_warn"));
            Build.Set(Build.Get(library, "vocal"), "informFoundPlayer", AIWorld.Bark("guard_found"));
            guard.Sounds.SetLibraryOverride(library);
            Assert.True(AIWorld.Until(() => guard.Targeting.GetTarget() == player.gameObject, 120));

            // in his sight, facing away from the start
            var ally = AIWorld.Guard(new Vector3(8f, 0f, 9f), Vector3.forward);
            // The bark is awaited on the vocal channel after the ally appears.
            Assert.True(AIWorld.Until(() => guard.Sounds.IsChannelPlaying(EntitySoundChannels.Vocal), 120));
            Assert.Contains(Game.Look(), l => l.Contains("guard_warn"));
            Assert.DoesNotContain(Game.Look(), l => l.Contains("guard_found"));
            // The override is cleared so other tests hear his usual cues.
            guard.Sounds.ClearLibraryOverride();
            Object.Destroy(ally.gameObject);
        }
    }
}
