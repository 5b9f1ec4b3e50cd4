/*
 * Drives the CharacterController-based player with held keys, mouse deltas, teleports and
 * temporary collider boxes. After a set number of frames, each test checks the position, the
 * grounded, falling, jumping and crouching flags, or the camera angles. Every test starts a fresh
 * level whose floor lies at y = 0 and whose start faces +x, so resting heights are compared
 * against 0 and forward motion is measured along x. Boxes made with PlayerRig.Box are destroyed in
 * finally blocks, so a failed assertion leaves no wall or ceiling behind. Every key set directly
 * with Input.SetKey is released again before its test ends.
 */
using Elnevel.Players;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>Walking, falling, jumping, crouching and looking, driven by keys and the mouse.</summary>
    public class PlayerMoveTests
    {
        // The level's start marker faces +X: forward is +X.

        [Fact]
        public void HoldingWWalksThePlayerForwardOnTheFloor()
        {
            PlayerEntity p = PlayerRig.Start();
            Vector3 start = p.transform.position;
            PlayerRig.Hold("W", 30);
            Vector3 end = p.transform.position;
            // Thirty frames of W must carry the player more than a metre along x, while z stays
            // within 5 cm of where he started.
            Assert.True(end.x - start.x > 1f, $"moved {end - start}");
            Assert.InRange(end.z, start.z - 0.05f, start.z + 0.05f);
            Assert.InRange(end.y, -0.05f, 0.05f);
            Assert.True(p.movement.IsGrounded);
        }

        [Fact]
        public void WalkingStopsAtAWall()
        {
            PlayerEntity p = PlayerRig.Start();
            // Centred at x 6.5 with a width of 1, the box spans x 6 to 7, z 3 to 9 and y 0 to 3.
            GameObject wall = PlayerRig.Box("Wall", new Vector3(6.5f, 1.5f, 6f), new Vector3(1f, 3f, 6f));
            try
            {
                PlayerRig.Hold("W", 90);
                // The centre should stop near 6 − 0.3 = 5.7; the range below allows a centimetre
                // past that and 0.2 m short of it.
                float x = p.transform.position.x;
                // The wall's near face is at x = 6; the capsule's radius is 0.3.
                Assert.InRange(x, 5.5f, 5.71f);
            }
            finally { Object.Destroy(wall); Game.Frames(1); }
        }

        [Fact]
        public void KeysDoNothingWhileTheConsolePausesTheGame()
        {
            PlayerEntity p = PlayerRig.Start();
            Game.Console("LIFE", 1);   // opens the console: the game pauses
            Vector3 start = p.transform.position;
            UnityEngine.Input.SetKey(KeyCode.W, true);
            Game.Frames(20);
            UnityEngine.Input.SetKey(KeyCode.W, false);
            // Exact equality: while the console pauses the game, not even a small step is allowed.
            Assert.Equal(start, p.transform.position);
            // The console is still open after LIFE was typed, so it is closed here to leave the
            // game running.
            PlayerRig.CloseConsole();
        }

        [Fact]
        public void GravityBringsThePlayerDownToTheFloor()
        {
            PlayerEntity p = PlayerRig.Start();
            // Three metres above the floor; five frames later the player must be mid-fall, below 3
            // but above 0.5.
            p.movement.Teleport(new Vector3(4f, 3f, 6f));
            Game.Frames(5);
            Assert.True(p.transform.position.y < 3f && p.transform.position.y > 0.5f, $"y {p.transform.position.y}");
            Assert.False(p.movement.IsGrounded);
            Game.Frames(120);
            Assert.InRange(p.transform.position.y, -0.05f, 0.05f);
            Assert.True(p.movement.IsGrounded);
            Assert.False(p.movement.IsFalling);
        }

        [Fact]
        public void AShortDropDoesNoDamageAndALongFallHurts()
        {
            PlayerEntity p = PlayerRig.Start();
            int life = p.Health.LifeAmount;
            // A 5 m drop must leave the life unchanged, and the 40 m drop below, with 400 frames
            // to land, must lower it. The height where fall damage starts therefore lies between
            // the two.
            p.movement.Teleport(new Vector3(4f, 5f, 6f));
            Game.Frames(120);
            Assert.Equal(life, p.Health.LifeAmount);

            p.movement.Teleport(new Vector3(4f, 40f, 6f));
            Game.Frames(400);
            Assert.True(p.movement.IsGrounded);
            Assert.True(p.Health.LifeAmount < life, $"life {p.Health.LifeAmount}");
        }

        [Fact]
        public void SpaceJumpsAndThePlayerLandsAgain()
        {
            PlayerEntity p = PlayerRig.Start();
            Game.Frames(5);
            float top = 0f;
            UnityEngine.Input.SetKey(KeyCode.Space, true);
            // Space is released when i is 1, so it is down only for the first two frames; top
            // keeps the highest y seen over the 30 frames.
            for (int i = 0; i < 30; i++)
            {
                Game.Frames(1);
                if (i == 1) UnityEngine.Input.SetKey(KeyCode.Space, false);
                top = Mathf.Max(top, p.transform.position.y);
            }
            Assert.True(top > 0.5f, $"top {top}");
            Game.Frames(120);
            Assert.InRange(p.transform.position.y, -0.05f, 0.05f);
            Assert.True(p.movement.IsGrounded);
            Assert.False(p.movement.IsJumping);
        }

        [Fact]
        public void HoldingCrouchLowersThePlayerAndReleasingStandsUp()
        {
            PlayerEntity p = PlayerRig.Start();
            var cc = p.GetComponent<CharacterController>();
            float standing = cc.height;
            UnityEngine.Input.SetKey(KeyCode.LeftControl, true);
            Game.Frames(60);
            Assert.True(p.movement.IsCrouching);
            Assert.True(cc.height < standing - 0.3f, $"height {cc.height}");
            UnityEngine.Input.SetKey(KeyCode.LeftControl, false);
            Game.Frames(60);
            Assert.False(p.movement.IsCrouching);
            // Compared after rounding to two decimals: standing up must restore the controller's
            // full height.
            Assert.Equal(standing, cc.height, 2);
        }

        [Fact]
        public void ACeilingKeepsTheCrouchedPlayerDown()
        {
            PlayerEntity p = PlayerRig.Start();
            var cc = p.GetComponent<CharacterController>();
            UnityEngine.Input.SetKey(KeyCode.LeftControl, true);
            Game.Frames(60);
            // just over the crouched capsule's top
            float top = Mathf.Max(cc.center.y + cc.height / 2f, 2f * cc.radius) + 0.05f;
            // The box is 0.2 m thick, so centring it at top + 0.1 puts its underside exactly at
            // top. With center.y 0.6, height 1.2 and radius 0.3, top is 1.25 and the box spans
            // 1.25 to 1.45.
            GameObject ceiling = PlayerRig.Box("Ceiling", new Vector3(4f, top + 0.1f, 6f), new Vector3(3f, 0.2f, 3f));
            try
            {
                UnityEngine.Input.SetKey(KeyCode.LeftControl, false);
                Game.Frames(60);
                Assert.True(p.movement.IsCrouching);
            }
            finally { UnityEngine.Input.SetKey(KeyCode.LeftControl, false); Object.Destroy(ceiling); Game.Frames(60); }
            // Checked after the finally block: with the ceiling gone and 60 frames run, the player
            // must stand again.
            Assert.False(p.movement.IsCrouching);
        }

        [Fact]
        public void MovingTheMouseTurnsTheView()
        {
            PlayerEntity p = PlayerRig.Start();
            float yaw = p.Camera.CameraYaw, pitch = p.Camera.CameraPitch;
            // Ten frames of 40 pixels sideways. DeltaAngle measures the yaw change so that a turn
            // that wraps past 0/360 still counts.
            for (int i = 0; i < 10; i++) { UnityEngine.Input.SetMouseDelta(new Vector2(40f, 0f)); Game.Frames(1); }
            Game.Frames(10);
            Assert.True(Mathf.Abs(Mathf.DeltaAngle(yaw, p.Camera.CameraYaw)) > 5f, $"yaw {yaw} -> {p.Camera.CameraYaw}");
            Assert.Equal(pitch, p.Camera.CameraPitch, 1);
        }

        [Fact]
        public void LookingUpStopsAtThePitchLimit()
        {
            PlayerEntity p = PlayerRig.Start();
            // Sixty frames of 400 pixels upward exceed any pitch range, so the pitch must sit
            // exactly on one of its limits; which limit depends on the sign the camera uses for
            // looking up.
            for (int i = 0; i < 60; i++) { UnityEngine.Input.SetMouseDelta(new Vector2(0f, 400f)); Game.Frames(1); }
            Game.Frames(10);
            float pitch = p.Camera.CameraPitch;
            Assert.InRange(pitch, p.Camera.CameraPitchMin - 0.01f, p.Camera.CameraPitchMax + 0.01f);
            Assert.True(pitch == p.Camera.CameraPitchMin || pitch == p.Camera.CameraPitchMax, $"pitch {pitch} in [{p.Camera.CameraPitchMin}, {p.Camera.CameraPitchMax}]");
        }
    }
}
