using System.Collections.Generic;
using Elnevel.Entity;
using Elnevel.World;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>
    /// The level's world rows (z >= 14), used as a player would: the player stands in the lane
    /// x = 4 facing the row's objects (+x), with the guard told not to target him.
    /// </summary>
    internal static class WorldRig
    {
        /// <summary>A fresh level, NOTARGET on, the console closed.</summary>
        public static void Start()
        {
            PlayerRig.Start();
            PlayerRig.Command("NOTARGET 1");
        }

        /// <summary>Puts NOTARGET (and THIEF) back as the other areas' tests expect them.</summary>
        public static void End()
        {
            PlayerRig.Command("THIEF 0");
            PlayerRig.Command("NOTARGET 0");
        }

        /// <summary>Stands the player in the lane at z, facing the row.</summary>
        public static void At(float z, float x = 4f)
        {
            GameManager.Player.movement.Teleport(new Vector3(x, 0f, z));
            Game.Frames(5);
        }

        /// <summary>The interact key, then time for what it starts to finish.</summary>
        public static void F(int frames = 60) => Game.Console("!press F", frames);

        /// <summary>Holds a key for some frames, then lets the game run on a little.</summary>
        public static void Walk(string key, int frames) => Game.Console($"!hold {key} {frames}", 5);

        /// <summary>
        /// What `GET global key` reads: the value, or null when the key was never written. The
        /// globals outlive a level restart, so counts are compared with their value before.
        /// </summary>
        public static string Global(string key)
        {
            List<string> log = PlayerRig.Command("GET global " + key);
            string line = log.Find(l => l.StartsWith("Global key"));
            return line?.Split('\'')[3];
        }

        /// <summary>A counting global's value, 0 before its first count.</summary>
        public static int Count(string key) => int.Parse(Global(key) ?? "0");
    }

    /// <summary>
    /// The cellar door (z = 14) and its key lock ("cellar"), the strongroom door (z = 24) and its
    /// combination lock (31, trap code 13), and the storeroom door that a spawner places (z = 31),
    /// used with the interact key.
    /// </summary>
    public class WorldDoorTests
    {
        private static Door Cellar => GameObject.Find("Cellar Door").GetComponent<Door>();

        [Fact]
        public void TheCellarDoorOpensOnlyOnceTheCellarKeyUnlocksIt()
        {
            WorldRig.Start();
            int unlocked = WorldRig.Count("door_unlocked"), opened = WorldRig.Count("door_opened"), closed = WorldRig.Count("door_closed");
            WorldRig.At(14f);
            WorldRig.F();
            Assert.Equal(unlocked, WorldRig.Count("door_unlocked"));

            PlayerRig.Command("GIVE item_key_brass keyid:attic");
            WorldRig.F();
            Assert.Equal(unlocked, WorldRig.Count("door_unlocked"));
            Assert.True(Cellar.IsClosed);

            PlayerRig.Command("GIVE item_key_brass keyid:cellar");
            WorldRig.F();   // the first use unlocks, the next one opens
            Assert.Equal(unlocked + 1, WorldRig.Count("door_unlocked"));
            Assert.Equal(opened, WorldRig.Count("door_opened"));
            WorldRig.F();
            Assert.Equal(opened + 1, WorldRig.Count("door_opened"));
            Assert.Equal(90f, Cellar.MotionTransform.rotation.eulerAngles.y, 1);
            WorldRig.F();
            Assert.Equal(closed + 1, WorldRig.Count("door_closed"));
            Assert.True(Cellar.IsClosed);
            WorldRig.End();
        }

        [Fact]
        public void ThiefModeUnlocksTheCellarDoorWithoutAKey()
        {
            WorldRig.Start();
            int opened = WorldRig.Count("door_opened");
            PlayerRig.Command("THIEF 1");
            WorldRig.At(14f);
            WorldRig.F();
            WorldRig.F();
            Assert.Equal(opened + 1, WorldRig.Count("door_opened"));
            WorldRig.End();
        }

        [Fact]
        public void TheGuardCannotUnlockTheCellarDoorWhoseLockIsNotForAI()
        {
            WorldRig.Start();
            GameObject guard = Object.FindObjectOfType<AIEntity>().gameObject;
            // what the AI's door task asks when it reaches a locked door: open, unlocking if it may
            Assert.False(Cellar.TryOpen(false, true, false, guard));
            Assert.False(Cellar.TryOpen(false, true, false, guard));
            Game.Frames(60);
            Assert.True(Cellar.IsLocked);
            Assert.True(Cellar.IsClosed);
            WorldRig.End();
        }

        [Fact]
        public void ALockAskedForWhileOpenIsAppliedOnceTheDoorHasClosed()
        {
            WorldRig.Start();
            GameObject player = GameManager.Player.gameObject;
            Door door = Cellar;
            Assert.True(door.TryUnlock(player, false));
            Assert.True(door.TryOpen(player));
            Game.Frames(60);
            Assert.True(door.IsOpen);

            door.SetLockOnClose(true);
            Assert.False(door.IsLocked);   // not while it stands open
            Assert.True(door.TryClose(player));
            Game.Frames(60);
            Assert.True(door.IsClosed);
            Assert.True(door.IsLocked);
            Assert.True(door.Interaction.KeyLocks[0].IsLocked);
            WorldRig.End();
        }

        [Fact]
        public void TheStrongroomDoorOpensOnlyWithTheDialsAtItsCode()
        {
            WorldRig.Start();
            int opened = WorldRig.Count("strongroom_opened");
            WorldRig.At(24f);
            WorldRig.F();
            WorldRig.F();
            Assert.Equal(opened, WorldRig.Count("strongroom_opened"));

            // the dials, either side of the door: 3 on the first, 1 on the second
            WorldRig.At(23.5f);
            for (int i = 0; i < 3; i++) WorldRig.F(30);
            WorldRig.At(24.5f);
            WorldRig.F(20);
            WorldRig.At(24f);
            WorldRig.F();   // the first use unlocks, the next one opens
            WorldRig.F();
            Assert.Equal(opened + 1, WorldRig.Count("strongroom_opened"));
            WorldRig.End();
        }

        [Fact]
        public void TheStoreroomDoorFromTheSpawnerOpensWithF()
        {
            int spawned = WorldRig.Count("door_spawned");
            Game.StartLevel();
            // placed as the level starts, while the console that started it is still up
            Assert.Equal(spawned + 1, WorldRig.Count("door_spawned"));
            // and once in a new game, which starts from no globals
            Core.Title();
            Game.Console("!click New Game", 3);
            Game.Console("!click Normal", 3);
            Game.Console("!click Start Game", 300);
            Assert.Equal("1", WorldRig.Global("door_spawned"));
            PlayerRig.Command("NOTARGET 1");
            int opened = WorldRig.Count("storeroom_opened");
            WorldRig.At(31f);
            WorldRig.F();   // the prefab's lock starts locked; the spawner unlocks it
            Assert.Equal(opened + 1, WorldRig.Count("storeroom_opened"));
            WorldRig.End();
        }

        [Fact]
        public void TheStrongroomTrapCodeOpensItButLetsOutGas()
        {
            WorldRig.Start();
            int opened = WorldRig.Count("strongroom_opened");
            // the trap code 13: 1 on the first dial, 3 on the second
            WorldRig.At(23.5f);
            WorldRig.F(30);
            WorldRig.At(24.5f);
            for (int i = 0; i < 3; i++) WorldRig.F(30);
            WorldRig.At(24f);
            Assert.Contains("100/100", string.Join(" ", PlayerRig.Command("LIFE")));
            WorldRig.F();   // the trap opens it at once
            Assert.Equal(opened + 1, WorldRig.Count("strongroom_opened"));
            Assert.Contains("80/100", string.Join(" ", PlayerRig.Command("LIFE")));
            Assert.Contains(Game.Look(), l => l.Contains("particles Gas Cloud"));
            // the cloud lasts its 5 seconds, then clears
            Game.Frames(360);
            Assert.DoesNotContain(Game.Look(), l => l.Contains("particles Gas Cloud"));
            WorldRig.End();
        }
    }
}
