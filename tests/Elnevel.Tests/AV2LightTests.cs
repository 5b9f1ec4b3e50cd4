using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Host;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.UI;
using Elnevel.World.Lighting;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>
    /// The level as a lit level holds it: a light visibility area over the play space, so the light
    /// visibility tree has cells, and the player's probe lighting set as a player asset sets it
    /// (updated though the first-person body is never drawn, with a positive brightness cap).
    /// </summary>
    internal static class AV2Lit
    {
        public static PlayerEntity Level()
        {
            // The area is part of the level, so it is built with it, before its objects wake.
            SceneManager.RegisterScene(Scenes.Play, () => { Build(); Scenes.BuildPlay(); });
            try { AIWorld.Level(); }
            finally { SceneManager.RegisterScene(Scenes.Play, Scenes.BuildPlay); }
            return GameManager.Player;
        }

        private static void Build()
        {
            var config = (DynamicProbeLightingConfig)Get(Game.Assets.GameSetup.player.Model.ProbeLighting, "config");
            config.ignoreCulling = true;
            config.brightnessMax = 1f;
            GameObject area = Go("Light Area");
            area.layer = (int)LayerTypes.IgnoreRaycast;
            var box = area.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0f, 4f, 0f);
            box.size = new Vector3(64f, 16f, 64f);
            Add<LightVisibilityAreaVolume>(area);
        }

        /// <summary>A lamp as a prefab places one: a point light and its dynamic LightSource.</summary>
        public static LightSource Lamp(Vector3 at, float intensity, float range = 8f, bool lit = true)
        {
            GameObject go = Go("Lamp", null, at);
            go.SetActive(false);
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = range;
            light.intensity = intensity;
            light.color = Color.white;
            var lamp = Add<LightSource>(go, ("config", Asset<LightSourceConfig>("Lamp")), ("isDynamic", true), ("saveState", false),
                ("startLit", lit));
            go.SetActive(true);
            return lamp;
        }

        public static float Visibility(PlayerEntity player) => player.Model.VisibilityInfo.value;
    }

    public class AV2LightTests
    {
        [Fact]
        public void LampBesideThePlayerShowsOnTheMeterAndToAGuardUntilItGoesOut()
        {
            PlayerEntity player = AV2Lit.Level();
            Vector3 p = player.transform.position;
            AIEntity guard = AIWorld.Guard(p + new Vector3(8f, 0f, 0f), Vector3.left, cone: AIWorld.Cone(darkVision: false));
            VisibilityMeter meter = GameManager.UIManager.inGameHUD.visibility;
            Game.Frames(20);
            Assert.Equal(0f, AV2Lit.Visibility(player));
            Assert.Same(meter.sprites[0], meter.targetImage.sprite);

            LightSource lamp = AV2Lit.Lamp(p + new Vector3(1.5f, 1.5f, 0f), 2f);
            Game.Frames(30);
            Assert.Equal(0.5f, AV2Lit.Visibility(player), 3);
            Assert.Same(meter.sprites[1], meter.targetImage.sprite);
            AIDetectInfo seen = AIWorld.Detection(guard, player);
            Assert.True(seen.visibility > 0f);
            Assert.True(seen.level > AIDetectLevel.None);

            lamp.SetLitInstant(false);
            Game.Frames(10);
            Assert.Equal(0f, AV2Lit.Visibility(player));
            Assert.Same(meter.sprites[0], meter.targetImage.sprite);
        }

        [Fact]
        public void WallBetweenLampAndPlayerLeavesAQuarterOfItsLight()
        {
            PlayerEntity player = AV2Lit.Level();
            Vector3 p = player.transform.position;
            GameObject wall = AIWorld.Wall(p.x + 1f, p);
            LightSource behindWall = AV2Lit.Lamp(p + new Vector3(2f, 1f, 0f), 0.5f);
            Game.Frames(20);
            float blocked = AV2Lit.Visibility(player);

            behindWall.SetLitInstant(false);
            AV2Lit.Lamp(p + new Vector3(-2f, 1f, 0f), 0.5f);
            Game.Frames(20);
            float open = AV2Lit.Visibility(player);
            Assert.InRange(open, 0.05f, 0.49f);
            Assert.Equal(open * 0.25f, blocked, 4);
            Object.Destroy(wall);
        }

        [Fact]
        public void LampOutOfRangeAddsNoLight()
        {
            PlayerEntity player = AV2Lit.Level();
            AV2Lit.Lamp(player.transform.position + new Vector3(5f, 1f, 0f), 2f, range: 4f);
            Game.Frames(20);
            Assert.Equal(0f, AV2Lit.Visibility(player));
        }


        [Fact]
        public void LampFlareShowsWhileTheLampIsLitAndTheFlareSettingIsOn()
        {
            PlayerEntity player = AV2Lit.Level();
            // a lamp prefab with its lens flare child, as level lamps carry one
            GameObject go = Go("Flared Lamp", null, player.transform.position + new Vector3(4f, 1.6f, 0f));
            go.SetActive(false);
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 8f;
            GameObject flareGo = Go("Flare", go.transform);
            LensFlare lens = flareGo.AddComponent<LensFlare>();
            var fx = Add<LightFlareFX>(flareGo);
            var lamp = Add<LightSource>(go, ("config", Asset<LightSourceConfig>("Lamp")), ("isDynamic", true), ("saveState", false), ("flare", fx));
            Set(fx, "lightSource", lamp);
            go.SetActive(true);
            bool before = GameManager.SettingsManager.LightFlares;
            try
            {
                AVLevel.Console("FLARES 1");
                Assert.True(fx.IsRendered);
                Assert.True(lens.enabled);

                AVLevel.Console("FLARES 0");
                Assert.False(lens.enabled);
                Assert.True(lamp.IsLit);

                AVLevel.Console("FLARES 1");
                Assert.True(lens.enabled);
                lamp.SetLitInstant(false);
                Assert.False(fx.IsRendered);
                Assert.False(lens.enabled);
            }
            finally
            {
                AVLevel.Console("FLARES " + (before ? 1 : 0));
            }
        }
    }
}
