/*
 * Drives the main camera through console commands and the host's simulated mouse and keys on a
 * fresh level. It then reads the field of view, the yaw, and the camera's position in the player's
 * local space. The turning test relies on the start facing +x at yaw 90, so a 180 degree mouse
 * turn ends at yaw 270 and walking forward lowers x.
 */
using Elnevel.Players;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The view: the field of view setting on the main camera, mouse look that walking follows, and leaning.</summary>
    public class PlayerLookTests
    {
        [Fact]
        public void TheMouseTurnsTheViewAndWalkingFollowsIt()
        {
            PlayerEntity p = PlayerRig.Start();
            Camera main = Camera.main;
            float before = main.fieldOfView;
            PlayerRig.Command("FOV 110");
            Assert.True(main.fieldOfView > before, "the main camera widens");
            PlayerRig.Command("FOV 90");

            // half a turn: from facing +x to facing -x
            Game.Console("!mouse 180 0 20", 10);
            // Zero decimal places: the yaw is compared after rounding to the whole degree.
            Assert.Equal(270f, main.transform.eulerAngles.y, 0);
            float x = p.transform.position.x;
            PlayerRig.Hold("W", 30);
            Assert.True(p.transform.position.x < x - 0.5f, "walking goes the way the view faces");
            Game.Console("!mouse -180 0 20", 10);
            Assert.Equal(90f, main.transform.eulerAngles.y, 0);
        }

        [Fact]
        public void LeaningMovesTheCameraAside()
        {
            PlayerEntity p = PlayerRig.Start();
            Transform eye = Camera.main.transform;
            Vector3 upright = p.transform.InverseTransformPoint(eye.position);
            Game.Console("!hold Q 40", 0);
            Assert.True(p.transform.InverseTransformPoint(eye.position).x < upright.x - 0.1f, "Q leaned the view left");
            Game.Frames(60);
            // After the 40-frame hold ends and 60 more frames run, the camera's local x must be
            // back at its upright value to one decimal.
            Assert.Equal(upright.x, p.transform.InverseTransformPoint(eye.position).x, 1);
        }
    }
}
