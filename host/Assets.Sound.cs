/*
 * Builds the audio and environment parts of the GameManager prefab: the rooms with their weather
 * and soundscapes, the sound, music, ambience and weather managers, post-process, captions and the
 * bullet impact table. Each builder either adds components to the root it is handed or makes a
 * template object under the prefab holder through Prefab, and fills fields by name. Rooms has side
 * effects: it stores the cellar and yard configs in public fields and writes two materials into
 * LevelSetup, so LevelSetup must exist first. Weather looks up the AmbienceManager that World
 * placed under the same root, so World has to run before it.
 */
using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Entity.Players;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Languages;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.RuntimeConsole;
using Elnevel.Saving;
using Elnevel.Shaders;
using Elnevel.Sound;
using Elnevel.VFX;
using Elnevel.Utility;
using Elnevel.World;
using Elnevel.World.Rooms;
using Elnevel.World.Lighting;
using Elnevel.World.Weather;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Elnevel.Host.Build;
using Channel = Elnevel.Sound.SoundChannels;

namespace Elnevel.Host
{
    /// <summary>Sound, music, ambience, weather, rooms and post-process assets, on the GameManager prefab.</summary>
    internal sealed partial class Assets
    {
        /// <summary>The music track the cellar room plays, by its id in the music library.</summary>
        public const string CellarTrackId = "music_cellar";

        /// <summary>The rooms of the level's sound rows: the rainy cellar (music, soundscape, thunder) and the snowy yard.</summary>
        public RoomConfig CellarRoom, YardRoom;
        /// <summary>What the player hears with his head under water: a muffled rumble.</summary>
        public Soundscape UnderwaterSoundscape = Asset<Soundscape>("Underwater", ("instantTransition", true),
            ("ambientTrack", Track("Underwater Rumble", "ambience_underwater", 6f)));
        /// <summary>The level's lamp.</summary>
        public LightSourceConfig LampConfig = Asset<LightSourceConfig>("Lamp", ("entityId", "light_lamp"), ("localizationId", "LAMP"));

        /// <summary>
        /// Builds the two level rooms and a global default room. Only the cellar gets music and a
        /// soundscape; the yard carries just its weather.
        /// </summary>
        private RoomManager Rooms(GameObject root)
        {
            // Light rain with near thunder that fires every 2 to 3 seconds; the thunder preset is
            // set by field name with both colours white.
            var rain = Asset<WeatherConfig>("Cellar Rain");
            rain.rain.enabled = true;
            rain.rain.type = RainTypes.Light;
            Set(rain, "thunder", new ThunderPreset { type = ThunderType.Near, intervalTimeMin = 2f, intervalTimeMax = 3f,
                thunderColor = Color.white, thunderLightColor = Color.white });
            var snow = Asset<WeatherConfig>("Yard Snow");
            snow.snow.enabled = true;
            snow.snow.type = SnowTypes.Light;
            // The soundscape plays a 12-second drip loop (529,200 samples at 44100 Hz) and fires
            // the one-shot "Dripping" effect every 4 to 6 seconds.
            var soundscape = Asset<Soundscape>("Cellar Soundscape", ("intervalMin", 4f), ("intervalMax", 6f),
                ("ambientTrack", Track("Cellar Drips", "ambience_cellar_drips", 12f)),
                ("ambientFX", new[] { Effect("Dripping", Track("Drip", "", 0.5f)) }));
            // The music track id here is CellarTrackId, the same id Music gives the 30-second
            // theme in its library, so the two must be changed together.
            CellarRoom = Asset<RoomConfig>("Cellar", ("indoors", true), ("weather", rain), ("soundscape", soundscape),
                ("playMusic", true), ("musicTrackId", CellarTrackId));
            YardRoom = Asset<RoomConfig>("Yard", ("weather", snow));
            // the materials an area portal's occluder shows, closed and fading
            Set(LevelSetup, "portalOccludeMat", new Material((Shader)null) { name = "Portal Occluder" });
            Set(LevelSetup, "portalFadeMat", new Material((Shader)null) { name = "Portal Fade" });
            // The global default room has its own "Dry" weather config that sets neither rain nor
            // snow here, unlike the cellar and yard configs.
            return Add<RoomManager>(root, ("globalRoomConfigDefault", Asset<RoomConfig>("Global Room", ("weather", Asset<WeatherConfig>("Dry")))));
        }

        /// <summary>A source heard the same everywhere (music, ambience, weather): not propagated through the rooms.</summary>
        private static SoundSource Track2D(Transform parent, string name, Channel channel)
        {
            // Builds a plain source first, then sets its channel and turns off its propagation
            // settings, so the sound is not routed through rooms.
            SoundSource source = Source(parent, name);
            Set(source, "channel", channel);
            ((SoundSource.PropagationSettings)Get(source, "propagation")).enabled = false;
            return source;
        }

        /// <summary>A sound asset of one clip (a blank placeholder of the clip's length).</summary>
        private static SoundAsset Track(string name, string id, float seconds) =>
            Asset<SoundAsset>(name, ("assetId", id), ("clips", new[] { AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false) }));

        /// <summary>
        /// Defaults runs on the new effect before the property id and sound are written. The value
        /// the last Set returns is the effect itself, typed as the effect.
        /// </summary>
        private static SoundscapeAmbientEffect Effect(string name, SoundAsset sound)
        {
            var effect = new SoundscapeAmbientEffect();
            Defaults(effect);
            Set(effect, "propertyId", name);
            return Set(effect, "ambientSound", sound);
        }

        /// <summary>
        /// The library holds one track, under CellarTrackId. Both music sources sit directly on the
        /// root on the Music channel and are given to the manager as its main and alternate source.
        /// </summary>
        private static MusicManager Music(GameObject root) =>
            Add<MusicManager>(root, ("musicLibrary", Asset<SoundLibrary>("Music Library",
                    ("assets", new[] { Track("Cellar Theme", CellarTrackId, 30f) }))),
                ("mainSource", Track2D(root.transform, "Music A", Channel.Music)), ("alternateSource", Track2D(root.transform, "Music B", Channel.Music)));

        /// <summary>
        /// The detect-life manager sits on its own child object, and its default config turns on
        /// every detect-life type flag. The caller gets the plain PostProcessManager on the root.
        /// </summary>
        private static PostProcessManager PostProcess(GameObject root)
        {
            var manager = Add<PostProcessManager>(root);
            Child<DetectLifePostProcessManager>(root.transform, "Detect Life",
                ("defaultConfig", Asset<EntityDetectLifeConfig>("Detect Life", ("detectLifeFlags", DetectLifeTypeFlag.Everything))));
            return manager;
        }

        /// <summary>What the main camera of the player prefab carries for post-process: bloom and detect life's desaturate pass.</summary>
        private static void CameraEffects(Camera mainCamera)
        {
            // Bloom is added as a bare component. The desaturate layer gets a material built here
            // and is switched off straight after it is added.
            mainCamera.gameObject.AddComponent<BloomRenderer>();
            Add<DetectLifePostProcessDesaturateLayer>(mainCamera.gameObject,
                ("imageEffectMaterial", new Material((Shader)null) { name = "Detect Life Desaturate" }));
            mainCamera.GetComponent<DetectLifePostProcessDesaturateLayer>().enabled = false;   // off until the sense is used
        }

        /// <summary>
        /// The caption channel is a template under the prefab holder: a RectTransform object with
        /// one text line, and Widgets fills in its UI parts. Both speaker gradients are new, empty
        /// TMP colour gradients.
        /// </summary>
        private CaptionConfig Captions()
        {
            GameObject channel = Prefab("Caption Channel");
            channel.AddComponent<RectTransform>();
            var captionChannel = Widgets(Add<CaptionChannel>(channel, ("text", TextLine(channel.transform, "Text"))));
            return Asset<CaptionConfig>("Caption Config", ("channelPrefab", captionChannel),
                ("speakerNameGradient", ScriptableObject.CreateInstance<TMP_ColorGradient>()),
                ("speakerContentGradient", ScriptableObject.CreateInstance<TMP_ColorGradient>()));
        }

        /// <summary>
        /// The manager's library holds one 12-second track whose id is the Wind member's name as a
        /// string, so renaming that enum member changes the id.
        /// </summary>
        private static SoundManager Sound(GameObject root)
        {
            // the ambient tracks the sound manager caches, each under its AmbientTracks name
            var sound = Add<SoundManager>(root, ("library", Asset<SoundLibrary>("Sound Library",
                ("assets", new[] { Track("Wind", AmbientTracks.Wind.ToString(), 12f) }))));
            Widgets(sound);   // mixers: blank mixer and groups
            // The propagation config is written into the manager's own propagation object, which
            // is fetched by name and not replaced.
            Set(Get(sound, "propagation"), "config", Asset<SoundPropagationConfig>("Sound Propagation"));
            return sound;
        }

        /// <summary>
        /// The world object holds the soundscape and weather-sound emitters on child objects, and
        /// the ambience and world managers on itself. Each emitter gets two 2D ambience sources
        /// (main and alternate) plus a crossfade time; the soundscape emitter also gets a third
        /// source for its effects. The ambience manager is handed both emitters, and the world
        /// manager is handed the ambience manager.
        /// </summary>
        private static WorldManager World(Transform root)
        {
            var go = Go("World", root);
            var soundscapes = Go("Soundscape", go.transform);
            var soundscape = Add<SoundscapeEmitter>(soundscapes, ("crossfadeTime", 2f),
                ("trackSourceMain", Track2D(soundscapes.transform, "Soundscape A", Channel.Ambience)), ("trackSourceAlt", Track2D(soundscapes.transform, "Soundscape B", Channel.Ambience)),
                ("effectSource", Track2D(soundscapes.transform, "Soundscape Effect", Channel.Ambience)));
            var weatherSounds = Go("Weather Sound", go.transform);
            // All three weather tracks are 8-second clips at full volume.
            var rainTrack = new WeatherAmbientTrack { weatherTrack = Track("Rain On Roof", "weather_rain_int", 8f), volume = 1f };
            var openRain = new WeatherAmbientTrack { weatherTrack = Track("Rain", "weather_rain_ext", 8f), volume = 1f };
            var wind = new WeatherAmbientTrack { weatherTrack = Track("Snow Wind", "weather_snow", 8f), volume = 1f };
            // The group receives the rain-on-roof track first and the open rain track second. The
            // same snow wind instance fills the third and fourth slots, so a change to it affects
            // both.
            var profile = Asset<WeatherSoundProfile>("Weather Sounds", ("weatherTracks", new WeatherTrackGroup(
                new[] { rainTrack }, new[] { openRain }, new[] { wind }, new[] { wind })));
            var weather = Add<WeatherSoundEmitter>(weatherSounds, ("defaultWeatherProfile", profile), ("crossfadeTime", 1f),
                ("slowCrossfadeTime", 2f), ("trackSourceMain", Track2D(weatherSounds.transform, "Weather A", Channel.Ambience)),
                ("trackSourceAlt", Track2D(weatherSounds.transform, "Weather B", Channel.Ambience)));
            // This library's wind track ("ambience_wind") is a separate asset from the one in the
            // sound manager's library, which is keyed by the enum name.
            var ambience = Add<AmbienceManager>(go, ("ambientTrackLibrary", Asset<SoundLibrary>("Ambience Library",
                    ("assets", new[] { Track("Wind", "ambience_wind", 12f) }))),
                ("mainSource", Track2D(go.transform, "Ambience A", Channel.Ambience)), ("alternateSource", Track2D(go.transform, "Ambience B", Channel.Ambience)),
                ("soundscapeEmitter", soundscape), ("weatherSoundEmitter", weather));
            return Add<WorldManager>(go, ("ambienceManager", ambience));
        }

        /// <summary>
        /// Gives each of the three rain and three snow intensities its own weather particle prefab
        /// (six in all), then sets a bare weather config. It also builds the thunder controller and
        /// hands it to the ambience manager.
        /// </summary>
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
            // Thunder uses two 3-second clips (near and far) on their own 2D sources, fires every
            // 4 to 6 seconds and has a thunderbolt prefab. The ambience lookup below passes
            // includeInactive true because the whole tree sits under the inactive prefab holder,
            // and Unity's child search skips inactive objects otherwise.
            var thunderController = Widgets(Add<ThunderController>(thunder, ("nearSoundSource", Track2D(thunder.transform, "Near", Channel.Ambience)),
                ("farSoundSource", Track2D(thunder.transform, "Far", Channel.Ambience)), ("thunderboltPrefab", Bolt()),
                ("nearThunderAsset", Track("Thunder Near", "thunder_near", 3f)), ("intervalTimeMin", 4f), ("intervalTimeMax", 6f), ("farThunderAsset", Track("Thunder Far", "thunder_far", 3f))));
            // the ambience's thunder emitter is the weather's controller
            Set(root.GetComponentInChildren<AmbienceManager>(true), "thunderEmitter", thunderController);
            return weather;
        }

        /// <summary>
        /// Set on first read of ImpactFX, so the table, the puff prefab and the bullet hole prefab
        /// are each built once and shared by every weapon that takes the table.
        /// </summary>
        private SurfaceContactFXTable impactFX;

        /// <summary>
        /// What a bullet leaves where it hits, on any surface: a puff of dust (a VFX system) and a
        /// bullet hole (a decal that recycles after a while). A weapon's attack or projectile takes
        /// it as its contact table.
        /// </summary>
        public SurfaceContactFXTable ImpactFX => impactFX ??= Asset<SurfaceContactFXTable>("Bullet Impacts",
            ("generic", Asset<SurfaceContactFXConfig>("Bullet Impact", ("contactFX", ImpactPuff()), ("contactDecal", BulletHole()))));

        /// <summary>
        /// The particle system sits on a "Dust" child, while ParticleFX and the VFXSystem sit on
        /// the prefab root; the VFX lives for one second.
        /// </summary>
        private VFXSystem ImpactPuff()
        {
            GameObject go = Prefab("Impact Puff");
            Go("Dust", go.transform).AddComponent<ParticleSystem>();
            Add<ParticleFX>(go);
            return Add<VFXSystem>(go, ("fxId", "impact_puff"), ("lifetime", 1f));
        }

        /// <summary>
        /// The decal renderer is given the child's mesh renderer and the root's recycler, so the
        /// hole and its mesh are a single template that ObjectRecycle handles.
        /// </summary>
        private GameObject BulletHole()
        {
            GameObject go = Prefab("Bullet Hole");
            var mesh = Go("Mesh", go.transform);
            mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Bullet Hole" };
            var renderer = mesh.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material((Shader)null) { name = "Bullet Hole" };
            var recycle = Add<ObjectRecycle>(go);
            Add<DecalRenderer>(go, ("meshRenderer", renderer), ("recycler", recycle));
            return go;
        }

        /// <summary>
        /// The thunderbolt is one mesh object with a new empty mesh and a material made with no
        /// shader.
        /// </summary>
        private GameObject Bolt()
        {
            GameObject bolt = Prefab("Thunderbolt");
            bolt.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Thunderbolt" };
            bolt.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "Thunderbolt" };
            return bolt;
        }

        /// <summary>
        /// Each weather effect has two layers, inner and outer, each on its own child with its own
        /// particle system. The layers take their names from the effect's name, e.g. "Rain Light
        /// Inner".
        /// </summary>
        private WeatherParticleSystem WeatherFx(string name)
        {
            GameObject go = Prefab(name);
            var inner = Child<WeatherParticleSystemLayer>(go.transform, name + " Inner");
            inner.gameObject.AddComponent<ParticleSystem>();
            var outer = Child<WeatherParticleSystemLayer>(go.transform, name + " Outer");
            outer.gameObject.AddComponent<ParticleSystem>();
            return Add<WeatherParticleSystem>(go, ("innerParticles", inner), ("outerParticles", outer));
        }
    }
}
