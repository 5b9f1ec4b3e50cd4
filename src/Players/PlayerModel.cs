/*
 * Specializes the actor model for the player. It takes view queries from the player camera and
 * re-evaluates the player's visibility on a short fixed interval, showing the result on the HUD
 * meter. It also drives ambience, music and weather as the room listener reports rooms becoming
 * active or being exited. OnInitialize caches UI references and subscribes to the listener, and
 * OnPreDestroy unsubscribes. The room handlers and ApplyRoomFX share isIndoors and isFirstRoom:
 * the first room applied sets weather directly, and later rooms start a weather transition unless
 * the player is underwater. Changes to visibility volumes are mirrored onto the current weapon's
 * viewmodel.
 */
using System.Collections.Generic;
using Elnevel.Actors;
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Weapons;
using Elnevel.Physics;
using Elnevel.Rendering;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.World;
using Elnevel.World.Rooms;
using Elnevel.World.Weather;
using UnityEngine;

namespace Elnevel.Players
{
    public class PlayerModel : ActorModel
    {
        /// <summary>
        /// Inspector-tunable settings grouped under lighting, motion and exposure headers; the
        /// three thresholds are limited to 0..1 by their Range attributes.
        /// </summary>
        [System.Serializable]
        public class VisibilityFactors
        {
            public DynamicProbeLighting lightReader;
            public bool enabled = true;
            [Range(0,1)]
            public float lowVisThreshold = 0.05f;
            [Range(0,1)]
            public float midVisThreshold = 0.3f;
            [Range(0,1)]
            public float highVisThreshold = 0.5f;

            [Header("Lighting")]
            public float lanternMod = 1.5f;
            
            [Header("Motion")]
            public float motionLowThreshold = 5;
            public float motionHighThreshold = 8;
            public float motionLowMod = 0.05f;
            public float motionHighMod = 0.15f;
            
            [Header("Exposure")]
            public float crouchMod = -0.1f;
            public float underwaterMod = -0.5f;
        }

        [SerializeField] private VisibilityConfig _visibility;
        public HandsManager hands;
        public VisibilityFactors visibility;

        private const int neighborLightCellCount = 1;
        /// <summary>
        /// Seconds between visibility refreshes, which is at most 40 refreshes per second.
        /// </summary>
        private const float updateTime = 0.025f;

        private bool allowRoomFX;
        private bool isIndoors;
        /// <summary>
        /// Starts true so the first room whose config is applied sets weather immediately instead
        /// of transitioning to it; it is cleared after that.
        /// </summary>
        private bool isFirstRoom = true;
        
        private float updateTimer;
        private Vector3Int lastCoordinate;
        
        private LightVisibilityTree visTree;
        private Color underwaterColor;

        private ScreenElement underwaterOverlay;
        private VisibilityInfo lastVisibility;
        private VisibilityMeter visMeter;
        private HandState leftHand;
        private HandState rightHand;
        private UIManager uiManager;
        private InGameHUD inGameHUD;
        private WorldManager worldManager;

        public bool IsIndoors => isIndoors;
        public bool AllowRoomFX
        {
            get => allowRoomFX;
            set => allowRoomFX = value;
        }

        public bool IsUnderwater { get; set; }

        /// <summary>
        /// Uses an as-cast, so it is null when the cast fails, and the view overrides below then
        /// fall back to the base actor answers.
        /// </summary>
        private PlayerEntity player => oi as PlayerEntity;
        private AmbienceManager AmbienceManager => WorldManager.AmbienceManager;
        private WorldManager WorldManager => GameManager.WorldManager;
        private WeatherManager WeatherManager => GameManager.WeatherManager;
        private MusicManager MusicManager => GameManager.MusicManager;

        protected override void OnInitialize()
        {
            base.OnInitialize();
            
            uiManager = GameManager.UIManager;
            inGameHUD = uiManager.inGameHUD;
            visMeter = inGameHUD.visibility;
            underwaterOverlay = inGameHUD.underwater;
            
            // Without a room listener no room events arrive, and ApplyRoomFX also does nothing
            // because it checks the listener too.
            if (roomListener)
            {
                roomListener.OnRoomActive += OnRoomActive;
                roomListener.OnRoomExit += OnRoomExit;
            }

        }

        void Start()
        {
            // The light visibility tree is optional; visTree stays null when the render manager
            // has none.
            if (GameManager.RenderManager.TryGetLightVisibilityTree(out LightVisibilityTree tree))
            {
                visTree = tree;
            }
        }
        
        protected override void OnUpdate(float deltaTime)
        {
            // Subtracting the interval keeps the leftover time. At 60 fps (about 0.0167 s per
            // frame), refreshes land on roughly two of every three frames, and there is never more
            // than one refresh per frame.
            updateTimer += deltaTime;
            if (updateTimer >= updateTime)
            {
                UpdateVisibility();
                updateTimer -= updateTime;
            }
            
            base.OnUpdate(deltaTime);
        }

        /// <summary>
        /// The player model is never allowed to sleep, unlike the teleport trigger, which sleeps
        /// when idle.
        /// </summary>
        protected override bool ShouldSleep()
        {
            return false;
        }


        /// <summary>
        /// View position, direction and FOV follow the player camera, not the body, whenever a
        /// PlayerEntity is present.
        /// </summary>
        public override Vector3 GetViewDirection()
        {
            if (player)
                return player.Camera.CameraForward;

            return base.GetViewDirection();
        }

        public override Vector3 GetViewPosition()
        {
            if (player)
                return player.Camera.CameraPosition;

            return base.GetViewPosition();
        }

        public override float GetViewFOVAngle(Vector3 direction)
        {
            if (player)
                return player.Camera.GetFOVAngle(direction);

            return base.GetViewFOVAngle(direction);
        }

        public override SurfaceTypes GetSurfaceType()
        {
            return SurfaceTypes.Flesh;
        }

        /// <summary>
        /// Re-applies the active room's effects on demand regardless of AllowRoomFX, unlike
        /// OnRoomActive. isFirstRoom is cleared whenever a room is active, even if that room has no
        /// config.
        /// </summary>
        public void ApplyRoomFX()
        {
            if (roomListener&&roomListener.ActiveRoom)
            {
                var config = roomListener.ActiveRoom.Config;
                AmbienceManager.OnRoomChanged(roomListener.ActiveRoom);
                if (config)
                {
                    isIndoors = config.indoors;
                    AmbienceManager.SetSoundscape(config.Soundscape);

                    if (config.PlayMusic)
                    {
                        GameManager.MusicManager.PlayTrack(config.MusicTrackId);
                    }
                    
                    // The first application sets weather directly; later ones start a transition,
                    // which is skipped while underwater.
                    if (isFirstRoom)
                    {
                        WeatherManager.SetWeatherConfig(config);
                    }
                    else if (!IsUnderwater)
                    {
                        WeatherManager.StartWeatherTransition(config);
                    }
                }

                isFirstRoom = false;
            }
        }

        /// <summary>
        /// After the base call, the current weapon's viewmodel receives visibilityModifier so the
        /// first-person weapon matches the body; SetVisibilityVolumes and RemoveVisibilityVolume
        /// follow the same pattern.
        /// </summary>
        public override void AddVisibilityVolume(VisibilityVolume volume)
        {
            base.AddVisibilityVolume(volume);
            PlayerWeapon currentWeapon = player ? player.Equipment.CurrentWeapon : null;
            if (currentWeapon && currentWeapon.Viewmodel)
            {
                currentWeapon.Viewmodel.SetVisibilityModifier(visibilityModifier);
            }
        }

        public override void SetVisibilityVolumes(HashSet<VisibilityVolume> volumes)
        {
            base.SetVisibilityVolumes(volumes);
            PlayerWeapon currentWeapon = player ? player.Equipment.CurrentWeapon : null;
            if (currentWeapon && currentWeapon.Viewmodel)
            {
                currentWeapon.Viewmodel.SetVisibilityModifier(visibilityModifier);
            }
        }

        public override void RemoveVisibilityVolume(VisibilityVolume volume)
        {
            base.RemoveVisibilityVolume(volume);
            PlayerWeapon currentWeapon = player ? player.Equipment.CurrentWeapon : null;
            if (currentWeapon && currentWeapon.Viewmodel)
            {
                currentWeapon.Viewmodel.SetVisibilityModifier(visibilityModifier);
            }
        }

        /// <summary>
        /// Clearing all volumes clears the viewmodel's modifier rather than passing
        /// visibilityModifier on.
        /// </summary>
        public override void ClearVisibilityVolumes()
        {
            base.ClearVisibilityVolumes();
            PlayerWeapon currentWeapon = player ? player.Equipment.CurrentWeapon : null;
            if (currentWeapon && currentWeapon.Viewmodel)
            {
                currentWeapon.Viewmodel.ClearVisibilityModifier();
            }
        }

        /// <summary>
        /// Recomputes visibility, then shows the base visibilityInfo.value on the HUD meter when a
        /// meter is assigned.
        /// </summary>
        private void UpdateVisibility()
        {
            GetVisibility();

            if (uiManager.inGameHUD.visibility)
            {
                uiManager.inGameHUD.visibility.SetState(visibilityInfo.value);
            }
        }
        
        /// <summary>
        /// Starts from the base lighting visibility. For a visible player this is replaced by the
        /// probe lighting reading, or by the weather's ambient brightness when there is no probe,
        /// and movement adds exposure and motion terms. An invisible player, or a non-player owner,
        /// keeps the base lighting value with zero exposure and motion.
        /// </summary>
        public override VisibilityInfo GetVisibility()
        {
            TryCacheVisibility();

            float lightingVisibility = GetBaseLightingVisibility();
            float exposure = 0;
            float motion = 0;
            
            if (player && !player.Invisible)
            {
            
                if (probeLighting)
                {
                    lightingVisibility = probeLighting.Visibility;
                }
                else
                {
                    lightingVisibility = WeatherManager.AmbientBrightness;
                }
            
                exposure += player.movement.GetExposedVisibility();
                motion += player.movement.GetMotionVisibility();
            }

            return CalculateVisibility(lightingVisibility, exposure, motion);
        }

        /// <summary>
        /// Acts only while IsUnderwater is set, so set that flag first; it applies the water's sky
        /// colour and fog preset and turns on the skybox fog sphere.
        /// </summary>
        public void RefreshUnderwaterFog(WaterConfig water)
        {
            if (!IsUnderwater)
                return;
            
            WeatherManager.SetSkyColor(water.SkyColor);
            WeatherManager.SetFog(water.FogPreset,0f);
            WeatherManager.SetSkyboxFogSphere(true);
        }
        
        /// <summary>
        /// Effects flagged IgnorePlayer are not played for the player.
        /// </summary>
        protected override bool ShouldPlayFX(EntityModelFX modelFX)
        {
            return !modelFX.IgnorePlayer;
        }

        /// <summary>
        /// Territory changes have no effect for the player.
        /// </summary>
        protected override void OnChangeTerritory(AITerritory territory)
        {
        }
        
        /// <summary>
        /// Ambience hears about every room, and isIndoors follows each config even when AllowRoomFX
        /// is false. Soundscape, music and weather change only when it is true, and isFirstRoom is
        /// cleared only there. As a result, the first room applied with FX enabled still sets
        /// weather directly.
        /// </summary>
        private void OnRoomActive(Room room)
        {
            if(room == null)
                return;
            
            var config = room.Config;
            AmbienceManager.OnRoomChanged(room);
            if (config)
            {
                isIndoors = config.indoors;

                if (allowRoomFX)
                {
                    AmbienceManager.SetSoundscape(config.Soundscape);

                    if (config.PlayMusic)
                    {
                        MusicManager.PlayTrack(config.MusicTrackId);
                    }

                    if (isFirstRoom)
                    {
                        WeatherManager.SetWeatherConfig(config);
                    }
                    else if (!IsUnderwater)
                    {
                        WeatherManager.StartWeatherTransition(config);
                    }

                    isFirstRoom = false;
                }
            }
        }
        
        /// <summary>
        /// Leaving a room that plays music stops the track only if no room is active afterwards or
        /// the now-active room's config has BlockMusic set.
        /// </summary>
        private void OnRoomExit(Room room)
        {
            if(room == null)
                return;
            
            var config = room.Config;
            if (config && config.PlayMusic)
            {
                var track = config.MusicTrackId;
                var activeConfig = roomListener.ActiveRoom ? roomListener.ActiveRoom.Config : null;

                if (!activeConfig || activeConfig.BlockMusic)
                {
                    GameManager.MusicManager.StopTrack();
                }
            }
        }
        
        /// <summary>
        /// Removes the handlers added in OnInitialize so the listener cannot call into this model
        /// after it is destroyed.
        /// </summary>
        protected override void OnPreDestroy()
        {
            if (roomListener)
            {
                roomListener.OnRoomActive -= OnRoomActive;
                roomListener.OnRoomExit -= OnRoomExit;
            }
        }
    }
}
