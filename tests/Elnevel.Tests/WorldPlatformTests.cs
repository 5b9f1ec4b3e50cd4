/*
 * Pulls the lever at z = 16 and checks the global variables and lift position that each toggle
 * sets. It also covers the case where the circuit's generator has been switched off.
 */
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>
    /// The lever (z = 16): its toggles move the lift between its track's two nodes and open or
    /// close the circuit that powers the lamp.
    /// </summary>
    public class WorldPlatformTests
    {
        /// <summary>
        /// Looked up by name on every read, so each use reports the lift's current position.
        /// </summary>
        private static Vector3 Lift => GameObject.Find("Lift").transform.position;

        [Fact]
        public void TheLeverRaisesTheLiftAndPowersTheLampThenLowersAndCutsThem()
        {
            WorldRig.Start();
            WorldRig.At(16f);
            WorldRig.F(120);
            Assert.Equal("1", WorldRig.Global("lever_on"));
            Assert.Equal("1", WorldRig.Global("platform_node"));
            Assert.Equal("1", WorldRig.Global("lamp_powered"));
            // Compared within 0.01 rather than exactly, with the actual position as the failure
            // message.
            Assert.True(Vector3.Distance(Lift, new Vector3(12f, 3f, 16f)) < 0.01f, Lift.ToString());

            WorldRig.F(120);
            Assert.Equal("0", WorldRig.Global("lever_on"));
            Assert.Equal("0", WorldRig.Global("platform_node"));
            Assert.Equal("0", WorldRig.Global("lamp_powered"));
            Assert.True(Vector3.Distance(Lift, new Vector3(12f, 0f, 16f)) < 0.01f, Lift.ToString());
            WorldRig.End();
        }

        [Fact]
        public void AClosedCircuitPowersNothingOnceItsGeneratorStops()
        {
            WorldRig.Start();
            WorldRig.At(16f);
            // Unpowering the generator first still lets the lever switch on, while the lamp stays
            // unpowered.
            GameObject.Find("Generator").GetComponent<ElectricalSource>().SetPowered(false);
            WorldRig.F(120);
            Assert.Equal("1", WorldRig.Global("lever_on"));
            Assert.Equal("0", WorldRig.Global("lamp_powered"));
            WorldRig.End();
        }
    }
}
