/*
 * Lights the cannon's fuse with the interact key and checks the muzzle smoke over time, both by
 * its particle system and by the Look output.
 */
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The mounted cannon at the row's end (z = 29.5), fired by lighting its fuse.</summary>
    public class WorldTurretTests
    {
        [Fact]
        public void LightingTheCannonsFuseFiresItASecondLater()
        {
            WorldRig.Start();
            ParticleSystem smoke = GameObject.Find("Muzzle Smoke").GetComponent<ParticleSystem>();
            WorldRig.At(29.5f);
            WorldRig.F(10);
            // The firing is delayed: ten frames in, the muzzle smoke has not begun.
            Assert.False(smoke.isPlaying);
            Game.Frames(60);
            Assert.True(smoke.isPlaying);
            WorldRig.End();
        }

        [Fact]
        public void TheCannonsMuzzleSmokeIsOnePuff()
        {
            WorldRig.Start();
            WorldRig.At(29.5f);
            WorldRig.F(70);
            Assert.Contains(Game.Look(), l => l == "[sound] particles Muzzle Smoke");
            Game.Frames(180);
            // 180 frames later the puff has ended and is no longer reported.
            Assert.DoesNotContain(Game.Look(), l => l == "[sound] particles Muzzle Smoke");
            WorldRig.End();
        }
    }
}
