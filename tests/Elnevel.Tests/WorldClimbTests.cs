/*
 * Walks the player into the ladder, the rope and the pool through WorldRig, then checks the
 * PlayerMobility state each one leads to. Each test opens with WorldRig.Start and ends with
 * WorldRig.End, which turns NOTARGET back off. The pool test also collects any exception logged
 * while swimming and asserts there were none.
 */
using System.Collections.Generic;
using Elnevel.Players;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>
    /// The ladder (z = 28) and the rope (z = 33) in the row, and the pool behind the lane (x = 1,
    /// z = 22).
    /// </summary>
    public class WorldClimbTests
    {
        [Fact]
        public void WalkingIntoTheLadderClimbsIt()
        {
            WorldRig.Start();
            WorldRig.At(28f);
            WorldRig.Walk("W", 60);
            PlayerMobility mobility = GameManager.Player.movement;
            Assert.True(mobility.OnClimbable);
            // A height above 2 shows that the climb lifted the player off the floor; if it fails,
            // the message prints his position.
            Assert.True(GameManager.Player.transform.position.y > 2f, GameManager.Player.transform.position.ToString());
            WorldRig.End();
        }

        [Fact]
        public void WalkingIntoTheRopeClimbsIt()
        {
            WorldRig.Start();
            WorldRig.At(33f);
            WorldRig.Walk("W", 60);
            PlayerMobility mobility = GameManager.Player.movement;
            // Checking the climbable's type tells the rope apart from the ladder, since both tests
            // assert the same height.
            Assert.Equal(Elnevel.Physics.ClimbableTypeFlags.Rope, mobility.ActiveClimbable.ClimbableType);
            Assert.True(GameManager.Player.transform.position.y > 2f, GameManager.Player.transform.position.ToString());
            WorldRig.End();
        }

        [Fact]
        public void WalkingIntoThePoolSwimsUnderwater()
        {
            var exceptions = new List<string>();
            Application.LogCallback logged = (text, trace, type) => { if (type == LogType.Exception) exceptions.Add(text); };
            Application.logMessageReceived += logged;
            try
            {
                WorldRig.Start();
                WorldRig.At(22f);
                // The player stands at x = 4 facing +x, so holding S walks him toward -x, into the
                // pool at x = 1.
                WorldRig.Walk("S", 50);
                Game.Frames(10);
                PlayerMobility mobility = GameManager.Player.movement;
                Assert.True(mobility.IsSwimming);
                Assert.True(mobility.IsUnderwater);
                Assert.Contains("[screen] hud Underwater shown", Game.Look());

                // Holding W walks him back toward +x until he is no longer underwater, and the HUD
                // must then hide its underwater display.
                WorldRig.Walk("W", 60);
                Assert.False(mobility.IsUnderwater);
                Assert.Contains("[screen] hud Underwater hidden", Game.Look());
                Assert.Empty(exceptions);
            }
            finally
            {
                // The handler is removed in finally, so it does not keep collecting exceptions
                // from later tests.
                Application.logMessageReceived -= logged;
                WorldRig.End();
            }
        }
    }
}
