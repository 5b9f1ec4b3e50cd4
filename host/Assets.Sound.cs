using System;
using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Items;
using Elnevel.Entity.Players;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Languages;
using Elnevel.Levels;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Research;
using Elnevel.RuntimeConsole;
using Elnevel.Saving;
using Elnevel.Shaders;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.UI.Journal;
using Elnevel.Utility;
using Elnevel.World;
using Elnevel.World.Rooms;
using Elnevel.World.Weather;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>Sound, music, ambience, weather, rooms and post-process assets, on the GameManager prefab.</summary>
    internal sealed partial class Assets
    {
        private static RoomManager Rooms(GameObject root) =>
            Add<RoomManager>(root, ("globalRoomConfigDefault", Asset<RoomConfig>("Global Room")));

        private static MusicManager Music(GameObject root) =>
            Add<MusicManager>(root, ("musicLibrary", Asset<SoundLibrary>("Music Library")),
                ("mainSource", Source(root.transform, "Music A")), ("alternateSource", Source(root.transform, "Music B")));

        private static PostProcessManager PostProcess(GameObject root)
        {
            var manager = Add<PostProcessManager>(root);
            Child<DetectLifePostProcessManager>(root.transform, "Detect Life");
            return manager;
        }

        private CaptionConfig Captions()
        {
            GameObject channel = Prefab("Caption Channel");
            channel.AddComponent<RectTransform>();
            var captionChannel = Widgets(Add<CaptionChannel>(channel, ("text", TextLine(channel.transform, "Text"))));
            return Asset<CaptionConfig>("Caption Config", ("channelPrefab", captionChannel),
                ("speakerNameGradient", ScriptableObject.CreateInstance<TMP_ColorGradient>()),
                ("speakerContentGradient", ScriptableObject.CreateInstance<TMP_ColorGradient>()));
        }

        private static SoundManager Sound(GameObject root)
        {
            var sound = Add<SoundManager>(root, ("library", Asset<SoundLibrary>("Sound Library")));
            Widgets(sound);   // mixers: blank mixer and groups
            Set(Get(sound, "propagation"), "config", Asset<SoundPropagationConfig>("Sound Propagation"));
            return sound;
        }

        private static WorldManager World(Transform root)
        {
            var go = Go("World", root);
            var ambience = Add<AmbienceManager>(go, ("ambientTrackLibrary", Asset<SoundLibrary>("Ambience Library")),
                ("mainSource", Source(go.transform, "Ambience A")), ("alternateSource", Source(go.transform, "Ambience B")));
            return Add<WorldManager>(go, ("ambienceManager", ambience));
        }

        private WeatherManager Weather(Transform root)
        {
            var go = Go("Weather", root);
            var weather = Add<WeatherManager>(go);
            var rain = (WeatherManager.RainPresets)Get(weather, "rainPresets");
            rain.rainEffectLight = WeatherFx("Rain Light");
            rain.rainEffectMedium = WeatherFx("Rain Medium");
            rain.rainEffectHeavy = WeatherFx("Rain Heavy");
            var snow = (WeatherManager.SnowPresets)Get(weather, "snowPresets");
            snow.snowEffectLight = WeatherFx("Snow Light");
            snow.snowEffectMedium = WeatherFx("Snow Medium");
            snow.snowEffectHeavy = WeatherFx("Snow Heavy");
            Set(weather, "config", Asset<WeatherConfig>("Weather"));
            var thunder = Go("Thunder", go.transform);
            Widgets(Add<ThunderController>(thunder, ("nearSoundSource", Source(thunder.transform, "Near")),
                ("farSoundSource", Source(thunder.transform, "Far")), ("thunderboltPrefab", Bolt())));
            return weather;
        }

        private GameObject Bolt()
        {
            GameObject bolt = Prefab("Thunderbolt");
            bolt.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Thunderbolt" };
            bolt.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "Thunderbolt" };
            return bolt;
        }

        private WeatherParticleSystem WeatherFx(string name)
        {
            GameObject go = Prefab(name);
            var inner = Child<WeatherParticleSystemLayer>(go.transform, "Inner");
            inner.gameObject.AddComponent<ParticleSystem>();
            var outer = Child<WeatherParticleSystemLayer>(go.transform, "Outer");
            outer.gameObject.AddComponent<ParticleSystem>();
            return Add<WeatherParticleSystem>(go, ("innerParticles", inner), ("outerParticles", outer));
        }
    }
}
