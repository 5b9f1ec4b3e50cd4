/*
 * Checks the level's rendering and world effects as they respond to the player and to console
 * commands. These are the detect-life and bloom passes, fullbright, the video screen trigger, the
 * countess mirror's transition and travel switch, the yard gate's occlusion window, pistol
 * impacts, pooled bullet-hole decals, the emission material controller, trails and the cutout UI
 * material. Each test starts the level with AVRig. Many walk the player with held keys to a
 * trigger, then wait a set number of frames for the effect to finish. Tests that change settings,
 * fields or objects put them back in finally, so the next test starts from the level's own state.
 */
using System.Linq;
using Elnevel.Host;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.VFX;
using Elnevel.Shaders;
using Elnevel.World.Lighting;
using Elnevel.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>Post-process and detect life on the player's camera, the countess mirror and the video screen of the level.</summary>
    public class AVWorldTests
    {
        [Fact]
        public void DetectLifeBloomAndFullbrightSwitchTheirRendering()
        {
            PlayerEntity player = AVRig.Start();
            // Both components sit on the player's main camera, and the console commands switch
            // them on and off.
            var desaturate = player.mainCamera.GetComponent<DetectLifePostProcessDesaturateLayer>();
            var bloom = player.mainCamera.GetComponent<BloomRenderer>();
            bool bloomBefore = GameManager.SettingsManager.Bloom;
            try
            {
                Assert.False(desaturate.enabled);
                // DETECTLIFE with no argument toggles the sense, so the first call turns it on and
                // the second turns it off.
                Assert.Contains(AVRig.Command("DETECTLIFE"), l => l.Contains("set to True"));
                Assert.True(desaturate.enabled);
                Assert.Contains(AVRig.Command("DETECTLIFE"), l => l.Contains("set to False"));
                Game.Frames(150);   // the sense fades out over 2 s, then its pass is off
                Assert.False(desaturate.enabled);

                AVRig.Command("Bloom 1");
                Assert.True(bloom.enabled);
                AVRig.Command("Bloom 0");
                Assert.False(bloom.enabled);
                // A word such as "on" is rejected with a message, and bloom keeps its previous off
                // state.
                Assert.Contains(AVRig.Command("Bloom on"), l => l.Contains("not a recognizable value"));
                Assert.False(bloom.enabled);

                AVRig.Command("FULLBRIGHT 1");
                Assert.True(GameManager.RenderManager.IsFullbright);
                // A rejected value leaves fullbright as it was, still on.
                Assert.Contains(AVRig.Command("FULLBRIGHT maybe"), l => l.Contains("not a recognizable value"));
                Assert.True(GameManager.RenderManager.IsFullbright);
            }
            finally
            {
                // Bloom goes back to the player's saved setting and fullbright is turned off, so
                // no later test starts with them changed.
                AVRig.Command("Bloom " + (bloomBefore ? 1 : 0));
                AVRig.Command("FULLBRIGHT 0");
            }
        }

        [Fact]
        public void WalkingIntoTheVideoScreensTriggerPlaysItToItsEnd()
        {
            AVRig.Start();
            PlayVideo screen = Object.FindObjectOfType<PlayVideo>();
            AVRig.ToLampRow();
            Assert.False(screen.videoPlayer.isPlaying);
            // Stepping back to x ≤ 1.2 from the lamp row enters the screen's trigger.
            AVRig.Walk("S", p => p.x <= 1.2f);
            Assert.True(screen.videoPlayer.isPlaying);
            Game.Frames(200);   // a 3 s clip
            Assert.False(screen.videoPlayer.isPlaying);
            // After the clip ends, the global variable video_completed reads '1'. Game.Console
            // leaves the console open, so it is closed again below.
            Assert.Contains(Game.Console("GET global video_completed"), l => l.Contains("'1'"));
            AVRig.CloseConsole();
        }

        [Fact]
        public void WalkingIntoTheMirrorRunsItsTransitionBackToTheMirror()
        {
            AVRig.Start();
            AVRig.ToLampRow();
            // Stepping back to x ≤ -1.6 from the lamp row walks into the mirror.
            AVRig.Walk("S", p => p.x <= -1.6f);
            Assert.True(GameManager.UIManager.MirrorFX.IsInTransition);
            // The first loop waits up to 300 frames for the active scene to leave the play scene,
            // and the second waits up to 500 frames for it to load again. Without the first loop,
            // the second could exit before the transition had left the scene.
            for (int i = 0; i < 60 && SceneManager.GetActiveScene().name == Scenes.Play; i++) Game.Frames(5);
            for (int i = 0; i < 100 && SceneManager.GetActiveScene().name != Scenes.Play; i++) Game.Frames(5);
            Game.Frames(150);
            // the level loaded again by the mirror's connection (the player stands at its marker
            // unless a developer's runtime marker takes him)
            Assert.Equal(Scenes.MirrorConnection, GameManager.LevelManager.ConnectionIndex);
            Assert.False(GameManager.UIManager.MirrorFX.IsInTransition);
            // A completed travel leaves the global variable has_fast_traveled set.
            Assert.Contains(Game.Console("GET global has_fast_traveled"), l => l.Contains("has value"));
            AVRig.CloseConsole();
        }

        [Fact]
        public void TheMirrorClosedToTravelStopsItsHumAndPutsOutItsTravelLight()
        {
            AVRig.Start();
            CountessMirror mirror = Object.FindObjectOfType<CountessMirror>();
            // Build.Get reads the mirror's private loop source, which is what plays its hum.
            var hum = (Elnevel.Sound.SoundSource)Get(mirror, "loopSource");
            LightSource lamp = Object.FindObjectOfType<LightSource>();
            Set(mirror, "travelLight", lamp);   // the lamp row's lamp lit while the mirror is open
            // The hum gets a two-second clip (88200 samples at 44100 Hz), so IsPlaying has
            // something to report.
            hum.SetSoundAsset(Asset<Elnevel.Sound.SoundAsset>("AV Hum", ("clips", new[] { AudioClip.Create("AV Hum", 88200, 1, 44100, false) })));
            try
            {
                mirror.SetAllowTravel(true);
                Assert.True(hum.IsPlaying);
                // Closing travel stops the hum and puts out the light set as the mirror's travel
                // light.
                mirror.SetAllowTravel(false);
                Assert.False(hum.IsPlaying);
                Assert.False(lamp.IsLit);
            }
            finally
            {
                // The mirror's fields are cleared, travel is allowed again and the lamp is relit,
                // so the other tests see the level's normal lamp.
                Set(mirror, "travelLight", null);
                hum.SetSoundAsset(null);
                hum.Stop(true);
                mirror.SetAllowTravel(true);
                lamp.SetLitInstant(true);
            }
        }

        [Fact]
        public void TheYardGateWindowShowsNoOccluderWhenItClosesAgain()
        {
            AVRig.Start();
            GameObject window = GameObject.Find("Yard Gate Window");
            AVRig.Walk("D", p => p.z <= -7.5f);
            Game.Frames(60);
            // In the cellar the window's portal is open, and the test checks that it closes again
            // once the player is back in the global room.
            Assert.True(window.GetComponent<OcclusionPortal>().open);
            AVRig.Walk("A", p => p.z >= -1f);   // back in the global room, 11 m off
            Game.Frames(60);
            Assert.False(window.GetComponent<OcclusionPortal>().open);
            Assert.False(window.GetComponent<MeshRenderer>().enabled, "a distance window draws no occluder");
        }

        [Fact]
        public void APistolShotAtTheLampRowsWallPlaysAPuffAndLeavesABulletHole()
        {
            AVRig.Start();
            AVRig.ToLampRow();
            AVRig.Command("GIVE weapon_pistol");
            Game.Frames(60);
            Game.Console("!press Mouse0", 10);
            // Single fails unless exactly one impact puff exists, so the shot must have made
            // exactly one.
            VFXSystem puff = Object.FindObjectsOfType<VFXSystem>().Single(v => v.name.StartsWith("Impact Puff"));
            Assert.True(puff.IsPlaying);
            Assert.InRange(puff.transform.position.x, 11.5f, 11.85f);   // on the wall's near face
            // The shot also leaves a bullet-hole decal in the scene.
            Assert.Contains(Object.FindObjectsOfType<DecalRenderer>(), d => d.name.StartsWith("Bullet Hole"));
        }

        [Fact]
        public void AReturnedBulletHoleIsRentedAgainFromItsPool()
        {
            AVRig.Start();
            // The stone surface's contact decal is the prefab that the pool hands out.
            Game.Assets.ImpactFX.TryGetContactFX(SurfaceTypes.Stone, out var impact);
            GameObject prefab = impact.contactDecal;

            GameObject first = GameObjectGenerator.Create(prefab, Vector3.one, Quaternion.identity, null, true);
            Assert.True(first.activeSelf);
            first.GetComponent<DecalRenderer>().Return();
            // Return deactivates the decal and puts it back in its pool.
            Assert.False(first.activeSelf);

            GameObject second = GameObjectGenerator.Create(prefab, Vector3.up, Quaternion.identity, null, true);
            // The next Create for the same prefab hands back that same object, active again and
            // moved to the new position.
            Assert.Same(first, second);
            Assert.True(second.activeSelf);
            Assert.Equal(Vector3.up, second.transform.position);

            // a decal returns at most once, so a second Return leaves the rented object alone
            second.GetComponent<DecalRenderer>().Return();
            second.GetComponent<DecalRenderer>().Return();
            GameObject third = GameObjectGenerator.Create(prefab, Vector3.zero, Quaternion.identity, null, true);
            Assert.Same(second, third);
            GameObject fourth = GameObjectGenerator.Create(prefab, Vector3.zero, Quaternion.identity, null, true);
            // The pool held one object, and the third Create took it, so the fourth builds a new
            // one. That shows the double Return did not add the object twice.
            Assert.NotSame(third, fourth);
        }

        [Fact]
        public void AMaterialControllerStartsItsRendererAtTheRandomEmissionSpeedAndOffset()
        {
            AVRig.Start();
            GameObject go = new GameObject("AV Emissive");
            try
            {
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = new Material(Shader.Find("Standard"));
                // The shared material starts at speed 1 and offset 0, different from the
                // configured ranges, so the asserts can only pass on values the controller wrote.
                renderer.sharedMaterial.SetFloat("_EmissionSpeed", 1f);
                renderer.sharedMaterial.SetFloat("_EmissionTimeOffset", 0f);
                // Each minimum equals its maximum, so the random pick is fixed at speed 2 and
                // offset 0.5.
                Add<MaterialController>(go, ("rendererGroup", Add<RendererGroup>(go)),
                    ("randomizeEmissionTimeOffset", true), ("emissionTimeOffsetMin", 0.5f), ("emissionTimeOffsetMax", 0.5f),
                    ("randomizeEmissionSpeed", true), ("emissionSpeedMin", 2f), ("emissionSpeedMax", 2f));
                Game.Frames(1);
                var block = new MaterialPropertyBlock();
                // The controller's values are read from the renderer's property block on material
                // 0.
                renderer.GetPropertyBlock(block, 0);
                Assert.Equal(2f, block.GetFloat("_EmissionSpeed"));
                Assert.Equal(0.5f, block.GetFloat("_EmissionTimeOffset"));
            }
            finally { Object.Destroy(go); Game.Frames(1); }
        }

        [Fact]
        public void APlayedTrailFadesAndStopsEmittingOnceItsDurationHasRun()
        {
            AVRig.Start();
            GameObject go = new GameObject("AV Trail");
            go.SetActive(false);   // its fields set before it wakes, as a scene gives them
            try
            {
                // The trail plays for 0.5 s and fades its alpha over that time.
                TrailFX trail = Add<TrailFX>(go, ("duration", 0.5f), ("fadeOverTime", true));
                go.SetActive(true);
                TrailRenderer renderer = go.GetComponent<TrailRenderer>();
                trail.Play();
                Game.Frames(10);
                Assert.True(renderer.emitting);
                Assert.InRange(renderer.colorGradient.alphaKeys[1].alpha, 0.7f, 0.95f);   // faded a sixth of its second
                Game.Frames(40);
                // After 50 frames its play has run out, so it stops emitting.
                Assert.False(renderer.emitting);
                Assert.False(trail.enabled, "the trail sleeps once its play has run");
            }
            finally { Object.Destroy(go); Game.Frames(1); }
        }

        [Fact]
        public void ACutoutImageRedrawnKeepsOneCopyOfItsMaterial()
        {
            AVRig.Start();
            GameObject go = new GameObject("AV Cutout");
            try
            {
                CutoutMaskUI image = go.AddComponent<CutoutMaskUI>();
                image.material = new Material(Shader.Find("UI/Default"));
                // Counts the live materials before the first draw, so only a copy made by the
                // image adds to it.
                int live = Object.FindObjectsOfType<Material>().Length;
                Material drawn = image.materialForRendering;
                for (int i = 0; i < 10; i++) Assert.Same(drawn, image.materialForRendering);   // each rebuild of the canvas asks again
                // Ten requests made one new material in all, the one cached for drawing.
                Assert.Equal(live + 1, Object.FindObjectsOfType<Material>().Length);
                // The drawn copy's stencil test is NotEqual, so the image draws where the mask is
                // not.
                Assert.Equal((int)UnityEngine.Rendering.CompareFunction.NotEqual, drawn.GetInt("_StencilComp"));
            }
            finally { Object.Destroy(go); Game.Frames(1); }
        }
    }
}
