/*
 * Drives a scene's weather: it spawns hidden light, medium and heavy rain and snow particle copies
 * under a camera-following "Weather" object, switches between them, blends fog and sky over time,
 * and pushes thunder, overlay shader globals, AI sense modifiers and ambience sound updates
 * whenever a room's WeatherConfig is applied. OnSceneSetup has to run first, since later calls
 * rely on the effects, skybox camera and start presets it creates. A config arrives through
 * SetWeatherConfig (instant) or StartWeatherTransition (fog and sky blended in Update), after any
 * WeatherModifier override is swapped in. Empty room rain, snow and thunder fall back to the
 * global room's presets, which RefreshGlobalConfig rebuilds, and the active Christmas seasonal
 * config replaces the global rain and snow.
 */
using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.VFX;
using Elnevel.World.Rooms;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using System;
using System.Collections.Generic;

namespace Elnevel.World.Weather
{
    /// <summary>
    /// Holds one scene's weather state. Presets come in families: the current one, the last one
    /// (the start of a blend or the previous value), a blend target, the start captured from the
    /// scene's own render settings, and a global one taken from the global room's config.
    /// </summary>
    public class WeatherManager : GameBaseManager
    {
        /// <summary>
        /// The config currently applied, after any modifier override. SetWeatherConfig and
        /// StartWeatherTransition read its AISenseModifier before replacing it, so it has to hold a
        /// config by the time either runs.
        /// </summary>
        [SerializeField] private WeatherConfig config;
        [SerializeField] private SeasonalWeatherConfig christmasConfig;

        /// <summary>
        /// Weather config of the global room for the current WeatherIndex; it is assigned only when
        /// a lookup succeeds, so a failed lookup leaves the previous value in place.
        /// </summary>
        private WeatherConfig globalConfig;
        /// <summary>
        /// Modifier override of globalConfig, or null when no modifier matches; SetRainOverlay
        /// prefers it over globalConfig.
        /// </summary>
        private WeatherConfig overrideGlobalConfig;
        /// <summary>
        /// The config last passed in by a caller, before modifier substitution, so that
        /// ActualizeWeather and RefreshWeatherModifiers can run the override lookup on it again.
        /// </summary>
        private WeatherConfig baseConfig;

        public FogPresets fogPresets;
        public RainPresets rainPresets;
        public SnowPresets snowPresets;

        private AmbienceManager ambienceManager;
        private ThunderController thunderController;

        private int globalRoomID;
        private WeatherQuality currentWeatherQuality;

        private bool hasSkyMaterial;

        private bool isChristmas;

        /// <summary>
        /// Remaining seconds of a fog blend; Update blends only while this is above zero, and
        /// fogInterval keeps the full length so progress can be worked out.
        /// </summary>
        private float fogTimer;
        private float fogInterval;
        private float skyTimer;
        private float skyInterval;

        // Colors
        private Color baseAmbientColor;
        /// <summary>
        /// Ambient color last written to RenderSettings, blended values included; SetSky copies it
        /// into lastAmbientColor as the start of the next blend.
        /// </summary>
        private Color ambientColor;
        private Color lastAmbientColor;
        private Color targetAmbientColor;

        /// <summary>
        /// Current sky, replaced by every ApplySky call, including each blended frame, so a new
        /// SetSky starts from wherever a running blend had reached.
        /// </summary>
        private SkyPreset skyPreset;
        private SkyPreset lastSkyPreset;
        private SkyPreset targetSkyPreset;
        private SkyPreset startSkyPreset;
        private SkyPreset globalSkyPreset;

        private RainPreset rainPreset;
        private RainPreset lastRainPreset;
        private RainPreset globalRainPreset;

        private SnowPreset snowPreset;
        private SnowPreset lastSnowPreset;
        private SnowPreset globalSnowPreset;

        private FogPreset fogPreset;
        private FogPreset lastFogPreset;
        private FogPreset targetFogPreset;
        private FogPreset startFogPreset;
        private FogPreset globalFogPreset;

        private ThunderPreset thunderPreset;
        private ThunderPreset lastThunderPreset;
        private ThunderPreset globalThunderPreset;

        private WeatherLocation rainLocation;
        private WeatherLocation snowLocation;
        private WeatherLocation thunderLocation;
        /// <summary>
        /// Blend length in seconds for StartWeatherTransition when weather strength stays the same;
        /// slowTransitionTime is used when strength changes and the modifier gives no duration of
        /// its own.
        /// </summary>
        public float transitionTime = 0.25f;
        public float slowTransitionTime = 3f;

        private WeatherStrength weatherStrength;
        private WeatherState weatherState;

        // Lists and prefabs
        private WeatherConfig lastConfig;
        private List<FogOccluderGroup> fogOccluderGroupList;

        private List<WeatherElement> weatherElements;

        /// <summary>
        /// The instantiated rain copy currently selected by SetRainType; after a switch to no rain
        /// it still points at the last, now stopped, effect.
        /// </summary>
        private WeatherParticleSystem activeRainEffect;
        private WeatherParticleSystem activeSnowEffect;

        private List<Collider> excludeWeatherColliders;
        private List<WeatherModifier> weatherModifiers;

        // Skybox
        private SkyboxCamera skyboxCamera;
        /// <summary>
        /// The skybox material that sky properties are written to: either a copy owned by this
        /// manager or, until SetSkyboxMaterial runs, the scene's own RenderSettings.skybox.
        /// </summary>
        private Material skyboxMaterial;
        /// <summary>
        /// Asset the current skybox copy was made from; null while the scene's own skybox is in
        /// use, which is what tells SetSkyboxMaterial not to destroy that one.
        /// </summary>
        private Material skyboxMaterialSource;

        /// <summary>
        /// Shader property IDs are resolved once per type, so the per-frame blend and the overlay
        /// calls pass integers instead of looking names up each time.
        /// </summary>
        private static int skyboxTintColorId = Shader.PropertyToID("_Tint");
        private static int rainId = Shader.PropertyToID("_Rain");
        private static int rainMapId = Shader.PropertyToID("_RainMap");
        private static int rainMapSTId = Shader.PropertyToID("_RainMap_ST");
        private static int rainColorId = Shader.PropertyToID("_RainColor");
        
        // Global Scene Members
        private Transform weatherTransform;
        /// <summary>
        /// Transform the weather parent follows: the player's viewmodel camera when a player
        /// exists, otherwise the main camera.
        /// </summary>
        private Transform weatherCamera;
        
        private SnowTypes currentSnowType;
        private RainTypes currentRainType;
        private ThunderType currentThunderType;
        private Color weatherElementColor;

        // Instantiated Effects
        private RainPresets instantiatedRainPresets;
        /// <summary>
        /// Scene-owned copies of the serialized prefabs; every switch, parameter change, culling
        /// and quality call targets these, never the prefab fields.
        /// </summary>
        private SnowPresets instantiatedSnowPresets;

        /// <summary>
        /// Master fog switch; ApplyFog turns render fog off while this is false, whatever the
        /// preset says.
        /// </summary>
        private bool fogEnabled = true;

        /// <summary>
        /// Inspector-set fog particle effects and density values; none of these fields are read in
        /// this class.
        /// </summary>
        [Serializable]
        public class FogPresets
        {
            public ParticleSystem thickFogEffect;
            public ParticleSystem burstFogEffect;

            public float indoorDensity = 0.015f;
            public float indoorDarkDensity = 0.025f;
            public float outdoorLowDensity = 0.075f;
            public float outdoorMedDensity = 0.125f;
            public float outdoorHighDensity = 0.275f;
            public float underwaterDensity = 0.14f;
        }

        /// <summary>
        /// Prefab sources only: SetupRain instantiates each of the three into the scene, and the
        /// copies are the ones that play.
        /// </summary>
        [Serializable]
        public class RainPresets
        {
            public WeatherParticleSystem rainEffectLight;
            public WeatherParticleSystem rainEffectMedium;
            public WeatherParticleSystem rainEffectHeavy;
        }

        [Serializable]
        public class SnowPresets
        {
            public WeatherParticleSystem snowEffectLight;
            public WeatherParticleSystem snowEffectMedium;
            public WeatherParticleSystem snowEffectHeavy;
        }

        public bool HasFog => fogEnabled;
        /// <summary>
        /// True only when a seasonal config is assigned, it lists the current level, and the date
        /// manager reports the "christmas" event as active; it is evaluated afresh on every read.
        /// </summary>
        public bool CanApplyChristmas => christmasConfig != null && christmasConfig.SeasonalConfig != null
            && christmasConfig.LevelHasSeasonalWeather(GameManager.LevelManager.CurrentLevelName)
            && GameManager.DateTimeManager.IsActiveSeasonalEvent("christmas");
        
        /// <summary>
        /// Reports the applied config's ambient color, the target of any sky blend rather than the
        /// value shown mid-blend.
        /// </summary>
        public Color AmbientColor => config.ambientColor;
        public Color BaseAmbientColor => baseAmbientColor;
        public Color SkyColor => config.SkyColor;
        /// <summary>
        /// Midpoint of the current rain preset's inner min and max colors; for example, black and
        /// white give mid grey (0.5, 0.5, 0.5).
        /// </summary>
        public Color RainColor => Color.Lerp(rainPreset.innerRainSettings.minColor, rainPreset.innerRainSettings.maxColor, 0.5f);
        public Color SnowColor => snowPreset.innerSnowSettings.minColor;
        public Color WeatherElementColor => weatherElementColor;
        public float AmbientBrightness => config.ambientBrightness;
        public WeatherConfig Config => config;
        public WaterConfig DefaultWater => config.defaultWater;

        /// <summary>
        /// Supplies WeatherIndex, which picks which of a room config's weather configurations is
        /// used.
        /// </summary>
        private DifficultySettings DifficultySettings => GameManager.DifficultySettings;
        public WeatherLocation RainLocation => rainLocation;
        public WeatherLocation SnowLocation => snowLocation;
        public WeatherLocation ThunderLocation => thunderLocation;
        public WeatherState WeatherState => weatherState;
        public WeatherStrength WeatherStrength => weatherStrength;
        public RainTypes RainType => currentRainType;
        public SnowTypes SnowType => currentSnowType;
        
        /// <summary>
        /// Runs before scene setup: it prepares the lists, finds or creates the skybox camera,
        /// adopts any skybox already in the scene, and subscribes ActualizeWeather so a settings
        /// change reapplies the weather.
        /// </summary>
        private void Awake()
        {
            fogOccluderGroupList = new List<FogOccluderGroup>();

            skyboxCamera = FindSkyboxCamera();

            if (!hasSkyMaterial && RenderSettings.skybox) // Editor may assign one
            {
                skyboxMaterial = RenderSettings.skybox;
                hasSkyMaterial = true;
            }

            // Pre-sized for ten colliders; UpdateRoomColliders clears it and refills it with the
            // player's room cells.
            excludeWeatherColliders = new List<Collider>(10);

            if (GameManager.SettingsManager)
                GameManager.SettingsManager.SettingsChanged.AddListener(ActualizeWeather);
        }

        /// <summary>
        /// Per-scene setup. The order matters: presets need the skybox camera, the weather parent
        /// needs weatherCamera to follow, and culling and quality need the rain and snow copies to
        /// exist already.
        /// </summary>
        public override void OnSceneSetup()
        {
            skyboxCamera = FindSkyboxCamera();

            InitializePresets();

            // Falls back to black unless the scene uses a flat ambient mode, whose sky color then
            // becomes the base.
            baseAmbientColor = Color.black;
            SetSkyboxTintColor(startSkyPreset.skyboxTintColor); // Initial tint

            if (RenderSettings.ambientMode == AmbientMode.Flat)
                baseAmbientColor = RenderSettings.ambientSkyColor;

            ambienceManager = GameManager.WorldManager.AmbienceManager;
            // The thunder controller has to be a child of this object; OnSetup is called on it
            // before any thunder is set.
            thunderController = GetComponentInChildren<ThunderController>();
            thunderController.OnSetup();
            // Saved as an instance ID so IsInGlobalRoom can compare the player's room cheaply.
            if (GameManager.RoomManager.TryGetGlobalRoom(out Room room))
                globalRoomID = room.GetInstanceID();

            // Must be set before SetupWeather, which hands this transform to the parent's follow
            // component.
            PlayerEntity player = GameManager.Player;
            if (player)
                weatherCamera = player.viewmodelCameraTr;
            else if (Camera.main)
                weatherCamera = Camera.main.transform;
            // Cleared here; SetRainType and SetSnowType set the Rain and Snow flags as effects
            // start.
            weatherState = WeatherState.None;

            SetupWeather();
            SetupWeatherElements();

            SetupRain();
            SetupSnow();

            // Runs after the effects exist so later SetRain and SetSnow calls can fall back to the
            // global presets it fills in.
            SetupGlobalWeatherPresets();

            // Both overlay setups load the scene's depth map asset; the rain setup runs second,
            // frees the asset the first one kept and keeps its own load in lastDepthMapConfig.
            SetupEnvironmentOverlay();
            SetupRainOverlay();

            SetupKillVolumes();
            // Pushes currentWeatherQuality into all six copies; the value stored through
            // SetWeatherQuality reaches them here or in ActualizeWeather.
            RefreshWeatherQuality();
        }

        /// <summary>
        /// Returns the scene's SkyboxCamera, or makes one placed at its skybox origin that clears
        /// to a solid color and renders first at depth -1, beneath the main camera.
        /// </summary>
        private SkyboxCamera FindSkyboxCamera()
        {
            SkyboxCamera cam = FindObjectOfType<SkyboxCamera>();
            if (cam == null)
            {
                // Create if missing
                cam = new GameObject("SkyboxCamera").AddComponent<SkyboxCamera>();
                cam.Camera.clearFlags = CameraClearFlags.SolidColor;
                cam.Camera.depth = -1f;
                cam.transform.position = cam.SkyboxOrigin;
            }
            return cam;
        }

        private void InitializePresets()
        {
            // Captures the scene's own sky color and skybox tint as the reset target; the tint is
            // black when there is no skybox or it lacks a _Tint property.
            startSkyPreset = new SkyPreset()
            {
                skyColor = skyboxCamera.BackgroundColor,
                skyboxTintColor = skyboxMaterial && skyboxMaterial.HasProperty(skyboxTintColorId)
                    ? skyboxMaterial.GetColor(skyboxTintColorId)
                    : Color.black
            };

            skyPreset = new SkyPreset()
            {
                skyColor = startSkyPreset.skyColor,
            };

            lastSkyPreset = new SkyPreset()
            {
                skyColor = skyPreset.skyColor,
            };

            // Snapshot of the scene's authored fog, used by ResetFog and as the first current fog
            // preset.
            startFogPreset = new FogPreset()
            {
                enabled = RenderSettings.fog,
                mode = RenderSettings.fogMode,
                color = RenderSettings.fogColor,
                density = RenderSettings.fogDensity,
            };

            // The start preset is shared by reference, so a later SetFog with that same preset is
            // seen as unchanged and skipped.
            fogPreset = startFogPreset;

            fogTimer = 0f;
            skyTimer = 0f;
        }

        private void SetupWeather()
        {
            // Create weather parent object on the first level load
            GameObject weatherParentObj = new GameObject("Weather");

            // A freshly made GameObject has no parent, so the zero local position and identity
            // rotation below put it at the world origin before the follow component moves it.
            weatherTransform = weatherParentObj.GetComponent<Transform>();

            ParticleFollowTarget follow = weatherTransform.gameObject.AddComponent<ParticleFollowTarget>();
            weatherTransform.localPosition = Vector3.zero;
            weatherTransform.localRotation = Quaternion.identity;

            if (weatherCamera)
                follow.InitTarget(weatherCamera);

            // Modifiers are collected once per scene; GetModifierConfig walks them in this order.
            weatherModifiers = new List<WeatherModifier>(FindObjectsOfType<WeatherModifier>());
        }

        private void SetupWeatherElements()
        {
            // Snapshot of every WeatherElement in the scene; RefreshWeatherElements notifies only
            // these.
            weatherElements = new List<WeatherElement>(FindObjectsOfType<WeatherElement>());
        }

        /// <summary>
        /// Instantiates one copy of each rain prefab under a "Rain_WeatherManager" child of the
        /// weather parent and deactivates them, leaving no active rain until SetRainType picks one.
        /// </summary>
        private void SetupRain()
        {
            GameObject rainHolder = new GameObject("Rain_WeatherManager");
            Transform trRainHost = rainHolder.GetComponent<Transform>();

            trRainHost.SetParent(weatherTransform);
            trRainHost.localPosition = Vector3.zero;
            trRainHost.localRotation = Quaternion.identity;

            // Instantiate our rain effects
            instantiatedRainPresets = new RainPresets();
            // Each prefab is copied by its GameObject and the WeatherParticleSystem is read back
            // from the copy, so the serialized prefabs are never played directly.
            instantiatedRainPresets.rainEffectLight = Instantiate(rainPresets.rainEffectLight.gameObject, 
                trRainHost).GetComponent<WeatherParticleSystem>();
            instantiatedRainPresets.rainEffectMedium = Instantiate(rainPresets.rainEffectMedium.gameObject, 
                trRainHost).GetComponent<WeatherParticleSystem>();
            instantiatedRainPresets.rainEffectHeavy = Instantiate(rainPresets.rainEffectHeavy.gameObject, 
                trRainHost).GetComponent<WeatherParticleSystem>();

            instantiatedRainPresets.rainEffectLight.gameObject.SetActive(false);
            instantiatedRainPresets.rainEffectMedium.gameObject.SetActive(false);
            instantiatedRainPresets.rainEffectHeavy.gameObject.SetActive(false);
            activeRainEffect = null;
            currentRainType = RainTypes.None;
        }

        /// <summary>
        /// Same as SetupRain for snow: three deactivated copies under "Snow_WeatherManager", with
        /// no type selected.
        /// </summary>
        private void SetupSnow()
        {
            GameObject snowHolder = new GameObject("Snow_WeatherManager");
            Transform trSnowHost = snowHolder.GetComponent<Transform>();

            trSnowHost.SetParent(weatherTransform);
            trSnowHost.localPosition = Vector3.zero;
            trSnowHost.localRotation = Quaternion.identity;

            instantiatedSnowPresets = new SnowPresets();
            instantiatedSnowPresets.snowEffectLight = Instantiate(snowPresets.snowEffectLight.gameObject, 
                trSnowHost).GetComponent<WeatherParticleSystem>();
            instantiatedSnowPresets.snowEffectMedium = Instantiate(snowPresets.snowEffectMedium.gameObject, 
                trSnowHost).GetComponent<WeatherParticleSystem>();
            instantiatedSnowPresets.snowEffectHeavy = Instantiate(snowPresets.snowEffectHeavy.gameObject, 
                trSnowHost).GetComponent<WeatherParticleSystem>();

            instantiatedSnowPresets.snowEffectLight.gameObject.SetActive(false);
            instantiatedSnowPresets.snowEffectMedium.gameObject.SetActive(false);
            instantiatedSnowPresets.snowEffectHeavy.gameObject.SetActive(false);
            activeSnowEffect = null;
            currentSnowType = SnowTypes.None;
        }

        /// <summary>
        /// Builds one collider list where rain and snow particles are culled and gives it to all
        /// six effect copies. A room cell collider goes in unless an inclusion volume covers that
        /// room or that cell; then come valid exclusion volumes and water cell colliders.
        /// </summary>
        private void SetupKillVolumes()
        {
            List<Collider> weatherKillVolumes = new List<Collider>();

            List<Room> rooms = RoomManager.ActiveGraph.Rooms;
            Room room;

            // Fetched once and scanned again for each room, so an inclusion's colliders are set up
            // again on every pass.
            WeatherInclusionVolume[] inclusions = FindObjectsOfType<WeatherInclusionVolume>();
            List<Collider> cellInclusions = new List<Collider>();
            // Reset for each room; when it ends true the room's cells are all left out of the cull
            // list, so weather falls inside that room.
            bool hasInclusionRoom = false;

            // Our weather volumes are setup in terms of the Room class, aka prefabs which can
            // stream their colliders! Create exclusion volumes around all cells present in a
            // prefab that are found by the Room
            for (int j = 0; j < rooms.Count; j++)
            {
                room = rooms[j];
                hasInclusionRoom = false;

                // The scan stops at the first inclusion bound to this room; cell inclusions met
                // before that point are added to cellInclusions, which is shared by all rooms and
                // never cleared.
                for (int k = 0; k < inclusions.Length; k++)
                {
                    WeatherInclusionVolume inclusion = inclusions[k];
                    inclusion.SetupWeatherInclusionColliders();
                    if (inclusion.IsRoom && inclusion.InclusionRoom == room)
                    {
                        hasInclusionRoom = true;
                        break;
                    }
                    else if (inclusion.IsCell)
                    {
                        cellInclusions.Add(inclusion.InclusionVolume);
                    }
                }

                if (!hasInclusionRoom)
                {
                    // Add the room cells in the exclusion list
                    for (int k = 0; k < room.CellCount; k++)
                    {
                        Collider col = room.GetCell(k).Collider;
                        // A cell with its own inclusion volume stays weather-enabled; for example,
                        // a room of three cells where one has a cell inclusion adds two colliders.
                        if (!cellInclusions.Contains(col))
                            weatherKillVolumes.Add(col);
                    }
                }
            }

            // Add exclusion volumes outside of room cells
            WeatherExclusionVolume[] exclusions = FindObjectsOfType<WeatherExclusionVolume>();
            // Exclusion volumes whose Valid is false are left out.
            for (int i = 0; i < exclusions.Length; i++)
            {
                if (exclusions[i].Valid)
                    weatherKillVolumes.Add(exclusions[i].ExclusionVolume);
            }

            // Add water setups
            Water[] waterVolumes = FindObjectsOfType<Water>();
            for (int i = 0; i < waterVolumes.Length; i++)
            {
                // Colliders of water cells go in too, so rain and snow particles are culled inside
                // water volumes.
                if (waterVolumes[i].TryGetWaterCells(out List<WaterCell> cells))
                {
                    for (int j = 0; j < cells.Count; j++)
                    {
                        if (cells[j].TryGetComponent(out Collider col))
                            weatherKillVolumes.Add(col);
                    }
                }
            }

            // All six copies share one list, so swapping type or intensity keeps the same culling.
            instantiatedRainPresets.rainEffectLight.SetupParticleCulling(weatherKillVolumes);
            instantiatedRainPresets.rainEffectMedium.SetupParticleCulling(weatherKillVolumes);
            instantiatedRainPresets.rainEffectHeavy.SetupParticleCulling(weatherKillVolumes);
            instantiatedSnowPresets.snowEffectLight.SetupParticleCulling(weatherKillVolumes);
            instantiatedSnowPresets.snowEffectMedium.SetupParticleCulling(weatherKillVolumes);
            instantiatedSnowPresets.snowEffectHeavy.SetupParticleCulling(weatherKillVolumes);
        }

        /// <summary>
        /// Reads the global room's config for the current WeatherIndex and, when one exists,
        /// rebuilds the global fallback presets from it; with no global room or no match,
        /// globalConfig and the global presets stay as they were.
        /// </summary>
        private void SetupGlobalWeatherPresets()
        {
            WeatherConfig weatherConfig = null;
            if (RoomManager.GlobalRoom != null)
            {
                int index = this.DifficultySettings.WeatherIndex;
                RoomManager.GlobalRoom.Config.TryGetWeatherConfiguration(
                    index, out weatherConfig);
            }

            if (weatherConfig)
            {
                globalConfig = weatherConfig;
                RefreshGlobalConfig();
            }
        }

        /// <summary>
        /// Turns the rain map keyword off, then loads the scene's depth map asset from Resources by
        /// active scene name and lets it set its own shader properties; with no asset for this
        /// scene, nothing more is set.
        /// </summary>
        private void SetupRainOverlay()
        {
            // Frees the asset a previous call kept before loading, so no more than one depth map
            // config is held.
            FreeDepthMapConfig();
            Shader.DisableKeyword("RAIN_MAP");

            WorldDepthMapConfig config = Resources.Load<WorldDepthMapConfig>(
                $"SceneDepthMaps/{SceneManager.GetActiveScene().name}");
            if (config == null)
                return;

            config.ApplyShaderProperties();
            lastDepthMapConfig = config;
        }

        /// <summary>
        /// Sets the world overlay globals from the global room's config, or from the seasonal
        /// config when Christmas applies. The overlay flag starts at 0 and is raised to 1 only when
        /// the config enables the overlay and the scene has a depth map asset.
        /// </summary>
        private void SetupEnvironmentOverlay()
        {
            FreeDepthMapConfig();
            Shader.SetGlobalFloat("_EnvironmentOverlay", 0f);

            WeatherConfig weatherConfig = null;
            if (RoomManager.GlobalRoom != null)
            {
                int index = this.DifficultySettings.WeatherIndex;
                RoomManager.GlobalRoom.Config.TryGetWeatherConfiguration(
                    index, out weatherConfig);
            }

            // The seasonal config replaces the global one even when no global room exists.
            if (CanApplyChristmas)
                weatherConfig = christmasConfig.SeasonalConfig;

            // Default nullified values
            if (weatherConfig == null || !weatherConfig.EnableEnvironmentOverlay)
            {
                // With no config or the overlay disabled, both overlay textures are set to black
                // and the flag stays 0.
                Shader.SetGlobalTexture("_WorldOverlayTex", 
                    Texture2D.blackTexture);
                Shader.SetGlobalTexture("_WorldOverlayNoiseTex", 
                    Texture2D.blackTexture);
                return;
            }

            // A missing depth map asset returns with the flag at 0 and the textures left as set
            // before.
            WorldDepthMapConfig config = Resources.Load<WorldDepthMapConfig>(
                $"SceneDepthMaps/{SceneManager.GetActiveScene().name}");
            if (config == null)
                return;

            // A missing overlay texture falls back to white and a missing noise texture to black.
            Shader.SetGlobalFloat("_EnvironmentOverlay", 1f);
            Shader.SetGlobalTexture("_WorldOverlayTex",
                weatherConfig.EnvironmentOverlayTexture != null ? 
                weatherConfig.EnvironmentOverlayTexture : Texture2D.whiteTexture);
            Shader.SetGlobalTexture("_WorldOverlayNoiseTex",
                weatherConfig.EnvironmentOverlayNoiseTexture != null ?
                weatherConfig.EnvironmentOverlayNoiseTexture : Texture2D.blackTexture);
            config.ApplyShaderProperties();
            lastDepthMapConfig = config;
        }
        
        /// <summary>
        /// Advances the fog and sky blends that SetFog and SetSky start; each one runs while its
        /// timer is above zero and rebuilds a preset for the current progress.
        /// </summary>
        private void Update()
        {
            if (fogTimer > 0f)
            {
                fogTimer -= Time.deltaTime;

                // Progress runs from 0 to 1 as the timer counts down; with a 3 s blend, after 1 s
                // the timer is 2 and t is 1 - 2/3 = 0.33. On the last frame the timer drops below
                // zero and t passes 1, which Unity's Lerp clamps, so the blend ends exactly on the
                // target.
                float t = 1f - (fogTimer / fogInterval);
                Color col = Color.Lerp(lastFogPreset.color, targetFogPreset.color, t);
                float density = Mathf.Lerp(lastFogPreset.density, targetFogPreset.density, t);

                // Enabled state and mode are not blended and take the target's at once; only color
                // and density move.
                FogPreset newPreset = new FogPreset
                {
                    enabled = targetFogPreset.enabled,
                    mode = targetFogPreset.mode,
                    color = col,
                    density = density
                };

                // ApplyFog stores this blended preset as current, so a SetFog during the blend
                // starts from the blended values.
                ApplyFog(newPreset);
            }

            if (skyTimer > 0f)
            {
                skyTimer -= Time.deltaTime;

                float t = 1f - (skyTimer / skyInterval);
                Color ambCol = Color.Lerp(lastAmbientColor, targetAmbientColor, t);

                // Only colors and exposure are blended; skybox rendering, moon config and skybox
                // material switch to the target's on the first frame.
                SkyPreset newSky = new SkyPreset
                {
                    render3DSkybox = targetSkyPreset.render3DSkybox,
                    skyColor = Color.Lerp(lastSkyPreset.skyColor, targetSkyPreset.skyColor, t),
                    skyboxTintColor = Color.Lerp(lastSkyPreset.skyboxTintColor, targetSkyPreset.skyboxTintColor, t),
                    cloudPlaneColor = Color.Lerp(lastSkyPreset.cloudPlaneColor, targetSkyPreset.cloudPlaneColor, t),
                    fogPlaneColor = Color.Lerp(lastSkyPreset.fogPlaneColor, targetSkyPreset.fogPlaneColor, t),
                    moonConfig = targetSkyPreset.moonConfig,
                    skyboxMaterial = targetSkyPreset.skyboxMaterial,
                    exposure = Mathf.Lerp(lastSkyPreset.exposure, targetSkyPreset.exposure, t),
                };

                ApplySky(newSky, ambCol);
            }
        }

        /// <summary>
        /// Applies a room's weather at once. When the room has no configuration for this
        /// WeatherIndex the weather stays as it is, but the room's sound profile is still applied.
        /// </summary>
        public void SetWeatherConfig(RoomConfig roomConfig)
        {
            int index = this.DifficultySettings.WeatherIndex;
            if (roomConfig.TryGetWeatherConfiguration(index, out WeatherConfig w))
                SetWeatherConfig(w);
            if (roomConfig.ForceNoWeatherSound)
                ambienceManager.ForceNoWeatherSoundProfile();
            else ambienceManager.SetWeatherSoundProfile(roomConfig.WeatherSoundProfile);
        }

        /// <summary>
        /// Applies a weather config instantly, with no fog or sky blend. A null config changes
        /// nothing.
        /// </summary>
        public void SetWeatherConfig(WeatherConfig config)
        {
            if (config == null)
                return; // NOTE: - May change this later to be apply global room weather
            
            // Rebuilds the global fallback presets first, since SetRain and SetSnow may fall back
            // to them.
            RefreshGlobalConfig();

            // A matching WeatherModifier replaces the config; an override with a null config falls
            // back to the one passed in.
            WeatherOverride weatherModifier = GetModifierConfig(config);
            WeatherConfig weatherConfig = null;
            if (weatherModifier != null)
                weatherConfig = weatherModifier.config;
            if (weatherConfig == null)
                weatherConfig = config;

            // Rain has to be set before the fog preset is chosen, because GetFogPreset reads the
            // resulting rain type and location.
            SetRain(weatherConfig.rain);
            SetSnow(weatherConfig.snow);

            ApplyFog(GetFogPreset(weatherConfig));
            // Sky goes through ApplySky here, so a running sky blend is not stopped and its next
            // Update frame overwrites this sky.
            ApplySky(GetSkyPreset(weatherConfig), weatherConfig.ambientColor);
            // Thunder falls back to the global preset inside SetThunder when this config has none.
            SetThunder(weatherConfig.Thunder);

            SetRainOverlay(weatherConfig);

            // AI Sense Updates
            if (this.config.AISenseModifier != weatherConfig.AISenseModifier)
            {
                // The old config's AI modifier is removed before the new one is added, so at most
                // the applied config's modifier stays registered; when both configs share a
                // modifier, nothing changes.
                if (this.config.AISenseModifier != null)
                    GameManager.AIManager.RemoveGlobalSenseModifier(this.config.AISenseModifier);
                if (weatherConfig.AISenseModifier != null)
                    GameManager.AIManager.AddGlobalSenseModifier(weatherConfig.AISenseModifier);
            }

            // The modified config becomes current and the caller's config is kept as base, so
            // modifiers can be evaluated again later.
            this.config = weatherConfig;
            baseConfig = config;

            // Strength is derived from the rain and snow types just chosen, so it must follow
            // SetRain and SetSnow.
            RefreshWeatherStrength();
            RefreshWeatherElements();

            ambienceManager.RefreshWeatherSoundProfile();
        }

        /// <summary>
        /// Starts a timed change to a room's weather; as in the instant overload, the sound profile
        /// is applied even when the room has no config for this WeatherIndex.
        /// </summary>
        public void StartWeatherTransition(RoomConfig roomConfig)
        {
            int index = this.DifficultySettings.WeatherIndex;
            if (roomConfig.TryGetWeatherConfiguration(index, out WeatherConfig w))
                StartWeatherTransition(w, true);
            if (roomConfig.ForceNoWeatherSound)
                ambienceManager.ForceNoWeatherSoundProfile();
            else ambienceManager.SetWeatherSoundProfile(roomConfig.WeatherSoundProfile);
        }

        /// <summary>
        /// Like SetWeatherConfig, but fog and sky blend toward the new config while rain, snow and
        /// thunder switch at once. With useTransitionTime false the blend length is 0, which
        /// applies fog and sky immediately.
        /// </summary>
        public void StartWeatherTransition(WeatherConfig config, bool useTransitionTime = true)
        {
            if (config == null)
                return; // NOTE: - May change this later to be apply global room weather

            // Refreshes the global fallbacks before SetRain and SetSnow read them.
            RefreshGlobalConfig();

            WeatherOverride weatherModifier = GetModifierConfig(config);
            WeatherConfig weatherConfig = null;
            // -1 marks "no duration from a modifier", so a strength change falls back to
            // slowTransitionTime.
            float transitionDuration = -1f;
            if (weatherModifier != null)
            {
                weatherConfig = weatherModifier.config;
                transitionDuration = weatherModifier.transitionDuration;
            }
            if (weatherConfig == null)
                weatherConfig = config;

            // Strength is read before and after the switch so the blend length can depend on
            // whether it changed.
            WeatherStrength oldStrength = WeatherStrength;
            SetRain(weatherConfig.rain);
            SetSnow(weatherConfig.snow);
            RefreshWeatherStrength();

            // Determine duration
            WeatherStrength newStrength = WeatherStrength;
            float duration = transitionTime;
            // For example, with no modifier, Light to Heavy rain blends over slowTransitionTime (3
            // s by default), a modifier giving 1.5 makes it 1.5 s, and Light to Light uses
            // transitionTime (0.25 s by default).
            if (oldStrength != newStrength)
                duration = transitionDuration < 0f ? slowTransitionTime : transitionDuration;

            // The fog is picked after SetRain, as GetFogPreset depends on the rain state set just
            // above.
            SetFog(GetFogPreset(weatherConfig), useTransitionTime ? duration : 0f);
            SetSky(GetSkyPreset(weatherConfig), weatherConfig.ambientColor, useTransitionTime ? duration : 0f);
            SetThunder(weatherConfig.Thunder);

            SetRainOverlay(weatherConfig);

            // AI Sense Updates
            if (this.config.AISenseModifier != weatherConfig.AISenseModifier)
            {
                if (this.config.AISenseModifier != null)
                    GameManager.AIManager.RemoveGlobalSenseModifier(this.config.AISenseModifier);
                if (weatherConfig.AISenseModifier != null)
                    GameManager.AIManager.AddGlobalSenseModifier(weatherConfig.AISenseModifier);
            }

            // Strength was already refreshed above, which is why only the elements and sound are
            // refreshed after this.
            this.config = weatherConfig;
            baseConfig = config;

            RefreshWeatherElements();

            ambienceManager.RefreshWeatherSoundProfile();
        }

        /// <summary>
        /// Returns the override from the first scene modifier, in setup order, that reports a match
        /// for the config; when none reports one, it returns whatever the last out value held.
        /// </summary>
        private WeatherOverride GetModifierConfig(WeatherConfig config)
        {
            WeatherOverride weatherModifier = null;
            for (int i = 0; i < weatherModifiers.Count; i++)
            {
                if (weatherModifiers[i].TryGetWeatherModifier(config, out weatherModifier))
                    return weatherModifier;
            }

            return weatherModifier;
        }

        /// <summary>
        /// Called when settings change. It reloads the global config for a possibly new
        /// WeatherIndex, rebuilds both overlays and reapplies the base config with no blend; with
        /// no base config yet, the reapply step does nothing.
        /// </summary>
        public void ActualizeWeather()
        {
            SetupGlobalWeatherPresets();
            SetupEnvironmentOverlay();
            SetupRainOverlay();

            StartWeatherTransition(baseConfig, false);
            RefreshWeatherStrength();
            RefreshWeatherElements();
            ambienceManager.RefreshWeatherSoundProfile();
            // Pushes the stored quality value into the effect copies, so a changed weather quality
            // setting takes effect here.
            RefreshWeatherQuality();

            // The fog reapplied above can replace the underwater fog, so a player already
            // underwater has it rebuilt from the active water config.
            if (GameManager.HasPlayer && GameManager.Player.Mobility.IsUnderwater && 
                GameManager.Player.Mobility.TryGetActiveWaterConfig(out WaterConfig waterConfig))
                GameManager.Player.Model.RefreshUnderwaterFog(waterConfig);
        }

        /// <summary>
        /// Reapplies the base config after a modifier changes: instantly when loading, otherwise as
        /// a blend, and only when the changed config is the base or the global one. The base config
        /// is the one reapplied, not the argument.
        /// </summary>
        public void RefreshWeatherModifiers(WeatherConfig config, bool fromLoad)
        {
            bool isGlobal = config == globalConfig;
            if (fromLoad)
                SetWeatherConfig(baseConfig);
            else if (config == baseConfig || isGlobal)
                StartWeatherTransition(baseConfig);
        }

        /// <summary>
        /// Picks the color weather elements read through WeatherElementColor, then tells each
        /// element to refresh. Rain wins when rain and snow are both active; with neither, the
        /// color is black.
        /// </summary>
        public void RefreshWeatherElements()
        {
            if ((weatherState & WeatherState.Rain) != 0)
                weatherElementColor = rainPreset.weatherElementColor;
            else if ((weatherState & WeatherState.Snow) != 0)
                weatherElementColor = snowPreset.weatherElementColor;
            else weatherElementColor = Color.black;

            for (int i = 0; i < weatherElements.Count; i++)
                weatherElements[i].RefreshWeatherElement();
        }

        /// <summary>
        /// Rebuilds the global fallback rain, snow, sky, thunder and fog presets from the global
        /// config, or from its modifier override when one matches. With no global config the
        /// previous presets stay as they are.
        /// </summary>
        public void RefreshGlobalConfig()
        {
            // Cleared on every call and set again below, so the Christmas state follows
            // CanApplyChristmas as of the last refresh.
            isChristmas = false;

            if (globalConfig)
            {
                WeatherOverride weatherModifier = GetModifierConfig(globalConfig);
                WeatherConfig weatherConfig = null;
                if (weatherModifier != null)
                    weatherConfig = weatherModifier.config;
                overrideGlobalConfig = weatherConfig;

                // Apply the config or the modified version of the config
                if (weatherConfig != null)
                {
                    globalRainPreset = weatherConfig.rain;
                    globalSnowPreset = weatherConfig.snow;
                    globalSkyPreset = weatherConfig.Sky;
                    globalThunderPreset = weatherConfig.Thunder;
                    globalFogPreset = weatherConfig.fog;
                }
                else
                {
                    globalRainPreset = globalConfig.rain;
                    globalSnowPreset = globalConfig.snow;
                    globalSkyPreset = globalConfig.Sky;
                    globalThunderPreset = globalConfig.Thunder;
                    globalFogPreset = globalConfig.fog;
                }
            }

            // Only rain and snow are replaced by the seasonal config; global sky, thunder and fog
            // stay those of the global room.
            if (CanApplyChristmas)
            {
                globalSnowPreset = christmasConfig.SeasonalConfig.snow;
                globalRainPreset = christmasConfig.SeasonalConfig.rain;
                isChristmas = true;
            }
        }

        /// <summary>
        /// Strength is the heavier of the two precipitation types; the enum values are compared as
        /// numbers, so for example Light rain with Heavy snow gives Heavy.
        /// </summary>
        private void RefreshWeatherStrength()
        {
            weatherStrength = RainTypeToWeatherStrength(currentRainType);
            WeatherStrength snow = SnowTypeToWeatherStrength(currentSnowType);
            if (snow > weatherStrength)
                weatherStrength = snow;
        }

        /// <summary>
        /// Maps each rain intensity to the same step of WeatherStrength; a value not listed gives
        /// None.
        /// </summary>
        public static WeatherStrength RainTypeToWeatherStrength(RainTypes rain)
        {
            switch (rain)
            {
                case RainTypes.None: 
                    return WeatherStrength.None;
                case RainTypes.Light: 
                    return WeatherStrength.Low;
                case RainTypes.Moderate: 
                    return WeatherStrength.Moderate;
                case RainTypes.Heavy: 
                    return WeatherStrength.Heavy;
            }
            return WeatherStrength.None;
        }

        /// <summary>
        /// Snow counterpart of RainTypeToWeatherStrength, with the same one-to-one mapping and None
        /// for unlisted values.
        /// </summary>
        public static WeatherStrength SnowTypeToWeatherStrength(SnowTypes snow)
        {
            switch (snow)
            {
                case SnowTypes.None:
                    return WeatherStrength.None;
                case SnowTypes.Light:
                    return WeatherStrength.Low;
                case SnowTypes.Moderate:
                    return WeatherStrength.Moderate;
                case SnowTypes.Heavy:
                    return WeatherStrength.Heavy;
            }
            return WeatherStrength.None;
        }

        /// <summary>
        /// True when there is no player, or the player's active room is the global room recorded at
        /// setup.
        /// </summary>
        private bool IsInGlobalRoom()
        {
            return !GameManager.HasPlayer || 
                (GameManager.Player.TryGetActiveRoom(out Room room) && room.GetInstanceID() == globalRoomID);
        }

        /// <summary>
        /// Quality is set on all six copies, active or not, so a later type switch already has it.
        /// </summary>
        private void RefreshWeatherQuality()
        {
            instantiatedRainPresets.rainEffectLight.SetWeatherQuality(currentWeatherQuality);
            instantiatedRainPresets.rainEffectMedium.SetWeatherQuality(currentWeatherQuality);
            instantiatedRainPresets.rainEffectHeavy.SetWeatherQuality(currentWeatherQuality);
            instantiatedSnowPresets.snowEffectLight.SetWeatherQuality(currentWeatherQuality);
            instantiatedSnowPresets.snowEffectMedium.SetWeatherQuality(currentWeatherQuality);
            instantiatedSnowPresets.snowEffectHeavy.SetWeatherQuality(currentWeatherQuality);
        }

        /// <summary>
        /// Only stores the value, cast straight to the enum; the effects get it at the next
        /// RefreshWeatherQuality.
        /// </summary>
        public void SetWeatherQuality(int weatherQuality)
        {
            currentWeatherQuality = (WeatherQuality)weatherQuality;
        }

        /// <summary>
        /// Writes every part of a sky preset at once and makes it current; Update calls this on
        /// each blend frame with the blended preset.
        /// </summary>
        public void ApplySky(SkyPreset pg, Color ambientColor)
        {
            // The material is swapped first so the tint and exposure that follow land on the new
            // copy.
            SetSkyboxMaterial(pg.skyboxMaterial);
            SetSkyColor(pg.skyColor);
            SetSkyboxTintColor(pg.skyboxTintColor);
            SetSkyboxExposure(pg.exposure);
            // Written to RenderSettings and to the field, which is the start color of the next sky
            // blend.
            RenderSettings.ambientSkyColor = ambientColor;
            this.ambientColor = ambientColor;

            // Without a skybox camera only the skybox material and ambient color change; a null
            // moon config is passed on as it is.
            if (skyboxCamera)
            {
                // Setup render skybox and billboards
                skyboxCamera.SetRendering(pg.render3DSkybox);
                skyboxCamera.SetCloudPlaneColor(pg.cloudPlaneColor);
                skyboxCamera.SetFogPlaneColor(pg.fogPlaneColor);

                // Setup moon
                if (pg.moonConfig)
                    skyboxCamera.SetMoonConfiguration(pg.moonConfig);
                else skyboxCamera.SetMoonConfiguration(null);
            }

            skyPreset = pg;
        }

        /// <summary>
        /// Starts a sky blend of the given length, or applies at once when duration is zero or
        /// less. When pg equals the current preset nothing happens, and the ambient color passed is
        /// not applied.
        /// </summary>
        public void SetSky(SkyPreset pg, Color ambientColor, float duration)
        {
            if (pg == skyPreset)
                return;
            // The start is the current sky and ambient color, possibly mid-blend, so a new target
            // never jumps back to an older state.
            lastSkyPreset = skyPreset;
            lastAmbientColor = this.ambientColor;
            if (duration > 0f)
            {
                targetSkyPreset = pg;
                targetAmbientColor = ambientColor;
                skyTimer = duration;
                skyInterval = duration;
            }
            else
            {
                // The timers are zeroed so a running blend stops instead of overwriting this sky
                // on the next frame.
                ApplySky(pg, ambientColor);
                skyTimer = 0f;
                skyInterval = 0f;
            }
        }

        /// <summary>
        /// A config that allows the global override takes the global room's sky instead of its own.
        /// </summary>
        private SkyPreset GetSkyPreset(WeatherConfig weather)
        {
            if (!weather.AllowSkyGlobalOverride)
                return weather.Sky;
            return globalSkyPreset;
        }

        /// <summary>
        /// Turns the skybox camera component itself on or off, unlike ApplySky, which passes the
        /// render flag to the camera.
        /// </summary>
        public void Set3DSkyboxRendering(bool rendering)
        {
            if (skyboxCamera)
                skyboxCamera.enabled = rendering;
        }

        /// <summary>
        /// Writes the shader's _Exposure float; with no skybox material the call does nothing.
        /// </summary>
        public void SetSkyboxExposure(float exposure)
        {
            if (skyboxMaterial == null)
                return;

            skyboxMaterial.SetFloat("_Exposure", exposure);
        }

        public void SetSkyboxMaterial(Material material)
        {
            if (material == null)
                return;

            // The copy already made from this asset is kept, so a sky blend that applies the
            // same material every frame makes no new one.
            if (material == skyboxMaterialSource)
                return;

            // A new Material is made from the asset so property changes never touch the shared
            // asset; the previous copy is destroyed, but not a skybox the scene assigned.
            if (skyboxMaterialSource != null)
                Destroy(skyboxMaterial);
            // The source asset is remembered so the same material passed on the next frame is
            // skipped by the check above.
            skyboxMaterialSource = material;
            skyboxMaterial = new Material(material);
            RenderSettings.skybox = skyboxMaterial;
            hasSkyMaterial = true;
        }

        /// <summary>
        /// The sky color is the skybox camera's background color; without a camera, or a camera
        /// without a Camera component, nothing happens.
        /// </summary>
        public void SetSkyColor(Color color)
        {
            if (skyboxCamera == null || skyboxCamera.Camera == null)
                return;

            skyboxCamera.BackgroundColor = color;
        }

        /// <summary>
        /// Goes back to the sky color captured by InitializePresets.
        /// </summary>
        public void ResetSkyColor()
        {
            SetSkyColor(startSkyPreset.skyColor);
        }

        // Tint Color
        public void SetSkyboxTintColor(Color tintColor)
        {
            // The tint is written only to a material that has a _Tint property.
            if (skyboxMaterial == null)
                return; // Skybox material not activated

            if (hasSkyMaterial && skyboxMaterial.HasProperty(skyboxTintColorId))
                skyboxMaterial.SetColor(skyboxTintColorId, tintColor);
        }

        /// <summary>
        /// Goes back to the tint captured at setup, or black when the skybox had no tint.
        /// </summary>
        public void ResetSkyboxTintColor()
        {
            SetSkyboxTintColor(startSkyPreset.skyboxTintColor); // Reset tint
        }

        /// <summary>
        /// Passed through to the skybox camera when one exists.
        /// </summary>
        public void SetSkyboxFogSphere(bool enabled)
        {
            if (skyboxCamera)
                skyboxCamera.SetFogSphere(enabled);
        }

        // Exclude any weather passing through prefab colliders
        private void UpdateRoomColliders()
        {
            // Only runs with a player in an active room; otherwise the list keeps its previous
            // contents.
            Room room = null;
            if (GameManager.HasPlayer)
            {
                GameManager.Player.TryGetActiveRoom(out room);
                if (room == null)
                    return;

                int cellCount = room.CellCount;
                excludeWeatherColliders.Clear();
                for (int i = 0; i < cellCount; i++)
                    excludeWeatherColliders.Add(room.GetCell(i).Collider);
            }
        }

        /// <summary>
        /// The depth map asset loaded last by an overlay setup, kept so it can be freed and
        /// unloaded before another load or on destroy.
        /// </summary>
        private WorldDepthMapConfig lastDepthMapConfig;

        /// <summary>
        /// Frees the asset's own resources, unloads it from Resources and forgets it; with nothing
        /// loaded it does nothing.
        /// </summary>
        private void FreeDepthMapConfig()
        {
            if (lastDepthMapConfig == null)
                return;
            lastDepthMapConfig.FreeResources();
            Resources.UnloadAsset(lastDepthMapConfig);
            lastDepthMapConfig = null;
        }

        /// <summary>
        /// Releases the depth map, drops the settings listener that Awake added and turns the world
        /// overlay off, since shader globals outlive this object.
        /// </summary>
        private void OnDestroy()
        {
            FreeDepthMapConfig();

            if (GameManager.SettingsManager)
                GameManager.SettingsManager.SettingsChanged.RemoveListener(ActualizeWeather);
            Shader.SetGlobalFloat("_EnvironmentOverlay", 0f);
        }

        /// <summary>
        /// Passes thunder to the controller with a location: InRoom when the given preset has
        /// thunder, OutOfRoom when only the global one does. thunderPreset keeps the given preset
        /// even when the global one is sent on.
        /// </summary>
        private void SetThunder(ThunderPreset thunder)
        {
            if (thunderController == null)
                return;
            // The type is saved from the given preset before any global fallback replaces it.
            currentThunderType = thunder.type;

            lastThunderPreset = thunderPreset;
            thunderPreset = thunder;

            if (thunder.type != ThunderType.None)
            {
                thunderLocation = WeatherLocation.InRoom;
            }
            else if (globalThunderPreset.type != ThunderType.None)
            {
                thunder = globalThunderPreset;
                thunderLocation = WeatherLocation.OutOfRoom;
            }

            // With no thunder in either preset, the given preset is sent with the location left as
            // it was.
            thunderController.SetThunder(thunder, thunderLocation);
        }

        public void SetFogEnabled(bool enabled)
        {
            fogEnabled = enabled;
            // The current preset is applied again unchanged: the switch only gates it in ApplyFog,
            // so a room whose fog is disabled stays without fog when the switch comes back on.
            ApplyFog(fogPreset);
        }

        /// <summary>
        /// Applies the scene's start fog at once; a fog blend still running replaces it on the next
        /// frame.
        /// </summary>
        public void ResetFog()
        {
            ApplyFog(startFogPreset);
        }

        /// <summary>
        /// Builds a fog preset from separate values and hands it to the blending overload.
        /// </summary>
        public void SetFog(bool enabled, FogMode mode, Color color, float density, float duration)
        {
            FogPreset preset = new FogPreset()
            {
                enabled = enabled,
                mode = mode,
                color = color,
                density = density
            };

            SetFog(preset, duration);
        }

        /// <summary>
        /// Starts a fog blend of the given length, or applies at once when duration is zero or
        /// less; a preset equal to the current one is ignored.
        /// </summary>
        public void SetFog(FogPreset preset, float duration)
        {
            if (fogPreset == preset)
                return;

            // The start is the current fog, mid-blend values included, so retargeting continues
            // from what is on screen.
            lastFogPreset = fogPreset;
            if (duration > 0f)
            {
                targetFogPreset = preset;
                fogTimer = duration;
                fogInterval = duration;
            }
            else
            {
                // The timer is zeroed so a running blend cannot override the fog just applied.
                ApplyFog(preset);
                fogTimer = 0f;
                fogInterval = 0f;
            }
        }

        /// <summary>
        /// Makes the preset current and writes it to RenderSettings; fog shows only when both the
        /// master switch and the preset enable it.
        /// </summary>
        public void ApplyFog(FogPreset preset)
        {
            fogPreset = preset;

            RenderSettings.fog = fogEnabled ? preset.enabled : false;
            RenderSettings.fogMode = preset.mode;
            RenderSettings.fogColor = preset.color;
            RenderSettings.fogDensity = preset.density;
        }

        /// <summary>
        /// Chooses the config's indoor rain fog while rain falls or the rain is marked out of room,
        /// and only when that fog is enabled; otherwise the normal fog. For example, no rain with
        /// location InRoom gives config.fog, and global rain falling outside gives indoorRainFog.
        /// </summary>
        private FogPreset GetFogPreset(WeatherConfig config)
        {
            if (currentRainType == RainTypes.None && rainLocation != WeatherLocation.OutOfRoom)
                return config.fog;
            if (!config.indoorRainFog.enabled)
                return config.fog;
            return config.indoorRainFog;
        }

        /// <summary>
        /// Selects rain for a config's preset. An enabled preset plays in the room; a disabled one
        /// falls back to the global preset, or to no rain when that is disabled too. rainLocation
        /// records which case applies.
        /// </summary>
        public void SetRain(RainPreset preset)
        {
            // While Christmas is active, the seasonal rain replaces whatever preset the room asked
            // for.
            if (isChristmas && CanApplyChristmas)
                preset = christmasConfig.SeasonalConfig.rain;

            // Same preset with rain still on (not just dying out) means nothing changes except the
            // location, which is forced to InRoom even if the preset came from the global room.
            if (preset == rainPreset && currentRainType != RainTypes.None && activeRainEffect != null && activeRainEffect.IsPlaying)
            {
                rainLocation = WeatherLocation.InRoom;
                return;
            }

            // The previous preset is saved before the new one is stored.
            lastRainPreset = rainPreset;
            rainPreset = preset;
            if (!rainPreset.enabled)
            {
                if (globalRainPreset.enabled)
                {
                    rainPreset = globalRainPreset;
                    SetRainType(globalRainPreset.type);
                    // Global rain counts as in the room when the player's active room has a
                    // WeatherInclusionVolume component, otherwise as outside it.
                    rainLocation = GameManager.HasPlayer && GameManager.Player.TryGetActiveRoom(out Room room) && 
                        room.TryGetComponent<WeatherInclusionVolume>(out _) ? 
                        WeatherLocation.InRoom : WeatherLocation.OutOfRoom;
                }
                else
                {
                    // Location None with type None is what GetFogPreset reads as no rain.
                    SetRainType(RainTypes.None);
                    rainLocation = WeatherLocation.None;
                }
            }
            else
            {
                SetRainType(rainPreset.type);
                rainLocation = WeatherLocation.InRoom;
            }
        }

        /// <summary>
        /// Switches the active rain copy to the given intensity. Asking for the current type only
        /// pushes the current preset's particle settings again.
        /// </summary>
        public void SetRainType(RainTypes rainType)
        {
            if (rainType == currentRainType)
            {
                SetRainParameters(rainPreset);
                return;
            }

            // StopEmitting lets drops already in the air finish, so the old and new effects
            // overlap briefly instead of cutting out.
            if (activeRainEffect && activeRainEffect.IsPlaying)
                activeRainEffect.Stop(ParticleSystemStopBehavior.StopEmitting);

            // The new type is stored before the switch, so it is set even for None.
            currentRainType = rainType;
            bool hasRain = false;
            switch (rainType)
            {
                case RainTypes.Light:
                    activeRainEffect = instantiatedRainPresets.rainEffectLight;
                    hasRain = true;
                    break;
                case RainTypes.Moderate:
                    activeRainEffect = instantiatedRainPresets.rainEffectMedium;
                    hasRain = true;
                    break;
                case RainTypes.Heavy:
                    activeRainEffect = instantiatedRainPresets.rainEffectHeavy;
                    hasRain = true;
                    break;
                default:
                    // Clears only the Rain bit: for example, Rain|Snow minus (Rain|Snow & Rain)
                    // leaves Snow, and when Rain is not set the subtraction is 0. activeRainEffect
                    // keeps pointing at the stopped effect.
                    weatherState -= (weatherState & WeatherState.Rain);
                    break;
            }

            if (hasRain)
            {
                // The copy is activated and given the preset's settings before Play, so it starts
                // with the right layers.
                weatherState |= WeatherState.Rain;
                activeRainEffect.gameObject.SetActive(true);
                SetRainParameters(rainPreset);
                activeRainEffect.Play();
            }
        }

        /// <summary>
        /// Hands the preset's inner and outer layer settings to the active copy; with no copy
        /// selected yet it does nothing.
        /// </summary>
        private void SetRainParameters(RainPreset rainPreset)
        {
            if (activeRainEffect == null)
                return;

            activeRainEffect.SetParticleLayerSettings(rainPreset.innerRainSettings, 
                rainPreset.outerRainSettings);
        }

        /// <summary>
        /// Sets the rain overlay shader globals from the config, or from the global config (its
        /// override first) when the config has no overlay of its own; with neither, the overlay
        /// flag is 0.
        /// </summary>
        private void SetRainOverlay(WeatherConfig config)
        {
            // Disable rain overlays during christmas
            if (isChristmas && CanApplyChristmas)
            {
                // While Christmas is active the rain overlay is turned off whatever the configs
                // say.
                Shader.SetGlobalFloat(rainId, 0f);
                return;
            }

            if (!config.EnableRainOverlay)
            {
                if (globalConfig == null || !globalConfig.EnableRainOverlay)
                {
                    Shader.SetGlobalFloat(rainId, 0f);
                    return;
                }
                // The fallback overlay comes from the modified global config when a modifier
                // matched, so the overlay follows the same override as the global presets.
                config = overrideGlobalConfig != null ? overrideGlobalConfig : globalConfig;
            }

            Shader.SetGlobalFloat(rainId, 1f);
            // A missing overlay texture is replaced by black; the color and tiling and offset
            // vector come from the same config.
            Shader.SetGlobalTexture(rainMapId, config.RainOverlayTexture != null ? 
                config.RainOverlayTexture : Texture2D.blackTexture);
            Shader.SetGlobalColor(rainColorId, config.RainOverlayColor);
            Shader.SetGlobalVector(rainMapSTId, config.RainOverlayTexture_ST);
        }

        /// <summary>
        /// Selects snow like SetRain does for rain, using the global snow preset as the fallback;
        /// the seasonal snow arrives here only through that global preset, which
        /// RefreshGlobalConfig replaces.
        /// </summary>
        public void SetSnow(SnowPreset preset)
        {
            // The same preset still playing only resets the location to InRoom.
            if (preset == snowPreset && activeSnowEffect != null && activeSnowEffect.IsPlaying)
            {
                snowLocation = WeatherLocation.InRoom;
                return;
            }

            lastSnowPreset = snowPreset;
            snowPreset = preset;
            if (!snowPreset.enabled)
            {
                if (globalSnowPreset.enabled)
                {
                    snowPreset = globalSnowPreset;
                    SetSnowType(globalSnowPreset.type);
                    // Global snow normally falls outside the room, but during Christmas it counts
                    // as in the room while the player is in the global room or there is no player.
                    snowLocation = WeatherLocation.OutOfRoom;

                    if (isChristmas && IsInGlobalRoom())
                        snowLocation = WeatherLocation.InRoom;
                }
                else
                {
                    // Location None with type None shows that no snow is active anywhere.
                    SetSnowType(SnowTypes.None);
                    snowLocation = WeatherLocation.None;
                }
            }
            else
            {
                // The room's own snow always counts as in the room.
                SetSnowType(preset.type);
                snowLocation = WeatherLocation.InRoom;
            }
        }

        /// <summary>
        /// Switches the active snow copy to the given intensity; asking for the current type only
        /// pushes the current preset's particle settings again.
        /// </summary>
        public void SetSnowType(SnowTypes snowType)
        {
            if (snowType == currentSnowType)
            {
                SetSnowParameters(snowPreset);
                return;
            }

            // Unlike rain, StopEmittingAndClear removes the old flakes at once, so the previous
            // intensity does not linger.
            if (activeSnowEffect && activeSnowEffect.IsPlaying)
                activeSnowEffect.Stop(ParticleSystemStopBehavior.StopEmittingAndClear);

            currentSnowType = snowType;
            bool hasSnow = false;
            switch (snowType)
            {
                case SnowTypes.Light:
                    activeSnowEffect = instantiatedSnowPresets.snowEffectLight;
                    hasSnow = true;
                    break;
                case SnowTypes.Moderate:
                    activeSnowEffect = instantiatedSnowPresets.snowEffectMedium;
                    hasSnow = true;
                    break;
                case SnowTypes.Heavy:
                    activeSnowEffect = instantiatedSnowPresets.snowEffectHeavy;
                    hasSnow = true;
                    break;
                default:
                    // Clears only the Snow bit and leaves Rain as it is; for example, Rain|Snow
                    // becomes Rain.
                    weatherState -= (weatherState & WeatherState.Snow);
                    break;
            }

            if (hasSnow)
            {
                weatherState |= WeatherState.Snow;
                activeSnowEffect.gameObject.SetActive(true);
                // The copy is activated, cleared, given its layer settings and only then played,
                // in that order.
                activeSnowEffect.ClearBeforePrewarm();
                SetSnowParameters(snowPreset);
                activeSnowEffect.Play();
            }
        }

        /// <summary>
        /// Hands the preset's inner and outer snow layer settings to the active copy; with no copy
        /// selected it does nothing.
        /// </summary>
        private void SetSnowParameters(SnowPreset preset)
        {
            if (activeSnowEffect == null)
                return;

            activeSnowEffect.SetParticleLayerSettings(preset.innerSnowSettings,
                preset.outerSnowSettings);
        }
    }
}
