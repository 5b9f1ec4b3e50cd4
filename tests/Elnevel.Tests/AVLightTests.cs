/*
 * Checks the level's lamp against the player's visibility and its own light and flare, along with
 * the light-based mesh fade and the light probe falloff. Each test starts the level through AVRig,
 * which boots the game, loads the level and closes the console so frames run. The meter tests walk
 * the player with held keys and read the HUD line that AVRig.Meter parses. The other tests call
 * the lighting components directly. Tests that add objects destroy them in finally and then run
 * one frame, so later tests start from the level's own state.
 */
using System.Collections.Generic;
using Elnevel.Host;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.World.Lighting;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>The level's lamp, lighting the player on the visibility meter, switched by its interact key.</summary>
    public class AVLightTests
    {
        /// <summary>
        /// FindObjectOfType returns one active LightSource, and these tests treat it as the lamp
        /// row's lamp, so a second lamp in the level could make them read the wrong one.
        /// </summary>
        private static LightSource Lamp => Object.FindObjectOfType<LightSource>();

        /// <summary>
        /// Reads the raw value from the player's model, not the HUD text, so the wall test can
        /// compare two exact numbers.
        /// </summary>
        private static float Visibility(PlayerEntity player) => player.Model.VisibilityInfo.value;

        [Fact]
        public void TheLampLightsThePlayerOnTheMeterUntilHeSwitchesItOff()
        {
            PlayerEntity player = AVRig.Start();
            // At the start the lamp is out of reach, so the meter reads exactly zero and any later
            // rise comes from the lamp.
            Assert.Equal(0f, AVRig.Meter());

            AVRig.ToLampRow();
            float far = AVRig.Meter();
            Assert.True(far > 0f, "the lamp 4 m off lights the player a little");
            // Walking forward to x ≥ 6.6 brings the player nearer the lamp than the row's entry
            // point.
            AVRig.Walk("W", p => p.x >= 6.6f);
            Assert.True(AVRig.Meter() > far, "closer, the lamp lights him more");

            Assert.True(player.Interact.HasSelection, "the lamp ahead is selected");
            // Pressing the interact key with the lamp selected switches it off, and the meter
            // drops back to zero, so the lamp was the player's only light.
            Game.Console("!press F", 20);
            Assert.False(Lamp.IsLit);
            Assert.Equal(0f, AVRig.Meter());
        }

        [Fact]
        public void AWallBetweenTheLampAndThePlayerLeavesAQuarterOfItsLight()
        {
            PlayerEntity player = AVRig.Start();
            AVRig.ToLampRow();
            AVRig.Walk("W", p => p.x >= 5f);
            float open = Visibility(player);
            // The wall stands at x = 6.5, between the player at about x = 5 and the lamp further
            // along x, and spans the row's width around z = -3.5.
            GameObject wall = new GameObject("Wall");
            wall.transform.position = new Vector3(6.5f, 1.5f, -3.5f);
            // It is on the World layer so the lamp's blocking test sees it.
            wall.layer = (int)LayerTypes.World;
            wall.AddComponent<BoxCollider>().size = new Vector3(0.2f, 3f, 3f);
            try
            {
                Lamp.transform.position += Vector3.up * 0.01f;   // the lamp's cell lighting is refreshed
                Game.Frames(20);
                // Accepts 20 to 30 percent of the unblocked value, a quarter with some tolerance.
                Assert.InRange(Visibility(player), open * 0.2f, open * 0.3f);
            }
            finally { Object.Destroy(wall); Game.Frames(1); }
        }

        [Fact]
        public void TheLampsLightBehindTheLampRowsWallIsBlocked()
        {
            AVRig.Start();
            // The World bit is the mask, so only world geometry can block the light.
            var flags = LightAttenuationFlags.Distance | LightAttenuationFlags.Block;
            LayerMask world = 1 << (int)LayerTypes.World;
            // 11.5 lies on the lamp's side of the row's wall and still gets light, while 12.5, a
            // metre on, lies behind it and gets none.
            Assert.True(Lamp.CalculateVisibility(new Vector3(11.5f, 1.6f, -3.5f), flags, world) > 0f);
            Assert.Equal(0f, Lamp.CalculateVisibility(new Vector3(12.5f, 1.6f, -3.5f), flags, world));
        }

        [Fact]
        public void TheLampFlareShowsWhileTheLampIsLitAndTheFlareSettingIsOn()
        {
            AVRig.Start();
            LightFlareFX fx = Lamp.GetComponentInChildren<LightFlareFX>();
            LensFlare lens = fx.GetComponent<LensFlare>();
            // Saved so the player's flare setting is restored whatever the test leaves.
            bool before = GameManager.SettingsManager.LightFlares;
            try
            {
                AVRig.Command("FLARES 1");
                Assert.True(fx.IsRendered);
                Assert.True(lens.enabled);

                AVRig.Command("FLARES 0");
                Assert.False(lens.enabled);
                // Turning flares off hides the lens flare but leaves the lamp lit.
                Assert.True(Lamp.IsLit);

                AVRig.Command("FLARES 1");
                Assert.True(lens.enabled);
                // With the setting on, putting the lamp out still hides the flare, so both the
                // setting and the lit state are needed.
                Lamp.SetLitInstant(false);
                Assert.False(fx.IsRendered);
                Assert.False(lens.enabled);
            }
            finally
            {
                AVRig.Command("FLARES " + (before ? 1 : 0));
            }
        }

        [Fact]
        public void ALightBasedMeshFadesEachOfItsMeshesOneStepACall()
        {
            AVRig.Start();
            GameObject go = new GameObject("AV Light Based Mesh");
            try
            {
                var meshes = new List<MeshRenderer>();
                for (int i = 0; i < 3; i++)
                {
                    MeshRenderer mesh = new GameObject("AV Mesh " + i).AddComponent<MeshRenderer>();
                    mesh.transform.SetParent(go.transform);
                    mesh.sharedMaterial = new Material(Shader.Find("Standard"));
                    meshes.Add(mesh);
                }
                // Build.Add sets the component's fields by name, here the three child meshes and a
                // start intensity of 1.
                LightBasedMesh fade = Add<LightBasedMesh>(go, ("meshes", meshes), ("startIntensity", 1f));
                Game.Frames(1);
                fade.SetAlpha(1f);
                // One SetAlpha call moves each mesh's alpha by a single Time.deltaTime step, so
                // the alpha equals the frame time rather than 1.
                foreach (MeshRenderer mesh in meshes) Assert.Equal(Time.deltaTime, mesh.material.color.a, 4);
            }
            finally { Object.Destroy(go); Game.Frames(1); }
        }

        [Fact]
        public void AProbeOfItsOwnLightFallsOffWithTheDistanceAskedFor()
        {
            AVRig.Start();
            GameObject go = new GameObject("AV Light Probe");
            go.transform.position = new Vector3(0f, 1f, -20f);
            try
            {
                DynamicLightProbe probe = Add<DynamicLightProbe>(go);
                // At the probe's own position the factor is 1, at 2.5 m it lies between 0.01 and
                // 0.2, and by 6 m it has reached 0.
                Assert.Equal(1f, probe.GetAttenuationFactor(go.transform.position), 4);
                Assert.InRange(probe.GetAttenuationFactor(go.transform.position + Vector3.right * 2.5f), 0.01f, 0.2f);
                Assert.Equal(0f, probe.GetAttenuationFactor(go.transform.position + Vector3.right * 6f));
            }
            finally { Object.Destroy(go); Game.Frames(1); }
        }
    }
}
